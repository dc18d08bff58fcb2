/*
 * Repaints a waiting-room queue board from its data and theme, and builds the drawer used to
 * transfer a patient. Render picks the colours, derives brushes from them, fills the header, call
 * panel, consultation panel, queue and footer in that order, and finishes with ArrangeBoard.
 * RenderQueue rebuilds the queue list in time order and keeps the scroll position across the
 * rebuild. On the page side, OpenTransfer fills the drawer through ShowDrawer and only then adds
 * its button through Footer, so the button sits below the fields. RunDrawerTask clears the drawer
 * error before running work and shows any failure there.
 */
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Windows.Input;
using System.Linq;
using System.Windows.Media;
using System.Threading;
using System.Threading.Tasks;

namespace CyteRel.Native;

/// <summary>Waiting room reception and display workflow.</summary>
public sealed partial class WaitingRoomView : CabinetPage {

    /// <summary>Patient queue board for the waiting-room display.</summary>
    private sealed partial class QueueDisplayBoard : Grid {

        private void Render() {
            // Copied into a new dictionary so the dark-mode overrides below never change
            // data.Colors itself.
            Dictionary<string, string> colors = new(data.Colors);
            if (dark) {
                Dictionary<string, string> night = Palette("midnight");
                colors["background"] = night["background"];
                colors["surface"] = night["surface"];
            }
            SolidColorBrush panel = DisplayBrush(colors["surface"]);
            // Foreground colours go through LegibleColor together with the surface colour, because
            // text is drawn on the panels rather than on the page background.
            SolidColorBrush primary = DisplayBrush(LegibleColor(colors["primary"], colors["surface"]));
            SolidColorBrush text = DisplayBrush(LegibleColor(colors["text"], colors["surface"]));
            SolidColorBrush accent = DisplayBrush(LegibleColor(colors["accent"], colors["surface"]));
            // The frame is the accent RGB at alpha 70 of 255, roughly 27% opacity.
            SolidColorBrush frame = new(Color.FromArgb(70, accent.Color.R, accent.Color.G, accent.Color.B));

            Background = DisplayBrush(colors["background"]);
            foreach (Border area in new[] { header, callPanel, consultation, queuePanel, footer }) area.Background = panel;
            header.BorderBrush = frame;
            // The "ocean" template gets a 4px top bar, "plum" gets a 4px left bar, and any other
            // template gets a 1px border on every side.
            header.BorderThickness = data.Template == "ocean" ? new Thickness(0, 4, 0, 0) :
                data.Template == "plum" ? new Thickness(4, 0, 0, 0) : new Thickness(1);
            // The identity panel is cleared before anything is added, so repeated renders never
            // duplicate children; roomName is a reused element that is added back each time.
            identity.Children.Clear();
            identity.Children.Add(Caption(NativeLanguage.Text("SALLE D’ATTENTE"), accent, 12, true));
            roomName.Text = data.Room;
            roomName.Foreground = primary;
            identity.Children.Add(roomName);
            if (data.Staff != "") identity.Children.Add(Caption(data.Staff, text, 15));
            clock.Foreground = primary;

            foreach (Button button in controls.Children) ColorButton(button, primary, panel, frame);
            call.Children.Clear();

            // Whether someone is called decides the whole call panel: a 2px accent border, the
            // called name and the room, or otherwise a 1px frame and the idle texts.
            bool called = data.Called != null;
            callPanel.BorderBrush = called ? accent : frame;
            callPanel.BorderThickness = new Thickness(called ? 2 : 1);
            call.Children.Add(Caption(called ? NativeLanguage.Text("PATIENT APPELÉ") : NativeLanguage.Text("APPEL EN SALLE"), accent, 13, true));
            callName.Text = called ? DisplayName(data.Called!) : NativeLanguage.Text("Aucun appel en cours");
            callName.Foreground = primary;
            call.Children.Add(callName);
            call.Children.Add(Caption(called ? NativeLanguage.Text("Merci de vous présenter auprès de l’assistante.") : NativeLanguage.Text("Nous vous appellerons dès que possible."), text, 16));
            // Uses the called row's room and falls back to the board's room when that room is
            // empty.
            if (called) call.Children.Add(Caption("↗ " + (data.Called!.Room == "" ? data.Room : data.Called.Room), primary, 17, true));
            // A polite live region lets screen readers announce a new called name without
            // interrupting.
            AutomationProperties.SetLiveSetting(callName, AutomationLiveSetting.Polite);

            // A fresh StackPanel replaces the previous consultation content on each render.
            StackPanel currentPanel = new();
            consultation.Child = currentPanel;
            currentPanel.Children.Add(Caption(NativeLanguage.Text("EN CONSULTATION"), accent, 12, true));
            currentPanel.Children.Add(Caption(data.Current == null ? NativeLanguage.Text("Aucune consultation en cours") : DisplayName(data.Current), primary, RoomGap, true));
            // The count covers only waiting rows, while the list below also shows reserved rows.
            queueCount.Text = Number(data.Waiting.Count);
            queueCount.Foreground = primary;
            queueTitle.Foreground = primary;
            RenderQueue(primary, text, accent, panel, frame);

            messageBanner.BorderBrush = frame;
            message.SetMessage(data.Message, primary);
            // The banner is hidden when the message is null, empty or whitespace.
            messageBanner.Visibility = string.IsNullOrWhiteSpace(data.Message) ? Visibility.Collapsed : Visibility.Visible;

            notice.Foreground = sound.Foreground = soundNotice.Foreground = connection.Foreground = text;
            sound.Text = data.Sound ? NativeLanguage.Text("Son activé") : NativeLanguage.Text("Son désactivé");
            // Connection state and clock are refreshed after the brushes are set, then the board
            // is laid out.
            SetConnection(connected);
            UpdateClock();
            ArrangeBoard();
        }

