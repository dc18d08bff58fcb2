/*
 * Runs the waiting-room overview page. It keeps the day's rooms, queue entries and appointments in
 * memory, builds the metric cards, tabs and filters from them, and re-renders them when a full
 * snapshot or a single entry change arrives. Two dispatcher timers call Poll every 8 seconds and
 * PollQueue every second; only a RefreshOverview whose snapshot loaded starts them. Stop clears
 * this state, nulls the control references and increments revision, so a refresh still awaiting
 * its snapshot drops its result. Recall cards and slot offers send their writes through Send and
 * RunQueueAction, and a successful recall change reloads the recall list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace CyteRel.Native
{
    public sealed partial class WaitingRoomView : CabinetPage
    {
        internal event Action<string> OpenPatient;
        private readonly Dictionary<string, ImageBrush> portraits = new Dictionary<string, ImageBrush>();
        /// <summary>
        /// Queue display windows by key. Stop closes them through CloseDisplays, and
        /// RenderQueueViews calls UpdateDisplays even when the overview itself is not on screen.
        /// </summary>
        private readonly Dictionary<string, QueueDisplayWindow> displays = new Dictionary<string, QueueDisplayWindow>();
        /// <summary>
        /// Neither timer runs on its own: RefreshOverview starts both, and LoadPage and Stop stop
        /// both.
        /// </summary>
        private readonly DispatcherTimer refresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
        private readonly DispatcherTimer queueRefresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// Entry id to a rising sequence number. A number is given when an id first appears or its
        /// calledAt text changes. For example, new entries A then B get 1 and 2, and a later
        /// re-call of A gives it 3. Ids missing from the incoming list are removed.
        /// </summary>
        private readonly Dictionary<string, long> callOrder = new Dictionary<string, long>();
        private List<DayRow> rooms = new List<DayRow>();
        private List<DayRow> entries = new List<DayRow>();
        private List<DayRow> appointments = new List<DayRow>();
        /// <summary>
        /// An empty filter matches the "all rooms" and "all statuses" options, so it filters
        /// nothing; Stop resets all three.
        /// </summary>
        private string roomFilter = "", stateFilter = "", query = "";
        /// <summary>
        /// Shown times, the freshness stamp and the day bounds in AppointmentPath are all computed
        /// in this zone; Stop puts it back to the machine's local zone.
        /// </summary>
        private TimeZoneInfo zone = TimeZoneInfo.Local;
        /// <summary>
        /// The two dictionaries are merged first because Card, Metric and ShowOverview look up
        /// styles such as DashCard and PatientTab by key.
        /// </summary>
        public WaitingRoomView()
        {
            Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/CyteRel.Native;component/PatientHeader.xaml", UriKind.Relative) });
            Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/CyteRel.Native;component/WaitingRoomStyles.xaml", UriKind.Relative) });
            BuildActionDrawer();
            refresh.Tick += async (sender, args) => await Poll();
            queueRefresh.Tick += async (sender, args) => await PollQueue();
        }
        /// <summary>
        /// The page is reused only when HasDisplay is true and the very same api and access objects
        /// are passed. An equal but different profile instance goes through Start instead.
        /// </summary>
        internal void Open(ClinicApi api, DayProfile access)
        {
            if (HasDisplay && ReferenceEquals(Api, api) && ReferenceEquals(Access, access))
            {
                ShowOverview();
                Run(RefreshOverview);
                return;
            }
            Start(api, access);
        }

        /// <summary>
        /// While HasDisplay is true, the timers and data stay alive and only the page body is
        /// cleared. Without displays, leaving is a full Stop.
        /// </summary>
        internal void Leave()
        {
            CloseActionDrawer();
            overview = false;
            if (!HasDisplay) { Stop(); return; }
            Body.Children.Clear();
        }
        /// <summary>
        /// The timers are stopped before data is cleared, so no tick fills lists that are being
        /// reset.
        /// </summary>
        internal override void Stop()
        {
            CloseActionDrawer();
            refresh.Stop();
            queueRefresh.Stop();
            CloseDisplays();
            overview = polling = pollingQueue = false;
            // An await in RefreshOverview that began before this point finds its token no longer
            // equal to revision and returns without rendering.
            revision++;
            rooms.Clear(); entries.Clear(); appointments.Clear();
            fingerprint = entryFingerprint = null;
            callOrder.Clear();
            callSequence = 0;
            displayConnected = false;
            roomFilter = stateFilter = query = "";
            zone = TimeZoneInfo.Local;
            // With sections null, the next ShowOverview opens on the first tab instead of the one
            // last selected.
            sections = null; roomContent = null; appointmentContent = null;
            roomSelect = null; recallsButton = null; recallCount = null; freshness = null;
            base.Stop();
        }
        /// <summary>
        /// The timers stop before the screen is rebuilt. Without QUEUE_VIEW, the page shows a
        /// notice card and both timers stay stopped.
        /// </summary>
        internal override async Task LoadPage()
        {
            refresh.Stop();
            queueRefresh.Stop();
            overview = false;
            Screen(NativeLanguage.Text("Salle d’attente"));
            if (!Can("QUEUE_VIEW"))
            {
                Body.Children.Add(Card(Icon("ℹ"), NativeLanguage.Text("Salle d’attente"), NativeLanguage.Text("Vous n’avez pas accès à cette page.")));
                return;
            }
            await LoadOverviewAsync();
        }
        private bool Manage { get { return Can("QUEUE_MANAGE"); } }
        /// <summary>
        /// Only waiting, called and in_care count as active; completed and no_show, which
        /// UpdateMetrics counts, do not.
        /// </summary>
        private static bool Active(DayRow row) { return row.Status == "waiting" || row.Status == "called" || row.Status == "in_care"; }
        /// <summary>
        /// Wraps a service answer in a DayRow and turns the value under the given field into a list
        /// of rows.
        /// </summary>
        private static List<DayRow> Rows(object result, string field) { return DayRow.List(new DayRow(result).Get(field)); }
        /// <summary>
        /// A page of the patient directory holds its patients under "data".
        /// </summary>
        private static List<DayRow> Rows(object result) { return Rows(result, "data"); }
        private static string Encode(string value) { return Uri.EscapeDataString(value); }
        /// <summary>
        /// A read (GET) or a write whose service refusal is kept as the result's Error instead of
        /// thrown; an expired session and a cancelled page still throw. Paths may start with "/".
        /// </summary>
        private Task<ClinicResult<T>> Send<T>(HttpMethod method, string path, object body = null) { return ClinicResult.Of<T>(method == HttpMethod.Get ? Read(path.TrimStart('/')) : Write(method, path.TrimStart('/'), body)); }
        /// <summary>
        /// The id is escaped so that a slash or other reserved character stays inside one path
        /// segment.
        /// </summary>
        private static string EntryPath(DayRow entry) { return "queue/" + Uri.EscapeDataString(entry.Id); }
        private static string RoomPath(DayRow room) { return "queue/rooms/" + Uri.EscapeDataString(room.Id); }
        /// <summary>
        /// A key absent from States yields a pair with a null Value, which falls back to the
        /// unknown-status text before translation.
        /// </summary>
        private static string State(string key) { return NativeLanguage.Text(States.FirstOrDefault(pair => pair.Key == key).Value ?? "Statut inconnu"); }
        /// <summary>
        /// Blank parts are dropped, so Join("a", " ", "b") gives "a · b" with no empty segment.
        /// </summary>
        private static string Join(params string[] parts) { return string.Join(" · ", parts.Where(part => !string.IsNullOrWhiteSpace(part))); }
        private static string Number(decimal count) { return count.ToString("0", NativeLanguage.Culture); }
        /// <summary>
        /// A value with no offset is read as UTC, so "08:30" shows as "09:30" in a UTC+1 zone. An
        /// empty or unparseable field yields an empty string, not an error.
        /// </summary>
        private string Time(DayRow row, string field, string format = "HH:mm")
        {
            DateTimeOffset value;
            return DateTimeOffset.TryParse(row.Text(field), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out value) ? TimeZoneInfo.ConvertTime(value, zone).ToString(format, NativeLanguage.Culture) : "";
        }
        /// <summary>
        /// The range runs from midnight today to the next midnight in zone, and each bound carries
        /// its own offset. On a daylight-saving change day the range therefore spans 23 or 25
        /// hours. The "o" round-trip strings are escaped because they contain "+" and ":".
        /// </summary>
        private string AppointmentPath()
        {
            var now = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, zone);
            var start = now.Date;
            var end = start.AddDays(1);
            return "queue/appointments?from=" + Uri.EscapeDataString(new DateTimeOffset(start, zone.GetUtcOffset(start)).ToString("o")) +
                "&to=" + Uri.EscapeDataString(new DateTimeOffset(end, zone.GetUtcOffset(end)).ToString("o"));
        }
        /// <summary>
        /// The token is taken before the await; a Stop during the fetch changes revision and this
        /// refresh renders nothing. A null fingerprint leaves the screen as it is and the timers
        /// stopped.
        /// </summary>
        private async Task RefreshOverview()
        {
            var token = revision;
            await FetchSnapshot();
            if (token != revision || fingerprint == null) return;
            ShowOverview();
            RenderLists();
            UpdateMetrics();
            queueRefresh.Start();
            refresh.Start();
        }
        /// <summary>
        /// The whole answer, serialized to JSON, serves as the fingerprint. An identical answer
        /// returns false and skips SetEntries, so call order and views are left as they are. The
        /// fingerprint is stored only after the new entries are set.
        /// </summary>
        private bool ReplaceEntries(object result)
        {
            var serializer = new JavaScriptSerializer();
            var value = serializer.Serialize(result);
            if (value == entryFingerprint) return false;
            SetEntries(Rows(result, "entries"));
            entryFingerprint = value;
            return true;
        }
        private void SetEntries(List<DayRow> next)
        {
            // Rows without an id stay in entries but are never given a call order.
            var current = entries.Where(row => !string.IsNullOrEmpty(row.Id)).ToDictionary(row => row.Id);
            var fresh = next.Where(row => !string.IsNullOrEmpty(row.Id)).ToList();
            var currentIds = new HashSet<string>(fresh.Select(row => row.Id));
            // The keys are copied with ToArray first, because removing from a dictionary while
            // enumerating it throws.
            foreach (var gone in callOrder.Keys.Where(id => !currentIds.Contains(id)).ToArray()) callOrder.Remove(gone);
            foreach (var row in fresh)
            {
                DayRow previous;
                // On the first snapshot, every row is new and rows are numbered in list order.
                if (!current.TryGetValue(row.Id, out previous) || previous.Text("calledAt") != row.Text("calledAt"))
                    callOrder[row.Id] = ++callSequence;
            }
            entries = next;
        }
        /// <summary>
        /// Applies one changed entry from an answer shaped as {"entry": {...}}. Any other shape, or
        /// an entry with an empty id, is ignored. A known id is merged with WithUpdate, and an
        /// unknown one is appended.
        /// </summary>
        private void ApplyEntryChange(object result)
        {
            var source = result as IDictionary<string, object>;
            object value;
            if (source == null || !source.TryGetValue("entry", out value) || !(value is IDictionary<string, object>)) return;
            var updated = new DayRow(value);
            if (updated.Id == "") return;
            // A copy is edited so that SetEntries can still compare against the current list for
            // calledAt changes.
            var next = new List<DayRow>(entries);
            var index = next.FindIndex(entry => entry.Id == updated.Id);
            if (index < 0) next.Add(updated); else next[index] = next[index].WithUpdate(updated);
            SetEntries(next);
            // False because a single entry change leaves the rooms list, and so the room filter
            // options, unchanged.
            RenderQueueViews(false);
        }
        /// <summary>
        /// Lists and metrics are redrawn only while the overview is shown; displays are updated in
        /// every case. relatedChanged additionally refills the room filter.
        /// </summary>
        private void RenderQueueViews(bool relatedChanged)
        {
            if (overview)
            {
                if (relatedChanged) FillRoomFilter();
                RenderLists();
                UpdateMetrics();
            }
            UpdateDisplays();
        }
        private void MarkQueueSynced()
        {
            // The stamp is written only when the overview and its label exist, since Stop and
            // Leave can leave freshness null or off screen.
            if (overview && freshness != null) freshness.Text = NativeLanguage.Text("Mis à jour à ") + TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, zone).ToString("HH:mm:ss", NativeLanguage.Culture);
            SetDisplayConnection(true);
        }
        private void OpenRecalls()
        {
            // Replaces the screen with a recall form. The add button needs both QUEUE_MANAGE and
            // PATIENT_VIEW, and the list loads after the form is shown.
            Form(NativeLanguage.Text("Liste des rappels"));
            var list = new StackPanel();
            Body.Children.Add(list);
            if (Manage && Can("PATIENT_VIEW")) Button(Actions, NativeLanguage.Text("Ajouter un rappel"), () => StartPatientForm(list), true);
            Run(() => RefreshRecallList(list));
        }

        private void UpdateRecallButton()
        {
            // A count not yet known shows "—" on the button.
            recallsButton.Content = NativeLanguage.Text("Rappels · ") + (recallCount.HasValue ? Number(recallCount.Value) : "—");
            // The accessible name leaves the number out rather than read a dash aloud.
            AutomationProperties.SetName(recallsButton, recallCount.HasValue ? NativeLanguage.Text("Liste des rappels, ") + Number(recallCount.Value) : NativeLanguage.Text("Liste des rappels"));
        }

        private void SaveRecallChange(Panel list, string path, object payload, string message)
        {
            // Without QUEUE_MANAGE, nothing is sent.
            if (!Manage) return;
            RunQueueAction(async () =>
            {
                var result = await Send<object>(Patch, path, payload);
                // On a refusal, the notice joins the caller's message with the service error, and
                // the list is left as it is.
                if (!result.Ok) { SetNotice(message + " " + result.Error); return; }
                SetNotice(SafeRecall(result.Value, NativeLanguage.Text("Rappel mis à jour.")));
                // The list is emptied at once, so no stale card stays while RefreshRecallList
                // reloads it.
                list.Children.Clear();
                await RefreshRecallList(list);
            });
        }

        /// <summary>
        /// Opens the action drawer for the recall's patient with a refresh button, then loads the
        /// slots at once.
        /// </summary>
        private void OfferSlot(Panel list, DayRow recall)
        {
            if (!Manage) return;
            OpenActionDrawer(NativeLanguage.Text("Proposer un créneau"), recall.Patient);
            var options = new StackPanel();
            drawerFields.Children.Add(options);
            Button(drawerFields, NativeLanguage.Text("Actualiser les créneaux"), () => LoadRecallSlots(list, recall, options), false, true);
            LoadRecallSlots(list, recall, options);
        }

        private static string RecallSlotReason(DayRow slot)
        {
            // Only string reasons are read. Labels follow a fixed order, whatever order the
            // service sends: ["usual_time","released"] gives "Libéré par une annulation · Horaire
            // habituel du patient".
            var reasons = (slot.Get("reasons") as object[] ?? new object[0]).OfType<string>().ToList();
            var labels = new List<string>();
            if (reasons.Contains("released")) labels.Add("Libéré par une annulation");
            if (reasons.Contains("usual_day")) labels.Add("Jour habituel du patient");
            if (reasons.Contains("usual_time")) labels.Add("Horaire habituel du patient");
            return labels.Count == 0 ? NativeLanguage.Text("Disponible dans l’agenda") : Join(labels.ToArray());
        }

        private void LoadRecallSlots(Panel list, DayRow recall, StackPanel options)
        {
            var path = "queue/recalls/" + Uri.EscapeDataString(recall.Id);
            // A read: the drawer stays open on the slots it lists.
            Run(async () =>
            {
                // Old cards are cleared before the request, so a refresh that fails shows only the
                // error card.
                options.Children.Clear();
                var result = await Send<object>(HttpMethod.Get, path + "/slots");
                if (!result.Ok) { SetNotice(NativeLanguage.Text("Créneaux impossibles à charger pour ce rappel.") + " " + result.Error); options.Children.Add(Card(Icon("ℹ"), NativeLanguage.Text("Créneaux indisponibles"), result.Error)); return; }
                var slots = Rows(result.Value, "slots");
                if (slots.Count == 0) { options.Children.Add(Card(Icon("📅"), NativeLanguage.Text("Aucun créneau disponible"), NativeLanguage.Text("Aucun praticien compatible n’a de disponibilité exploitable sur la période."))); return; }
                // At most 80 cards are built. For example, 95 slots give 80 slot cards plus one
                // card asking to narrow the period.
                foreach (var slot in slots.Take(80))
                {
                    // Each card's click closure captures its own slot.
                    var selected = slot;
                    options.Children.Add(Card(Icon("📅"), PractitionerLabel(selected.Text("practitionerColor"), selected.Text("practitionerName")) + " · " + Time(selected, "startAt", "dd/MM/yyyy HH:mm"), RecallSlotReason(selected), NativeLanguage.Text("Proposer"), () => ProposeRecallSlot(list, recall, selected)));
                }
                if (slots.Count > 80) options.Children.Add(Card(Icon("ℹ"), string.Format(NativeLanguage.Culture, NativeLanguage.Text("{0} premiers créneaux"), 80), NativeLanguage.Text("Affinez la période du rappel pour réduire la liste.")));
            });
        }

        /// <summary>
        /// Offers the slot to the recalled patient; the payload is the slot as the service listed it.
        /// </summary>
        private void ProposeRecallSlot(Panel list, DayRow recall, DayRow slot)
        {
            // durationMinutes is truncated to an int, so 45.0 becomes 45. appointmentId is sent as
            // the raw value, while the other fields are sent as text.
            SaveRecallChange(list, "queue/recalls/" + Uri.EscapeDataString(recall.Id) + "/offer", new { appointmentId = slot.Get("appointmentId"), startAt = slot.Text("startAt"), staffMemberId = slot.Text("staffMemberId"), durationMinutes = (int)slot.Number("durationMinutes") }, NativeLanguage.Text("Proposition de créneau impossible."));
        }

        /// <summary>
        /// The notice after a recall change, naming the patient when the answer carries the recall.
        /// </summary>
        private static string SafeRecall(object answer, string message)
        {
            // The patient is named only when the answer is a dictionary whose "recall" value is
            // itself a dictionary; otherwise the plain message is returned.
            var recall = answer is IDictionary<string, object> values && values.TryGetValue("recall", out var value) && value is IDictionary<string, object> ? new DayRow(value) : null;
            return recall == null ? message : Join(message, recall.Patient);
        }

        /// <summary>A coloured practitioner shows with a dot; the colour itself is not text.</summary>
        private static string PractitionerLabel(string color, string name) { return color == "" ? name : "● " + name; }

        private static TextBlock Icon(string glyph) { return new TextBlock { Text = glyph, FontSize = 20, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Top }; }

        /// <summary>
        /// A card to place in a list: icon, title and text, with an optional compact action.
        /// </summary>
        private UIElement Card(UIElement icon, string title, string text, string action = null, Action click = null)
        {
            // The icon is docked left, and the content, added last, fills the remaining width.
            var row = new DockPanel();
            DockPanel.SetDock(icon, Dock.Left);
            row.Children.Add(icon);
            var content = new StackPanel();
            row.Children.Add(content);
            content.Children.Add(Label(title, 15, true));
            if (!string.IsNullOrEmpty(text)) content.Children.Add(Label(text, 13, false, true));
            // The compact button is added only when a click handler is given; action is its label.
            if (click != null) Button(content, action, click, false, true);
            return new Border { Style = (Style)FindResource("DashCard"), Child = row, Margin = new Thickness(0, 0, 0, 10) };
        }

        private void ShowOverview(string message = "")
        {
            // Read before Screen and the new TabControl replace the old sections, so a rebuild
            // keeps the appointments tab selected.
            var older = sections != null && sections.SelectedIndex == 1;
            Screen(NativeLanguage.Text("Salle d’attente"), side: "Retour");
            overview = true;
            if (Manage && Can("PATIENT_VIEW")) Button(Actions, NativeLanguage.Text("Enregistrer une arrivée"), () => StartPatientForm(null), true);
            recallsButton = Button(Actions, "", OpenRecalls);
            UpdateRecallButton();
            var actionMenu = new ContextMenu();
            if (Manage && Can("STAFF_VIEW")) MenuAction(actionMenu, NativeLanguage.Text("Créer une salle"), () => ManageRoom(null));
            MenuAction(actionMenu, NativeLanguage.Text("Statistiques"), OpenStatistics);
            MenuAction(actionMenu, NativeLanguage.Text("Actualiser"), () => Run(RefreshOverview));
            var actions = Button(Actions, NativeLanguage.Text("Actions ▾"), () => actionMenu.IsOpen = true);
            AttachOptions(actions, actionMenu, NativeLanguage.Text("Actions de la salle d’attente"));
            // One row of four cards; each Metric returns the value label that UpdateMetrics later
            // fills.
            var metrics = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1, Columns = 4 };
            Body.Children.Add(metrics);
            waitingCount = Metric(metrics, NativeLanguage.Text("En attente"));
            average = Metric(metrics, NativeLanguage.Text("Attente moyenne"));
            treatedCount = Metric(metrics, NativeLanguage.Text("Patients reçus"));
            absentCount = Metric(metrics, NativeLanguage.Text("Absents"));

            sections = new TabControl { Margin = new Thickness(0, 1, 0, 0), ItemContainerStyle = (Style)FindResource("PatientTab"), Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0) };
            var roomItem = new TabItem { Header = NativeLanguage.Text("Files par salle") };
            var appointmentItem = new TabItem { Header = NativeLanguage.Text("Rendez-vous du jour") };
            sections.Items.Add(roomItem); sections.Items.Add(appointmentItem);
            sections.SelectedIndex = older ? 1 : 0;
            Body.Children.Add(sections);
            var roomPanel = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            roomItem.Content = roomPanel;
            var filters = new WrapPanel { Margin = new Thickness(0, 2, 0, 16) };
            roomPanel.Children.Add(filters);
            var searchLabel = NativeLanguage.Text("Rechercher dans la file");
            var searchBox = FilterField(filters, 240);
            searchBox.Children.Add(Label(searchLabel, 14));
            // The box starts from the stored query, so a rebuilt screen keeps the search. Each
            // keystroke re-renders the rooms.
            var search = new TextBox { Text = query, MaxLength = 150, Margin = new Thickness(0, 0, 0, 8) };
            search.SetResourceReference(FrameworkElement.StyleProperty, "DrawerInput");
            AutomationProperties.SetName(search, searchLabel);
            searchBox.Children.Add(search);
            search.TextChanged += (sender, args) => { query = search.Text; RenderRooms(); };
            var roomBox = FilterField(filters, 182);
            roomSelect = Select(roomBox, NativeLanguage.Text("Salle"), new System.Collections.Generic.KeyValuePair<string, string>[0], "");
            // fillingRoomFilter suppresses this handler while FillRoomFilter swaps the options.
            // Otherwise the swap would write a transient selection into roomFilter.
            roomSelect.SelectionChanged += (sender, args) => { if (fillingRoomFilter) return; roomFilter = Choice(roomSelect); RenderRooms(); };
            var stateBox = FilterField(filters, 155);
            var state = Select(stateBox, NativeLanguage.Text("Statut"), new[] { Pair("", NativeLanguage.Text("Tous les statuts")) }.Concat(States.Select(pair => Pair(pair.Key, NativeLanguage.Text(pair.Value)))), stateFilter);
            state.SelectionChanged += (sender, args) => { stateFilter = Choice(state); RenderRooms(); };
            var content = new Grid { UseLayoutRounding = true };
            // Rooms are rearranged only when the width changes, not on height-only resizes.
            content.SizeChanged += (sender, args) => { if (args.WidthChanged) ArrangeRooms(content, args.NewSize.Width); };
            roomContent = content;
            roomPanel.Children.Add(roomContent);
            appointmentContent = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            appointmentItem.Content = appointmentContent;
            freshness = Label("", 12, muted: true);
            Body.Children.Add(freshness);
            // The filter is filled before rendering, so a roomFilter that names a room no longer
            // listed is reset first.
            FillRoomFilter();
            RenderLists();
            UpdateMetrics();
            SetNotice(message);
        }
        private static StackPanel FilterField(Panel parent, double width)
        {
            var field = new StackPanel { Width = width, Margin = new Thickness(0, 0, 10, 0) };
            parent.Children.Add(field);
            return field;
        }
        /// <summary>
        /// Builds a metric card and returns its value label, which shows "—" until UpdateMetrics
        /// runs.
        /// </summary>
        private TextBlock Metric(Panel metrics, string title)
        {
            var value = Label("—", 26, true);
            var content = new StackPanel();
            content.Children.Add(value);
            content.Children.Add(Label(title, 12, muted: true));
            var border = new Border { Style = (Style)FindResource("DashCard"), Child = content, Padding = new Thickness(15, 12, 15, 12), Margin = new Thickness(0, 0, 10, 16) };
            metrics.Children.Add(border);
            return value;
        }
        private void UpdateMetrics()
        {
            // With no snapshot yet, the cards keep their dashes.
            if (fingerprint == null) return;
            waitingCount.Text = Number(entries.Count(entry => entry.Status == "waiting"));
            treatedCount.Text = Number(entries.Count(entry => entry.Status == "completed"));
            absentCount.Text = Number(entries.Count(entry => entry.Status == "no_show"));
            var minutes = new List<double>();
            foreach (var row in entries)
            {
                DateTimeOffset arrived, end;
                // Entries without a parsable checkedInAt are left out of the average.
                if (!DateTimeOffset.TryParse(row.Text("checkedInAt"), out arrived)) continue;
                // A waiting entry is measured up to now. Any other entry is measured up to
                // calledAt, and is skipped when it has none.
                if (row.Status == "waiting") end = DateTimeOffset.UtcNow;
                else if (!DateTimeOffset.TryParse(row.Text("calledAt"), out end)) continue;
                // Each wait is floored to whole minutes, and a negative span counts as 0.
                minutes.Add(Math.Max(0, Math.Floor((end - arrived).TotalMinutes)));
            }
            // Waits of 3.9 and 6.2 minutes become 3 and 6; their mean of 4.5 rounds away from zero
            // to "5 min".
            average.Text = minutes.Count > 0 ? Number((decimal)Math.Round(minutes.Average(), MidpointRounding.AwayFromZero)) + NativeLanguage.Text(" min") : "—";
        }
        private void FillRoomFilter()
        {
            var options = new[] { Pair("", NativeLanguage.Text("Toutes les salles")) }
                .Concat(rooms.Select(room => Pair(room.Id, room.Text("name")))).ToList();
            var current = roomSelect.ItemsSource as IEnumerable<System.Collections.Generic.KeyValuePair<string, string>>;
            // KeyValuePair compares by key and value, so unchanged options leave the selection
            // untouched.
            if (current != null && current.SequenceEqual(options)) return;
            fillingRoomFilter = true;
            roomSelect.ItemsSource = options;
            // When the filtered room has disappeared, the filter falls back to all rooms.
            if (!options.Any(option => option.Key == roomFilter)) roomFilter = "";
            roomSelect.SelectedValue = roomFilter;
            fillingRoomFilter = false;
        }
        private void RenderLists()
        {
            RenderRooms();
            RenderAppointments();
        }
    }
}
