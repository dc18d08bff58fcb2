/*
 * Runs the waiting-room queue page's side drawer and the forms and entry actions built on it.
 * BuildActionDrawer moves the existing page into a host grid under a hidden overlay;
 * OpenActionDrawer and CloseActionDrawer show it, disable the page behind it and put keyboard
 * focus back afterwards. Entry buttons and menu items turn an entry's status into PATCH payloads
 * through Transition, while the transfer and recall forms go through RunQueueAction, which closes
 * the drawer only if Error stays null. The arrival and recall form numbers each patient search so
 * that late replies are dropped. Arrival history is drawn as a timeline, and portrait and chair
 * images are decoded once, frozen and reused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Windows.Storage;

namespace CyteRel.Native
{
    public sealed partial class WaitingRoomView : CabinetPage
    {
        /// <summary>
        /// Base path of the queue endpoints; recalls post to "queue/recalls" and history reads
        /// "queue/entries/{id}/events".
        /// </summary>
        const string Queue = "queue";
        const double RoomGap = 18;
        const double MinimumRoomWidth = 312;

        /// <summary>
        /// The page content as it was before BuildActionDrawer ran; afterwards it sits under the
        /// drawer and is disabled while the drawer is open.
        /// </summary>
        UIElement queuePage;
        Grid actionDrawer;
        StackPanel drawerFields;
        ScrollViewer drawerScroll;
        Button drawerClose;
        TextBlock drawerTitle;
        TextBlock drawerNotice;
        /// <summary>
        /// Element that had focus when the drawer opened; it gets focus back on close and is then
        /// cleared.
        /// </summary>
        IInputElement drawerOrigin;
        /// <summary>
        /// Loaded on first use by EmptyRoomChair and shared by every chair image after that.
        /// </summary>
        BitmapImage emptyChair;
        bool displayConnected;
        string fingerprint;
        string entryFingerprint;
        bool overview;
        bool polling;
        bool pollingQueue;
        bool fillingRoomFilter;
        int revision;
        long callSequence;
        TabControl sections;
        Grid roomContent;
        StackPanel appointmentContent;
        ComboBox roomSelect;
        Button recallsButton;
        int? recallCount;
        TextBlock waitingCount;
        TextBlock average;
        TextBlock treatedCount;
        TextBlock absentCount;
        TextBlock freshness;
        Action<string> announce;
        /// <summary>The last refusal of a queue action or form; null when the last one went through.</summary>
        string Error;

        /// <summary>
        /// Content must already hold the page when this runs: it is moved into a new host Grid, and
        /// the drawer is added after it so it draws on top.
        /// </summary>
        void BuildActionDrawer()
        {
            queuePage = (UIElement)Content;
            Grid host = new Grid();
            Content = host;
            host.Children.Add(queuePage);

            actionDrawer = new Grid { Visibility = Visibility.Collapsed };
            host.Children.Add(actionDrawer);
            // The backdrop is translucent (alpha 102 of 255). Clicking it closes the drawer,
            // except while Busy.
            Border scrim = new Border { Background = new SolidColorBrush(Color.FromArgb(102, 11, 37, 49)) };
            scrim.MouseLeftButtonDown += delegate { if (!Busy) { CloseActionDrawer(); } };
            actionDrawer.Children.Add(scrim);

            Border panel = new Border { HorizontalAlignment = HorizontalAlignment.Right, MaxWidth = 460, Padding = new Thickness(24), BorderThickness = new Thickness(1, 0, 0, 0) };
            // The panel takes the page's full width but is capped at 460 by MaxWidth, so on narrow
            // pages it covers everything.
            panel.SetBinding(WidthProperty, new System.Windows.Data.Binding("ActualWidth") { Source = this });
            panel.SetResourceReference(Border.BackgroundProperty, "PatientSurface");
            panel.SetResourceReference(Border.BorderBrushProperty, "PatientBorder");
            // Tab and Ctrl+Tab cycle inside the panel, so keyboard focus cannot reach the disabled
            // page behind it.
            KeyboardNavigation.SetTabNavigation(panel, KeyboardNavigationMode.Cycle);
            KeyboardNavigation.SetControlTabNavigation(panel, KeyboardNavigationMode.Cycle);
            actionDrawer.Children.Add(panel);
            DockPanel layout = new DockPanel();
            panel.Child = layout;

            DockPanel header = new DockPanel { Margin = new Thickness(0, 0, 0, 15) };
            DockPanel.SetDock(header, Dock.Top);
            layout.Children.Add(header);
            StackPanel buttons = new StackPanel { VerticalAlignment = VerticalAlignment.Top };
            DockPanel.SetDock(buttons, Dock.Right);
            header.Children.Add(buttons);
            // The close button is docked right and added before the title, so the title, as the
            // last child, fills the rest of the header.
            drawerClose = Button(buttons, NativeLanguage.Text("Fermer"), delegate { CloseActionDrawer(); }, false, false);
            drawerTitle = Label("", 22, true, false);
            drawerTitle.VerticalAlignment = VerticalAlignment.Center;
            header.Children.Add(drawerTitle);

            drawerFields = new StackPanel();
            drawerScroll = new ScrollViewer { Content = drawerFields, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            layout.Children.Add(drawerScroll);
        }

        void OpenActionDrawer(string title, string patient = "")
        {
            Window window = Window.GetWindow(this);
            // Focus is recorded before the drawer takes it, so CloseActionDrawer can return it to
            // the control that opened the drawer.
            drawerOrigin = window == null ? Keyboard.FocusedElement : FocusManager.GetFocusedElement(window);
            drawerTitle.Text = title;
            AutomationProperties.SetName(actionDrawer, title);
            // Each opening starts from empty fields. The optional patient name comes first, then a
            // fresh notice line, so errors show above the form fields.
            drawerFields.Children.Clear();
            if (patient != "") { drawerFields.Children.Add(Label(patient, 17, true, false)); }
            drawerNotice = Label("", 13);
            drawerNotice.SetResourceReference(TextBlock.ForegroundProperty, "PatientDanger");
            drawerNotice.Visibility = Visibility.Collapsed;
            // A polite live region, so screen readers announce a message when ShowDrawerError sets
            // it.
            AutomationProperties.SetLiveSetting(drawerNotice, AutomationLiveSetting.Polite);
            drawerFields.Children.Add(drawerNotice);
            queuePage.IsEnabled = false;
            actionDrawer.Visibility = Visibility.Visible;
            drawerScroll.ScrollToTop();
            // Focus starts on the close button. ConfirmEntry and Transfer then move it to their
            // first field with a deferred FocusDrawerControl call.
            drawerClose.Focus();
        }

        void CloseActionDrawer()
        {
            // Returning early makes repeated closes harmless, for example Escape followed by a
            // RunQueueAction that succeeds.
            if (actionDrawer.Visibility != Visibility.Visible) { return; }
            actionDrawer.Visibility = Visibility.Collapsed;
            drawerFields.Children.Clear();
            drawerNotice = null;
            queuePage.IsEnabled = true;
            // Focus is restored only when the saved element is a UIElement, and the move is
            // deferred so the page is enabled again first.
            IInputElement origin = drawerOrigin;
            drawerOrigin = null;
            UIElement control = origin as UIElement;
            if (control != null) { FocusDrawerControl(control); }
        }

        void FocusDrawerControl(UIElement control)
        {
            // The destination must exist and its state must be applied before keyboard focus is restored.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(delegate
            {
                // The target may have been hidden or disabled in the meantime, for example by a
                // refreshed page; in that case focus is left where it is.
                if (control.IsVisible && control.IsEnabled) { control.Focus(); }
            }));
        }

        /// <summary>
        /// Returns true only for Escape while the drawer is shown. The key is marked handled even
        /// while Busy, so Escape goes no further but the drawer stays open.
        /// </summary>
        internal bool HandleKey(KeyEventArgs args)
        {
            if (args.Key != Key.Escape || actionDrawer.Visibility != Visibility.Visible)
            {
                return false;
            }
            if (!Busy) { CloseActionDrawer(); }
            args.Handled = true;
            return true;
        }

        /// <summary>
        /// Adds a note box to the drawer fields with the drawer style, text aligned to the top and
        /// at most 240 characters.
        /// </summary>
        TextBox DrawerNote(string label)
        {
            TextBox text = Input(drawerFields, label, "", true);
            text.SetResourceReference(StyleProperty, "DrawerInput");
            text.VerticalContentAlignment = VerticalAlignment.Top;
            text.MaxLength = 240;
            return text;
        }

        /// <summary>
        /// An empty message hides the notice and a non-empty one shows it and scrolls it into view.
        /// The drawer must be open, since drawerNotice exists only between Open and Close.
        /// </summary>
        void ShowDrawerError(string message)
        {
            drawerNotice.Text = message;
            drawerNotice.Visibility = message.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            if (message.Length > 0) { drawerNotice.BringIntoView(); }
        }

        /// <summary>
        /// Error is reset first so a refusal left from an earlier action cannot keep the drawer
        /// open. Without an open drawer the work simply runs.
        /// </summary>
        void RunQueueAction(Func<System.Threading.Tasks.Task> work)
        {
            Error = null;
            if (actionDrawer.Visibility != Visibility.Visible)
            {
                Run(work);
                return;
            }
            Run(async delegate
            {
                await work();
                // Do not close or otherwise disturb the current form after an action error.
                if (Error == null) { CloseActionDrawer(); }
            });
        }

        /// <summary>
        /// One main button per status: waiting calls, called starts care, in_care completes; any
        /// other status gets no main button. Priority, transfer and absence are offered only while
        /// waiting or called, and cancelling the arrival is always offered.
        /// </summary>
        void AddEntryActions(Panel actions, ContextMenu menu, DayRow entry)
        {
            if (entry.Status == "waiting")
            {
                Button(actions, NativeLanguage.Text("Appeler"), delegate { Transition(entry, new { action = "call" }, NativeLanguage.Text("Patient appelé.")); }, true, false);
            }
            else if (entry.Status == "called")
            {
                Button(actions, NativeLanguage.Text("Prendre en charge"), delegate { Transition(entry, new { action = "start" }, NativeLanguage.Text("Prise en charge enregistrée.")); }, true, false);
            }
            else if (entry.Status == "in_care")
            {
                Button(actions, NativeLanguage.Text("Terminer la prise en charge"), delegate { Transition(entry, new { action = "complete" }, NativeLanguage.Text("Prise en charge terminée.")); }, true, false);
            }
            if (entry.Status == "waiting" || entry.Status == "called")
            {
                // A priority above zero means the entry already has priority. The toggle sends 0
                // with an empty reason to remove it, or 1 with a reception reason to grant it.
                bool priority = entry.Number("priority") > 0;
                MenuAction(menu, priority ? NativeLanguage.Text("Retirer la priorité") : NativeLanguage.Text("Donner la priorité"), delegate { Transition(entry, new { action = "priority", priority = priority ? 0 : 1, reason = priority ? "" : "Priorité à l’accueil" }, NativeLanguage.Text("Priorité mise à jour.")); });
                // Transfer is listed when some open room has staff other than the entry's own
                // practitioner, or when the user holds STAFF_VIEW.
                if (RoomTransferOptions(entry).Any() || Can("STAFF_VIEW"))
                {
                    MenuAction(menu, NativeLanguage.Text("Transférer"), delegate { Run(() => OpenTransfer(entry)); });
                }
                MenuAction(menu, NativeLanguage.Text("Marquer absent"), delegate { ConfirmEntry(entry, true); });
            }
            MenuAction(menu, NativeLanguage.Text("Annuler l’arrivée"), delegate { ConfirmEntry(entry, false); });
        }

        /// <summary>
        /// PATCHes the entry's path with the given action payload. The overview flag is passed on
        /// unchanged.
        /// </summary>
        void Transition(DayRow entry, object payload, string success)
        {
            Commit(Patch, EntryPath(entry), payload, success, overview);
        }

        /// <summary>
        /// absence true sends "no_show" and false sends "cancel". Both carry the trimmed reason,
        /// which may be empty.
        /// </summary>
        void ConfirmEntry(DayRow entry, bool absence)
        {
            string title = absence ? NativeLanguage.Text("Marquer absent") : NativeLanguage.Text("Annuler l’arrivée");
            OpenActionDrawer(title, entry.Patient);
            // The extra line appears only when the entry is linked to an appointment, telling
            // staff that the appointment changes too.
            if (entry.Text("appointmentId") != "") { drawerFields.Children.Add(Label(absence ? NativeLanguage.Text("Le rendez-vous associé sera marqué absent.") : NativeLanguage.Text("Le rendez-vous associé sera annulé."), 14, false, true)); }
            TextBox reason = DrawerNote(NativeLanguage.Text("Motif (facultatif)"));
            Button(drawerFields, NativeLanguage.Text("Confirmer"), delegate { Transition(entry, new { action = absence ? "no_show" : "cancel", reason = reason.Text.Trim() }, absence ? NativeLanguage.Text("Absence enregistrée.") : NativeLanguage.Text("Arrivée annulée.")); }, true, false);
            FocusDrawerControl(reason);
        }

        /// <summary>
        /// Staff pairs taken from every open room, leaving out the practitioner the entry is
        /// already assigned to.
        /// </summary>
        IEnumerable<KeyValuePair<string, string>> RoomTransferOptions(DayRow entry)
        {
            return rooms.Where(IsOpen).SelectMany(RoomStaff).Where(delegate(KeyValuePair<string, string> pair) { return pair.Key != entry.Text("staffMemberId"); });
        }

        void Transfer(DayRow entry)
        {
            OpenActionDrawer(NativeLanguage.Text("Transférer le patient"), entry.Patient);
            ComboBox staff = Select(drawerFields, NativeLanguage.Text("Praticien destinataire"), new[] { Pair("", NativeLanguage.Text("Choisir un praticien")) }.Concat(RoomTransferOptions(entry)), "");
            TextBox reason = DrawerNote(NativeLanguage.Text("Motif du transfert (facultatif)"));
            Button(drawerFields, NativeLanguage.Text("Confirmer le transfert"), delegate
            {
                // The first item is a placeholder whose key is empty, so picking nothing is caught
                // here before any request is sent.
                KeyValuePair<string, string> selected = (KeyValuePair<string, string>)staff.SelectedItem;
                if (selected.Key == "") { ShowDrawerError(NativeLanguage.Text("Choisissez un praticien habilité pour cette salle.")); return; }
                // Wrapped in RunQueueAction so the drawer closes after a successful transfer and
                // stays open after a refusal.
                RunQueueAction(delegate
                {
                    return RunActionAsync(Patch, EntryPath(entry), new { action = "transfer", toStaffMemberId = selected.Key, reason = reason.Text.Trim() }, NativeLanguage.Text("Patient transféré."), overview);
                });
            }, true, false);
            FocusDrawerControl(staff);
        }

        /// <summary>
        /// Does nothing without Manage and PATIENT_VIEW. The recalls argument only switches modes:
        /// non-null builds a recall form in the drawer, null builds the arrival form as a page
        /// card.
        /// </summary>
        void StartPatientForm(Panel recalls = null)
        {
            if (!Manage || !Can("PATIENT_VIEW"))
            {
                return;
            }
            bool recall = recalls != null;
            if (recall)
            {
                OpenActionDrawer(NativeLanguage.Text("Ajouter un rappel"), "");
            }
            else
            {
                Form(NativeLanguage.Text("Enregistrer une arrivée"));
            }
            StackPanel form = recall ? drawerFields : Card(Body);
            // Recalls may target any room that has staff, open or not. Arrivals only go to open
            // rooms.
            IEnumerable<DayRow> eligibleRooms = recall ? rooms.Where(delegate(DayRow room) { return RoomStaff(room).Any(); }) : rooms.Where(IsOpen);
            List<KeyValuePair<string, string>> roomPairs = eligibleRooms.Select(delegate(DayRow room) { return Pair(room.Id, room.Text("name")); }).ToList();
            if (roomPairs.Count == 0)
            {
                form.Children.Add(Label(recall ? NativeLanguage.Text("Configurez une salle avec un responsable pour ajouter un rappel.") : NativeLanguage.Text("Aucune salle disponible pour enregistrer cette arrivée."), 14, false, true));
                return;
            }
            // With exactly one room it is preselected. Otherwise the current room filter is used
            // as the starting choice.
            string initialRoom = roomPairs.Count == 1 ? roomPairs[0].Key : roomFilter;
            ComboBox roomChoice = Select(form, NativeLanguage.Text("Salle"), new[] { Pair("", NativeLanguage.Text("Choisir une salle")) }.Concat(roomPairs), initialRoom);
            TextBox search = Input(form, NativeLanguage.Text("Rechercher un patient"), "", false);
            search.SetResourceReference(StyleProperty, "DrawerInput");
            search.MaxLength = 150;
            form.Children.Add(Label("Patient", 14, false, false));
            ComboBox patients = new ComboBox { Style = (Style)FindResource("DashSelect"), DisplayMemberPath = "Value" };
            AutomationProperties.SetName(patients, "Patient");
            form.Children.Add(patients);
            if (recall)
            {
                // In recall mode each change of room or patient re-checks eligibility at once, so
                // the warning shows before submitting.
                SelectionChangedEventHandler changed = delegate { ValidateDrawerRecall(roomChoice, patients); };
                roomChoice.SelectionChanged += changed;
                patients.SelectionChanged += changed;
            }
            TextBlock tip = Label("", 12, false, true);
            form.Children.Add(tip);
            TextBox note = recall ? DrawerNote(NativeLanguage.Text("Note de rappel")) : null;
            int searchVersion = 0;
            var token = Token;
            StackPanel formHost = recall ? drawerFields : Body;
            // A search result is applied only if the session token is unchanged, the form is still
            // on screen, the text still has at least two characters and no newer search has
            // started. Example: typing "Du" then "Dup" starts versions 1 and 2; a late reply to
            // version 1 fails 1 == 2 and is ignored.
            Func<int, bool> current = delegate(int version) { return Token == token && formHost.IsAncestorOf(search) && search.Text.Trim().Length >= 2 && version == searchVersion; };
            Func<System.Threading.Tasks.Task> find = async delegate
            {
                int version = ++searchVersion;
                // The list is cleared at once so a patient from the previous query cannot be
                // submitted while the new search runs.
                patients.ItemsSource = null;
                patients.SelectedIndex = -1;
                string name = search.Text.Trim();
                if (name.Length < 2) { tip.Text = NativeLanguage.Text("Saisissez un nom pour rechercher un patient."); return; }
                tip.Text = NativeLanguage.Text("Recherche…");
                // At most eight matches are requested, with the name URL-encoded into the query.
                var response = await Send<Dictionary<string, object>>(HttpMethod.Get, "/patients?limit=8&q=" + Encode(name), null);
                if (!current(version)) { return; }
                if (!response.Ok)
                {
                    tip.Text = response.Error.Length == 0 ? NativeLanguage.Text("Recherche impossible. Vérifiez votre connexion puis réessayez.") : response.Error;
                    return;
                }
                // Matches are shown as last name then first name, and any whose display text comes
                // out empty are dropped.
                List<KeyValuePair<string, string>> matches = Rows(response.Data).Select(delegate(DayRow patient) { return Pair(patient.Id, Join(new[] { patient.Text("lastName"), patient.Text("firstName") })); }).Where(delegate(KeyValuePair<string, string> match) { return match.Value != ""; }).ToList();
                patients.ItemsSource = matches;
                tip.Text = matches.Count == 0 ? NativeLanguage.Text("Aucun patient trouvé. Vérifiez l’orthographe ou la date de naissance.") : "";
            };
            // Each keystroke starts a search without waiting for it; the version check in current
            // sorts out replies that come back out of order.
            search.TextChanged += delegate { find(); };
            tip.Text = NativeLanguage.Text("Saisissez un nom pour rechercher un patient.");
            Button(form, recall ? NativeLanguage.Text("Enregistrer le rappel") : NativeLanguage.Text("Marquer l’arrivée"), delegate
            {
                // SelectedItem is null when nothing is chosen; the type check then falls back to
                // an empty pair, so the key checks below catch it.
                KeyValuePair<string, string> room = roomChoice.SelectedItem is KeyValuePair<string, string> ? (KeyValuePair<string, string>)roomChoice.SelectedItem : Pair("", "");
                KeyValuePair<string, string> patient = patients.SelectedItem is KeyValuePair<string, string> ? (KeyValuePair<string, string>)patients.SelectedItem : Pair("", "");
                // Arrival errors are shown through Refresh in the page notice. In recall mode the
                // same message also appears inside the drawer.
                if (room.Key == "") { Error = NativeLanguage.Text("Choisissez une salle."); if (recall) { ShowDrawerError(Error); } Refresh(); return; }
                if (patient.Key == "") { Error = NativeLanguage.Text("Choisissez un patient dans la liste des résultats."); if (recall) { ShowDrawerError(Error); } Refresh(); return; }
                if (recall)
                {
                    // Recall checks run in order: a completed visit with the room's staff first,
                    // then a non-blank note; the first failure is shown and nothing is sent.
                    if (!ValidDrawerRecall(room, patient))
                    {
                        ShowDrawerError(NativeLanguage.Text("Choisissez un patient ayant un rendez-vous terminé avec le responsable de cette salle."));
                        return;
                    }
                    string recallNote = RecallNoteError(note.Text);
                    if (recallNote.Length > 0) { ShowDrawerError(recallNote); return; }
                    RunQueueAction(delegate
                    {
                        return RunActionAsync(HttpMethod.Post, Queue + "/recalls", new { roomId = room.Key, patientId = patient.Key, note = note.Text.Trim() }, NativeLanguage.Text("Rappel ajouté à la salle d’attente."), false);
                    });
                    return;
                }
                // Arrivals use Commit directly, passing true as the last argument.
                Commit(HttpMethod.Post, Queue, new { roomId = room.Key, patientId = patient.Key }, NativeLanguage.Text("Arrivée enregistrée."), true);
            }, true, false);
            search.Focus();
        }

        void ValidateDrawerRecall(ComboBox roomChoice, ComboBox patients)
        {
            KeyValuePair<string, string> room = roomChoice.SelectedItem is KeyValuePair<string, string> ? (KeyValuePair<string, string>)roomChoice.SelectedItem : Pair("", "");
            KeyValuePair<string, string> patient = patients.SelectedItem is KeyValuePair<string, string> ? (KeyValuePair<string, string>)patients.SelectedItem : Pair("", "");
            // Until both are chosen there is nothing to judge, so an earlier message is cleared.
            ShowDrawerError(room.Key == "" || patient.Key == "" || ValidDrawerRecall(room, patient) ? "" : NativeLanguage.Text("Choisissez un patient ayant un rendez-vous terminé avec le responsable de cette salle."));
        }

        /// <summary>
        /// Works only from the rooms and entries already loaded. Example: the room's staff are A
        /// and B; an entry for this patient with status completed and staff B gives true, while the
        /// same entry still in_care gives false.
        /// </summary>
        bool ValidDrawerRecall(KeyValuePair<string, string> room, KeyValuePair<string, string> patient)
        {
            // The patient's care with one of the room's staff must have ended in today's queue.
            DayRow chosen = rooms.FirstOrDefault(delegate(DayRow row) { return row.Id == room.Key; });
            // An unknown room id cannot be judged eligible.
            if (chosen == null) { return false; }
            HashSet<string> staff = new HashSet<string>(RoomStaff(chosen).Select(delegate(KeyValuePair<string, string> pair) { return pair.Key; }));
            return entries.Any(delegate(DayRow entry) { return entry.Text("patientId") == patient.Key && entry.Status == "completed" && staff.Contains(entry.Text("staffMemberId")); });
        }

        string RecallNoteError(string note)
        {
            // The note tells whoever calls back why, so a blank one is refused.
            return note.Trim().Length == 0 ? NativeLanguage.Text("Indiquez le motif du rappel.") : "";
        }

        /// <summary>
        /// Shows Error in the page notice. Null clears it with an empty text and a false flag.
        /// </summary>
        void Refresh()
        {
            SetNotice(Error ?? "", Error != null);
        }

        /// <summary>
        /// The card shows the summary right away. The events are added when they arrive; a failed
        /// request leaves only the summary.
        /// </summary>
        void OpenHistory(DayRow entry)
        {
            Form(NativeLanguage.Text("Historique de l’arrivée"));
            StackPanel panel = Card(Body, entry.Patient);
            panel.Children.Add(Label(Join(new[] { entry.Room, entry.Practitioner, State(entry.Status) }), 13, false, true));
            Run(async delegate
            {
                var response = await Send<List<object>>(HttpMethod.Get, Queue + "/entries/" + Encode(entry.Id) + "/events");
                if (!response.Ok) { return; }
                // Events are put in time order by parsing occurredAt with the invariant culture,
                // whatever order the server sent them in.
                List<DayRow> events = response.Data.Select(delegate(object item) { return new DayRow(item as IDictionary<string, object>); }).OrderBy(delegate(DayRow row) { return DateTimeOffset.Parse(row.Text("occurredAt"), CultureInfo.InvariantCulture); }).ToList();
                panel.Children.Add(ArrivalTimeline(events));
            });
        }

        /// <summary>
        /// Three columns: time at its natural width, a 24-pixel track for markers and connector,
        /// and the details taking the rest. There is one auto-height row per event.
        /// </summary>
        Grid ArrivalTimeline(IList<DayRow> events)
        {
            Grid list = new Grid();
            list.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            list.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
            list.ColumnDefinitions.Add(new ColumnDefinition());
            foreach (DayRow unused in events) { list.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); }
            if (events.Count > 1)
            {
                // The line spans the first events.Count − 1 rows and is shifted 10 pixels down. A
                // marker's center is its 5-pixel top margin plus half of its 10-pixel height, also
                // 10, so the line runs from the first marker's center to the last one's. With 3
                // events it spans rows 0–1.
                Border connector = new Border { Width = 2, HorizontalAlignment = HorizontalAlignment.Center, RenderTransform = new TranslateTransform(0, 10), IsHitTestVisible = false };
                connector.SetResourceReference(Border.BackgroundProperty, "PatientBorder");
                Grid.SetColumn(connector, 1);
                Grid.SetRowSpan(connector, events.Count - 1);
                list.Children.Add(connector);
            }
            for (int index = 0; index < events.Count; index++)
            {
                DayRow item = events[index];
                TextBlock time = Label(Time(item, "occurredAt", "HH:mm"), 13, true, true);
                // Kept left-to-right so that "HH:mm" keeps its digit order even in a right-to-left
                // layout.
                time.FlowDirection = FlowDirection.LeftToRight;
                time.TextWrapping = TextWrapping.NoWrap;
                Grid.SetRow(time, index);
                list.Children.Add(time);
                Ellipse marker = new Ellipse { Width = 10, Height = 10, Margin = new Thickness(0, 5, 0, 0), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false };
                marker.SetResourceReference(Shape.FillProperty, "PatientAccent");
                Grid.SetRow(marker, index);
                Grid.SetColumn(marker, 1);
                list.Children.Add(marker);
                // Every row except the last gets an 8-pixel gap below it.
                StackPanel details = new StackPanel { Margin = new Thickness(0, 0, 0, index == events.Count - 1 ? 0 : 8) };
                Grid.SetRow(details, index);
                Grid.SetColumn(details, 2);
                list.Children.Add(details);
                TextBlock action = Label(NativeLanguage.Text(ArrivalAction(item.Text("action"))), 15, true, false);
                action.Margin = new Thickness(0);
                details.Children.Add(action);
                string actor = item.Text("actor");
                if (!string.IsNullOrWhiteSpace(actor))
                {
                    // The system actor's label is translated; any other actor name is shown as it
                    // comes.
                    TextBlock author = Label(actor == "Système" ? NativeLanguage.Text("Système") : actor, 13, false, true);
                    author.Margin = new Thickness(0, 1, 0, 0);
                    details.Children.Add(author);
                }
                IDictionary<string, object> metadata = item.Get("metadata") as IDictionary<string, object>;
                // The reason is read from the event's metadata dictionary; events without metadata
                // show no reason line.
                string reason = metadata == null ? null : new DayRow(metadata).Text("reason");
                if (!string.IsNullOrWhiteSpace(reason))
                {
                    TextBlock motive = Label(Join(new[] { NativeLanguage.Text("Motif"), reason }), 13);
                    motive.Margin = new Thickness(0, 2, 0, 0);
                    details.Children.Add(motive);
                }
            }
            return list;
        }

        static string ArrivalAction(string key)
        {
            // Both check-in kinds share one label, and any key not listed falls back to a generic
            // queue update label.
            switch (key) { case "queue_checked_in": case "queue_self_checked_in": return "Arrivée enregistrée"; case "queue_call": return "Patient appelé"; case "queue_start": return "Prise en charge démarrée"; case "queue_complete": return "Prise en charge terminée"; case "queue_no_show": return "Patient absent"; case "queue_cancel": return "Arrivée annulée"; case "queue_transfer": return "Patient transféré"; case "queue_priority": return "Priorité modifiée"; default: return "Mise à jour de la file"; }
        }

        FrameworkElement PatientAvatar(string kind, bool muted)
        {
            // Unknown kinds fall back to the neutral portrait. The muted version is cached under
            // its own key, for example "neutral-gray".
            string source = PortraitKinds.Contains(kind) ? kind : "neutral";
            string key = muted ? source + "-gray" : source;
            ImageBrush fill;
            if (!portraits.TryGetValue(key, out fill))
            {
                BitmapImage image = WaitingRoomBitmap("Classic/" + source + ".png", 144);
                // The muted version is the same decoded image converted to 8-bit grayscale.
                BitmapSource displayed = muted ? new FormatConvertedBitmap(image, System.Windows.Media.PixelFormats.Gray8, null, 0) : image;
                fill = new ImageBrush(displayed) { Stretch = Stretch.UniformToFill };
                // Frozen so one cached brush can be shared by every avatar with the same key.
                fill.Freeze();
                portraits.Add(key, fill);
            }
            // The image is decoded at 144 pixels wide for a 46-pixel circle, so it stays sharp at
            // higher display scaling.
            Ellipse avatar = new Ellipse { Width = 46, Height = 46, Margin = new Thickness(0, 1, 12, 0), VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false, Fill = fill, StrokeThickness = 1 };
            avatar.SetResourceReference(Shape.StrokeProperty, "PatientBorder");
            return avatar;
        }

        Image EmptyRoomChair()
        {
            if (emptyChair == null)
            {
                // Decoded at 320 pixels wide for a 148-pixel display, so it stays sharp at higher
                // display scaling.
                emptyChair = WaitingRoomBitmap("empty-chair.png", 320);
            }
            return new Image { Source = emptyChair, Width = 148, Height = 148, HorizontalAlignment = HorizontalAlignment.Center, Stretch = Stretch.Uniform, IsHitTestVisible = false };
        }

        /// <summary>
        /// Loads a packaged asset under Assets/WaitingRoom. Decoding is limited to the given pixel
        /// width, and the height scales to match.
        /// </summary>
        static BitmapImage WaitingRoomBitmap(string resource, int width)
        {
            BitmapImage result = new BitmapImage();
            result.BeginInit();
            result.UriSource = new Uri("pack://application:,,,/Assets/WaitingRoom/" + resource);
            result.DecodePixelWidth = width;
            // OnLoad reads the whole image during EndInit, which lets the bitmap be frozen right
            // afterwards.
            result.CacheOption = BitmapCacheOption.OnLoad;
            result.EndInit();
            // Frozen so the bitmap is read-only and can be shared by many images and brushes.
            result.Freeze();
            return result;
        }

        /// <summary>
        /// True as soon as at least one display is listed.
        /// </summary>
        bool HasDisplay { get { return displays.Count > 0; } }
    }
}