        private void RenderQueue(Brush primary, Brush text, Brush accent, Brush surface, Brush outline) {
            // The offset is saved before the list is cleared and restored at the end, so a refresh
            // does not lose the reader's place.
            double offset = queueScroll.VerticalOffset;
            queueItems.Children.Clear();
            checkInButtons.Clear();
            // Reserved rows are dated by startAt and waiting rows by checkedInAt, then merged by
            // that date. Example: a reservation at 09:30 and a check-in at 09:10 become 01 for the
            // waiting row and 02 for the reservation. Rows with no date sort first.
            var rows = data.Reserved.Select(row => new { Row = row, Waiting = false, Date = DisplayDate(row, "startAt") })
                .Concat(data.Waiting.Select(row => new { Row = row, Waiting = true, Date = DisplayDate(row, "checkedInAt") }))
                .OrderBy(item => item.Date).ToList();
            for (int index = 0; index < rows.Count; index++) {
                DayRow row = rows[index].Row;
                bool waiting = rows[index].Waiting;
                DockPanel card = new();
                Border item = new() {
                    BorderBrush = outline,
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Padding = new Thickness(4, 9, 8, 9),
                    Margin = new Thickness(0, 0, 8, 0),
                    Child = card
                };
                queueItems.Children.Add(item);

                // The position is numbered from 1 with two digits: index 0 shows "01" and index 11
                // shows "12".
                TextBlock position = Caption((index + 1).ToString("00", NativeLanguage.Culture), accent, 16, true);
                position.Margin = new Thickness(0, 5, 10, 0);
                card.Children.Add(position);
                // Only reserved rows get a check-in button, and only when a checkIn callback
                // exists. Waiting rows with a priority above zero get an urgent badge instead.
                // Reserved rows never get a badge.
                if (!waiting && checkIn != null) {
                    // The row is declared inside the loop, so each button's lambda confirms its
                    // own row.
                    Action confirm = () => checkIn(row);
                    Button action = ActionButton(NativeLanguage.Text("Je suis arrivé"), confirm);
                    // The button carries the row id and is recorded in checkInButtons, which is
                    // cleared at the start of every rebuild.
                    action.Tag = row.Id;
                    AutomationProperties.SetName(action, NativeLanguage.Text("Confirmer l’arrivée de ") + DisplayName(row));
                    action.Margin = new Thickness(6, 0, 0, 0);
                    action.VerticalAlignment = VerticalAlignment.Center;
                    ColorButton(action, primary, surface, outline);
                    checkInButtons.Add(action);
                    // Docked right before it is added; the details panel, added last, fills the
                    // remaining width.
                    DockPanel.SetDock(action, Dock.Right);
                    card.Children.Add(action);
                } else if (waiting && row.Number("priority") > 0) {
                    StackPanel badges = new() { VerticalAlignment = VerticalAlignment.Center };
                    DockPanel.SetDock(badges, Dock.Right);
                    card.Children.Add(badges);
                    AddUrgentBadge(badges);
                }

                StackPanel details = new();
                card.Children.Add(details);
                details.Children.Add(Caption(DisplayName(row), primary, RoomGap, true));
                // The time is converted into data.Zone and shown as HH:mm, or left empty when the
                // row has no date.
                string time = rows[index].Date is { } scheduled ? TimeZoneInfo.ConvertTime(scheduled, data.Zone).ToString("HH:mm", NativeLanguage.Culture) : "";
                details.Children.Add(Caption(Join([waiting ? NativeLanguage.Text("Arrivé") : NativeLanguage.Text("Réservé"), time]), text, 13));
                // The estimated wait appears only for waiting rows where the field is present.
                if (waiting && row.Get("estimatedWaitMinutes") != null) details.Children.Add(Caption(NativeLanguage.Text("Attente estimée · ") + row.Text("estimatedWaitMinutes") + NativeLanguage.Text(" min"), text, 13));
            }
            if (rows.Count == 0) queueItems.Children.Add(Caption(NativeLanguage.Text("Aucun patient en attente."), text, 17));
            // Reapplies the current checking-in state to the newly built buttons.
            SetCheckingIn(CheckingIn);
            queueScroll.ScrollToVerticalOffset(offset);
        }

