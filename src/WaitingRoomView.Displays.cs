/*
 * Drives the per-room queue display windows and the forms that configure them. The `displays` map,
 * keyed by room id, holds one open window per room: OpenDisplay adds an entry, the window's Closed
 * handler removes it, and UpdateDisplays resyncs every window from the `rooms`, `entries` and
 * `appointments` lists through DisplayData. Managers can check patients in from a board, switch a
 * room's call sound, and edit its style and message with a live preview that enforces colour
 * contrast before saving. The rest creates, edits and deletes rooms, and shows waiting-room
 * statistics for today and for a chosen month.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CyteRel.Native;

public sealed partial class WaitingRoomView : CabinetPage
{
    private void OpenDisplay(DayRow room)
    {
        // Opening a display needs QUEUE_ASSIGN. Asking again for a room that already has a window
        // brings that window forward instead of opening a second one.
        if (!Can("QUEUE_ASSIGN")) return;
        if (displays.TryGetValue(room.Id, out var existing)) { existing.Activate(); return; }
        Action<QueueDisplayWindow, bool>? announce = null;
        // Only managers get a sound callback, so without Manage the window receives null here.
        if (Manage)
            announce = (window, enabled) => SetRoomSound(room.Id, enabled, window);
        var display = new QueueDisplayWindow(announce) { Owner = System.Windows.Window.GetWindow(this) };
        displays.Add(room.Id, display);
        // Removing the key lets a later OpenDisplay build a fresh window. When the last display
        // closes and the page itself is hidden, both refresh and queueRefresh stop, since nothing
        // is left to show their data.
        display.Closed += (_, _) =>
        {
            displays.Remove(room.Id);
            if (!HasDisplay && !IsVisible) { refresh.Stop(); queueRefresh.Stop(); }
        };
        // The window is loaded and given the current connection state before Show, so it never
        // appears with empty or stale content.
        UpdateDisplay(room, display);
        display.Board.SetConnection(displayConnected);
        display.Show();
    }

    private void CloseDisplays()
    {
        // The values are copied first because Close raises the Closed handler, which removes
        // entries from `displays`, and the dictionary cannot change while it is being enumerated.
        foreach (var display in displays.Values.ToArray()) display.Close();
        displays.Clear();
    }

    private void UpdateDisplays()
    {
        // The array copy is needed for the same reason as in CloseDisplays. A room that has left
        // `rooms` has its window closed; every other window is reloaded.
        foreach (var display in displays.ToArray())
        {
            var room = rooms.FirstOrDefault(row => row.Id == display.Key);
            if (room is null) display.Value.Close();
            else UpdateDisplay(room, display.Value);
        }
    }

    private void SetDisplayConnection(bool connected)
    {
        // The flag is kept so that windows opened later and the editor preview start in the same
        // state as the boards already open.
        displayConnected = connected;
        foreach (var display in displays.Values) display.Board.SetConnection(connected);
    }

    private void UpdateDisplay(DayRow room, QueueDisplayWindow display)
    {
        var data = DisplayData(room, DisplayTemplate(room), DisplayColors(room),
            room.Text("displayMessage"));
        // Only managers get a check-in callback. Other users get null, and the board receives no
        // tap action.
        display.Load(data, Manage
            ? appointment => CheckInFromDisplay(display, appointment) : null);
    }

    /// <summary>
    /// Builds what a board shows: the room name, staff names joined with " · ", the colours and
    /// message, the called, in-care and waiting entries of this room, and the appointments that can
    /// still be checked in.
    /// </summary>
    private DisplaySnapshot DisplayData(DayRow room, string template,
        Dictionary<string, string> colors, string message)
    {
        // RoomStaff yields pairs whose keys are staff ids, matched against appointments, and whose
        // values are the names shown on the board.
        var staff = RoomStaff(room).ToList();
        var staffIds = new HashSet<string>(staff.Select(person => person.Key));
        var rows = entries.Where(entry => entry.Text("roomId") == room.Id).ToList();
        // Both sets span the entries of every room, so an appointment already registered anywhere,
        // or a patient already active anywhere, is never offered again.
        var registered = new HashSet<string>(entries.Select(entry => entry.Text("appointmentId")));
        var activePatients = new HashSet<string>(
            entries.Where(Active).Select(entry => entry.Text("patientId")));
        // An appointment is offered only if it has an id, a patient and a staff member, and if it
        // is booked into this room, or has no room and belongs to one of this room's staff. For
        // example, roomId "" with staffMemberId "s1" appears on every room whose staff includes
        // s1, while roomId "B" appears only on room B.
        var available = appointments.Where(appointment =>
            appointment.Id != "" && appointment.Text("patientId") != "" &&
            appointment.Text("staffMemberId") != "" &&
            !registered.Contains(appointment.Id) &&
            !activePatients.Contains(appointment.Text("patientId")) &&
            (appointment.Text("roomId") == room.Id ||
             appointment.Text("roomId") == "" && staffIds.Contains(appointment.Text("staffMemberId"))));
        // Sound is on only when the stored value is the boolean true. Among "called" entries the
        // most recent call wins, with checkedInAt used when calledAt is missing, and ties are
        // broken by the higher callOrder. Entries with no parseable date sort after all dated
        // ones. Current is the first in-care entry in list order.
        return new DisplaySnapshot
        {
            Room = room.Text("name"),
            Staff = string.Join(" · ", staff.Select(person => person.Value)),
            Template = template,
            Colors = colors,
            Message = message,
            Zone = zone,
            Sound = Equals(room.Get("soundEnabled"), true),
            Called = rows.Where(entry => entry.Status == "called")
                .OrderByDescending(entry => DisplayDate(entry, "calledAt") ??
                    DisplayDate(entry, "checkedInAt"))
                .ThenByDescending(entry => callOrder[entry.Id]).FirstOrDefault(),
            Current = rows.FirstOrDefault(entry => entry.Status == "in_care"),
            Waiting = rows.Where(entry => entry.Status == "waiting").ToList(),
            Reserved = available.ToList()
        };
    }

    private void CheckInFromDisplay(QueueDisplayWindow display, DayRow appointment)
    {
        // Taps are ignored when the user cannot manage, another operation is running, the window
        // is hidden, or a check-in is already pending on this board. This guard stops double taps
        // from sending two check-ins.
        if (!Manage || Busy || !display.IsVisible || display.Board.CheckingIn != "") return;
        Run(async () =>
        {
            // The window may have closed between the tap and the start of the work, so its
            // visibility is checked again.
            if (!display.IsVisible) return;
            if (appointment.Id == "") throw new InvalidOperationException("Rendez-vous indisponible.");
            // Clears the previous notice so an old failure message does not stay up during a new
            // attempt.
            display.Board.ShowNotice("");
            display.Board.SetCheckingIn(appointment.Id);
            // The body names the appointment and marks the check-in as coming from the reception
            // display.
            var body = new Payload(appointment.Id, "reception-display");
            // The board takes taps again once the answer is in, whatever it was. A failure is also
            // told on the board, which may hide the page behind it.
            try { await Request<object>(HttpMethod.Post, "/arrivals/check-in", body); }
            catch (Exception error) when (error is not UnauthorizedAccessException && error is not OperationCanceledException)
            {
                // Unauthorized and cancelled requests skip this notice and go straight to Run's
                // own handling. Other failures show the notice and are rethrown so that handling
                // sees them too.
                display.Board.ShowNotice(NativeLanguage.Text("Impossible de confirmer cette arrivée. Adressez-vous à l’accueil."));
                throw;
            }
            finally { display.Board.SetCheckingIn(""); }
            // This line is reached only after a successful request, because a failure rethrows
            // before it.
            NativeAccessibility.Announce(display.Board, NativeLanguage.Text($"{appointment.Patient} ajouté·e à la file d’attente."));
        });
    }

    /// <summary>The check-in body; the field names are those the service reads.</summary>
    private sealed class Payload(string appointment, string origin)
    {
        public readonly string appointmentId = appointment, source = origin;
    }

    /// <summary>A write whose answer is read as T; paths may start with "/".</summary>
    private async Task<T> Request<T>(HttpMethod method, string path, object body) =>
        (T)await Write(method, path.TrimStart('/'), body);

    /// <summary>
    /// Parses with the invariant culture and reads a string without an offset as UTC. Empty or
    /// unparseable text gives null.
    /// </summary>
    private static DateTimeOffset? DisplayDate(DayRow row, string key) =>
        DateTimeOffset.TryParse(row.Text(key), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var moment) ? moment : null;

    /// <summary>
    /// Shortens a patient name to the first word plus the initial of the last word. For example,
    /// "Marie Claire Dupont" gives "Marie D.". GetNextTextElement keeps a first letter built from
    /// several chars (such as a base letter with a combining accent) in one piece. A blank name
    /// shows the translated "Patient", and a single word is returned as it is.
    /// </summary>
    private static string DisplayName(DayRow row)
    {
        var parts = row.Patient.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 0 ? NativeLanguage.Text("Patient")
            : parts.Length == 1 ? parts[0]
            : parts[0] + " " + System.Globalization.StringInfo.GetNextTextElement(parts[parts.Length - 1])
                .ToUpper(DayLabels.French) + ".";
    }

    private static Dictionary<string, string> Palette(string style)
    {
        // An unknown style gives index -1, which Math.Max turns into the first palette. Palettes
        // must therefore line up with DisplayThemes by index.
        var index = Array.FindIndex(DisplayThemes, theme => theme.Key == style);
        var colors = Palettes[Math.Max(0, index)];
        // Zip pairs colour names with palette values and stops at the shorter of the two. A new
        // dictionary is built on each call, so callers may overwrite its entries without touching
        // Palettes.
        return ColorNames.Zip(colors, (key, color) => Pair(key, color))
            .ToDictionary(pair => pair.Key, pair => pair.Value);
    }

    private static string DisplayTemplate(DayRow room)
    {
        var style = room.Child("displayStyle");
        var value = style?.Text("template") ?? "";
        // A missing or unknown template falls back to the first theme's key, so callers always get
        // a key that exists.
        return DisplayThemes.Any(theme => theme.Key == value)
            ? value : DisplayThemes[0].Key;
    }

    /// <summary>
    /// Accepts exactly "#" followed by six hex digits in either case. "#fff" or "#AABBCCDD" are
    /// rejected.
    /// </summary>
    private static bool IsDisplayColor(string value) =>
        value.Length == 7 && value[0] == '#' && value.Skip(1).All(Uri.IsHexDigit);

    private static Dictionary<string, string> DisplayColors(DayRow room)
    {
        // Starts from the theme's palette and overrides only the keys whose stored custom value is
        // valid. A key with a missing or malformed value keeps its palette colour.
        var colors = Palette(DisplayTemplate(room));
        var style = room.Child("displayStyle");
        var custom = style?.Child("colors");
        if (custom is null) return colors;
        foreach (var key in ColorNames)
        {
            var value = custom.Text(key);
            if (IsDisplayColor(value)) colors[key] = value;
        }
        return colors;
    }

    private static System.Windows.Media.SolidColorBrush DisplayBrush(string value)
    {
        var brush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)
            System.Windows.Media.ColorConverter.ConvertFromString(value));
        // Freezing makes the brush immutable, which lets WPF share it without tracking changes.
        // ConvertFromString throws for text it cannot parse.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Computes relative luminance as WCAG defines it: each channel is linearised from the sRGB
    /// curve, then weighted. White gives 1.0 and black gives 0.
    /// </summary>
    private static double DisplayLuminance(string value)
    {
        var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(value);
        static double Channel(byte component)
        {
            var linear = component / 255.0;
            return linear <= 0.04045 ? linear / 12.92 : Math.Pow((linear + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * Channel(color.R) + 0.7152 * Channel(color.G) + 0.0722 * Channel(color.B);
    }

    private static double DisplayContrast(string foreground, string background)
    {
        var first = DisplayLuminance(foreground);
        var second = DisplayLuminance(background);
        // The ratio runs from 1 for equal colours up to 21 for white against black, which is (1 +
        // 0.05) / (0 + 0.05).
        return (Math.Max(first, second) + 0.05) / (Math.Min(first, second) + 0.05);
    }

    private static string LegibleColor(string foreground, string background)
    {
        // Keeps the foreground when it reaches 4.5:1 against the background. Otherwise it picks
        // white if white reaches 4.5, and black if not. For example, on #FFFF00 (luminance about
        // 0.928), white gives only about 1.07, so black is returned without a further check.
        if (DisplayContrast(foreground, background) >= 4.5) return foreground;
        return DisplayContrast("#FFFFFF", background) >= 4.5 ? "#FFFFFF" : "#000000";
    }

    /// <summary>
    /// In message-only mode the form shows just the message. Otherwise it adds theme tiles, five
    /// colour boxes and a live preview. The locals `template` and `colors` are shared by closures:
    /// a tile's Checked handler changes the template and refills the boxes, update rebuilds colours
    /// and the preview, and Save sends whatever they hold.
    /// </summary>
    private void EditDisplay(DayRow room, bool messageOnly)
    {
        if (!Manage) return;
        Form(messageOnly ? NativeLanguage.Text("Message défilant")
            : NativeLanguage.Text("Style du grand écran"), null);
        var panel = Card(Body, room.Text("name"));
        var template = DisplayTemplate(room);
        var colors = DisplayColors(room);
        var boxes = new Dictionary<string, System.Windows.Controls.TextBox>();
        var message = Input(panel, NativeLanguage.Text("Message à afficher"),
            room.Text("displayMessage"), true);
        // The 240 limit matches the message field in ManageRoom.
        message.MaxLength = 240;
        QueueDisplayBoard? preview = null;
        var validation = Label("", 13, false, false);
        validation.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "PatientDanger");
        if (!messageOnly)
        {
            panel.Children.Add(Label(NativeLanguage.Text("Thème"), 15, true, false));
            // The tiles are laid out in two rows of three columns.
            var themes = new System.Windows.Controls.Primitives.UniformGrid
            {
                Rows = 2, Columns = 3, Margin = new System.Windows.Thickness(0, 4, 0, 8),
                UseLayoutRounding = true
            };
            panel.Children.Add(themes);
            foreach (var theme in DisplayThemes)
            {
                var themeKey = theme.Key;
                var palette = Palette(themeKey);
                var content = new System.Windows.Controls.DockPanel { LastChildFill = false };
                var display = Label(NativeLanguage.Text(theme.Value), 17, true, false);
                display.Margin = new System.Windows.Thickness(0);
                // A tile's title uses the theme's primary colour when it is legible on that
                // theme's background, and falls back to white or black otherwise.
                display.Foreground = DisplayBrush(LegibleColor(palette["primary"], palette["background"]));
                System.Windows.Controls.DockPanel.SetDock(display, System.Windows.Controls.Dock.Top);
                content.Children.Add(display);
                var swatches = new System.Windows.Controls.Primitives.UniformGrid
                {
                    Rows = 1, Columns = ColorNames.Length, Height = 40,
                    Margin = new System.Windows.Thickness(0, 10, 0, 0)
                };
                System.Windows.Controls.DockPanel.SetDock(swatches, System.Windows.Controls.Dock.Bottom);
                content.Children.Add(swatches);
                foreach (var name in ColorNames)
                {
                    var border = new System.Windows.Controls.Border
                    {
                        Background = DisplayBrush(palette[name]), BorderThickness = new System.Windows.Thickness(1),
                        Margin = new System.Windows.Thickness(0, 0, 2, 0)
                    };
                    border.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "PatientBorder");
                    swatches.Children.Add(border);
                }
                // The shared GroupName makes the tiles mutually exclusive. Because the initial
                // check is set here, before the Checked handler is attached, opening the form does
                // not overwrite stored custom colours with the palette.
                var radio = new System.Windows.Controls.RadioButton
                {
                    GroupName = "QueueScreenTemplates", Content = content,
                    Style = (System.Windows.Style)FindResource("QueueThemeTile"),
                    Background = DisplayBrush(palette["background"]),
                    IsChecked = template == themeKey
                };
                System.Windows.Automation.AutomationProperties.SetName(radio,
                    NativeLanguage.Text(theme.Value));
                themes.Children.Add(radio);
                // This handler runs only on a later user choice, when `boxes` is already filled by
                // the loop below.
                radio.Checked += (_, _) =>
                {
                    template = themeKey;
                    // Choosing a theme replaces every box with that theme's palette and discards
                    // custom colours. Each box's TextChanged then refreshes the preview.
                    foreach (var name in ColorNames) boxes[name].Text = palette[name];
                };
            }
            var colorRow = new System.Windows.Controls.WrapPanel
            {
                Margin = new System.Windows.Thickness(0, 6, 0, 0)
            };
            panel.Children.Add(colorRow);
            // The labels are read by the same index as ColorNames, so their order must follow
            // ColorNames, and ColorNames can hold at most five names here.
            var colorLabels = new[]
                {
                    NativeLanguage.Text("Fond"), NativeLanguage.Text("Surface"),
                    NativeLanguage.Text("Titres"), NativeLanguage.Text("Accent"),
                    NativeLanguage.Text("Texte")
                };
            for (var index = 0; index < ColorNames.Length; index++)
            {
                var name = ColorNames[index];
                var label = colorLabels[index];
                var field = FilterField(colorRow, 132);
                var box = Input(field, label, colors[name], false);
                // Seven characters is the length of "#RRGGBB".
                box.MaxLength = 7;
                boxes.Add(name, box);
                var pick = Button(field, NativeLanguage.Text("Choisir"),
                    () => PickDisplayColor(box), false, false);
                System.Windows.Automation.AutomationProperties.SetName(pick,
                    NativeLanguage.Text("Choisir la couleur ") + label.ToLower(DayLabels.French));
            }
            preview = new QueueDisplayBoard { Height = 540 };
        }
        panel.Children.Add(validation);
        var save = Button(panel, NativeLanguage.Text("Enregistrer"), () =>
        {
            // Message-only saves resend the latest stored style of the room, taken from the
            // refreshed `rooms` list when it is there, so that a style saved in the meantime is
            // not reverted.
            var current = rooms.FirstOrDefault(item => item.Id == room.Id) ?? room;
            // For a style save, the captured template and the last fully valid colour set are
            // sent.
            var style = messageOnly ? current.Get("displayStyle") : new
            {
                template,
                colors
            };
            Commit(HttpMethod.Put, RoomPath(room) + "/display-style",
                new { displayStyle = style, displayMessage = message.Text.Trim() },
                messageOnly ? NativeLanguage.Text("Message mis à jour.")
                    : NativeLanguage.Text("Style du grand écran mis à jour."), false);
        }, true, false);
        if (preview is not null)
        {
            var expander = new System.Windows.Controls.Expander
            {
                Header = NativeLanguage.Text("Aperçu du grand écran"), Content = preview,
                IsExpanded = true, Margin = new System.Windows.Thickness(0, 12, 0, 0)
            };
            panel.Children.Add(expander);
            // Colours are trimmed and uppercased. If any box is invalid, the save button is
            // disabled, the format message shows, and the preview is not reloaded, so it keeps the
            // last valid colours.
            Action update = () =>
            {
                var values = boxes.ToDictionary(item => item.Key,
                    item => item.Value.Text.Trim().ToUpperInvariant());
                if (!values.Values.All(IsDisplayColor))
                {
                    validation.Text = NativeLanguage.Text("Saisissez les couleurs au format #RRGGBB.");
                    validation.Visibility = System.Windows.Visibility.Visible;
                    save.IsEnabled = false;
                    return;
                }
                // The colour set is replaced only by a complete, valid set of values.
                colors = values;
                // Saving needs 4.5:1 for text and headings on the background, 4.5:1 for headings
                // on the surface, and only 2.5:1 for the accent on the surface. For example, white
                // text on a #777777 background gives about 4.48 and blocks the save.
                save.IsEnabled = DisplayContrast(colors["text"], colors["background"]) >= 4.5 &&
                    DisplayContrast(colors["primary"], colors["background"]) >= 4.5 &&
                    DisplayContrast(colors["primary"], colors["surface"]) >= 4.5 &&
                    DisplayContrast(colors["accent"], colors["surface"]) >= 2.5;
                validation.Text = save.IsEnabled ? ""
                    : NativeLanguage.Text("Augmentez le contraste des couleurs pour enregistrer ce thème.");
                validation.Visibility = validation.Text == ""
                    ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
                // The preview is built from the form's edited template, colours and message rather
                // than from stored values.
                preview.Load(DisplayData(room, template, colors, message.Text.Trim()), false, null);
                preview.SetConnection(displayConnected);
            };
            // The handlers are attached after the boxes are filled, so setup does not fire them.
            // The explicit call below sets the first validation state and preview.
            foreach (var box in boxes.Values) box.TextChanged += (_, _) => update();
            message.TextChanged += (_, _) => update();
            update();
        }
        else validation.Visibility = System.Windows.Visibility.Collapsed;
    }

    /// <summary>
    /// Seeds the dialog with the box's value when it is valid. On OK it writes uppercase "#RRGGBB"
    /// with alpha dropped, and that write fires the box's TextChanged and so the preview. A cancel
    /// leaves the box as it was. The dialog is disposed in every case.
    /// </summary>
    private static void PickDisplayColor(System.Windows.Controls.TextBox input)
    {
        var current = input.Text.Trim();
        var dialog = new System.Windows.Forms.ColorDialog { FullOpen = true };
        try
        {
            if (IsDisplayColor(current))
                dialog.Color = System.Drawing.ColorTranslator.FromHtml(current);
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                input.Text = $"#{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";
        }
        finally { dialog.Dispose(); }
    }

    private void ToggleDisplaySound(DayRow room)
    {
        // Reads the latest row so the toggle flips the currently stored value. A room that has
        // left the list is ignored.
        var refreshed = rooms.FirstOrDefault(item => item.Id == room.Id);
        if (refreshed is not null)
            SetRoomSound(refreshed.Id, !Equals(refreshed.Get("soundEnabled"), true));
    }

    /// <summary>
    /// The room's position is looked up before the work starts. When the page is busy, only a call
    /// from a board shows a notice; a call from the overview simply returns.
    /// </summary>
    private void SetRoomSound(string roomId, bool enabled,
        QueueDisplayWindow? display = null)
    {
        if (!Manage) return;
        var index = rooms.FindIndex(row => row.Id == roomId);
        if (index < 0) return;
        if (Busy)
        {
            display?.Board.ShowSoundNotice(NativeLanguage.Text("Une opération est en cours. Réessayez."));
            return;
        }
        Run(async () =>
        {
            // A board closed before the work started cancels the write.
            if (display is not null && !display.IsVisible) return;
            var body = new
            {
                soundEnabled = enabled
            };
            // The display's switch shows the write and takes no second tap until the answer is in.
            display?.SetSoundPending(true);
            DayRow room;
            try { room = new DayRow(await Write(HttpMethod.Put, RoomPath(rooms[index]) + "/sound-settings", body)); }
            finally { display?.SetSoundPending(false); }
            // The answer is the updated room. If the room vanished from the list meanwhile, it is
            // put back near its old place, clamped to the list's end. The list is then re-sorted
            // by name with the new row replacing the old one.
            if (rooms.FirstOrDefault(item => item.Id == roomId) is null)
                rooms.Insert(Math.Min(index, rooms.Count), room);
            rooms = rooms.Select(item => item.Id == room.Id ? room : item)
                .OrderBy(row => row.Text("name")).ToList();
            // After the write, the overview cards and filter, the queue tab, and every open
            // display are all refreshed from the new list.
            UpdateRooms();
            SelectQueue(focus: false);
            UpdateDisplays();
        });
    }

    /// <summary>The overview's room cards and filter follow the room list.</summary>
    private void UpdateRooms()
    {
        if (!overview) return;
        FillRoomFilter();
        RenderRooms();
    }

    /// <summary>Brings the overview back to the queue tab, moving the focus there when asked.</summary>
    private void SelectQueue(bool focus)
    {
        if (!overview || sections is null) return;
        sections.SelectedIndex = 0;
        if (focus) sections.Focus();
    }

    private void ToggleRoom(DayRow room)
    {
        // The flag is read from "enabled" with "active" as a fallback, and only the boolean true
        // counts as on. A room with neither field is therefore enabled by the toggle.
        var enabled = !Equals(room.Get("enabled") ?? room.Get("active"), true);
        var staff = RoomStaff(room).Select(person => person.Key).ToArray();
        // A full PUT replaces the room, so name, staff, sound, message and style are resent to keep
        // them unchanged.
        Commit(HttpMethod.Put, RoomPath(room),
            new { name = room.Text("name"), staff, enabled, soundEnabled = Equals(room.Get("soundEnabled"), true), displayMessage = room.Text("displayMessage"),
                displayStyle = room.Get("displayStyle") },
            enabled ? NativeLanguage.Text("Salle activée.") : NativeLanguage.Text("Salle désactivée."), true);
    }

    private System.Windows.Controls.CheckBox Check(System.Windows.Controls.StackPanel panel,
        string label, bool selected)
    {
        // The foreground is bound as a resource reference so it follows theme changes.
        var check = new System.Windows.Controls.CheckBox { Content = label, IsChecked = selected,
            Margin = new System.Windows.Thickness(0, 4, 0, 7) };
        check.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "PatientText");
        panel.Children.Add(check);
        return check;
    }

    /// <summary>
    /// Needs both Manage and STAFF_VIEW. A new room starts enabled, with sound off, no message and
    /// the "clinical" theme. The staff checkboxes and the `chosen` map, whose keys are sent as
    /// staff ids, are filled by Configure, which runs after the form is built.
    /// </summary>
    private void ManageRoom(DayRow? room)
    {
        if (!Manage || !Can("STAFF_VIEW")) return;
        var isNew = room is null;
        Form(isNew ? NativeLanguage.Text("Créer une salle") : NativeLanguage.Text("Configurer la salle"), null);
        var panel = Card(Body, null);
        var name = Input(panel, NativeLanguage.Text("Nom de la salle"),
            isNew ? "" : room!.Text("name"), false);
        name.MaxLength = 100;
        var enabled = Check(panel, NativeLanguage.Text("Salle activée"),
            isNew || Equals(room!.Get("enabled") ?? room.Get("active"), true));
        var sound = Check(panel, NativeLanguage.Text("Signal sonore à l’appel"),
            !isNew && Equals(room!.Get("soundEnabled"), true));
        var displayMessage = Input(panel, NativeLanguage.Text("Message sur le grand écran"),
            isNew ? "" : room!.Text("displayMessage"), true);
        displayMessage.MaxLength = 240;
        var existingStyle = isNew ? null : room!.Child("displayStyle");
        // Rooms with no stored template are shown as "clinical".
        var theme = existingStyle?.Text("template") ?? "clinical";
        var style = Select(panel, NativeLanguage.Text("Thème du grand écran"),
            DisplayThemes.Select(pair =>
                Pair(pair.Key, NativeLanguage.Text(pair.Value))), theme);
        panel.Children.Add(Label(NativeLanguage.Text("Responsables de la salle"), 15, true, false));
        var staffPanel = new System.Windows.Controls.StackPanel();
        panel.Children.Add(staffPanel);
        var chosen = new Dictionary<string, System.Windows.Controls.CheckBox>();
        var actions = new System.Windows.Controls.WrapPanel();
        panel.Children.Add(actions);
        var save = Button(actions, isNew ? NativeLanguage.Text("Créer la salle")
            : NativeLanguage.Text("Enregistrer les réglages"), () =>
        {
            var body = new
            {
                name = name.Text.Trim(),
                staff = chosen.Where(item => item.Value.IsChecked == true).Select(item => item.Key).ToArray(),
                enabled = enabled.IsChecked == true,
                soundEnabled = sound.IsChecked == true,
                displayMessage = displayMessage.Text.Trim(),
                // The stored style, custom colours included, is resent only while its theme stays
                // chosen; another theme is sent with no custom colours, so its own palette shows.
                displayStyle = existingStyle != null && Choice(style) == theme ? room!.Get("displayStyle") : new
                {
                    template = style.SelectedItem is KeyValuePair<string, string> item ? item.Key : "clinical",
                    colors = new Dictionary<string, string>()
                }
            };
            // New rooms are posted to the room collection; existing ones are replaced at their own
            // path.
            Commit(isNew ? HttpMethod.Post : HttpMethod.Put, isNew ? "queue/rooms" : RoomPath(room!), body,
                isNew ? NativeLanguage.Text("Salle créée.") : NativeLanguage.Text("Salle mise à jour."));
        }, true, false);
        // The button starts disabled and is handed to Configure along with the staff panel.
        save.IsEnabled = false;
        // Only existing rooms get a delete button, and it leads to a confirmation form rather than
        // deleting at once.
        if (!isNew) Button(actions, NativeLanguage.Text("Supprimer la salle"), () =>
            ConfirmDeleteRoom(room!), false, true);
        Run(() => Configure(staffPanel, save, room, isNew, chosen));
    }

    private void ConfirmDeleteRoom(DayRow room)
    {
        // The callback passed to the form reopens this room's settings.
        Form(NativeLanguage.Text("Supprimer la salle"), () => ManageRoom(room));
        var panel = Card(Body, room.Text("name"));
        panel.Children.Add(Label(NativeLanguage.Text("La suppression efface aussi les arrivées associées. Pour garder leur historique, désactivez la salle dans ses réglages."), 14, false, false));
        Button(panel, NativeLanguage.Text("Supprimer définitivement"), () =>
            Commit(HttpMethod.Delete, RoomPath(room), null, NativeLanguage.Text("Salle supprimée."), false), true, false);
    }

    /// <summary>
    /// Today's card is filled when the form opens. The month report is loaded by the button, and
    /// once automatically after today's card is filled. All dates are taken in `zone`.
    /// </summary>
    private void OpenStatistics()
    {
        Form(NativeLanguage.Text("Statistiques de la salle d’attente"), null);
        var day = Card(Body, NativeLanguage.Text("Aujourd’hui"));
        var month = Card(Body, NativeLanguage.Text("Historique mensuel"));
        var date = Date(month, "Choisir un jour du mois",
            TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, zone).ToString("yyyy-MM-dd"));
        var report = new System.Windows.Controls.StackPanel();
        Action load = () =>
        {
            // The chosen day gives the month's full range. For example, a day in February of a
            // leap year gives "-02-01" to "-02-29", from DaysInMonth.
            var value = DateTime.Parse(Iso(date), System.Globalization.CultureInfo.InvariantCulture);
            var first = $"{value:yyyy-MM}-01";
            var last = $"{value:yyyy-MM}-{DateTime.DaysInMonth(value.Year, value.Month):00}";
            Run(async () =>
            {
                var days = await List("/clinical-days?from=" + first + "&to=" + last, "days");
                var todayDate = System.TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, zone).ToString("yyyy-MM-dd");
                var chosenDay = days.FirstOrDefault(row => row.Text("date") == value.ToString("yyyy-MM-dd"));
                var current = days.FirstOrDefault(row => row.Text("date") == todayDate);
                var pending = current?.Child("pendingAppointments");
                // Today's card is rebuilt only from a month that holds today's row; any other month
                // leaves it as it is.
                if (current is not null)
                {
                    // Keeps the card's first child and drops everything after it. That includes
                    // the earlier metrics and any "no appointment" label.
                    day.Children.RemoveRange(1, day.Children.Count - 1);
                    Metric(day, NativeLanguage.Text("Attente moyenne"), Duration(current?.Child("averageWaitSeconds")), NativeLanguage.Text("rendez-vous enregistrés"));
                    Metric(day, NativeLanguage.Text("Soins moyens"), Duration(current?.Child("averageCareSeconds")), NativeLanguage.Text("durée du passage au fauteuil"));
                    Metric(day, NativeLanguage.Text("Patients en retard"), Number(pending?.Get("pastDue")), NativeLanguage.Text("heure passée, encore en attente"));
                    Metric(day, NativeLanguage.Text("Absences"), Number(current?.Get("noShowCount")), NativeLanguage.Text("marquées aujourd’hui"));
                    Metric(day, NativeLanguage.Text("Patients pris en charge"), Number(current?.Get("encounterCount")), NativeLanguage.Text("fauteuil"));
                    var details = current?.Child("rooms").List("rooms").ToList() ?? [];
                    if (details.Count > 0)
                    {
                        var roomSummary = Card(day, NativeLanguage.Text("Détail par salle"));
                        foreach (var room in details)
                            Row(roomSummary, room.Text("name"), Duration(room.Child("averageCareSeconds")),
                                NativeLanguage.Text("Soins moyens") + " — " + NativeLanguage.Text("attente : ") +
                                Duration(room.Child("averageWaitSeconds")));
                    }
                }
                report.Children.Clear();
                if (days.Count == 0) { report.Children.Add(Label(NativeLanguage.Text("Aucun jour enregistré."))); return; }
                // Only days that carry a seconds value count. The month figure is the plain mean
                // of the daily averages, not weighted by visits: days at 600 s and 1200 s give 900
                // s, shown as 15 min.
                var average = days.Select(row => row.Child("averageWaitSeconds"))
                    .Where(value => value is not null && value.Get("seconds") is not null).ToArray();
                var average2 = days.Select(row => row.Child("averageCareSeconds"))
                    .Where(value => value is not null && value.Get("seconds") is not null).ToArray();
                // Sums every room sheet's completionRate over the month and divides by the number
                // of sheets, with Math.Max keeping the divisor at least 1 for a month with no
                // sheets. Rates 0.5 and 1.0 give 0.75, shown as "75 %". A result of zero shows a
                // dash.
                var completion = days.Sum(row => row.List("rooms").Sum(item => Number(item.Get("completionRate")) ?? 0)) /
                    Math.Max(1, days.Sum(row => row.List("rooms").Count()));
                var monthCard = Card(report, NativeLanguage.Text("Mois sélectionné"));
                Metric(monthCard, NativeLanguage.Text("Attente moyenne"), average.Length == 0 ? "—" : Duration(new DayRow { Stores = { ["seconds"] = average.Average(value => Number(value!.Get("seconds")) ?? 0) } }), string.Format(System.Globalization.CultureInfo.GetCultureInfo("fr-FR"), NativeLanguage.Text("{0} jour(s) avec mesures"), average.Length));
                Metric(monthCard, NativeLanguage.Text("Soins moyens"), average2.Length == 0 ? "—" : Duration(new DayRow { Stores = { ["seconds"] = average2.Average(value => Number(value!.Get("seconds")) ?? 0) } }), string.Format(System.Globalization.CultureInfo.GetCultureInfo("fr-FR"), NativeLanguage.Text("{0} jour(s) avec soins enregistrés"), average2.Length));
                Metric(monthCard, NativeLanguage.Text("Jours clos"), completion == 0 ? "—" : Math.Round(completion * 100) + " %", NativeLanguage.Text("rendez-vous des salles concluent avec une issue"));
                // ISO date strings sort chronologically, so the newest day comes first.
                foreach (var item in days.OrderByDescending(row => row.Text("date")))
                {
                    var sheets = item.List("rooms").ToArray();
                    Row(report, item.Text("date"),
                        NativeLanguage.Text($"{Number(item.Get("encounterCount"))} soin(s), {Number(item.Get("noShowCount"))} absence(s)"),
                        string.Join(" · ", sheets.Select(sheet => sheet.Text("name") + " " +
                            Duration(sheet.Child("averageCareSeconds")))));
                }
            }, error => { Loaded(day, error); Loaded(report, error); });
        };
        Button(month, NativeLanguage.Text("Afficher le mois"), load, false, false);
        month.Children.Add(report);
        // The first load below covers today's month. When today's row exists, the card filled here
        // is then rebuilt from the month data.
        Run(async () =>
        {
            var displayNow = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, zone);
            var today = displayNow.ToString("yyyy-MM-dd");
            var currentDay = await List("/clinical-days?from=" + today + "&to=" + today, "days");
            var existing = currentDay.FirstOrDefault(row => row.Text("date") == today);
            var waiting = existing?.Child("pendingAppointments");
            if (existing is null)
            {
                day.Children.Add(Label(NativeLanguage.Text("Aucun rendez-vous n’est encore enregistré pour la journée prévue aujourd’hui.")));
            }
            else
            {
                Metric(day, NativeLanguage.Text("Attente moyenne"), Duration(existing.Child("averageWaitSeconds")), NativeLanguage.Text("depuis l’heure du rendez-vous jusqu’au fauteuil"));
                Metric(day, NativeLanguage.Text("Soins moyens"), Duration(existing.Child("averageCareSeconds")), NativeLanguage.Text("durée du passage au fauteuil"));
                Metric(day, NativeLanguage.Text("Patients en retard"),
                    Number(waiting?.Get("pastDue")), NativeLanguage.Text("heure prévue de rendez-vous dépassée"));
                Metric(day, NativeLanguage.Text("Absences"),
                    Number(existing.Get("noShowCount")), NativeLanguage.Text("marquées aujourd’hui"));
                Metric(day, NativeLanguage.Text("Patients pris en charge"), Number(existing.Get("encounterCount")), NativeLanguage.Text("fauteuil"));
                var details = existing.Child("rooms").List("rooms").ToList();
                if (details.Count > 0)
                {
                    var rooms = Card(day, NativeLanguage.Text("Détail par salle"));
                    foreach (var room in details)
                        Row(rooms, room.Text("name"), Duration(room.Child("averageCareSeconds")),
                            NativeLanguage.Text("Soins moyens") + " — " + NativeLanguage.Text("attente : ") +
                            Duration(room.Child("averageWaitSeconds")));
                }
            }
            // load runs last, so the month's rebuild of today's card follows this first fill
            // rather than racing it.
            load();
        });
    }

    /// <summary>
    /// The leading slash is trimmed before Read, and Rows extracts the list held under `field`.
    /// </summary>
    private async Task<List<DayRow>> List(string path, string field) => Rows(await Read(path.TrimStart('/')), field);

    /// <summary>A count or measure as a number; a missing one is null.</summary>
    private static decimal? Number(object? value) =>
        value is null ? null : Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>A measure in seconds shown in whole minutes, as every wait here; none shows a dash.</summary>
    private static string Duration(DayRow? measure)
    {
        // Rounds half away from zero: 90 s is 1.5 minutes and shows "2 min", while 89 s shows "1
        // min".
        var seconds = measure is null ? null : Number(measure.Get("seconds"));
        return seconds is null ? "—" : Number(Math.Round(seconds.Value / 60, MidpointRounding.AwayFromZero)) + NativeLanguage.Text(" min");
    }

    /// <summary>A statistics box: the value above its title and what it counts.</summary>
    private void Metric(Panel parent, string title, object? value, string note) =>
        Metric(parent, Join(title, note)).Text = value is decimal number ? Number(number) : value as string ?? "—";

    /// <summary>
    /// Shows the value and its detail joined as one fact under the title.
    /// </summary>
    private void Row(Panel parent, string title, string value, string detail) => Fact(parent, title, Join(value, detail));

    /// <summary>Runs the work; a failure is handed to <paramref name="failed"/> instead of the notice.</summary>
    private void Run(Func<Task> work, Action<Exception> failed) => Run(async () =>
    {
        // Unauthorized and cancelled work passes through to the outer Run's own handling. Every
        // other failure goes only to `failed`.
        try { await work(); }
        catch (Exception error) when (error is not UnauthorizedAccessException && error is not OperationCanceledException) { failed(error); }
    });

    /// <summary>
    /// `new` hides the inherited Loaded member. It appends a muted label with the failure text,
    /// using "Statistiques indisponibles" as the default message.
    /// </summary>
    private new void Loaded(Panel panel, Exception error) =>
        panel.Children.Add(Label(Failure(error, NativeLanguage.Text("Statistiques indisponibles")), 13, muted: true));
}
