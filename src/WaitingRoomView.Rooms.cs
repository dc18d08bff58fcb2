/*
 * Builds the waiting room's queue view and its appointments list from the loaded rows. RenderRooms
 * filters queue entries by the search text and the state filter, then hands each shown room's
 * matching entries to RoomCard. Entries whose room id matches no room go into one extra card, and
 * ArrangeRooms then places the cards in one or two columns. RoomCard and EntryRow draw through the
 * local Label, Button, Badge and MenuAction wrappers and attach a "⋯" button to each menu through
 * Options. RenderAppointments lists today's appointments with an arrival action, and server writes
 * go through Commit, which does nothing unless Manage is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Media;
using System.Speech.Synthesis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace CyteRel.Native
{
    public sealed partial class WaitingRoomView : CabinetPage
    {
        /// <summary>
        /// Holds the four portrait kind strings; the default HashSet comparer matches them
        /// case-sensitively.
        /// </summary>
        private static readonly HashSet<string> PortraitKinds = new HashSet<string> { "man", "woman", "boy", "girl" };
        /// <summary>
        /// Six theme keys, each paired with its French caption.
        /// </summary>
        private static readonly KeyValuePair<string, string>[] DisplayThemes = new[]
        {
            Pair("clinical", "Cabinet"), Pair("ocean", "Océan"), Pair("sage", "Sauge"),
            Pair("sand", "Sable"), Pair("midnight", "Minuit"), Pair("plum", "Prune")
        };
        /// <summary>
        /// Six palettes, as many as DisplayThemes has entries, each with five hex colours, as many
        /// as ColorNames has names; the fifth row inverts the others, with a dark background and
        /// light primary and text.
        /// </summary>
        private static readonly string[][] Palettes =
        {
            new[] { "#F3F7F8", "#FFFFFF", "#003C57", "#23816F", "#334155" },
            new[] { "#EDF5FA", "#FFFFFF", "#143D59", "#23769D", "#334155" },
            new[] { "#F1F4EE", "#FCFDF9", "#344B3C", "#4B7660", "#3C4940" },
            new[] { "#F6F2EB", "#FFFCF7", "#59432E", "#926332", "#51473D" },
            new[] { "#101E2B", "#1B2D3C", "#F1F7FA", "#8DDBC7", "#CEDDE5" },
            new[] { "#F4F0F6", "#FFFCFF", "#51385F", "#815D92", "#55475D" }
        };
        private static readonly string[] ColorNames = { "background", "surface", "primary", "accent", "text" };
        /// <summary>
        /// Built from the method name so PATCH requests use the same HttpMethod type as the static
        /// Post used below.
        /// </summary>
        private static readonly HttpMethod Patch = new HttpMethod("PATCH");
        /// <summary>
        /// Pairs each status code that this file compares against entry.Status ("waiting",
        /// "called", "in_care", "no_show") with its caption.
        /// </summary>
        private static readonly KeyValuePair<string, string>[] States =
        {
            Pair("waiting", "En attente"), Pair("called", "Appelé"), Pair("in_care", "En soin"),
            Pair("completed", "Terminé"), Pair("no_show", "Absent"), Pair("cancelled", "Annulé")
        };
        /// <summary>
        /// Open rooms take a colour by their index in rooms modulo six, so the seventh room reuses
        /// the first colour.
        /// </summary>
        private static readonly string[] RoomAccents = { "#35A28B", "#3B82F6", "#8B5CF6", "#F59E0B", "#E11D48", "#0EA5E9" };
        /// <summary>
        /// Plain data holder: room and staff text, template and message, colours by name, a time
        /// zone, the called and current rows, the waiting and reserved lists and a sound flag.
        /// </summary>
        private sealed class DisplaySnapshot
        {
            internal string Room, Staff, Template, Message;
            internal Dictionary<string, string> Colors;
            internal TimeZoneInfo Zone;
            internal DayRow Called, Current;
            internal List<DayRow> Waiting, Reserved;
            internal bool Sound;
        }
        private sealed partial class QueueDisplayWindow : Window
        {
            internal readonly QueueDisplayBoard Board = new QueueDisplayBoard();
            /// <summary>
            /// Ticks once per second.
            /// </summary>
            private readonly DispatcherTimer clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            private readonly Button fullscreen, theme, soundSwitch;
            private readonly HashSet<string> announced = new HashSet<string>();
            private readonly QueueCallAudio audio;
            private bool dark, fullScreen, soundEnabled, writingSound;
            private WindowState previousWindowState;
        }
        private void RenderRooms()
        {
            // Nothing is drawn until the room panel exists.
            if (roomContent == null) { return; }
            roomContent.Children.Clear();
            // Before the first refresh only a placeholder is shown, still passed through
            // ArrangeRooms so stale row and column definitions are reset for a single child.
            if (fingerprint == null) {
                roomContent.Children.Add(Label(NativeLanguage.Text("La file s’affichera après l’actualisation."), 13, label: true));
                ArrangeRooms(roomContent, roomContent.ActualWidth);
                return;
            }
            // The search term and each entry's joined patient, practitioner and room text both
            // pass through Clean, so the Contains test compares like with like.
            var term = Clean(query);
            // An empty stateFilter or an empty term disables that half of the test.
            var filtered = entries.Where(entry =>
                (stateFilter == "" || entry.Status == stateFilter)
                && (term.Length == 0 || Clean(Join(entry.Patient, entry.Practitioner, entry.Room)).Contains(term))).ToList();
            // Every room passing the room filter gets a card, even with no matching entries, so
            // empty rooms still appear.
            foreach (var room in rooms.Where(row => roomFilter == "" || row.Id == roomFilter))
                RoomCard(roomContent, room, filtered.Where(entry => entry.Text("roomId") == room.Id));
            // Entries pointing at no known room, including an empty roomId, are gathered only when
            // all rooms are shown; with a room filter they are hidden.
            if (roomFilter == "") {
                var absent = filtered.Where(entry => !rooms.Any(room => room.Id == entry.Text("roomId"))).ToList();
                if (absent.Count > 0) { RoomCard(roomContent, null, absent); }
            }
            // Reached only when no room passes the filter and no orphan card was added.
            if (roomContent.Children.Count == 0) { roomContent.Children.Add(Label(NativeLanguage.Text("Aucune salle configurée."), 14, label: true)); }
            ArrangeRooms(roomContent, roomContent.ActualWidth);
        }
        private static void ArrangeRooms(Grid grid, double width)
        {
            // Two columns need more than one card and at least 642 pixels; for example five cards
            // at 800 wide give two columns and (5 + 1) / 2 = 3 rows.
            var columns = grid.Children.Count > 1 && width >= 642 ? 2 : 1;
            var rows = (grid.Children.Count + columns - 1) / columns;
            // Three column definitions in the two-column case, content, RoomGap spacer and
            // content, otherwise one.
            var gaps = columns * 2 - 1;
            // Definitions are rebuilt only when their count changes, so repeated layouts at the
            // same shape leave them alone.
            if (grid.ColumnDefinitions.Count != gaps) {
                grid.ColumnDefinitions.Clear();
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                if (columns == 2) {
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(RoomGap) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition());
                }
            }
            if (grid.RowDefinitions.Count != rows) {
                grid.RowDefinitions.Clear();
                for (var index = 0; index < rows; index++) { grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); }
            }
            // Children fill row by row; with two columns the fourth card (index 3) goes to row 1,
            // column 2, skipping spacer column 1.
            for (var index = 0; index < grid.Children.Count; index++) {
                Grid.SetRow(grid.Children[index], index / columns);
                Grid.SetColumn(grid.Children[index], index % columns * 2);
            }
        }
        private void RoomCard(Panel parent, DayRow room, IEnumerable<DayRow> matching)
        {
            // Materialised once because the list is counted and enumerated again below.
            var entries = matching.ToList();
            var name = room == null ? NativeLanguage.Text("Sans salle attribuée") : room.Text("name");
            var open = room != null && IsOpen(room);
            // Closed rooms and the orphan card use a neutral grey; the IndexOf lookup runs only
            // for an open, non-null room.
            var accent = (Color)ColorConverter.ConvertFromString(open ? RoomAccents[rooms.IndexOf(room) % RoomAccents.Length] : "#94A3B8");
            var panel = new DockPanel();
            // The shell is attached to the parent first; its content is filled in afterwards.
            var shell = new Border { Style = (Style)FindResource("DashCard"), Child = panel, CornerRadius = new CornerRadius(14), Margin = new Thickness(0, 0, 0, RoomGap) };
            parent.Children.Add(shell);
            var body = new StackPanel();
            // Header band: the accent as a three-pixel top border and, at alpha 19 of 255, as a
            // faint tint.
            var card = new Border
            {
                Child = body,
                CornerRadius = new CornerRadius(13, 13, 0, 0),
                Background = new SolidColorBrush(Color.FromArgb(19, accent.R, accent.G, accent.B)),
                BorderBrush = new SolidColorBrush(accent),
                BorderThickness = new Thickness(0, 3, 0, 0),
                Padding = new Thickness(18, 13, 16, 14)
            };
            DockPanel.SetDock(card, Dock.Top);
            panel.Children.Add(card);
            var header = new DockPanel();
            body.Children.Add(header);
            var actionColumn = new StackPanel { VerticalAlignment = VerticalAlignment.Top };
            DockPanel.SetDock(actionColumn, Dock.Right);
            header.Children.Add(actionColumn);
            // The orphan card has no menu; a room's menu items depend on permissions, and the "⋯"
            // button appears only when at least one item was added.
            if (room != null) {
                var actions = new ContextMenu();
                if (Can("QUEUE_ASSIGN")) { MenuAction(actions, NativeLanguage.Text("Afficher sur écran"), () => OpenDisplay(room)); }
                if (Manage) {
                    // The caption reflects the current soundEnabled value, which counts as on only
                    // when it is the boolean true.
                    MenuAction(actions, Equals(room.Get("soundEnabled"), true) ? NativeLanguage.Text("Désactiver le son") : NativeLanguage.Text("Activer le son"), () => ToggleDisplaySound(room));
                    MenuAction(actions, NativeLanguage.Text("Style du grand écran"), () => EditDisplay(room, false));
                    MenuAction(actions, NativeLanguage.Text("Message défilant"), () => EditDisplay(room, true));
                    // Enabling or disabling is offered only for a room with at least one staff
                    // member.
                    if (RoomStaff(room).Any()) { MenuAction(actions, Equals(room.Get("enabled") ?? room.Get("active"), true) ? NativeLanguage.Text("Désactiver la salle") : NativeLanguage.Text("Activer la salle"), () => ToggleRoom(room)); }
                    if (Can("STAFF_VIEW")) { MenuAction(actions, NativeLanguage.Text("Configurer"), () => ManageRoom(room)); }
                }
                if (actions.Items.Count > 0) { Options(actionColumn, actions, NativeLanguage.Text("Options de ") + name); }
            }
            header.Children.Add(Label(name, 21, true));
            if (room != null) {
                var state = new WrapPanel { Margin = new Thickness(0, 3, 0, 5) };
                body.Children.Add(state);
                Badge(state, open ? NativeLanguage.Text("Disponible") : NativeLanguage.Text("Indisponible"), open);
                // Counts waiting entries over the full, unfiltered entries list, so the figure
                // ignores the search and state filters.
                var waiting = Label(Number(this.entries.Count(entry => entry.Text("roomId") == room.Id && entry.Status == "waiting")) + NativeLanguage.Text(" en attente"), 13, true, true);
                waiting.Margin = new Thickness(10, 0, 0, 0);
                waiting.VerticalAlignment = VerticalAlignment.Center;
                state.Children.Add(waiting);
                var staff = string.Join(", ", RoomStaff(room).Select(pair => pair.Value));
                // The closure reason is shown only while the room is closed; the staff names
                // always are.
                var detail = Join(open ? "" : room.Text("reason"), staff);
                if (detail != "") { body.Children.Add(Label(detail, 13, label: true)); }
            }
            var rows = new StackPanel { Margin = new Thickness(14, 14, 14, 14) };
            panel.Children.Add(rows);
            // With nothing to list, the chair picture appears only when the room has no active
            // entry at all; the text then tells apart entries hidden by filters from a truly empty
            // queue.
            if (entries.Count == 0) {
                rows.VerticalAlignment = VerticalAlignment.Center;
                if (room == null || !this.entries.Any(entry => entry.Text("roomId") == room.Id && Active(entry))) { rows.Children.Add(EmptyRoomChair()); }
                var empty = Label(room != null && this.entries.Any(entry => entry.Text("roomId") == room.Id && Active(entry)) ? NativeLanguage.Text("Aucun patient ne correspond aux filtres.") : NativeLanguage.Text("Aucun patient dans cette file."), 13, label: true);
                empty.Margin = new Thickness(4, 6, 4, 7);
                empty.TextAlignment = TextAlignment.Center;
                rows.Children.Add(empty);
            }
            else { foreach (var entry in entries.OrderBy(row => Active(row) ? 0 : 1)) { EntryRow(rows, entry); } }
        }
        /// <summary>
        /// Reads "enabled" and falls back to "active" only when enabled is null; only a boxed
        /// boolean true counts as open, so a string "true" does not.
        /// </summary>
        private static bool IsOpen(DayRow room) { return Equals(room.Get("enabled") ?? room.Get("active"), true); }
        private static IEnumerable<KeyValuePair<string, string>> RoomStaff(DayRow room)
        {
            // A non-empty staffMembers array wins; otherwise a single staffMemberId is paired with
            // the room's Practitioner text, and an empty id yields no staff.
            var many = room.Get("staffMembers") as object[];
            if (many != null && many.Length > 0) { return DayRow.List(many).Select(row => Pair(row.Id, row.Text("name"))); }
            var member = room.Text("staffMemberId");
            return member == "" ? new KeyValuePair<string, string>[0] : new[] { Pair(member, room.Practitioner) };
        }
        private void EntryRow(Panel parent, DayRow entry)
        {
            // No-show entries are drawn with the absent surface and text resources throughout.
            var absent = entry.Status == "no_show";
            var card = new StackPanel();
            var shell = new Border { Child = card, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(11), Padding = new Thickness(13, 10, 13, 11), Margin = new Thickness(0, 0, 0, 9) };
            shell.SetResourceReference(Border.BorderBrushProperty, "PatientBorder");
            shell.SetResourceReference(Border.BackgroundProperty, absent ? "QueueAbsentSurface" : "PatientBackground");
            parent.Children.Add(shell);
            var row = new DockPanel();
            card.Children.Add(row);
            var actionColumn = new StackPanel { VerticalAlignment = VerticalAlignment.Top };
            DockPanel.SetDock(actionColumn, Dock.Right);
            row.Children.Add(actionColumn);
            // The menu always holds at least the history item, so every entry gets an options
            // button below.
            ContextMenu actions = new ContextMenu();
            MenuAction(actions, NativeLanguage.Text("Historique"), () => OpenHistory(entry));
            var avatar = PatientAvatar(entry.Text("avatarKind"), absent);
            DockPanel.SetDock(avatar, Dock.Left);
            row.Children.Add(avatar);
            var details = new StackPanel { Margin = new Thickness(0, 0, 7, 0) };
            row.Children.Add(details);
            // The name opens the patient only with PATIENT_VIEW and a patient id; the click also
            // does nothing while OpenPatient is null.
            if (Can("PATIENT_VIEW") && entry.Text("patientId") != "") {
                var name = Button(details, entry.Patient, () => { if (OpenPatient != null) { OpenPatient(entry.Text("patientId")); } }, label: true);
                name.FontSize = 16; name.Padding = new Thickness(1, 2, 1, 2); name.Margin = new Thickness(0);
                name.MinHeight = 34;
                name.ContentTemplate = (DataTemplate)FindResource("QueueButtonText");
                name.SetResourceReference(Control.ForegroundProperty, absent ? "QueueAbsentText" : "PatientText");
            } else {
                var name = Label(entry.Patient, 16, true); if (absent) { name.SetResourceReference(TextBlock.ForegroundProperty, "QueueAbsentText"); }
                details.Children.Add(name);
            }
            var meta = new WrapPanel { Margin = new Thickness(0, 3, 0, 5) };
            details.Children.Add(meta);
            // Called and in-care states use the accent style, no-show the absent style.
            Badge(meta, State(entry.Status), entry.Status == "called" || entry.Status == "in_care", absent);
            var source = entry.Text("source");
            var arrived = Time(entry, "checkedInAt", "HH:mm");
            // The estimate shows only for waiting entries that carry a non-null
            // estimatedWaitMinutes.
            var wait = entry.Status == "waiting" && entry.Get("estimatedWaitMinutes") != null ? NativeLanguage.Text("Attente estimée ") + entry.Text("estimatedWaitMinutes") + NativeLanguage.Text(" min") : "";
            // Arrival source "qr_sms" reads as QR, "sms_link" as SMS, and any other value,
            // including empty, as reception.
            var detail = Label(Join(arrived == "" ? "" : NativeLanguage.Text("Arrivée à ") + arrived, entry.Practitioner, source == "qr_sms" ? NativeLanguage.Text("Arrivée par QR") : source == "sms_link" ? NativeLanguage.Text("Arrivée par SMS") : NativeLanguage.Text("Accueil"), wait), 13, label: true);
            if (absent) { detail.SetResourceReference(TextBlock.ForegroundProperty, "QueueAbsentText"); }
            card.Children.Add(detail);
            // Only managers see commands, and only on active entries; AddEntryActions receives
            // both the command strip and the menu.
            if (Manage && Active(entry)) {
                var commands = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
                card.Children.Add(commands);
                AddEntryActions(commands, actions, entry);
            }
            Options(actionColumn, actions, NativeLanguage.Text("Options pour ") + entry.Patient);
            // The urgent badge sits under the options button, only on active entries whose
            // priority is above zero.
            if (Active(entry) && entry.Number("priority") > 0) { AddUrgentBadge(actionColumn); }
        }
        private void Options(Panel parent, ContextMenu menu, string name)
        {
            // Passed with label false, so the button keeps its normal background and border.
            var button = Button(parent, "⋯", () => { menu.IsOpen = true; }, label: false);
            // Width and minimum height are both 36, giving a square button.
            button.Width = button.MinHeight = 36; button.HorizontalAlignment = HorizontalAlignment.Right; button.Padding = new Thickness(0);
            button.Margin = new Thickness(8, 0, 0, 0);
            button.FontSize = 20;
            AttachOptions(button, menu, name);
        }
        private void AttachOptions(Button button, ContextMenu menu, string name)
        {
            // Anchoring the menu to the button and placing it below means a click and a
            // right-click open it in the same spot.
            menu.Style = (Style)FindResource("QueueOptionsMenu");
            menu.Placement = PlacementMode.Bottom;
            // The tooltip and automation name carry the room or patient name, so each "⋯" button
            // is told apart.
            button.ToolTip = name;
            AutomationProperties.SetName(button, name);
            menu.PlacementTarget = button;
            button.ContextMenu = menu;
            // When the menu closes, focus goes back to its button if that button is still visible
            // and enabled.
            menu.Closed += delegate { if (button.IsVisible && button.IsEnabled) { button.Focus(); } };
        }
        /// <summary>
        /// Label and Button as the queue draws them: a label or an element of secondary text is
        /// muted, sizes may be fractional, and a label button is text that can be clicked.
        /// </summary>
        private static TextBlock Label(string text, double size = 14, bool bold = false, bool muted = false, bool label = false, bool element = false)
        {
            // Any of muted, label or element gives the muted style; the base is called at size 14
            // and the real size is set after, so fractional sizes pass through.
            var block = CabinetPage.Label(text, 14, bold, muted || label || element);
            block.FontSize = size;
            return block;
        }
        private Button Button(Panel parent, string text, Action click, bool primary = false, bool compact = false, bool label = false)
        {
            var button = base.Button(parent, text, click, primary, compact);
            // A label button loses its background and border so it reads as clickable text.
            if (label) { button.Background = Brushes.Transparent; button.BorderThickness = new Thickness(0); }
            return button;
        }
        private void MenuAction(ContextMenu menu, string caption, Action action)
        {
            // Each item runs its action on Click.
            var item = new MenuItem { Header = caption, Style = (Style)FindResource("PatientMenuItem") };
            item.Click += delegate { action(); };
            menu.Items.Add(item);
        }
        private static void Badge(Panel parent, string text, bool accent, bool absent = false)
        {
            var label = Label(text, 12, true);
            label.Margin = new Thickness(0);
            // Absent takes priority over accent for the text colour; a plain badge keeps the
            // default colour.
            if (absent || accent) { label.SetResourceReference(TextBlock.ForegroundProperty, absent ? "QueueAbsentText" : "PatientAccent"); }
            var badge = new Border { Child = label, Padding = new Thickness(8, 4, 8, 4), CornerRadius = new CornerRadius(9), Margin = new Thickness(0, 2, 6, 2), VerticalAlignment = VerticalAlignment.Center };
            // The background follows the same priority: absent, then accent, then the subtle
            // surface.
            badge.SetResourceReference(Border.BackgroundProperty, absent ? "PatientSurface" : accent ? "PatientAccentSurface" : "PatientSubtle");
            parent.Children.Add(badge);
        }
        private static void AddUrgentBadge(Panel parent)
        {
            var label = Label(NativeLanguage.Text("↑ Urgent"), 12, true);
            label.Margin = new Thickness(0);
            // No wrapping keeps the badge on one line in the narrow action column.
            label.TextWrapping = TextWrapping.NoWrap;
            label.SetResourceReference(TextBlock.ForegroundProperty, "QueueUrgentText");
            var badge = new Border { Child = label, Margin = new Thickness(8, 6, 0, 0), Padding = new Thickness(7, 3, 7, 3), CornerRadius = new CornerRadius(9), BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Right };
            badge.SetResourceReference(Border.BackgroundProperty, "QueueUrgentSurface"); badge.SetResourceReference(Border.BorderBrushProperty, "QueueUrgentBorder");
            parent.Children.Add(badge);
        }
        private void RenderAppointments()
        {
            if (appointmentContent == null) { return; }
            appointmentContent.Children.Clear();
            // Unlike the rooms panel, no placeholder is shown before the first refresh.
            if (fingerprint == null) { return; }
            // Appointment ids already recorded on a queue entry; entries without one are left out.
            var recorded = new HashSet<string>(entries.Select(entry => entry.Text("appointmentId")).Where(id => id != ""));
            // Patients with an active queue entry.
            var arrived = new HashSet<string>(entries.Where(Active).Select(entry => entry.Text("patientId")));
            foreach (var appointment in appointments) {
                var card = Card(appointmentContent, Join(Time(appointment, "startAt", "HH:mm"), appointment.Patient));
                card.Children.Add(Label(Join(appointment.Practitioner, appointment.Room, appointment.Treatment), 13, label: true));
                // An appointment counts as arrived if its id is recorded or its patient is already
                // active in the queue; otherwise managers get an arrival button only when both
                // staff and patient ids are set, and it posts to Queue without leaving the
                // overview.
                if (recorded.Contains(appointment.Id) || arrived.Contains(appointment.Text("patientId"))) { card.Children.Add(Label(NativeLanguage.Text("Arrivée enregistrée"), 13, true)); }
                else if (Manage && appointment.Text("staffMemberId") != "" && appointment.Text("patientId") != "") { Button(card, NativeLanguage.Text("Marquer l’arrivée"), () => Commit(HttpMethod.Post, Queue, new { appointmentId = appointment.Id }, NativeLanguage.Text("Arrivée enregistrée."), true)); }
            }
            if (appointments.Count == 0) { appointmentContent.Children.Add(Label(NativeLanguage.Text("Aucun rendez-vous aujourd’hui."), 14, label: true)); }
        }
        /// <summary>
        /// Leaves the overview; without a back action, going back shows the overview again with an
        /// empty argument.
        /// </summary>
        private void Form(string title, Action back = null) { overview = false; Screen(title, back ?? delegate { ShowOverview(""); }, NativeLanguage.Text("Salle d’attente"), null); }
        private void Commit(HttpMethod method, string path, object payload, string message, bool keepOverview = false)
        {
            // Silently ignored for users without manage rights.
            if (!Manage) { return; }
            // The request runs inside RunQueueAction.
            RunQueueAction(async () => { await RunActionAsync(method, path, payload, message, keepOverview); });
        }
    }
}