        private static TextBlock Caption(string caption, Brush color, double size, bool strong = false) {
            TextBlock text = Label(caption, size, strong);
            text.Foreground = color;
            return text;
        }

        /// <summary>
        /// The 1px transparent border reserves its thickness, so giving it a visible brush later
        /// does not shift the layout.
        /// </summary>
        private static Border PanelFrame() {
            return new Border {
                CornerRadius = new CornerRadius(15), BorderThickness = new Thickness(1),
                BorderBrush = Brushes.Transparent
            };
        }

        private Button ActionButton(string caption, Action action) {
            Button button = new() {
                Content = caption, ContentTemplate = buttonText, Padding = new Thickness(9, 5, 9, 5),
                MinHeight = 36
            };
            button.Click += (_, _) => action();
            return button;
        }

        private static void ColorButton(Button button, Brush primary, Brush surface, Brush outline) {
            button.Foreground = primary;
            button.Background = surface;
            button.BorderBrush = outline;
        }

        /// <summary>
        /// The board is laid out again whenever its size changes.
        /// </summary>
        private void BoardSizeChanged(object sender, SizeChangedEventArgs e) {
            ArrangeBoard();
        }
    }

    /// <summary>Runs drawer work and shows its failure in the drawer.</summary>
    private async Task RunDrawerTask(Func<Task> work) {
        // The token is captured before the work starts. Failures are not shown in the drawer when
        // the page's token is cancelled, when the error is an UnauthorizedAccessException, or when
        // there is no drawerNotice; in those cases the exception propagates.
        CancellationToken token = Token;
        // Clears any error left from an earlier attempt.
        ShowDrawerError("");
        try {
            await work();
        } catch (Exception exception) when (!(exception is UnauthorizedAccessException) && !token.IsCancellationRequested && drawerNotice != null) {
            // An OperationCanceledException that did not come from the page token, such as an HTTP
            // timeout, is shown as a slow-service message.
            ShowDrawerError(exception is OperationCanceledException
                ? NativeLanguage.Text("Le service local met trop de temps à répondre.")
                : exception.Message);
        }
    }

