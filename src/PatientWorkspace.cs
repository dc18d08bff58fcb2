/*
 * Serves the patient directory and the record's sheets inside one WPF user control. OpenDirectory
 * resets the view and starts ReadDirectory, which reads one page of patients, awaits a cached task
 * of upcoming visits from LoadDirectoryAppointments (timed through DirectoryTimeZone), and turns
 * the result into rows through SetDirectoryRows. The editors (EditIdentity, ShowMedical,
 * EditCollection, ShowContact, PrintRecord) build their forms inside RunSheet and save through
 * Submit, which raises the shared saving flag that keeps sheets from closing mid-save. Present
 * pushes the visible sheet onto a stack and Dismiss pops it back or hides the overlay. patientId
 * being null means the directory is showing, and the lifetime token source is cancelled and
 * replaced whenever the record is reopened.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;


namespace CyteRel.Native {
    public partial class PatientWorkspace : UserControl {
        /// <summary>
        /// Resolves the zone used to place appointment start times on a local calendar day. Without
        /// a usable zone id it answers with the machine's local zone. When the lookup throws, it
        /// answers local only if the pass was already cancelled; otherwise it raises a localized
        /// error. LoadDirectoryAppointments lets that error rise into ReadDirectory, where it turns
        /// the whole directory pass into the list error.
        /// </summary>
        async Task<TimeZoneInfo> DirectoryTimeZone(CancellationToken token) {
            // The practice's zone is read only with PRACTICE_VIEW; without it the zone is blank.
            var zoneId = access.Can("PRACTICE_VIEW") ? new DayRow(await api.DashboardReadAsync("practices/me", token)).Text("timeZone") : "";
            // A blank id, including the one produced when PRACTICE_VIEW is missing, falls back to
            // the local zone without any lookup.
            if (!DashboardView.HasText(zoneId)) {
                return TimeZoneInfo.Local;
            }
            try {
                return PracticeClock.Find(zoneId);
            } catch (Exception error) {
                DashboardLog.Warn("The clinic time zone cannot be read:", error);
                // A cancelled pass gets the local zone instead of the localized error, so it ends
                // through its caller's own cancellation checks rather than showing a failure.
                if (token.IsCancellationRequested) {
                    return TimeZoneInfo.Local;
                }
                throw new InvalidOperationException(NativeLanguage.Text("Impossible de lire le fuseau horaire de la clinique."));
            }
        }
        /// <summary>A patient's next visit as the directory shows it.</summary>
        internal sealed class DirectoryAppointment(string label, string description, string treatment, string practitioner) {
            /// <summary>
            /// Label is already formatted for display, for example "Aujourd’hui, 14:30", as built
            /// in LoadDirectoryAppointments.
            /// </summary>
            internal string Label { get; } = label;
            /// <summary>
            /// Description holds the visit description, or the treatment when the description is
            /// blank; Treatment is then filled only when both were given.
            /// </summary>
            internal string Description { get; } = description;
            internal string Treatment { get; } = treatment;
            internal string Practitioner { get; } = practitioner;
        }
        /// <summary>
        /// One section of the record as the sheets read and write it: the section is read from its
        /// path, counted in the sheet's form, and changed values are posted back, through post when
        /// one is given, else to the section's own path.
        /// </summary>
        sealed class PatientDataSheet(PatientWorkspace owner, string path, string section, string[] parts, string title, Func<object, string[], object> select, Func<CancellationToken, Dictionary<string, object>, Task<object>> post, StackPanel form, bool editable) {
            /// <summary>
            /// A read: the section as stored, the fields that select narrows it to, and the page of
            /// fields that later changes are applied to.
            /// </summary>
            internal sealed class SheetPage(object data, List<object> additionalData, IDictionary<string, object> page) {
                internal object Data { get; } = data;
                internal List<object> AdditionalData { get; } = additionalData;
                internal IDictionary<string, object> Page { get; } = page;
            }
            /// <summary>
            /// Set by Read and reused by Write, so a sheet must be read before it saves. A write
            /// with no prior read runs with the default token, which cannot be cancelled.
            /// </summary>
            CancellationToken token;
            /// <summary>
            /// The raw reply is kept as Data. When select is given it is called with no parts, and
            /// its result is wrapped as the single AdditionalData item. Page is that result if it
            /// is a dictionary, else the raw reply if that is one, else a new empty dictionary.
            /// Example: raw is an empty array and select is null, so AdditionalData is empty and
            /// Page is an empty dictionary.
            /// </summary>
            internal async Task<SheetPage> Read(CancellationToken cancel) {
                token = cancel;
                var raw = await owner.api.DashboardReadAsync(path, cancel);
                // A read that completes after the sheet's token was cancelled stops here, before
                // anything is built from it.
                cancel.ThrowIfCancellationRequested();
                var fields = select == null ? null : select(raw, null);
                return new SheetPage(raw, fields == null ? new List<object>() : new List<object> { fields }, (fields ?? raw) as IDictionary<string, object> ?? new Dictionary<string, object>());
            }
            /// <summary>
            /// Counts what the section, or one part of it, holds: "Non renseigné", "1 élément
            /// enregistré", "3 éléments enregistrés". The section's own count goes into the form.
            /// </summary>
            internal TextBlock Render(object data, string part = null) {
                // The whole section is narrowed with the sheet's parts, one part with a
                // one-element array. With no select, the data is counted as it stands.
                var value = select == null ? data : select(data, part == null ? parts : new[] { part });
                // An array counts its entries. A dictionary counts its values that are not null,
                // not an empty string and not an empty array. Anything else counts 0. Example: {
                // a: "x", b: "", c: [], d: [1] } counts 2.
                var count = value is object[] entries ? entries.Length : value is IDictionary<string, object> fields ? fields.Values.Count(item => item != null && !"".Equals(item) && !(item is object[] empty && empty.Length == 0)) : 0;
                // Above one the number is put before the localized suffix, so 3 reads "3 éléments
                // enregistrés".
                var summary = Text(count == 0 ? NativeLanguage.Text("Non renseigné") : count == 1 ? NativeLanguage.Text("1 élément enregistré") : count + NativeLanguage.Text(" éléments enregistrés"), 13, false);
                summary.SetResourceReference(TextBlock.ForegroundProperty, "PatientMuted");
                // Automation ids are the section, or section.part for a part, so each summary can
                // be found on its own.
                System.Windows.Automation.AutomationProperties.SetAutomationId(summary, part == null ? section : section + "." + part);
                // Only the whole-section summary joins the form; part summaries are returned for
                // the caller to place, as the medical tiles do.
                if (part == null) { System.Windows.Automation.AutomationProperties.SetName(summary, title + " · " + summary.Text); form.Children.Add(summary); }
                return summary;
            }
            /// <summary>
            /// A save of the summary text (read when saving), the given fields and the status; a
            /// status that the service settles comes back through setStatus.
            /// </summary>
            internal Func<Task> Commit(Func<string> letter, IDictionary<string, object> fields, Func<string> status, Action<string> setStatus, IDictionary<string, object> extra) {
                // The returned delegate is run by Submit on click, so letter and status are read
                // at save time and reflect what the user typed last.
                return async () => {
                    // The given fields are copied, so adding letter and status never changes the
                    // caller's dictionary.
                    var values = fields == null ? new Dictionary<string, object>() : new Dictionary<string, object>(fields);
                    if (letter != null) { values["letter"] = letter(); }
                    if (status != null) { values["status"] = status(); }
                    var saved = await Write(values, extra) as IDictionary<string, object>;
                    // The settled status is passed back only when the reply is a dictionary with a
                    // non-empty status; any other reply leaves the caller's status as it was.
                    if (setStatus != null && saved != null && Field(saved, "status").Length > 0) { setStatus(Field(saved, "status")); }
                };
            }
            internal Task Send(IDictionary<string, object> values, IDictionary<string, object> extra = null) { return Write(values, extra); }
            /// <summary>
            /// Posts the values merged with extra, through the sheet's post delegate when it has
            /// one, else as a POST to the section's path, using the token saved by the last Read.
            /// </summary>
            async Task<object> Write(IDictionary<string, object> values, IDictionary<string, object> extra) {
                // A read-only sheet fails here, before anything is sent, and Submit shows its
                // generic save error.
                if (!editable) { throw new InvalidOperationException(NativeLanguage.Text("Cette rubrique est en lecture seule.")); }
                var body = new Dictionary<string, object>(values);
                // Extra keys win over values. Example: values { status: "reviewed" } with extra {
                // status: "x" } send status "x".
                if (extra != null) { foreach (var pair in extra) { body[pair.Key] = pair.Value; } }
                return post != null ? await post(token, body) : await owner.api.DashboardWriteAsync(System.Net.Http.HttpMethod.Post, path, body, token);
            }
        }
        /// <summary>
        /// One line of the directory: a patient, or the "new" line that starts a record.
        /// </summary>
        sealed class PatientDirectoryRow(string name, string detail, string status, string id, string statusLabel = "", bool accessible = true, bool current = false, PatientSummary patient = null) {
            internal string Name { get; } = name;
            internal string Detail { get; } = detail;
            internal string Status { get; } = status;
            /// <summary>
            /// ReadDirectory gives the creation line the id "new"; SetDirectoryRows checks that id
            /// for the PATIENT_MANAGE rule.
            /// </summary>
            internal string Id { get; } = id;
            internal string StatusLabel { get; } = statusLabel;
            internal bool Accessible { get; } = accessible;
            internal bool Current { get; } = current;
            /// <summary>
            /// Null for the creation line; SetDirectoryRows then gives it "+" as initials and an
            /// empty email.
            /// </summary>
            internal PatientSummary Patient { get; } = patient;
        }
        /// <summary>
        /// Builds a map from patient id to one upcoming visit, read from today through a year
        /// ahead. Hidden-status visits and visits that have already started are left out. The first
        /// qualifying entry seen for a patient is kept and later ones are skipped.
        /// </summary>
        async Task<Dictionary<string, PatientWorkspace.DirectoryAppointment>> LoadDirectoryAppointments(CancellationToken token) {
            var result = new Dictionary<string, PatientWorkspace.DirectoryAppointment>();
            // With appointment viewing off, an empty map is returned and nothing is read.
            if (!showDirectoryAppointments) {
                return result;
            }
            TimeZoneInfo zone = await DirectoryTimeZone(token);
            // until is today's week key moved forward 365 days and turned back into a date; the
            // same bound is checked again on each visit's local day.
            DateTime today = DashboardWeek.LocalToday().Date, until = DashboardWeek.DateFromKey(DashboardWeek.KeyOf(DashboardWeek.LocalToday()).AddDays(365));
            var loaded = await api.AppointmentsAsync(today, until, token);
            token.ThrowIfCancellationRequested();
            foreach (var item in loaded.OfType<Dictionary<string, object>>()) {
                var patient = DashboardView.Field(item, "patientId");
                // Entries without a patient id, and patients that already have a visit, are
                // skipped, so the reply's order decides which visit a patient shows.
                if (patient.Length == 0 || result.ContainsKey(patient)) {
                    continue;
                }
                var color = DashboardView.Field(item, "statusColor");
                // Only a non-empty color is looked up; a visit with no status color is kept.
                if (color.Length > 0 && RailPalette.Status(color).Hidden) {
                    continue;
                }
                // startUtc is read as UTC; text with no offset is taken as UTC.
                var parsed = DateTimeOffset.TryParse(DashboardView.Field(item, "startUtc"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var begins);
                if (!parsed) {
                    // Without a readable startUtc, the instant is built from the year, month, day
                    // and minute-of-day fields as wall-clock time in the practice's zone.
                    // int.Parse throws on text that is not a number, and that fails the whole
                    // load.
                    begins = WallClock.InZone(WallClock.DateAndMinute(int.Parse(DashboardView.Field(item, "year"), CultureInfo.InvariantCulture), int.Parse(DashboardView.Field(item, "month"), CultureInfo.InvariantCulture), int.Parse(DashboardView.Field(item, "day"), CultureInfo.InvariantCulture), int.Parse(DashboardView.Field(item, "startMin"), CultureInfo.InvariantCulture)), zone);
                }
                // Visits compare as instants, so one that started a minute ago is dropped even if
                // it is still today.
                if (begins < DateTimeOffset.Now) {
                    continue;
                }
                // The local day in the practice's zone decides both the upper bound and the
                // "today" label.
                var local = TimeZoneInfo.ConvertTime(begins, zone);
                if (local.Date > until) {
                    continue;
                }
                // Example: description "" and treatment "Détartrage" give Description "Détartrage"
                // and Treatment "". Description "Contrôle" with the same treatment gives both.
                var description = DashboardView.Field(item, "description").Trim();
                var treatment = DashboardView.Field(item, "treatment").Trim();
                // Today's visits show only the time after the localized "today" prefix. Later ones
                // show the far-date text followed by " à HH:mm", with the à quoted as a literal in
                // the format.
                result[patient] = new PatientWorkspace.DirectoryAppointment(
                    local.Date == DashboardWeek.LocalToday().Date ? NativeLanguage.Text("Aujourd’hui, ") + local.ToString("HH:mm", NativeLanguage.Culture) : DashboardWeek.FarDate(local.DateTime) + local.ToString(" 'à' HH:mm", NativeLanguage.Culture),
                    description.Length > 0 ? description : treatment,
                    description.Length > 0 && treatment.Length > 0 ? treatment : "",
                    DashboardView.Field(item, "staff").Trim()
                );
            }
            return result;
        }
        /// <summary>
        /// One pass over the directory page. It shows a loading line, searches the current text and
        /// page, waits for the shared appointment task, and then draws rows unless the pass went
        /// stale meanwhile. It is async void, so every failure has to be handled inside it.
        /// </summary>
        async void ReadDirectory() {
            CancellationToken token = lifetime.Token;
            // A keystroke cancels this source, which marks the pass as stale.
            var search = searching ?? (searching = new CancellationTokenSource());
            // The header is hidden and the old rows removed first, so only the loading line shows
            // while the requests run.
            DirectoryHeader.Visibility = Visibility.Collapsed; DirectoryRows.Children.Clear();
            var loading = Text(NativeLanguage.Text("Chargement → en cours…"), 15, false);
            loading.SetResourceReference(TextBlock.ForegroundProperty, "PatientMuted");
            DirectoryRows.Children.Add(loading);
            List<PatientSummary> people; bool hasNext = false;
            // Appointments are fetched once per pass of the directory, a year ahead,
            // and reused while paging.
            if (directoryAppointments == null) { directoryAppointments = LoadDirectoryAppointments(token); }
            // The task is copied before any await, so OpenDirectory resetting the field does not
            // change what this pass awaits.
            var appointmentRequest = directoryAppointments;
            // The search is awaited before the appointments, and both sit in one try. A failure in
            // either clears both people and upcoming, which shows the list error.
            try { var found = await api.SearchPatientsAsync(Search.Text, page, lifetime.Token); people = found.Items; hasNext = found.HasNext; token.ThrowIfCancellationRequested(); upcoming = await appointmentRequest; }
            catch (OperationCanceledException) { return; } catch (Exception error) { DashboardLog.Warn("The patient list cannot be read:", error); upcoming = null; people = null; }
            // Results are dropped when the service is gone, a patient was opened meanwhile, or a
            // keystroke cancelled this pass's search source.
            if (api == null || patientId != null || search.IsCancellationRequested) { return; }
            ClearDirectoryRows();
            // Previous is enabled from page 2 on, and Next only when the service reported another
            // page.
            PageLabel.Text = page.ToString(CultureInfo.InvariantCulture); Previous.IsEnabled = page > 1; Next.IsEnabled = hasNext;
            // The loading line is reused for the error text after ClearDirectoryRows removed it,
            // so it is added back in the danger color.
            if (people == null) {
                loading.Text = NativeLanguage.Text("Impossible de lire les patients.");
                loading.SetResourceReference(TextBlock.ForegroundProperty, "PatientDanger");
                DirectoryRows.Children.Add(loading);
                return;
            }
            // Names in their reading order — first name alphabetically within the
            // family name — whatever the order the server chose to page them in.
            var parties = (from item in people where item != null && item.Id.Length > 0 && item.Id != "0" orderby item.LastName, item.FirstName select item).ToList();
            // The search box turns the danger color when the page holds no patient with a usable
            // id, as a hint that the search found nothing.
            Search.SetResourceReference(TextBox.ForegroundProperty, parties.Count == 0 ? "PatientDanger" : "PatientText");
            // On the first page, patients whose display name is the localized nameless placeholder
            // are hidden unless provisional; later pages show every usable entry.
            var shown = page == 1 ? (from item in parties where DashboardView.FriendlyName(item) != NativeLanguage.Text("Patient sans nom") || item.Status == "provisional" select item).ToList() : parties;
            // With nothing to show, a single muted line replaces the rows and no announcement is
            // made.
            if (shown.Count == 0) { DirectoryRows.Children.Add(DirectoryLabel(NativeLanguage.Text("Aucun patient enregistré."), "PatientMuted", 14)); return; }
            // The first page shows at most 41 patients followed by the creation line. Later pages
            // show up to 250 and no creation line.
            SetDirectoryRows(page == 1
                ? (shown.Take(41).Select(x => new PatientDirectoryRow(DashboardView.FriendlyName(x), x.Phone, x.Status, x.Id, PatientLanguage.DirectoryStatus(x.Status), x.Accessible, false, x)).Concat(new[] { new PatientDirectoryRow(NativeLanguage.Text("Nouveau patient"), NativeLanguage.Text("création d'une fiche"), "", "new") })).ToList()
                : shown.Take(250).Select(x => new PatientDirectoryRow(DashboardView.FriendlyName(x), x.Phone, x.Status, x.Id, PatientLanguage.DirectoryStatus(x.Status), x.Accessible, false, x)).ToList()
            );
            // Screen readers hear the page number and the count of usable patients on it, before
            // any nameless entries were hidden.
            NativeAccessibility.Announce(Directory, page + " · " + parties.Count + " " + (page == 1 && !search.IsCancellationRequested ? NativeLanguage.Text("personne visible") : NativeLanguage.Text("patient(s) dans la page")));
        }
        /// <summary>
        /// Switches the list between compact and wide layouts at a width of 720. It redraws only
        /// when the mode flips and the directory has rows. Example: going from 800 to 700 turns
        /// compact on once; a later 690 changes nothing.
        /// </summary>
        void DirectoryResized(object sender, SizeChangedEventArgs e) {
            bool compact = e.NewSize.Width < 720.0;
            if (compactDirectory == compact) { return; }
            compactDirectory = compact;
            if (patientId == null && DirectoryRows != null && directoryPatients.Count > 0) { RenderDirectory(); }
        }
        /// <summary>
        /// Wide layout uses star columns 2.2, 1.3, 2.1 and 1.8, the third being the visit column,
        /// or 2.2, 1.3 and 1.8 without visits. Compact uses one star column. A fixed 22-unit column
        /// always closes the row.
        /// </summary>
        Grid DirectoryColumns() {
            var grid = new Grid();
            foreach (double width in compactDirectory ? new double[] { 1 } : showDirectoryAppointments ? new double[] { 2.2, 1.3, 2.1, 1.8 } : new double[] { 2.2, 1.3, 1.8 }) {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width, GridUnitType.Star) });
            }
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
            return grid;
        }
        static void AddDirectoryCell(Grid grid, UIElement cell, int column) { Grid.SetColumn(cell, column); grid.Children.Add(cell); }
        /// <summary>
        /// Every label gets the same right margin, vertical centering and themed ink. leftToRight
        /// forces left-to-right flow whatever flow the label inherits.
        /// </summary>
        TextBlock DirectoryLabel(string value, string ink, double size = 13, bool bold = false, bool leftToRight = false) {
            var text = Text(value, size, bold); if (leftToRight) { text.FlowDirection = FlowDirection.LeftToRight; } text.Margin = new Thickness(0, 0, 10, 0); text.VerticalAlignment = VerticalAlignment.Center; text.SetResourceReference(TextBlock.ForegroundProperty, ink); return text;
        }
        /// <summary>
        /// Builds the visit cell: the visit label with a calendar mark, then the treatment and
        /// practitioner lines, each only when non-empty. It reads directoryAppointments, so it
        /// expects ReadDirectory to have set that task.
        /// </summary>
        StackPanel DirectoryVisitDetails(PatientWorkspace.DirectoryAppointment visit) {
            var cell = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            if (visit == null) {
                // With no visit, the text tells apart a load still running, a failed load
                // (upcoming cleared to null) and a patient with nothing upcoming.
                var none = !directoryAppointments.IsCompleted ? NativeLanguage.Text("Chargement…") : upcoming == null ? NativeLanguage.Text("Rendez-vous indisponibles") : NativeLanguage.Text("Aucun rendez-vous à venir");
                cell.Children.Add(DirectoryLabel(none, "PatientMuted", 12));
                return cell;
            }
            var markup = new DockPanel();
            var mark = HeaderIcon("CalendarMark", "PatientAccent", 13); mark.Margin = new Thickness(0, 0, 6, 0);
            markup.Children.Add(mark);
            markup.Children.Add(DirectoryLabel(visit.Label, "PatientAccent", 13, true));
            cell.Children.Add(markup);
            if (visit.Treatment.Length > 0) { cell.Children.Add(DirectoryLabel(visit.Treatment, "PatientMuted", 12)); }
            if (visit.Practitioner.Length > 0) { cell.Children.Add(DirectoryLabel(visit.Practitioner, "PatientMuted", 11)); }
            return cell;
        }
        /// <summary>
        /// Null reads as an empty record. Any non-dictionary, such as an array, throws the
        /// localized unreadable-data error, which is why MedicalFields handles an empty array
        /// first.
        /// </summary>
        static IDictionary<string, object> Fields(object raw) { if (raw == null) { return new Dictionary<string, object>(); } var data = raw as IDictionary<string, object>; if (data == null) { throw new InvalidOperationException(NativeLanguage.Text("Données du dossier illisibles.")); } return data; }
        /// <summary>
        /// A non-array gives an empty list. Each element goes through Fields, so a null element
        /// becomes an empty record and a non-dictionary element throws.
        /// </summary>
        internal static IList<IDictionary<string, object>> ListOf(object value) { return ((value as object[]) ?? new object[0]).Select(Fields).ToList(); }
        /// <summary>
        /// A missing key reads as "". Values are converted with the invariant culture, so 3.5 reads
        /// "3.5" under any locale.
        /// </summary>
        static string Field(IDictionary<string, object> data, string key) { object value; return data.TryGetValue(key, out value) ? Convert.ToString(value, CultureInfo.InvariantCulture) : ""; }
        /// <summary>
        /// The id is escaped as one path segment. This needs an open patient, since escaping a null
        /// id throws.
        /// </summary>
        string PatientPath(string section) { return "patient/" + Uri.EscapeDataString(patientId) + "/" + section; }
        // --- drawers: opening, closing, navigation ---
        internal static void ShowDrawer(DependencyObject origin, string title, FrameworkElement body, bool fullWidth = false) {
            var workspace = Owner(origin);
            if (workspace != null) { workspace.Present(title, body, fullWidth); }
        }
        /// <summary>
        /// Clearing the stack first makes the single Dismiss hide the overlay entirely, instead of
        /// only going back one sheet. It does nothing while a save runs.
        /// </summary>
        internal static void CloseDrawers(DependencyObject origin) {
            var workspace = Owner(origin);
            if (workspace != null && !workspace.saving && workspace.Overlay.Visibility == Visibility.Visible) {
                workspace.sheets.Clear();
                workspace.Dismiss();
            }
        }
        /// <summary>
        /// True when content is the sheet on top of its workspace, found from the content or from
        /// the window that holds it.
        /// </summary>
        internal static bool IsDrawer(DependencyObject owner, FrameworkElement content) {
            var workspace = Owner(content) ?? Within(owner);
            return workspace != null && workspace.Overlay.Visibility == Visibility.Visible && ReferenceEquals(workspace.SheetContent.Content, content);
        }
        /// <summary>Closes the sheet on top of the workspace in the window; nothing while a save runs.</summary>
        internal static void HideDrawer(DependencyObject owner) {
            var workspace = Within(owner);
            if (workspace != null && !workspace.saving && workspace.Overlay.Visibility == Visibility.Visible) { workspace.Dismiss(); }
        }
        /// <summary>The visible workspace among the descendants of a window or element.</summary>
        static PatientWorkspace Within(DependencyObject root) {
            // The search is depth-first and stops at the first workspace found. A hidden one ends
            // the search of its own branch, since its children are not visited.
            if (root is PatientWorkspace found) { return found.IsVisible ? found : null; }
            for (var i = 0; root != null && i < VisualTreeHelper.GetChildrenCount(root); i++) { var inner = Within(VisualTreeHelper.GetChild(root, i)); if (inner != null) { return inner; } }
            return null;
        }
        /// <summary>
        /// Closes the sheet only when origin is that sheet or lies inside it, so a stale control
        /// cannot close a newer sheet. When parent is given and is the sheet underneath, it is
        /// closed too, going back two levels.
        /// </summary>
        internal static void CloseDrawer(DependencyObject origin, FrameworkElement parent = null) {
            var workspace = Owner(origin);
            if (workspace != null && !workspace.saving && workspace.Overlay.Visibility == Visibility.Visible) {
                if (ReferenceEquals(workspace.SheetContent.Content, origin) || origin is Visual && workspace.SheetContent.IsAncestorOf(origin)) {
                    workspace.Dismiss();
                    if (parent != null && ReferenceEquals(workspace.SheetContent.Content, parent)) { workspace.Dismiss(); }
                }
            }
        }
        /// <summary>
        /// A sheet opened over another pushes the old title, content, focused element and width, to
        /// be restored by Dismiss. The first sheet instead records the focused element, so focus
        /// can return to it when the overlay closes.
        /// </summary>
        void Present(string title, FrameworkElement body, bool fullWidth = false) {
            if (Overlay.Visibility == Visibility.Visible) {
                sheets.Push(Tuple.Create(SheetTitle.Text, (FrameworkElement)SheetContent.Content, Keyboard.FocusedElement, SheetPanel.MaxWidth));
                sheetRevision++;
            } else {
                sheetTrigger = Keyboard.FocusedElement;
            }
            // The desk behind stays disabled for as long as any sheet is open; only the last
            // Dismiss enables it again.
            DeskBody.IsEnabled = false;
            SheetTitle.Text = title;
            // Full-width sheets lift the width cap; others use SheetMaxWidth, and the cap is
            // restored when stacked sheets are popped.
            SheetPanel.MaxWidth = fullWidth ? double.PositiveInfinity : SheetMaxWidth;
            SheetContent.Content = body;
            Overlay.Visibility = Visibility.Visible;
            SheetScroll.ScrollToTop();
            CloseSheet.Focus();
        }
        /// <summary>
        /// Each call bumps sheetRevision. With sheets stacked it restores the one below, along with
        /// its focus. Otherwise it hides the overlay, clears the content, enables the desk and
        /// refocuses the element that opened the first sheet.
        /// </summary>
        void Dismiss() {
            sheetRevision++;
            if (sheets.Count > 0) {
                var previous = sheets.Pop();
                SheetTitle.Text = previous.Item1;
                SheetContent.Content = previous.Item2;
                SheetPanel.MaxWidth = previous.Item4;
                if (previous.Item3 != null) { Keyboard.Focus(previous.Item3); }
            } else {
                Overlay.Visibility = Visibility.Collapsed;
                DeskBody.IsEnabled = true;
                SheetContent.Content = null;
                if (sheetTrigger != null) { Keyboard.Focus(sheetTrigger); }
                sheetTrigger = null;
            }
        }
        /// <summary>
        /// Closing buttons and clicks outside the sheet are ignored while a save runs, so its form
        /// stays in place for the result.
        /// </summary>
        void CloseClick(object sender, RoutedEventArgs e) { if (!saving) { Dismiss(); } }
        void OutsideClick(object sender, MouseButtonEventArgs e) { if (!saving) { Dismiss(); } }
        /// <summary>
        /// Handles Escape and Ctrl+F. The result is e.Handled, which may already be true when the
        /// caller passes an event handled elsewhere.
        /// </summary>
        internal bool HandleKey(KeyEventArgs e) {
            if (e.Key == Key.Escape && Overlay.Visibility == Visibility.Visible) {
                // Escape is marked handled even during a save, so it is not passed on to other
                // handlers while the sheet stays open.
                if (!saving) { Dismiss(); }
                e.Handled = true;
            }
            // Ctrl+F jumps to the search box only while the directory shows and the view can be
            // left.
            if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control && Directory.Visibility == Visibility.Visible && CanLeave) {
                Search.Focus();
                Search.SelectAll();
                e.Handled = true;
            }
            return e.Handled;
        }
        /// <summary>
        /// Adds a label targeting the box and then the box; multiline boxes accept Return, wrap and
        /// start 64 high instead of 34.
        /// </summary>
        internal static TextBox Input(StackPanel form, string label, string value = "", bool multiline = false) { var input = new TextBox { Text = value, AcceptsReturn = multiline, TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap, MinHeight = multiline ? 64 : 34, Margin = new Thickness(0, 0, 0, 6) }; form.Children.Add(new Label { Content = label, Target = input, Padding = new Thickness(0, 6, 0, 3) }); form.Children.Add(input); return input; }
        /// <summary>The choice equal to selected is chosen; null or an unknown value leaves none chosen.</summary>
        internal static ComboBox Select(Panel form, string label, string[] choices, string selected) { var combo = new ComboBox { ItemsSource = choices, SelectedIndex = Array.IndexOf(choices, selected), MinHeight = 32 }; var field = new StackPanel { Margin = new Thickness(0, 0, 8, 0) }; field.Children.Add(new Label { Content = label, Target = combo, Padding = new Thickness(0, 6, 0, 3) }); field.Children.Add(combo); form.Children.Add(field); return combo; }
        /// <summary>
        /// Selects by index; the default picks the first choice.
        /// </summary>
        internal static ComboBox Select(StackPanel form, string label, string[] choices, int selected = 0) { var combo = new ComboBox { ItemsSource = choices, SelectedIndex = selected, MinHeight = 32 }; form.Children.Add(new Label { Content = label, Target = combo, Padding = new Thickness(0, 6, 0, 3) }); form.Children.Add(combo); return combo; }
        /// <summary>
        /// Adds an error line and a button that runs save and then success. The button is disabled
        /// and saving is raised for the duration. An error thrown by save, including a validation
        /// message, is logged and the line shows the generic localized failure. A cancelled run
        /// re-enables the button without any message.
        /// </summary>
        internal Button Submit(StackPanel form, string label, Func<Task> save, Action success, Panel actions = null) {
            var error = Text("", 14, false); error.SetResourceReference(TextBlock.ForegroundProperty, "PatientDanger"); form.Children.Add(error);
            var button = new Button { Content = label, Margin = new Thickness(0, 8, 0, 3), MinHeight = 36 };
            // The token is taken when the form is built. A save that ends after the record was
            // reopened therefore skips success, since OpenDirectory and the save callbacks replace
            // lifetime.
            var token = lifetime.Token;
            button.Click += async (sender, evt) => {
                button.IsEnabled = false; error.Text = ""; saving = true;
                try { await save(); token.ThrowIfCancellationRequested(); success(); }
                catch (OperationCanceledException) { button.IsEnabled = true; } catch (Exception exception) { DashboardLog.Warn("The record cannot be saved:", exception); error.Text = NativeLanguage.Text("Enregistrement impossible."); button.IsEnabled = true; } finally { saving = false; }
            };
            (actions ?? form).Children.Add(button);
            return button;
        }
        // Names are shown and typed in capitals; a name left unchanged keeps its
        // stored spelling.
        static TextBox IdentityNameInput(StackPanel form, string label, string original) {
            // The box shows the stored name in capitals using the French culture. EditedName later
            // compares against that same form.
            var input = Input(form, label, original.ToUpper(DayLabels.French));
            input.CharacterCasing = CharacterCasing.Upper;
            input.MaxLength = 100;
            return input;
        }
        /// <summary>
        /// Example: stored "Marie-Ève" shows as "MARIE-ÈVE". Left as shown, it returns "Marie-Ève";
        /// typed "MARIE" returns "MARIE". Surrounding spaces are ignored on both sides.
        /// </summary>
        static string EditedName(TextBox input, string original) {
            var typed = input.Text.Trim();
            return typed == original.Trim().ToUpper(DayLabels.French) ? original : typed;
        }
        /// <summary>
        /// Opens the identity sheet. With no id, a single name box creates a patient and then opens
        /// a second sheet for the full record. With an id, it prefills from the profile and the
        /// identity section, and posts an update followed by the identity.
        /// </summary>
        void EditIdentity(string id) {
            RunSheet(id == null ? NativeLanguage.Text("Ajouter un patient") : NativeLanguage.Text("Modifier la fiche"), async (form, token) => {
                TextBox given = null, first = null, preferred = null, birth = null, email = null, phone = null, address = null; ComboBox marital = null;
                // Every key starts empty, so fields absent from the stored identity compare and
                // prefill as "".
                var original = new Dictionary<string, string>
                {
                    { "firstName", "" }, { "lastName", "" }, { "birthName", "" }, { "preferredName", "" }, { "birthday", "" },
                    { "sex", "" }, { "maritalStatus", "" }, { "email", "" }, { "phone", "" }, { "address", "" }
                };
                PatientProfile original_profile = null;
                if (id != null) {
                    // A failed profile read fails the sheet, while a failed identity read is only
                    // logged and leaves the boxes empty.
                    original_profile = await api.ProfileAsync(id, token);
                    try {
                        var data = Fields(await api.FormAsync(PatientPath("identity"), token));
                        foreach (var key in new string[] { "firstName", "lastName", "birthName", "preferredName", "birthday", "sex", "maritalStatus", "email", "phone", "address" }) { original[key] = Field(data, key); }
                    } catch (OperationCanceledException) { throw; } catch (Exception error) {
                        DashboardLog.Warn("The complete identity record cannot be prefilled:", error);
                    }
                }
                var practitioner = access.CanAny("PATIENT_MANAGE", "CHAIR_REPLACE");
                // provisional starts true and is set from the creation reply, so it decides the
                // title and the ID box of the follow-up sheet.
                var creation = id == null; var provisional = true;
                if (creation) {
                    var name = Input(form, NativeLanguage.Text("Nom du patient (pour la consultation)"));
                    // Creation posts the typed name as firstName, with an empty lastName and
                    // status active, and takes the new id from patientId in the reply. The reply's
                    // clinicId key marks it provisional. Success opens the full-record sheet for
                    // that id.
                    var submit = Submit(form, NativeLanguage.Text("Ajouter"), async () => { try { var result = await api.PostAsync("patients", new Dictionary<string, object> { { "firstName", name.Text.Trim() }, { "lastName", "" }, { "status", "active" } }, token); id = Field(Fields(result), "patientId"); if (result is Dictionary<string, object> body) { provisional = body.ContainsKey("clinicId"); } } catch (OperationCanceledException) { throw; } catch (Exception error) { DashboardLog.Warn("The provisional patient reference cannot be created:", error); throw; } }, () => RunSheet(NativeLanguage.Text(provisional ? "Fiche complète du patient" : "Créer le dossier patient"), async (full, fullToken) => {
                        TextBox card = null;
                        // Only a non-provisional record asks for the 15-character national ID,
                        // prefilled with the typed name in invariant capitals.
                        if (!provisional) { card = Input(full, NativeLanguage.Text("Identifiant national AGENCE.SANTE")); card.Text = name.Text.Trim().ToUpperInvariant(); card.MaxLength = 15; card.CharacterCasing = CharacterCasing.Upper; }
                        var cnam = Input(full, NativeLanguage.Text("INS CNAM (numéro national d'identité)")); cnam.MaxLength = 50;
                        var firstInput = Input(full, NativeLanguage.Text("Prénom / first name"));
                        var preferredInput = Input(full, NativeLanguage.Text("Prénom usuel"));
                        // birth is still null on the creation path, since it is set only in the
                        // edit branch, so this box starts empty.
                        var birthNameInput = IdentityNameInput(full, NativeLanguage.Text("Prénom de naissance"), birth == null ? "" : birth.Text);
                        var birthInput = Input(full, NativeLanguage.Text("Date de naissance (AAAA-MM-JJ)")); birthInput.MaxLength = 10;
                        var maritalInput = Select(full, NativeLanguage.Text("Situation matrimoniale"), new string[] { NativeLanguage.Text("Non renseigné"), NativeLanguage.Text("Célibataire"), NativeLanguage.Text("Marié·e"), NativeLanguage.Text("En union"), NativeLanguage.Text("Veuf·ve"), NativeLanguage.Text("Divorcé·e") }, 0);
                        var male = new RadioButton { Content = NativeLanguage.Text("Male"), Margin = new Thickness(0, 0, 14, 6) };
                        // Female starts checked, so the record is saved as female unless male is
                        // chosen.
                        var female = new RadioButton { Content = NativeLanguage.Text("Female"), IsChecked = true, Margin = new Thickness(0, 0, 14, 6) };
                        female.SetResourceReference(FrameworkElement.StyleProperty, "WomanChoice");
                        var sexRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
                        full.Children.Add(new Label { Content = NativeLanguage.Text("Female or male (not determined)"), Padding = new Thickness(0, 6, 0, 3) });
                        sexRow.Children.Add(female); sexRow.Children.Add(male);
                        full.Children.Add(sexRow);
                        var emailInput = Input(full, NativeLanguage.Text("Courriel")); emailInput.MaxLength = 255;
                        var phoneInput = Input(full, NativeLanguage.Text("Téléphone")); phoneInput.MaxLength = 40;
                        var addressInput = Input(full, NativeLanguage.Text("Adresse complète"), "", true); addressInput.Height = 68;
                        var payerInput = Input(full, NativeLanguage.Text("Mutuelle / tiers payant")); payerInput.MaxLength = 100;
                        var payerReferenceInput = Input(full, NativeLanguage.Text("N° d’adhérent / référence du tiers payant")); payerReferenceInput.MaxLength = 50;

                        var status = Text("", 14, false); status.SetResourceReference(TextBlock.ForegroundProperty, "PatientMuted"); full.Children.Add(status);
                        var save = Submit(full, NativeLanguage.Text("Enregistrer le dossier"), async () => {
                            // The ID is checked only when its box exists and needs exactly 15
                            // digits. An empty birthday passes; a filled one must match the digit
                            // pattern AAAA-MM-JJ.
                            if (card != null && !Regex.IsMatch(card.Text, "^[0-9]{15}$")) { throw new InvalidOperationException(NativeLanguage.Text("L'identifiant national doit contenir 15 chiffres.")); }
                            if (birthInput.Text.Trim().Length > 0 && !Regex.IsMatch(birthInput.Text.Trim(), "^\\d{4}-\\d{2}-\\d{2}$", RegexOptions.CultureInvariant)) { throw new InvalidOperationException(NativeLanguage.Text("Entrez la date de naissance au format AAAA-MM-JJ.")); }
                            // At least one of birth name, first name or preferred name must be
                            // filled before the record is posted.
                            if (string.IsNullOrWhiteSpace(birthNameInput.Text) && string.IsNullOrWhiteSpace(firstInput.Text) && string.IsNullOrWhiteSpace(preferredInput.Text)) { throw new InvalidOperationException(NativeLanguage.Text("Nommez le patient avant de créer le dossier.")); }
                            // No ID box sends an empty identifier. Marital index 0 is the "not
                            // given" choice and sends "".
                            await api.PostAsync("patient/" + Uri.EscapeDataString(id) + "/identity", new Dictionary<string, object> { { "identifier", card == null ? "" : card.Text }, { "firstName", firstInput.Text }, { "lastName", "" }, { "birthName", birthNameInput.Text.Trim() }, { "preferredName", preferredInput.Text }, { "birthday", birthInput.Text.Trim() }, { "sex", female.IsChecked == true ? "female" : "male" }, { "maritalStatus", maritalInput.SelectedIndex <= 0 ? "" : ((string[]) maritalInput.ItemsSource)[maritalInput.SelectedIndex] }, { "email", emailInput.Text.Trim() }, { "phone", phoneInput.Text.Trim() }, { "address", addressInput.Text.Trim() }, { "cnamId", cnam.Text.Trim() }, { "payerName", payerInput.Text.Trim() }, { "payerReferenceNumber", payerReferenceInput.Text.Trim() } }, fullToken);
                        }, () => { status.Text = NativeLanguage.Text("Enregistré · rouvrez la fiche pour vérifier la lecture."); Cancel(ref lifetime); lifetime = new CancellationTokenSource(); ClearRecord(); OpenPatient(id); }, full);
                    }));
                    return;
                }
                // The national ID is prefilled from the profile's data, not from the identity
                // section read above.
                var identifier = Input(form, NativeLanguage.Text("Identifiant national AGENCE.SANTE")); identifier.Text = Field(original_profile == null ? new Dictionary<string, object>() : Fields(original_profile.Data), "identifier"); identifier.MaxLength = 15; identifier.CharacterCasing = CharacterCasing.Upper;
                first = Input(form, NativeLanguage.Text("Prénom / first name")); first.Text = original["firstName"];
                preferred = Input(form, NativeLanguage.Text("Prénom usuel")); preferred.Text = original["preferredName"];
                given = IdentityNameInput(form, NativeLanguage.Text("Prénom de naissance"), original["birthName"]);
                birth = Input(form, NativeLanguage.Text("Date de naissance (AAAA-MM-JJ)")); birth.Text = original["birthday"]; birth.MaxLength = 10;
                marital = Select(form, NativeLanguage.Text("Situation matrimoniale"), new string[] { NativeLanguage.Text("Non renseigné"), NativeLanguage.Text("Célibataire"), NativeLanguage.Text("Marié·e"), NativeLanguage.Text("En union"), NativeLanguage.Text("Veuf·ve"), NativeLanguage.Text("Divorcé·e") }, 0);
                var maleIdentity = new RadioButton { Content = NativeLanguage.Text("Male"), Margin = new Thickness(0, 0, 14, 6) };
                var femaleIdentity = new RadioButton { Content = NativeLanguage.Text("Female"), IsChecked = true, Margin = new Thickness(0, 0, 14, 6) };
                femaleIdentity.SetResourceReference(FrameworkElement.StyleProperty, "WomanChoice");
                var sexRowIdentity = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
                form.Children.Add(new Label { Content = NativeLanguage.Text("Female or male (not determined)"), Padding = new Thickness(0, 6, 0, 3) });
                sexRowIdentity.Children.Add(femaleIdentity); sexRowIdentity.Children.Add(maleIdentity);
                form.Children.Add(sexRowIdentity);
                // The stored marital status is matched against the localized choices; a value not
                // among them leaves the first choice selected.
                if (original["maritalStatus"].Length > 0) { var selected = Array.FindIndex((string[]) marital.ItemsSource, item => item == original["maritalStatus"]); marital.SelectedIndex = selected >= 0 ? selected : 0; }
                // Only "male" checks male; any other stored value, empty included, keeps female.
                if (original["sex"] == "male") { maleIdentity.IsChecked = true; }
                email = Input(form, NativeLanguage.Text("Courriel")); email.Text = original["email"]; email.MaxLength = 255;
                phone = Input(form, NativeLanguage.Text("Téléphone")); phone.Text = original["phone"]; phone.MaxLength = 40;
                address = Input(form, NativeLanguage.Text("Adresse complète"), "", true); address.Text = original["address"]; address.Height = 68;
                // The payer boxes start empty and are sent as typed with the identity post.
                var stakeholderInput = Input(form, NativeLanguage.Text("Tiers payant / mutuelle")); stakeholderInput.MaxLength = 100;
                var stakeholderReferenceInput = Input(form, NativeLanguage.Text("N° d’adhérent"), "", false); stakeholderReferenceInput.MaxLength = 50;
                Submit(form, NativeLanguage.Text("Mettre à jour ce patient"), async () => {
                    // An update always needs a 15-digit ID, even when it was never filled in
                    // before.
                    if (!Regex.IsMatch(identifier.Text, "^[0-9]{15}$")) { throw new InvalidOperationException(NativeLanguage.Text("L'identifiant national doit contenir 15 chiffres.")); }
                    if (birth.Text.Trim().Length > 0 && !Regex.IsMatch(birth.Text.Trim(), "^\\d{4}-\\d{2}-\\d{2}$", RegexOptions.CultureInvariant)) { throw new InvalidOperationException(NativeLanguage.Text("Entrez la date de naissance au format AAAA-MM-JJ.")); }
                    // The update post carries the profile's versions, so a missing profile stops
                    // the save here.
                    if (original_profile == null) { throw new InvalidOperationException(NativeLanguage.Text("Recharge le dossier avant d’enregistrer.")); }
                    // A practitioner who changed none of the compared fields posts nothing; Submit
                    // still counts this as success and reopens the record.
                    if (practitioner && string.Equals(original["firstName"], first.Text, StringComparison.CurrentCulture) && string.Equals(original["birthName"], EditedName(given, original["birthName"]), StringComparison.CurrentCulture) && string.Equals(original["preferredName"], preferred.Text, StringComparison.CurrentCulture) && string.Equals(original["birthday"], birth.Text.Trim(), StringComparison.Ordinal) && string.Equals(original["sex"], maleIdentity.IsChecked == true ? "male" : "female", StringComparison.Ordinal) && string.Equals(original["maritalStatus"], marital.SelectedIndex > 0 ? ((string[])marital.ItemsSource)[marital.SelectedIndex] : "", StringComparison.Ordinal) && string.Equals(original["email"], email.Text.Trim(), StringComparison.CurrentCulture) && string.Equals(original["phone"], phone.Text.Trim(), StringComparison.CurrentCulture) && string.Equals(original["address"], address.Text.Trim(), StringComparison.CurrentCulture)) {
                        return;
                    }
                    // The update post goes first and carries the expected versions, so the server
                    // can reject a record that changed meanwhile. Identity is posted second; if it
                    // fails, the update is already stored. Non-practitioners send empty names. The
                    // sheet has no last-name box, so the stored last name is sent back unchanged.
                    await api.PostAsync(PatientPath("update"), new Dictionary<string, object> { { "firstName", practitioner ? first.Text : "" }, { "lastName", practitioner ? original["lastName"] : "" }, { "identifier", identifier.Text }, { "expected_version", original_profile.Version }, { "expected_last_update", original_profile.LastUpdate }, { "expected_name_version", original_profile.NameVersion }, { "expected_name_last_update", original_profile.NameLastUpdate } }, token);
                    // birthName goes through EditedName, so an untouched box keeps the stored
                    // spelling rather than its capitals.
                    await api.PostAsync(PatientPath("identity"), new Dictionary<string, object> { { "firstName", first.Text }, { "lastName", original["lastName"] }, { "birthName", EditedName(given, original["birthName"]) }, { "preferredName", preferred.Text }, { "birthday", birth.Text.Trim() }, { "sex", maleIdentity.IsChecked == true ? "male" : "female" }, { "maritalStatus", marital.SelectedIndex <= 0 ? "" : ((string[]) marital.ItemsSource)[marital.SelectedIndex] }, { "email", email.Text.Trim() }, { "phone", phone.Text.Trim() }, { "address", address.Text.Trim() }, { "payerName", stakeholderInput.Text.Trim() }, { "payerReferenceNumber", stakeholderReferenceInput.Text.Trim() } }, token);
                }, () => { Cancel(ref lifetime); lifetime = new CancellationTokenSource(); ClearRecord(); OpenPatient(id); });
                // Closing the patient's portal sessions is offered beside the identity.
                var portal = new IdentityEditor.IdentityForm { editor = new IdentityEditor { workspace = this, id = id }, token = token };
                // Portal revocation is its own save action, and on success the editor's Reopen
                // runs.
                Submit(form, NativeLanguage.Text("Révoquer l’accès au portail patient"), portal.RevokePortal, portal.editor.Reopen);
            });
        }
        /// <summary>
        /// Builds the medical sheet. It reads the medical section, shows its status and summary
        /// letter, and adds four tiles for the entry lists plus a tile for recorded acts. Saving
        /// posts to the medical-sheet path through the data sheet's post delegate.
        /// </summary>
        void ShowMedical() {
            RunSheet(NativeLanguage.Text("Informations médicales"), async (form, token) => {
                // select returns the whole medical record when no parts are given, and the entries
                // of the first requested part otherwise.
                var operation = new PatientDataSheet(this, MedicalPath("medical"), "medical", null, NativeLanguage.Text("Informations médicales"), (raw, part) => part == null ? MedicalFields(raw) : MedicalEntries(MedicalFields(raw), part[0]), (postToken, values) => api.PostSectionAsync(PatientPath("medical-sheet"), values, postToken), form, true);
                var page = await operation.Read(token);
                operation.Render(page.Data);
                // AdditionalData holds the medical record produced by select; when it is empty the
                // sheet works from an empty record.
                var data = page.AdditionalData.Count == 0 ? Fields(null) : Fields(page.AdditionalData[0]);
                var status = Field(data, "status");
                // A blank or "unknown" status shows the warning in the danger color; any other
                // status shows the neutral title.
                var status_label = Text(status == "unknown" || status.Length == 0 ? NativeLanguage.Text("Attention : aucune information médicale renseignée.") : NativeLanguage.Text("État de santé déclaré"), 15, true); status_label.SetResourceReference(TextBlock.ForegroundProperty, status == "unknown" || status.Length == 0 ? "PatientDanger" : "PatientText");
                form.Children.Insert(0, status_label);
                var letter = new TextBox { Text = Field(data, "letter"), MinLines = 4, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
                form.Children.Add(new Label { Content = NativeLanguage.Text("Résumé / antécédents"), Target = letter, Padding = new Thickness(0, 0, 0, 3) });
                form.Children.Add(letter);
                // A blank status is held as "unknown", so the success text below can rely on a
                // named value.
                var current_status = Field(data, "status"); if (current_status == "unknown" || current_status.Length == 0) { current_status = "unknown"; }
                Button none = null, separator = null, tile_allergies = null, tile_conditions = null, tile_medications = null, tile_habits = null;
                // The commit sends the letter and current_status and takes back any status the
                // service settles. Example: the service returns "reviewed", but the letter is
                // non-empty, so success then sets "documented" and shows the documented text.
                var save = Submit(form, NativeLanguage.Text("Enregistrer les informations médicales"), operation.Commit(() => letter.Text, null, () => current_status, value => current_status = value, null), () => {
                    var changed = letter.Text.Trim(); if (changed.Length > 0) { current_status = "documented"; }
                    status_label.Text = current_status == "unknown" ? NativeLanguage.Text("Attention : aucune information médicale renseignée.") : current_status == "reviewed" ? NativeLanguage.Text("Antécédents revus à ce rendez-vous.") : changed.Length > 0 ? NativeLanguage.Text("Enregistré : informations médicales documentées.") : NativeLanguage.Text("Aucune plainte médicale déclarée.");
                    status_label.SetResourceReference(TextBlock.ForegroundProperty, current_status == "unknown" || current_status == "reviewed" ? "PatientDanger" : "PatientText");
                    // separator and the tiles are assigned further down; this runs only on click,
                    // after they exist. The empty Update changes nothing on the page and only
                    // refreshes the header. The tiles are recounted per part from the page's data.
                    separator.IsEnabled = changed.Length == 0; Update(page.Page, new Dictionary<string, object>(), new Dictionary<string, object>(), true); if (tile_allergies != null) { tile_allergies.Content = operation.Render(page.Data, "allergies"); tile_conditions.Content = operation.Render(page.Data, "conditions"); tile_medications.Content = operation.Render(page.Data, "medications"); tile_habits.Content = operation.Render(page.Data, "habits"); }
                }, form);
                // Both buttons send status "reviewed" through Send, which uses the token saved by
                // the sheet's Read.
                none = Submit(form, NativeLanguage.Text("Aucune plainte médicale déclarée"), () => operation.Send(new Dictionary<string, object> { { "status", "reviewed" } }), () => { }, form);
                separator = Submit(form, NativeLanguage.Text("Marquer comme revu à ce rendez-vous"), () => operation.Send(new Dictionary<string, object> { { "status", "reviewed" } }), () => { }, form);
                // Each tile counts its section's entries, so a non-array section makes the whole
                // sheet fail with the section's title.
                tile_allergies = MedicalTile(data, "allergies", NativeLanguage.Text("Allergies et intolérances"), "#C2410C", "AllergyMark", "IntoleranceMark");
                tile_conditions = MedicalTile(data, "conditions", NativeLanguage.Text("Antécédents médicaux"), "#A93D3F", "HistoryMark", "CircleCheckMark");
                tile_medications = MedicalTile(data, "medications", NativeLanguage.Text("Traitements en cours"), "#6B4AA8", "HistoryMark", "CircleCheckMark");
                tile_habits = MedicalTile(data, "habits", NativeLanguage.Text("Habitudes de vie"), "#B45309", "HabitMark");
                var tiles = new Grid();
                tiles.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                tiles.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                tiles.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                tiles.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                // The pairs (index % 2, index / 2) place the four tiles two by two: 0→(0,0),
                // 1→(1,0), 2→(0,1), 3→(1,1).
                foreach (var entry in new[] { tile_allergies, tile_conditions, tile_medications, tile_habits }.Select((control, index) => new { control, index })) { PatientRecordDrawers.PlaceTile(tiles, entry.control, 0, 0, entry.index % 2, entry.index / 2); }
                form.Children.Add(tiles);
                // Acts are sorted by their date text, newest first. The ordinal order holds for
                // AAAA-MM-JJ, so "2024-03-05" comes before "2023-12-01".
                object exams; var examinations = new List<IDictionary<string, object>>(ListOf(data.TryGetValue("exams", out exams) ? exams : null)); examinations.Sort((left, right) => string.CompareOrdinal(Field(right, "date"), Field(left, "date")));
                var latest = examinations.Count > 0 ? examinations[0] : null;
                // With acts recorded, the summary shows the newest act's date in words,
                // lowercased, for example "Dernier acte · 5 mars 2024".
                var examination = SheetTile(NativeLanguage.Text("Actes réalisés"), NativeLanguage.Text("Journal + confirmation du fondement dans le dossier du patient"), examinations.Count == 0 ? NativeLanguage.Text("Aucun acte enregistré") : latest == null ? examinations.Count + (examinations.Count > 1 ? NativeLanguage.Text(" actes enregistrés") : NativeLanguage.Text(" acte enregistré")) : NativeLanguage.Text("Dernier acte ·") + " " + FrenchText.Lower(FormatDate(Field(latest, "date"))), "Review");
                examination.Click += (sender, evt) => RunSheet(CollectionTitle("exams"), (list, sheetToken) => InsuranceEditor("exams", list, sheetToken)); form.Children.Add(examination);
            });
        }
        /// <summary>
        /// An empty array counts as no medical data, not as malformed data.
        /// </summary>
        /// <summary>The medical sections are stored under the patient's own path.</summary>
        string MedicalPath(string section) { return PatientPath(section); }
        /// <summary>
        /// Applies saved changes to the page a sheet shows, then, when asked, reads the patient
        /// again so that the header's chips follow the record.
        /// </summary>
        async void Update(IDictionary<string, object> page, IDictionary<string, object> added, IDictionary<string, object> removed, bool header) {
            // Additions are applied before removals, so a key present in both ends up removed.
            foreach (var pair in added) { page[pair.Key] = pair.Value; }
            foreach (var key in removed.Keys) { page.Remove(key); }
            // The page is updated either way; the header is re-read only on request and while a
            // patient is open.
            if (!header || patientId == null) { return; }
            // Token and id are taken before the read, so a result arriving after the record was
            // reopened is dropped.
            var token = lifetime.Token; var id = patientId;
            // The header chips are rebuilt from the new read and feedback is reloaded. Errors are
            // reported through Fail unless the token was cancelled.
            try { var patient = await api.GetPatientAsync(id, token); if (token.IsCancellationRequested) { return; } ClearPatientHeader(); SetPatientHeader(patient); LoadFeedback(id, token); }
            catch (Exception error) { if (!token.IsCancellationRequested) { Fail(error); } }
        }
        /// <summary>A stored AAAA-MM-JJ date in words, e.g. "5 mars 2024"; other text is shown as stored.</summary>
        static string FormatDate(string value) { DateTime day; return DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day) ? day.ToString("d MMMM yyyy", NativeLanguage.Culture) : value; }
        /// <summary>A stored instant in local time, e.g. "5 mars 2024 à 14:30"; empty stays empty and unreadable text is shown as stored.</summary>
        static string FormatDateTime(string value) { DateTimeOffset when; return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out when) ? when.ToLocalTime().ToString("d MMMM yyyy 'à' HH:mm", NativeLanguage.Culture) : value; }
        /// <summary>The entry's own label, set in bold before its details.</summary>
        static Inline Favored(string label) { return new Bold(new Run(label)); }
        /// <summary>Opens one entry of a section in the section's entry editor; null starts a new entry.</summary>
        void EditCollectionRecord(string section, IDictionary<string, object> record) { RunSheet(CollectionTitle(section), (list, token) => InsuranceEditor(section, list, token, true, record)); }
        /// <summary>
        /// An empty array reads as an empty record. Any other non-dictionary still throws through
        /// Fields.
        /// </summary>
        static IDictionary<string, object> MedicalFields(object raw) { return raw is object[] && ((object[]) raw).Length == 0 ? Fields(null) : Fields(raw); }
        /// <summary>
        /// A missing or null section has no entries; a section that is not an array throws the
        /// localized error naming its title.
        /// </summary>
        static object[] MedicalEntries(IDictionary<string, object> data, string section) {
            object entries; if (!data.TryGetValue(section, out entries) || entries == null) { return new object[0]; }
            var values = entries as object[];
            if (values == null) { throw new InvalidOperationException(NativeLanguage.Text("Impossible de lire la rubrique ")  + CollectionTitle(section) + "."); }
            return values;
        }
        /// <summary>
        /// Example: 3 entries give "3 éléments enregistrés", 1 gives the singular text and 0 gives
        /// "Non renseigné". Clicking the tile opens that section's entry editor.
        /// </summary>
        Button MedicalTile(IDictionary<string, object> data, string section, string description, string ink, params string[] icons) {
            var count = MedicalEntries(data, section).Length; var summary = count == 1 ? NativeLanguage.Text("1 élément enregistré") : count > 0 ? count + NativeLanguage.Text(" éléments enregistrés") : NativeLanguage.Text("Non renseigné");
            var tile = SheetTile(CollectionTitle(section), description, summary, ink, icons);
            tile.Click += (sender, evt) => RunSheet(CollectionTitle(section), (list, token) => InsuranceEditor(section, list, token));
            return tile;
        }

        // --- SheetTile: header marks above the title; the tile is a button that opens its screen ---
        internal Button SheetTile(string title, string description, string summary, string ink, params string[] icons) {
            var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var marks = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            // Each mark is drawn at 27 in the tile's ink, with small side margins so several sit
            // in one row.
            foreach (var icon in icons) { var mark = HeaderIcon(icon, ink, 27); mark.Margin = new Thickness(3, 0, 3, 0); marks.Children.Add(mark); }
            var emblem = new Border { Child = marks, Padding = new Thickness(10), CornerRadius = new CornerRadius(14), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 8) };
            emblem.SetResourceReference(Border.BackgroundProperty, "PatientSubtle");
            panel.Children.Add(emblem);
            var name = Text(title, 18, true); name.TextAlignment = TextAlignment.Center; panel.Children.Add(name);
            // A blank description or summary adds no line, so the tile stays compact.
            foreach (var value in new[] { description, summary }.Where(value => !string.IsNullOrWhiteSpace(value))) { var line = Text(value, 13, false); line.TextAlignment = TextAlignment.Center; line.SetResourceReference(TextBlock.ForegroundProperty, "PatientMuted"); panel.Children.Add(line); }
            var tile = new Button { Content = panel, Margin = new Thickness(5), Padding = new Thickness(10), VerticalContentAlignment = VerticalAlignment.Center, HorizontalContentAlignment = HorizontalAlignment.Stretch };
            // Screen readers hear the title followed by the summary, and the description as help
            // text.
            System.Windows.Automation.AutomationProperties.SetName(tile, string.IsNullOrEmpty(summary) ? title : title + ", " + summary);
            System.Windows.Automation.AutomationProperties.SetHelpText(tile, description);
            return tile;
        }
        /// <summary>
        /// Any key not listed falls to the default title, so "conditions" and "medications" both
        /// show "Antécédents".
        /// </summary>
        static string CollectionTitle(string key) { switch (key) { case "insurance": return NativeLanguage.Text("Assurance"); case "notes": return NativeLanguage.Text("Notes"); case "allergies": return NativeLanguage.Text("Allergies"); case "habits": return NativeLanguage.Text("Habitudes"); case "exams": return NativeLanguage.Text("Examens"); default: return NativeLanguage.Text("Antécédents"); } }

        // --- Notes: each listed by its title, each opening its own page ---
        void ShowNotesList(StackPanel list, IList<IDictionary<string, object>> records, Action<IDictionary<string, object>> edit) {
            var clear = new Button { Content = NativeLanguage.Text("Ajouter une note"), Tag = FindResource("NoteMark"), Style = (Style)FindResource("NotePrimary"), Margin = new Thickness(0, 0, 0, 14) };
            clear.Click += (object sender, RoutedEventArgs e) => edit(null);
            list.Children.Add(clear);
            if (records.Count == 0) {
                var nothing = Text(NativeLanguage.Text("Aucune note pour le moment."), 14, false);
                nothing.SetResourceReference(TextBlock.ForegroundProperty, "PatientMuted");
                var nothingBorder = new Border { Child = nothing, Padding = new Thickness(14, 12, 14, 12), CornerRadius = new CornerRadius(8) };
                nothingBorder.SetResourceReference(Border.BackgroundProperty, "PatientSubtle");
                list.Children.Add(nothingBorder);
            }
            foreach (var record in records) {
                // A blank title shows as the untitled-note text, both in the row and in its
                // automation name.
                var title = Field(record, "title"); if (string.IsNullOrWhiteSpace(title)) { title = NativeLanguage.Text("Note sans titre"); }
                var date = Field(record, "date");
                DateTime day;
                // An AAAA-MM-JJ date is shown in words; any other date text is shown as stored.
                if (DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day)) { date = day.ToString("d MMMM yyyy", NativeLanguage.Culture); }
                // The NoteSummary template binds Title, Date and Body from this anonymous object.
                var row = new Button { Content = new { Title = title, Date = date, Body = Field(record, "description") }, ContentTemplate = (DataTemplate)FindResource("NoteSummary"), Style = (Style)FindResource("DashButton"), HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(14, 12, 14, 12), Margin = new Thickness(0, 0, 0, 8), ToolTip = NativeLanguage.Text("Modifier la note") };
                System.Windows.Automation.AutomationProperties.SetName(row, NativeLanguage.Text("Modifier la note · ") + title);
                System.Windows.Automation.AutomationProperties.SetHelpText(row, string.Join(Environment.NewLine, new[] { date, Field(record, "description") }.Where(value => !string.IsNullOrWhiteSpace(value))));
                row.Click += (object sender, RoutedEventArgs e) => edit(record);
                list.Children.Add(row);
            }
        }

        /// <summary>
        /// Edits one list section. Insurance and notes are sections of their own; every other key
        /// is a list inside the medical section. keys and labels are matched by position and must
        /// stay the same length.
        /// </summary>
        void EditCollection(string section) {
            var insurance = section == "insurance"; var notes = section == "notes"; var medical = !insurance && !notes;
            var keys = insurance ? new string[] { "provider", "policyNumber", "coverage", "expiry", "notes" } : notes ? new string[] { "title", "description" } : new string[] { "label", "status", "since", "note" };
            var labels = insurance ? new string[] { "Organisme", "N° de contrat", "Couverture", "Échéance (AAAA-MM-JJ)", "Notes" } : notes ? new string[] { "Titre de la note", "Contenu" } : new string[] { "Libellé", "Statut", "Depuis", "Note" };
            // Medical lists are read from and saved to the medical section, not a section of their
            // own name.
            var path = PatientPath(medical ? "medical" : section);
            RunSheet(CollectionTitle(section), async (form, token) => {
                // No select is given here, so the page holds the section as stored and Render
                // would count it raw.
                var operation = new PatientDataSheet(this, path, medical ? "medical" : section, medical ? new string[] { section } : new string[0], CollectionTitle(section), null, null, form, true);
                var page = await operation.Read(token);
                if (medical) {
                    var records = ListOf(MedicalEntries(MedicalFields(page.Data), section));
                    Button add = null, review = null;
                    if (records.Count == 0) {
                        var nothing = Text(NativeLanguage.Text("Aucune donnée n’est actuellement associée à ce patient."), 14, false);
                        nothing.SetResourceReference(TextBlock.ForegroundProperty, "PatientMuted");
                        var nothingBorder = new Border { Child = nothing, Padding = new Thickness(14, 12, 14, 12), CornerRadius = new CornerRadius(8) };
                        nothingBorder.SetResourceReference(Border.BackgroundProperty, "PatientSubtle");
                        form.Children.Add(nothingBorder);
                    }
                    foreach (var record in records) {
                        // Each row is the bold label followed by the status and the recording
                        // time, with " · " between the parts present. Example: "Pollen · active ·
                        // 5 mars 2024 à 14:30".
                        var pair = new TextBlock(); pair.Inlines.Add(Favored(Field(record, keys[0]))); if (Field(record, keys[1]).Length > 0 || Field(record, "recordedAt").Length > 0) { pair.Inlines.Add(" · "); }
                        if (Field(record, keys[1]).Length > 0) { pair.Inlines.Add(new Run(Field(record, keys[1]))); }
                        if (FormatDateTime(Field(record, "recordedAt")).Length > 0) {
                            if (Field(record, keys[1]).Length > 0) { pair.Inlines.Add(" · "); }
                            pair.Inlines.Add(new Run(FormatDateTime(Field(record, "recordedAt"))) { Foreground = (Brush)FindResource("PatientMuted") });
                        }
                        var row = new Button { Content = pair, Style = (Style)FindResource("DashButton"), HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(12, 9, 12, 9), Margin = new Thickness(0, 0, 0, 6), ToolTip = NativeLanguage.Text("Modifier cette entrée") }; row.Click += (sender, evt) => EditCollectionRecord(section, record);
                        form.Children.Add(row);
                        // The modification line shows only when a time or author was recorded.
                        if (Field(record, "updatedAt").Length > 0 || Field(record, "updatedBy").Length > 0) {
                            var updated = Text(IndividualCasing.SentenceText(NativeLanguage.Text("Modifié le ") + FormatDateTime(Field(record, "updatedAt")) + NativeLanguage.Text(" par ") + IndividualCasing.HumanIdentifier(Field(record, "updatedBy"))), 11.5, false);
                            updated.SetResourceReference(TextBlock.ForegroundProperty, "PatientMuted"); updated.Margin = new Thickness(12, 0, 12, 8);
                            form.Children.Add(updated);
                        }
                        // Inside the loop, so with exactly one allergy the two buttons follow that
                        // entry. A success on either disables both.
                        if (medical && section == "allergies" && records.Count == 1) {
                            add = Submit(form, NativeLanguage.Text("Ajouter une allergie"), operation.Commit(null, null, null, null, null), () => { if (add != null) { add.IsEnabled = false; } review.IsEnabled = false; Update(page.Page, new Dictionary<string, object>(), new Dictionary<string, object>(), true); }, form);
                            review = Submit(form, NativeLanguage.Text("Marquer les données relevées comme présentes"), () => operation.Send(new Dictionary<string, object> { { "reviewComplete", "1" } }), () => { if (add != null) { add.IsEnabled = false; } review.IsEnabled = false; }, form);
                        }
                    }
                    // A list with entries ends the sheet here; an empty medical list goes on to
                    // the entry form below.
                    if (records.Count > 0) { return; }
                }
                if (notes) { ShowNotesList(form, ListOf(MedicalEntries(Fields(page.Data), "notes")), record => EditCollectionRecord(section, record)); return; }
                TextBox[] inputs = new TextBox[keys.Length]; ComboBox combobox = null;
                // Codes are matched to the combo's choices by position; index 0 stands for an
                // unknown coverage and sends "".
                var coverages = new string[] { "", "active", "expired", "not-covered", "denied", "unavailable" };
                var form_data = Fields(page.Data);
                for (var i = 0; i < keys.Length; i++) {
                    if (insurance && keys[i] == "coverage") {
                        var combo = Select(form, labels[i], new string[] { NativeLanguage.Text("Inconnue"), NativeLanguage.Text("Active"), NativeLanguage.Text("Expirée"), NativeLanguage.Text("Non couverte"), NativeLanguage.Text("Refusée"), NativeLanguage.Text("Pas d'info assurance") }, 0);
                        // A stored code not in the map keeps the first choice.
                        var value = Field(form_data, keys[i]); var selected = new Dictionary<string, int> { { "active", 1 }, { "expired", 2 }, { "not-covered", 3 }, { "denied", 4 }, { "unavailable", 5 } }; int selected_index; if (selected.TryGetValue(value, out selected_index)) { combo.SelectedIndex = selected_index; }
                        combobox = combo;
                        continue;
                    }
                    if (insurance && keys[i] == "expiry") {
                        var preview = Text("", 13, false); preview.SetResourceReference(TextBlock.ForegroundProperty, "PatientTextMuted");
                        var input = Input(form, labels[i], Field(form_data, keys[i]));
                        // Each change is reformatted through FormatDateInput. The handler detaches
                        // itself while writing back so it does not trigger again, and the caret
                        // moves to the end. The preview shows the date in words, or the expected
                        // format when the text is not a valid AAAA-MM-JJ.
                        TextChangedEventHandler announce = null; announce = (object sender, TextChangedEventArgs evt) => { var formatted = DashboardWeek.FormatDateInput(input.Text); if (formatted != input.Text) { input.TextChanged -= announce; input.Text = formatted; input.CaretIndex = input.Text.Length; input.TextChanged += announce; } DateTime day; preview.Text = input.Text.Trim().Length == 0 ? "" : (!DateTime.TryParseExact(input.Text.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day) ? NativeLanguage.Text("Entrez la date au format AAAA-MM-JJ.") : DashboardWeek.FarDate(day)); };
                        input.TextChanged += announce; form.Children.Add(preview);
                        inputs[i] = input; continue;
                    }
                    inputs[i] = Input(form, labels[i], Field(form_data, keys[i]), false);
                }
                // The entry form writes into the read record itself and sends it with its version,
                // or "" without one. A coverage with no selection clamps to index 0.
                Submit(form, NativeLanguage.Text("Enregistrer cette entrée"), () => { for (var i = 0; i < keys.Length; i++) { form_data[keys[i]] = keys[i] == "coverage" ? coverages[Math.Max(0, combobox.SelectedIndex)] : inputs[i].Text.Trim(); } return operation.Send(form_data, new Dictionary<string, object> { { "expected_version", form_data.TryGetValue("version", out var version) ? version : "" } }); }, () => { });
            });
        }

        /// <summary>Nothing to save: the contact buttons act through their own click handlers.</summary>
        static Task Noop() { return Task.CompletedTask; }
        /// <summary>
        /// Offers mail, copy, call and message actions for the stored email and phone. Each action
        /// is enabled only when its value is present.
        /// </summary>
        void ShowContact() {
            RunSheet(NativeLanguage.Text("Contacter le patient"), async (form, token) => {
                var identity = Fields(await api.FormAsync(PatientPath("identity"), token));
                var email = Field(identity, "email").Trim();
                // Leading spaces and plus signs are stripped so "tel:+" adds exactly one. Example:
                // "+33 6 12" dials "tel:+33 6 12".
                var phone = Field(identity, "phone").TrimStart(' ', '+');
                // Submit gives the button a no-op save; the mailto handler added below does the
                // real work on the same click.
                var mail = Submit(form, NativeLanguage.Text("Ouvrir un courriel"), Noop, () => { });
                mail.IsEnabled = email.Length > 0;
                if (email.Length == 0) { form.Children.Add(new TextBlock { Text = NativeLanguage.Text("Ce patient n’a pas d’adresse de courriel enregistrée."), TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Gray, Margin = new Thickness(0, 0, 0, 12) }); }
                var copy = new Button { Content = NativeLanguage.Text("Copier l’adresse"), Margin = new Thickness(0, 0, 0, 12) }; copy.IsEnabled = mail.IsEnabled; form.Children.Add(copy);
                // A clipboard failure is only logged; the sheet stays open.
                copy.Click += (object sender, RoutedEventArgs evt) => { try { Clipboard.SetText(email); } catch (Exception error) { DashboardLog.Warn("The patient email address cannot be copied:", error); } };
                var call = Submit(form, NativeLanguage.Text("Démarrer la communication"), Noop, () => { }, form);
                call.IsEnabled = !string.IsNullOrWhiteSpace(phone); if (!call.IsEnabled) { form.Children.Add(new TextBlock { Text = NativeLanguage.Text("Ce patient n’a pas de téléphone enregistré."), TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Gray, Margin = new Thickness(0, 0, 0, 12) }); }
                var number = new TextBlock { Text = NativeLanguage.Text("Numéro"), Foreground = (Brush)FindResource("PatientMuted"), FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 24, 0, 4) };
                var display = new TextBlock { Text = phone.Length > 0 ? phone : NativeLanguage.Text("—"), FontFamily = new FontFamily("Courier New"), FontSize = 40, FontWeight = FontWeights.Bold, TextTrimming = TextTrimming.CharacterEllipsis, TextAlignment = TextAlignment.Center, Foreground = (Brush)FindResource("PatientAccent"), Margin = new Thickness(0, 0, 0, 18) };
                var inset = new Border { Child = display, Padding = new Thickness(12, 6, 12, 6), CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 0, 0, 18) };
                inset.SetResourceReference(Border.BackgroundProperty, "PatientSubtle"); inset.SetResourceReference(Border.BorderBrushProperty, "PatientEdge"); inset.BorderThickness = new Thickness(1);
                form.Children.Add(number); form.Children.Add(inset);
                mail.Click += (object sender, RoutedEventArgs evt) => {
                    // The address is escaped for the mailto URI. When no mail application answers,
                    // the failure is logged and a notice is shown.
                    try { Process.Start("mailto:" + Uri.EscapeDataString(email)); } catch (Exception error) { DashboardLog.Warn("A mail composition cannot be opened:", error); DashboardNotices.CouldNot(error, NativeLanguage.Text("Aucune application courriel ne répond.")); }
                };
                var phoneLink = new Button { Content = new TextBlock { Text = NativeLanguage.Text("tel:") + phone, TextDecorations = TextDecorations.Underline }, Style = (Style)FindResource("DashButton"), HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(12, 9, 12, 9), IsEnabled = call.IsEnabled, ToolTip = NativeLanguage.Text("Composer ce numéro avec l’application configurée dans Windows") };
                call.Click += (object sender, RoutedEventArgs evt) => Process.Start("tel:+" + phone);
                phoneLink.Click += (object sender, RoutedEventArgs evt) => Process.Start("tel:+" + phone);
                form.Children.Add(phoneLink);
                // Messages sent through the practice's channels (e-mail, SMS, WhatsApp).
                form.Children.Add(ActionButton(NativeLanguage.Text("Envoyer un message"), () => RunSheet(NativeLanguage.Text("Envoyer un message"), EmailEditor)));
            });
        }
        void PrintRecord() {
            // The identity sheet never prints before it can carry the patient's own data.
            RunSheet(NativeLanguage.Text("Imprimer la fiche d’identité"), async (panel, token) => {
                // The identity read is awaited only so that a failed read stops the sheet before
                // any print action exists; its values are not used here.
                Fields(await api.FormAsync(PatientPath("identity"), token));
                // A one-element array holds the side so the radio handlers and the print lambda
                // share it. The default 1 is the patient sheet; 0 is the form.
                var selected_side = new byte[] { 1 };
                var state = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
                var front = new RadioButton { Content = NativeLanguage.Text("Formulaire"), Margin = new Thickness(0, 0, 22, 0) };
                var back = new RadioButton { Content = NativeLanguage.Text("Fiche patient"), IsChecked = true, Margin = new Thickness(0, 0, 22, 0) };
                front.Checked += (object sender, RoutedEventArgs evt) => { selected_side[0] = 0; };
                back.Checked += (object sender, RoutedEventArgs evt) => { selected_side[0] = 1; };
                state.Children.Add(front); state.Children.Add(back); panel.Children.Add(state);
                // The side is sent as invariant text, "0" or "1".
                Submit(panel, NativeLanguage.Text("Imprimer maintenant"), () => api.PostAsync(PatientPath("print"), new Dictionary<string, object> { { "side", selected_side[0].ToString(CultureInfo.InvariantCulture) } }, token), () => { });
                panel.Children.Add(ActionButton(NativeLanguage.Text("Fiche clinique"), () => RunSheet(NativeLanguage.Text("Fiche clinique"), clinicalActionSheet)));
            });
        }
        /// <summary>
        /// Returns to the directory. Pending record work is cancelled under a fresh lifetime,
        /// paging restarts at 1, the appointment cache and results are dropped, permission-driven
        /// parts are re-evaluated, and a new pass starts.
        /// </summary>
        void OpenDirectory() {
            if (!CanLeave) { return; }
            Cancel(ref lifetime);
            lifetime = new CancellationTokenSource();
            ClearRecord();
            // patientId being null is what lets ReadDirectory and SearchChanged act on the
            // directory again.
            patientId = null; page = 1;
            ClearDirectoryRows();
            // Clearing the cached task makes the next pass load visits again; paging within the
            // same pass reuses it.
            directoryAppointments = null;
            upcoming = null;
            showDirectoryAppointments = access.Can("APPOINTMENT_VIEW");
            Directory.Visibility = Visibility.Visible;
            Profile.Visibility = Visibility.Collapsed;
            NewPatient.Visibility = DashboardView.Show(access.Can("PATIENT_MANAGE"));
            // Stopping the debounce keeps a pending search from starting a second pass right after
            // this one.
            debounce.Stop();
            Search.Focus();
            ReadDirectory();
        }
        void DirectoryClick(object sender, RoutedEventArgs e) { OpenDirectory(); }
        void NewClick(object sender, RoutedEventArgs e) { EditIdentity(null); }
        /// <summary>
        /// The page never drops below 1.
        /// </summary>
        void PreviousClick(object sender, RoutedEventArgs e) { if (page > 1) { page--; ReadDirectory(); } }
        /// <summary>
        /// No upper check is made here; the Next button is enabled only when the last pass reported
        /// another page.
        /// </summary>
        void NextClick(object sender, RoutedEventArgs e) { page++; ReadDirectory(); }
        /// <summary>
        /// The rows become the listed patients; a status other than active is shown after the name,
        /// and the "new" line opens only for PATIENT_MANAGE.
        /// </summary>
        void SetDirectoryRows(List<PatientDirectoryRow> rows) {
            directoryPatients.Clear();
            foreach (var row in rows) {
                // A status label is shown after the name, for example "X · Y". The detail doubles
                // as the phone. The creation line gets "+" as initials and can be opened only with
                // PATIENT_MANAGE.
                directoryPatients.Add(new PatientSummary { Id = row.Id, DisplayName = row.StatusLabel.Length == 0 ? row.Name : row.Name + " · " + row.StatusLabel,
                    Subtitle = row.Detail, Phone = row.Detail ?? "", Email = row.Patient == null ? "" : row.Patient.Email ?? "",
                    Initials = row.Patient == null ? "+" : row.Patient.Initials ?? "", FirstName = row.Patient?.FirstName, LastName = row.Patient?.LastName,
                    Status = row.Status, Accessible = row.Accessible && (row.Id != "new" || access.Can("PATIENT_MANAGE")) });
            }
            RenderDirectory();
        }
        /// <summary>
        /// Empties both the row list and the drawn rows and hides the header, so RenderDirectory
        /// and the resize handler see no rows.
        /// </summary>
        void ClearDirectoryRows() {
            directoryPatients.Clear();
            DirectoryRows.Children.Clear();
            DirectoryHeader.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// Each keystroke cancels the current search source so a pass in flight drops its result,
        /// resets to page 1, clears the rows, disables paging and restarts the debounce timer.
        /// </summary>
        void SearchChanged(object sender, TextChangedEventArgs e) {
            if (api == null || patientId != null) { return; }
            Cancel(ref searching);
            page = 1;
            ClearDirectoryRows();
            Previous.IsEnabled = Next.IsEnabled = false;
            debounce.Stop();
            debounce.Start();
        }
    }
}