    private async Task OpenTransfer(DayRow entry) {
        ComboBox target = Combo();
        IEnumerable<KeyValuePair<string, string>> rooms = RoomTransferOptions(entry);
        // Staff members are added only with STAFF_VIEW. They must be active, must not be the row's
        // current staff member, and must not have onLeave equal to boolean true.
        if (Can("STAFF_VIEW")) {
            List<DayRow> people = DayRow.List(await Read("staff-members"));
            rooms = rooms.Concat(people.Where(member => member.Status == "active" && member.Id != entry.Text("staffMemberId") && !Equals(member.Get("onLeave"), true))
                .Select(member => Pair(member.Id, member.Name)));
        }
        // An empty-keyed placeholder comes first. Other empty keys are dropped, a duplicate key
        // keeps its first entry (rooms come before staff), and the list is sorted by display name.
        target.ItemsSource = new[] { Pair("", NativeLanguage.Text("Choisir un praticien"))
            }.Concat(rooms.Where(item => item.Key != "").GroupBy(item => item.Key).Select(group => group.First())
            .OrderBy(item => item.Value)).ToList();
        target.SelectedIndex = 0;
        TextBox reason = LargeText("");
        ShowDrawer(NativeLanguage.Text("Transférer le patient"), 1.0,
            (HorizontalAlignment.Left, NativeLanguage.Text("Destination"), target),
            (HorizontalAlignment.Stretch, NativeLanguage.Text("Motif du transfert"), reason));
        // Footer runs after ShowDrawer so the button lands below the fields. An empty choice shows
        // an error and no transition is made.
        Footer(Action(NativeLanguage.Text("Transférer"), () => {
            if (Choice(target) == "") { ShowDrawerError(NativeLanguage.Text("Choisissez un praticien.")); return; }
            Transition(entry, new { action = "transfer", toStaffMemberId = Choice(target), reason = reason.Text.Trim() }, NativeLanguage.Text("Patient transféré."));
        }, true));
    }

    private ComboBox Combo() {
        // Display and value paths match the KeyValuePair items used as ItemsSource.
        ComboBox box = new() { DisplayMemberPath = "Value", SelectedValuePath = "Key", Margin = new Thickness(0, 0, 0, 8) };
        box.SetResourceReference(StyleProperty, "DashSelect");
        return box;
    }

    private TextBox LargeText(string value) {
        // Multi-line input, capped at 240 characters.
        TextBox box = new() { Text = value, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 90, MaxLength = 240, VerticalContentAlignment = VerticalAlignment.Top };
        box.SetResourceReference(StyleProperty, "DrawerInput");
        return box;
    }

    /// <summary>Opens the action drawer, <paramref name="width"/> times its usual width, with one captioned field per entry.</summary>
    private void ShowDrawer(string title, double width, params (HorizontalAlignment Alignment, string Caption, FrameworkElement Field)[] fields) {
        OpenActionDrawer(title);
        ((FrameworkElement)actionDrawer.Children[1]).MaxWidth = 460 * width;
        foreach (var (alignment, caption, field) in fields) {
            drawerFields.Children.Add(Label(caption, 13, false, true));
            field.HorizontalAlignment = alignment;
            drawerFields.Children.Add(field);
        }
        // Focus goes to the first field so typing can start at once.
        if (fields.Length > 0) FocusDrawerControl(fields[0].Field);
    }

    /// <summary>The drawer's action goes below its fields.</summary>
    private void Footer(Button action) {
        drawerFields.Children.Add(action);
    }

    private Button Action(string caption, Action click, bool primary) {
        return Button(null, caption, click, primary);
    }
}
