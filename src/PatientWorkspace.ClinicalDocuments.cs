/*
 * Builds the patient workspace's directory rows and its clinical sheets: odontogram history,
 * prescription and consent drafting, visit-queue actions, a team message about the patient, the
 * patient photo and the satisfaction badge. Most views open as sheets through RunSheet or Present.
 * They read and write through api with either the workspace lifetime token or the sheet's own
 * token, and check that token after each await before touching controls. Write actions first check
 * access.Can for a permission. Shared state is patientId, clinicalDrafts keyed by document scope,
 * hasPatientPhoto, latestFeedback and FilesTab.Content, which is set to null after a document or
 * photo change so the files tab rebuilds.
 */
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Wpf = System.Windows.Documents;
using Brushes = System.Windows.Media.Brushes;
using Cursors = System.Windows.Input.Cursors;
using Geometry = System.Windows.Media.Geometry;
using ColumnDefinition = System.Windows.Controls.ColumnDefinition;
using ContextMenu = System.Windows.Controls.ContextMenu;
using GroupBox = System.Windows.Controls.GroupBox;
using Grid = System.Windows.Controls.Grid;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;
using MessageBox = System.Windows.MessageBox;
using RowDefinition = System.Windows.Controls.RowDefinition;
using UserControl = System.Windows.Controls.UserControl;

namespace CyteRel.Native
{
    public partial class PatientWorkspace : UserControl
    {
        /// <summary>
        /// Who a team message about the patient is shared with: SelfOnly sends no share fields,
        /// Recipient shares with one chosen contact, and Team shares with the whole team.
        /// </summary>
        enum PatientVisibility { SelfOnly, Recipient, Team }

        /// <summary>
        /// Rebuilds every directory row from directoryPatients. Clearing the panels destroys the
        /// focused button, so the patient behind it is read from its DataContext first, and focus
        /// moves to the new button for the same patient id.
        /// </summary>
        void RenderDirectory()
        {
            var focusedButton = Keyboard.FocusedElement as Button; var focusedPatient = focusedButton == null ? null : focusedButton.DataContext as PatientSummary;
            // The column header appears only in the wide layout and only when at least one patient
            // is listed.
            DirectoryRows.Children.Clear(); DirectoryHeader.Children.Clear(); DirectoryHeader.Visibility = DashboardView.Show(!compactDirectory && directoryPatients.Count > 0);
            if (DirectoryHeader.Visibility == Visibility.Visible)
            {
                // With appointments there are four columns: patient, phone, next appointment and
                // e-mail. Without them there are three. Row cells below must use the same indices.
                var header = DirectoryColumns(); var labels = showDirectoryAppointments ? new[] { "Patient", "Téléphone", "Prochain rendez-vous", "E-mail" } : new[] { "Patient", "Téléphone", "E-mail" };
                for (var i = 0; i < labels.Length; i++) AddDirectoryCell(header, DirectoryLabel(NativeLanguage.Text(labels[i]), "PatientMuted", 12, true, false), i);
                DirectoryHeader.Children.Add(header);
            }
            foreach (var patient in directoryPatients)
            {
                // When upcoming is null or has no entry for this patient, appointment stays null
                // and the visit cell gets null.
                DirectoryAppointment appointment = null; if (upcoming != null) upcoming.TryGetValue(patient.Id, out appointment);
                var row = DirectoryColumns();
                var identity = new DockPanel { VerticalAlignment = VerticalAlignment.Center }; var badge = new Border { Width = 36, Height = 36, CornerRadius = new CornerRadius(18), Margin = new Thickness(0, 0, 10, 0) };
                badge.SetResourceReference(Border.BackgroundProperty, "PatientAccentSurface");
                // A patient with empty initials shows "?" in the round badge.
                var initials = DirectoryLabel(patient.Initials.Length == 0 ? "?" : patient.Initials, "PatientAccent", 13, true, false); initials.Margin = new Thickness(0); initials.TextAlignment = TextAlignment.Center;
                badge.Child = initials; identity.Children.Add(badge);
                var details = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                details.Children.Add(DirectoryLabel(patient.DisplayName, "PatientText", 14, true, false)); identity.Children.Add(details); AddDirectoryCell(row, identity, 0);
                // The compact layout stacks phone, e-mail and next visit under the name in the
                // single identity column. Empty phone or e-mail lines are skipped here, not shown
                // as a dash.
                if (compactDirectory)
                {
                    if (patient.Phone.Length > 0) details.Children.Add(DirectoryLabel(patient.Phone, "PatientMuted", 12, false, true));
                    if (patient.Email.Length > 0) details.Children.Add(DirectoryLabel(patient.Email, "PatientMuted", 12, false, true));
                    if (showDirectoryAppointments) { var when = DirectoryVisitDetails(appointment); when.Margin = new Thickness(0, 5, 0, 0); details.Children.Add(when); }
                }
                else
                {
                    // In the wide layout an empty phone or e-mail shows "—". E-mail goes to column
                    // 3 when the appointment column is present and to column 2 otherwise.
                    AddDirectoryCell(row, DirectoryLabel(patient.Phone.Length == 0 ? "—" : patient.Phone, "PatientText", 13, false, true), 1);
                    if (showDirectoryAppointments) AddDirectoryCell(row, DirectoryVisitDetails(appointment), 2);
                    AddDirectoryCell(row, DirectoryLabel(patient.Email.Length == 0 ? "—" : patient.Email, "PatientMuted", 13, false, true), showDirectoryAppointments ? 3 : 2);
                }
                // The chevron always takes the last column, whatever number of columns
                // DirectoryColumns defines.
                AddDirectoryCell(row, HeaderIcon("DirectoryChevron", "PatientMuted", 14), row.ColumnDefinitions.Count - 1);
                // A patient whose Accessible is false gets a disabled row that cannot be clicked.
                var button = new Button { Content = row, DataContext = patient, Style = (Style)FindResource("PatientDirectoryRow"), IsEnabled = patient.Accessible };
                // The accessible name joins name, phone, e-mail, appointment label and
                // practitioner with " · ", dropping blank or null parts. A patient with only a
                // name and a phone is read as "name · phone".
                AutomationProperties.SetName(button, string.Join(" · ", new[] { patient.DisplayName, patient.Phone, patient.Email, appointment == null ? null : appointment.Label, appointment == null ? null : appointment.Practitioner }.Where(s => !string.IsNullOrWhiteSpace(s))));
                // The id "new" marks the row that opens the identity editor for a new patient.
                // Every other row opens that patient.
                button.Click += (sender, e) => { if (patient.Id == "new") EditIdentity(null); else OpenPatient(patient.Id); };
                DirectoryRows.Children.Add(button); if (focusedPatient != null && focusedPatient.Id == patient.Id) button.Focus();
            }
        }
        /// <summary>
        /// Reads every odontogram snapshot of the patient and lists each tooth item of each
        /// snapshot, newest snapshot first. As an async void method it catches the read failure
        /// itself: ShowHistoryError handles it and no sheet opens.
        /// </summary>
        async void ShowHistory()
        {
            List<DayRow> history;
            try { history = DayRow.List(await api.DashboardReadAsync("patients/" + Uri.EscapeDataString(patientId) + "/odontogram", lifetime.Token)); }
            catch (Exception error) { ShowHistoryError(error); return; }
            // The comparer puts right before left, so the latest createdAt comes first.
            var page = new PopupPage { MinWidth = 720 }; history.Sort((left, right) => DateTimeOffset.Parse(right.Text("createdAt")).CompareTo(DateTimeOffset.Parse(left.Text("createdAt"))));
            var controls = new UniformGrid { Rows = 1, Columns = 2, Margin = new Thickness(0, 0, 0, 12) }; page.Children.Add(controls);
            var type = Select(controls, "Élément", new[] { NativeLanguage.Text("Tous"), NativeLanguage.Text("Prescription"), NativeLanguage.Text("Consentement"), NativeLanguage.Text("Suivi"), NativeLanguage.Text("Consultation") }, null);
            // The type select starts with no preset choice, and the period select starts on all
            // dates.
            var date = Select(controls, "Période", new[] { NativeLanguage.Text("Toutes les dates"), NativeLanguage.Text("Aujourd’hui"), NativeLanguage.Text("7 derniers jours"), NativeLanguage.Text("30 derniers jours"), NativeLanguage.Text("Cette année"), NativeLanguage.Text("Année dernière"), NativeLanguage.Text("Plus ancien") }, "Toutes les dates");
            var list = new StackPanel { Margin = new Thickness(0, 4, 0, 0) }; page.Children.Add(list);
            foreach (DayRow version in history)
            {
                // A version without a payload, or whose items is not an enumerable, adds no line.
                var snapshot = version.Child("payload"); var items = snapshot == null ? null : snapshot.Get("items") as System.Collections.Generic.IEnumerable<object>;
                foreach (object value in items ?? new object[0])
                {
                    // An item that has a "plan" child is labelled "Soin", otherwise "Diagnostic".
                    // Its details are the revision and createdAt of the snapshot that holds it.
                    DayRow item = new DayRow(value); list.Children.Add(Line(item.Text("toothNumber") + " · " + item.Text("type"), new[] { item.Child("plan") == null ? "Diagnostic" : "Soin", version.Text("revision"), version.Text("createdAt") }));
                }
            }
            // Opens page 1 of the version list.
            page.Children.Add(ActionButton(NativeLanguage.Text("Versions de l’odontogramme"), () => ShowOdontogramHistory(1)));
            Present("Soins", page, false);
        }
        /// <summary>
        /// Needs CLINICAL_MANAGE. Shows one page of versions, each line titled by its revision with
        /// createdAt and itemCount as details. The path is built before the sheet starts, so the
        /// page number is fixed for that sheet.
        /// </summary>
        void ShowOdontogramHistory(int page)
        {
            if (!access.Can("CLINICAL_MANAGE")) return; var path = PatientPath("odontogram/versions?page=" + page);
            RunSheet(NativeLanguage.Text("Versions de l’odontogramme"), async (output, token) => output.Children.Add(Result(await api.DashboardReadAsync(path, token), "odontogram", "revision", row => new[] { "createdAt", "itemCount" })), false);
        }
        /// <summary>
        /// Maps a clinical entry type code to its label. An unknown code is returned as it is.
        /// </summary>
        static string EntryName(string type) { switch (type) { case "prescription": return NativeLanguage.Text("Ordonnance"); case "consent": return NativeLanguage.Text("Consentement"); case "follow_up": return NativeLanguage.Text("Suivi"); case "encounter": return NativeLanguage.Text("Consultation"); } return type; }
        /// <summary>
        /// "declined" and "refused" both read as refused. Any other value, null included, is
        /// returned unchanged.
        /// </summary>
        static string ConsentText(string value) { switch (value) { case "accepted": return NativeLanguage.Text("Accepté"); case "declined": case "refused": return NativeLanguage.Text("Refusé"); case "deferred": return NativeLanguage.Text("Décision reportée"); } return value; }
        /// <summary>
        /// Drops the files tab content so that it rebuilds on next view. Nothing happens when the
        /// tab holds no ScrollViewer, or when the change came from inside that ScrollViewer, so the
        /// list the user is working in is not torn down. If the tab is selected, it reloads at
        /// once.
        /// </summary>
        internal void InvalidateOtherDocumentList(FrameworkElement source)
        {
            var current = FilesTab.Content as ScrollViewer; if (current == null || current.IsAncestorOf(source)) return; FilesTab.Content = null;
            if (FilesTab.IsSelected) LoadTab();
        }
        /// <summary>
        /// The patient's open treatment plans are offered; the consent form then reopens with the
        /// chosen plan's context, so an interventionId is present.
        /// </summary>
        internal void ChooseConsentPlan(Func<Task> refresh) { RunSheet(NativeLanguage.Text("Choisir le plan de traitement"), new ConsentPlanPicker { workspace = this, refresh = refresh }.BuildForm, false); }
        /// <summary>
        /// Adds a "label · value" line only when value is not blank.
        /// </summary>
        static void ClinicalField(StackPanel panel, string label, string value) { if (!string.IsNullOrWhiteSpace(value)) panel.Children.Add(Text(label + " · " + value, 14, false)); }
        /// <summary>
        /// Builds the printable consent. A payload with a presentation map goes through the
        /// practice document, with "patient · date" as subtitle and the other non-blank lines
        /// joined by newlines. Otherwise a plain page is built: 794×1123 device-independent pixels
        /// at 96 per inch is about 210×297 mm, with a 56 px margin.
        /// </summary>
        static Wpf.FlowDocument ConsentPaper(string patient, DayRow payload, DayRow entry)
        {
            if (payload.Get("presentation") is IDictionary<string, object>) return StudioPaper.PracticeDocument(DocumentStudio.Map(payload.Get("presentation")), "Consentement", patient + " · " + PatientPaneControls.Date(entry.Text("occurredAt"), null), string.Join("\n", new[] { payload.Text("treatment"), ConsentText(payload.Text("decision")), payload.Text("notes"), entry.Text("author") }.Where(line => !string.IsNullOrWhiteSpace(line))));
            var document = new Wpf.FlowDocument { PageWidth = 794, PageHeight = 1123, ColumnWidth = 794, PagePadding = new Thickness(56), FontFamily = new FontFamily("Segoe UI"), FontSize = 17, Background = Brushes.White, Foreground = Brushes.Black };
            document.Blocks.Add(new Wpf.Paragraph(new Wpf.Run("Consentement")) { FontSize = 32, FontWeight = FontWeights.SemiBold });
            // The fallback lists patient, date, treatment, decision, notes and author in that
            // order, skipping blank ones.
            foreach (var line in new[] { patient, PatientPaneControls.Date(entry.Text("occurredAt"), null), payload.Text("treatment"), ConsentText(payload.Text("decision")), payload.Text("notes"), entry.Text("author") }.Where(s => !string.IsNullOrWhiteSpace(s))) document.Blocks.Add(new Wpf.Paragraph(new Wpf.Run(line)));
            return document;
        }
        /// <summary>
        /// Shows the prescription viewer as a modal dialog owned by this window. Nothing opens if
        /// the token is already cancelled or CLINICAL_MANAGE is missing.
        /// </summary>
        void OpenPrescription(string medication, string instructions, DayRow entry, CancellationToken token, DayRow presentation = null)
        {
            if (token.IsCancellationRequested || !access.Can("CLINICAL_MANAGE")) return;
            var viewer = new PrescriptionViewer(PatientName.Text, medication, instructions, entry, token, presentation) { Owner = Window.GetWindow(this) };
            // A token callback may run off the UI thread, so the close is queued on the viewer's
            // dispatcher. The IsVisible check skips a viewer that has already closed.
            Action close = () => viewer.Dispatcher.BeginInvoke(new Action(() => { if (viewer.IsVisible) viewer.Close(); }));
            // The registration is disposed when ShowDialog returns, so a later cancellation no
            // longer touches this viewer.
            using (token.Register(close)) viewer.ShowDialog();
        }
        async Task<Dictionary<string, object>> PrescriptionSnapshot(CancellationToken token)
        {
            DayRow sheet;
            // Any cancellation or HTTP failure yields null; callers treat null as the template
            // being unavailable. ClinicApi reports HTTP failures as InvalidOperationException.
            try { sheet = new DayRow(await api.DashboardReadAsync("practice-sheet", token)); }
            catch (OperationCanceledException) { return null; }
            catch (InvalidOperationException) { return null; }
            // Stays null when the sheet has no prescription template with a value. Example:
            // templates A, B flagged isDefault, then C take A, replace it with B, and skip C, so B
            // is used.
            Dictionary<string, object> template = null;
            // The first prescription template with a non-empty value is taken, and any later one
            // flagged isDefault replaces it, so the last default wins. A template without the
            // isDefault key is not a default.
            foreach (DayRow raw in sheet.List("templates")) { var row = DayRow.From(raw); if (row.Text("kind") == "prescription" && row.Text("value").Length > 0 && (template == null || Equals(row.Get("isDefault"), true))) template = row.Values; }
            // The chosen template and the sheet's presentation are combined into the snapshot
            // titled "Ordonnance" that a saved prescription carries.
            return DocumentStudio.StableSnapshot(template, DocumentStudio.Map(sheet.Get("presentation")), "Ordonnance");
        }
        /// <summary>
        /// Opens the drafting form for a prescription or a consent. Typed text lives in
        /// clinicalDrafts under a scope built from the type and the context ids, so reopening the
        /// same context restores it. A successful save clears it, and the callback given to Submit
        /// removes the scope.
        /// </summary>
        internal void WriteClinicalDocument(string type, IDictionary<string, object> context, Func<Task> refresh)
        {
            if (!access.Can("CLINICAL_MANAGE")) return;
            // A consent must be tied to a treatment plan, so without interventionId the plan
            // picker opens instead. It reopens this form with a plan's context.
            if (type == "consent" && string.IsNullOrEmpty(PatientPaneControls.Str(context, "interventionId"))) { ChooseConsentPlan(refresh); return; }
            var token = lifetime.Token; var path = "patients/" + Uri.EscapeDataString(patientId) + "/clinical";
            // Missing ids become empty segments, so positions stay fixed. Example: type "consent",
            // no clinicalEntryId, interventionId "i 1", stepId "s2" gives "consent//i%201/s2".
            var scope = type + "/" + string.Join("/", new[] { "clinicalEntryId", "interventionId", "stepId" }.Select(name => Uri.EscapeDataString(PatientPaneControls.Str(context, name) ?? "")));
            Dictionary<string, string> draft; if (!clinicalDrafts.TryGetValue(scope, out draft)) clinicalDrafts[scope] = draft = new Dictionary<string, string>();
            var form = new StackPanel(); var prescription = type == "prescription";
            // A consent shows the plan title as a heading and offers it as the default treatment.
            // A prescription starts with an empty title.
            var treatment = prescription ? "" : PatientPaneControls.Str(context, "title"); if (treatment.Length > 0) form.Children.Add(Text(NativeLanguage.Text("Plan de traitement · ") + treatment, 15, true));
            // The field starts from the draft's "title" if one was typed, else from the plan
            // title, and every edit is written back into the draft.
            string value; var medication = Input(form, prescription ? NativeLanguage.Text("Médicament ou préparation") : NativeLanguage.Text("Traitement discuté"), draft.TryGetValue("title", out value) ? value : treatment, false); medication.TextChanged += (sender, e) => draft["title"] = medication.Text;
            // These locals are captured by the handlers below. generating blocks a second preview
            // while one is loading.
            TextBox instructions = null; string decision = null; Button preview = null; var generating = false;
            if (prescription)
            {
                // Declared before assignment because the preview handler calls it in its finally
                // block.
                Action updatePreview = null;
                instructions = Input(form, NativeLanguage.Text("Instructions"), draft.TryGetValue("instructions", out value) ? value : "", true); instructions.TextChanged += (sender, e) => draft["instructions"] = instructions.Text;
                // The preview does nothing while a snapshot is loading or either field is blank.
                // It disables itself, loads the template, and opens the viewer only if the
                // workspace is still visible and the snapshot loaded. updatePreview then
                // re-enables it. updatePreview enables the button only when both fields have
                // non-blank text and nothing is loading, and its tooltip says what is missing.
                preview = ActionButton(NativeLanguage.Text("Aperçu de l’ordonnance"), async () => { if (generating || medication.Text.Trim().Length == 0 || instructions.Text.Trim().Length == 0) return; generating = true; preview.IsEnabled = false; try { var snapshot = await PrescriptionSnapshot(token); if (IsVisible && snapshot != null) OpenPrescription(medication.Text, instructions.Text, null, token, new DayRow(snapshot)); } finally { generating = false; if (IsVisible) updatePreview(); } }); updatePreview = () => { var ready = medication.Text.Trim().Length > 0 && instructions.Text.Trim().Length > 0; if (!generating) preview.IsEnabled = ready; preview.ToolTip = ready ? NativeLanguage.Text("Voir le document tel qu’il sera imprimé") : NativeLanguage.Text("Renseignez le médicament et les instructions"); };
                // The first call sets the button for text restored from a draft.
                medication.TextChanged += (sender, e) => updatePreview(); instructions.TextChanged += (sender, e) => updatePreview(); updatePreview(); form.Children.Add(preview);
            }
            else
            {
                form.Children.Add(Text(NativeLanguage.Text("Décision exprimée par le patient"), 14, false));
                // decision is restored from the draft, or stays null when none was chosen.
                var choices = new WrapPanel(); form.Children.Add(choices); draft.TryGetValue("decision", out decision);
                // Checking a choice stores it in both the draft and the local decision that the
                // save reads.
                foreach (var value2 in new[] { "accepted", "declined", "deferred" }) { var current = value2; var button = PatientPaneControls.Radio(choices, ConsentText(current)); button.IsChecked = decision == current; button.Checked += (sender, e) => { draft["decision"] = current; decision = current; }; }
            }
            // Saves the document. The callback passed after it removes this scope's draft.
            Submit(form, NativeLanguage.Text("Enregistrer le brouillon"), async () =>
            {
                var values = new Dictionary<string, object>();
                // The save stops silently when CopyIfPresent reports false for the interventionId
                // and stepId copy.
                if (!PatientPaneControls.CopyIfPresent(context, values, new[] { "interventionId", "stepId" })) return;
                // A prescription sends the medication as title, the instructions as content and a
                // fresh template snapshot, and it is not saved if the snapshot fails. A consent
                // sends a fixed title and is refused until a decision is chosen.
                values["type"] = type; values["title"] = prescription ? medication.Text : NativeLanguage.Text("Consentement reçu"); if (prescription) { values["content"] = instructions.Text; var presentation = await PrescriptionSnapshot(token); if (presentation == null) { SetState(form, NativeLanguage.Text("Le modèle d’ordonnance n’a pas pu être chargé."), true); return; } values["presentation"] = presentation; } else { if (decision == null) { SetState(form, NativeLanguage.Text("Sélectionnez la décision du patient."), true); return; } values["decision"] = decision; }
                // After the post the draft is cleared, the caller's refresh is awaited, and the
                // files tab is invalidated unless this form sits inside it.
                await api.DashboardWriteAsync(HttpMethod.Post, path, values, token); draft.Clear(); if (refresh != null) await refresh(); InvalidateOtherDocumentList(form);
            }, () => clinicalDrafts.Remove(scope), null);
            Present(prescription ? NativeLanguage.Text("Rédiger une ordonnance") : NativeLanguage.Text("Saisir un consentement"), form, false);
        }
        internal void RefreshVisitBanner()
        {
            // Reloads only once a lifetime exists and a patient is open.
            if (lifetime != null && !string.IsNullOrEmpty(patientId)) LoadVisitBanner(patientId, lifetime.Token);
        }
        /// <summary>
        /// Waiting, called and in-care arrivals are active. Queue actions are offered only for
        /// these.
        /// </summary>
        static bool ActiveArrival(DayRow entry) { return entry.Status == "waiting" || entry.Status == "called" || entry.Status == "in_care"; }
        /// <summary>
        /// Adds a line to VisitBanner and returns it so the caller can append action buttons. The
        /// label joins title, status label and room, dropping blanks. The room comes from the entry
        /// when there is one, and from plannedRoom otherwise.
        /// </summary>
        WrapPanel VisitRow(string title, DayRow entry, string plannedRoom)
        {
            var row = new WrapPanel { Margin = new Thickness(0, 2, 0, 2) };
            var detail = entry == null ? plannedRoom : entry.Room;
            var label = Text(string.Join("  ·  ", new[] { title, entry == null ? "" : DayLabels.Status(entry.Status), detail }.Where(v => !string.IsNullOrWhiteSpace(v))), 14, true);
            label.Margin = new Thickness(0, 5, 10, 3); row.Children.Add(label); VisitBanner.Children.Add(row);
            return row;
        }
        void AddQueueAction(WrapPanel row, DayRow entry, string id, CancellationToken token)
        {
            // Needs QUEUE_MANAGE and an active arrival.
            if (!access.Can("QUEUE_MANAGE") || !ActiveArrival(entry)) return;
            // Each status offers its next step: waiting to call, called to start, and anything
            // else still active, which is in_care, to complete.
            var move = entry.Status == "waiting" ? "call" : entry.Status == "called" ? "start" : "complete";
            var caption = move == "call" ? NativeLanguage.Text("Appeler le patient") : move == "start" ? NativeLanguage.Text("Commencer la visite") : NativeLanguage.Text("Terminer la visite");
            VisitAction(row, caption, "queue/" + Uri.EscapeDataString(entry.Id), new { action = move }, id, token);
        }
        /// <summary>
        /// The button posts payload to path for patient id when clicked.
        /// </summary>
        void VisitAction(WrapPanel row, string caption, string path, object payload, string id, CancellationToken token)
        {
            var button = new Button { Content = caption, MinHeight = 32 }; row.Children.Add(button);
            // The write, the care pane reload and the banner reload are ToggleLifecycle's.
            button.Click += ToggleLifecycle(path, payload, id, token);
        }
        /// <summary>
        /// Opens a sheet to send a message about the patient to a colleague or the team. patientId
        /// is copied so that the sheet keeps the patient it was opened for. The patient and the
        /// contacts are read in turn, and the sheet stops after either read if its token was
        /// cancelled.
        /// </summary>
        void ShowTeamShare()
        {
            var id = patientId;
            RunSheet(NativeLanguage.Text("Discuter avec l’équipe"), async (output, token) =>
            {
                var patient = new DayRow(await api.DashboardReadAsync("patients/" + Uri.EscapeDataString(id), token)); if (token.IsCancellationRequested) return;
                var title = patient.Name; output.Children.Add(Text(title + " — " + patient.Text("phone") + " — " + patient.Text("email"), 15, true));
                var contacts = new DayRow(await api.DashboardReadAsync("messages/contacts", token)); if (token.IsCancellationRequested) return;
                // Only contacts whose delivery is exactly true can be chosen.
                var recipients = DayRow.List(contacts.Get("recipients")).Where(r => Equals(r.Get("delivery"), true)).ToArray();
                // Keys are "sessionUserId|profileId". A duplicate key keeps the later contact.
                var lookup = new Dictionary<string, DayRow>(); foreach (var recipient in recipients) lookup[recipient.Text("sessionUserId") + "|" + recipient.Text("profileId")] = recipient;
                var recipientName = Select(output, NativeLanguage.Text("Destinataire"), recipients.Select(r => r.Text("initials") + " · " + r.Text("displayName")).ToArray(), null);
                // Each edit updates the accessible help text with the character count through
                // NativeLanguage.Plural. The next line sets it for the empty start.
                var message = Input(output, NativeLanguage.Text("Message à l’équipe"), "", true); message.TextChanged += (sender, e) => message.SetValue(AutomationProperties.HelpTextProperty, NativeLanguage.Plural(message.Text.Length, "{0} caractère", "{0} caractères"));
                message.SetValue(AutomationProperties.HelpTextProperty, NativeLanguage.Plural(0, "{0} caractère", "{0} caractères"));
                PatientVisibility visibility = PatientVisibility.SelfOnly;
                var visibilityPanel = Note(output, NativeLanguage.Text("Confidentialité patient"));
                var choices = new WrapPanel { Margin = new Thickness(8, 0, 0, 0) }; visibilityPanel.Children.Add(choices);
                var personal = PatientPaneControls.Radio(choices, NativeLanguage.Text("Message personnel"));
                var direct = PatientPaneControls.Radio(choices, NativeLanguage.Text("Discussion directe"));
                var team = PatientPaneControls.Radio(choices, NativeLanguage.Text("Toute l’équipe"));
                // Pushes the current visibility onto the three radio buttons.
                Action select = () => { switch (visibility) { case PatientVisibility.SelfOnly: personal.IsChecked = true; break; case PatientVisibility.Recipient: direct.IsChecked = true; break; default: team.IsChecked = true; break; } };
                void UpdateRecipient(int selected)
                {
                    // A valid selection upgrades SelfOnly to Recipient but leaves Team alone, and
                    // no selection (-1) falls back to SelfOnly. Example: with Team checked,
                    // picking a contact keeps Team.
                    if (selected >= 0 && selected < recipients.Length && visibility == PatientVisibility.SelfOnly) visibility = PatientVisibility.Recipient; else if (selected < 0) visibility = PatientVisibility.SelfOnly;
                    select();
                }
                personal.Checked += (sender, e) => visibility = PatientVisibility.SelfOnly;
                direct.Checked += (sender, e) => { UpdateRecipient(recipientName.SelectedIndex); visibility = PatientVisibility.Recipient; };
                team.Checked += (sender, e) => visibility = PatientVisibility.Team;
                // Each change of contact re-applies the rule above.
                recipientName.SelectionChanged += (sender, e) => UpdateRecipient(recipientName.SelectedIndex);
                // Syncs the radios with the selection the sheet starts with.
                UpdateRecipient(recipientName.SelectedIndex);
                Submit(output, NativeLanguage.Text("Envoyer"), async () =>
                {
                    // An empty message sends nothing.
                    if (message.Text.Length == 0) return; string target = null, recipient = null;
                    if (visibility == PatientVisibility.Recipient)
                    {
                        // A direct share with no contact selected sends nothing.
                        if (recipientName.SelectedIndex < 0) return;
                        var row = recipients[recipientName.SelectedIndex]; target = "patient"; recipient = row.Text("sessionUserId") + "|" + row.Text("profileId");
                    }
                    else if (visibility == PatientVisibility.Team) target = "team";
                    var payload = new Dictionary<string, object> { { "subject", NativeLanguage.Format("Patient · {0}", title) }, { "body", message.Text } };
                    // A personal message carries no share fields. A shared one adds dentalStaff,
                    // patientId and shareTarget, which is "patient" for one contact and "team" for
                    // everyone. A direct share also adds the contact's name and initials, found by
                    // key in lookup.
                    if (target != null) { payload["dentalStaff"] = true; payload["patientId"] = id; payload["shareTarget"] = target; if (recipient != null) { var row = lookup[recipient]; payload["shareTargetName"] = row.Text("displayName"); payload["shareTargetInitials"] = row.Text("initials"); } }
                    // The sheet closes only after the post completes.
                    await api.DashboardWriteAsync(HttpMethod.Post, "messages", payload, token); CancelSheet();
                }, CancelSheet, null); message.Focus();
            }, false);
        }
        /// <summary>
        /// Decodes at the given pixel width. Only the width is set, so the height follows the
        /// aspect ratio. OnLoad reads the whole stream before it is disposed, and Freeze lets the
        /// image be used on the UI thread even when decoded in Task.Run.
        /// </summary>
        internal static System.Windows.Media.Imaging.BitmapImage DecodePatientPhoto(byte[] bytes, int width)
        { using (var memory = new System.IO.MemoryStream(bytes, false)) { var image = new BitmapImage(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.DecodePixelWidth = width; image.StreamSource = memory; image.EndInit(); image.Freeze(); return image; } }
        /// <summary>
        /// Loads the header thumbnail. As an async void method it handles its own failures: the
        /// listed read, decode and cancellation errors leave the initials shown. An access refusal
        /// goes to Fail unless the token was cancelled.
        /// </summary>
        async void LoadPhotoThumbnail(string id, CancellationToken token)
        {
            try
            {
                var bytes = await api.ReadPatientPhotoAsync(id, token);
                if (token.IsCancellationRequested) return;
                // Decoding at 88 px runs on the thread pool. The frozen result can then be
                // assigned here.
                var decoded = await Task.Run(() => (ImageSource)DecodePatientPhoto(bytes, 88));
                if (token.IsCancellationRequested) return;
                PhotoImage.Source = decoded; PhotoImage.Visibility = Visibility.Visible; PhotoFallback.Visibility = Visibility.Collapsed;
            }
            catch (ObjectDisposedException) {} catch (OperationCanceledException) {} catch (HttpRequestException) {} catch (FileFormatException) {} catch (NotSupportedException) {} catch (InvalidOperationException) {}
            catch (UnauthorizedAccessException error) { if (!token.IsCancellationRequested) Fail(error); }
        }
        /// <summary>
        /// Shows the current photo with Import or Replace, plus Delete when existing is true. The
        /// patient is re-read, and the photo is read only when photo.contentHash and photo.hash
        /// read the same through the dotted Text helper.
        /// </summary>
        void ShowPhoto(bool existing)
        {
            var id = patientId;
            RunSheet(NativeLanguage.Text("Photo du patient"), async (output, token) =>
            {
                var patient = new DayRow(await api.DashboardReadAsync("patients/" + Uri.EscapeDataString(id), token));
                if (token.IsCancellationRequested) return;
                if (!Text(patient, "photo.contentHash").Equals(Text(patient, "photo.hash"))) output.Children.Add(Text("Les informations de la photo ne sont pas valides."));
                else
                {
                    // On a read or decode failure when existing is false, PhotoRemoved resets the
                    // header and "no longer available" is shown. Otherwise a read or display error
                    // line is shown. A cancelled token adds nothing.
                    try
                    {
                        var bytes = await api.ReadPatientPhotoAsync(id, token);
                        if (token.IsCancellationRequested) return;
                        // The full image is decoded here, with no pixel width limit.
                        var image = new BitmapImage(); using (var memory = new System.IO.MemoryStream(bytes)) { image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = memory; image.EndInit(); image.Freeze(); }
                        if (token.IsCancellationRequested) return;
                        output.Children.Add(new Border { Width = 260, Height = 260, CornerRadius = new CornerRadius(12), Background = Brushes.LightGray, Margin = new Thickness(0, 0, 0, 16), Child = new Image { Source = image, Stretch = Stretch.Uniform, Width = 240, Height = 240 } });
                    }
                    catch (OperationCanceledException) { return; }
                    catch (Exception error) when (error is HttpRequestException || error is InvalidOperationException) { if (!existing && !token.IsCancellationRequested) { PhotoRemoved(); output.Children.Add(new TextBlock { Text = NativeLanguage.Text("La photo n’est plus disponible.") }); } else if (!token.IsCancellationRequested) output.Children.Add(new TextBlock { Text = NativeLanguage.Text("La photo n’a pas pu être lue.") }); }
                    catch (FileFormatException) { if (!existing && !token.IsCancellationRequested) { PhotoRemoved(); output.Children.Add(new TextBlock { Text = NativeLanguage.Text("La photo n’est plus disponible.") }); } else if (!token.IsCancellationRequested) output.Children.Add(new TextBlock { Text = NativeLanguage.Text("La photo n’a pas pu être affichée.") }); }
                }
                // The action row has three equal cells, whether or not Delete is added.
                var actions = new UniformGrid { Rows = 1, Columns = 3, Margin = new Thickness(0, 0, 0, 12) }; output.Children.Add(actions);
                // Imports are capped at 2 MiB (2097152 bytes), as ClinicApi's upload, and at most 2048
                // pixels per side, then redrawn and re-encoded as JPEG quality 90 so the server
                // always receives JPEG; the temporary file is removed once sent. A size refusal
                // shows its own message, any decode failure the generic format message, and an
                // expired session ends the session.
                var upload = ActionButton(existing ? "Remplacer" : "Importer", () => { RunSheet(existing ? NativeLanguage.Text("Remplacer la photo") : NativeLanguage.Text("Importer une photo"), async (form, saveToken) => { var picker = new OpenFileDialog { Filter = NativeLanguage.Text("Images|*.jpg;*.jpeg;*.png") }; if (picker.ShowDialog() != true) { CancelSheet(); return; } var sending = false; try { var bytes = System.IO.File.ReadAllBytes(picker.FileName); if (bytes.Length > 2097152) throw new InvalidOperationException("Choisissez une photo de 2 Mo maximum."); ImageSource image; using (var memory = new System.IO.MemoryStream(bytes)) { var source = BitmapFrame.Create(memory, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad); if (source.Width < 128 || source.PixelWidth > 2048 || source.PixelHeight > 2048) throw new FileFormatException(); var visual = new DrawingVisual(); using (var drawing = visual.RenderOpen()) drawing.DrawImage(source, new Rect(0, 0, source.PixelWidth, source.PixelHeight)); RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality); var rendered = new RenderTargetBitmap(source.PixelWidth, source.PixelHeight, 96, 96, PixelFormats.Pbgra32); rendered.Render(visual); var encoder = new JpegBitmapEncoder { QualityLevel = 90 }; encoder.Frames.Add(BitmapFrame.Create(rendered)); using (var encoded = new System.IO.MemoryStream()) { encoder.Save(encoded); bytes = encoded.ToArray(); } image = DecodePatientPhoto(bytes, 128); } var portrait = System.IO.Path.GetTempFileName(); try { System.IO.File.WriteAllBytes(portrait, bytes); sending = true; await api.SavePatientPhotoAsync(id, portrait, saveToken); } finally { System.IO.File.Delete(portrait); } if (saveToken.IsCancellationRequested) return; PhotoImage.Source = image; PhotoImage.Visibility = Visibility.Visible; PhotoFallback.Visibility = Visibility.Collapsed; hasPatientPhoto = true; if (FilesTab != null) { FilesTab.Content = null; if (FilesTab.IsSelected) LoadTab(); } CancelSheet(); } catch (OperationCanceledException) { CancelSheet(); } catch (HttpRequestException) { SetState(form, "La photo n’a pas pu être enregistrée."); } catch (UnauthorizedAccessException) { if (sending) throw; SetState(form, "Autorisez CyteRel à accéder à ce fichier pour enregistrer la photo."); } catch (InvalidOperationException error) { SetState(form, error.Message); } catch (Exception) { SetState(form, "La photo doit être un fichier JPEG ou PNG de 128 pixels minimum et de 2 Mo maximum."); } }, false); });
                // After the upload completes the header shows the new image decoded at 128 px,
                // hasPatientPhoto becomes true, the files tab is reset and the sheet closes. A
                // cancelled file picker closes the sheet. An access refusal before the send shows
                // a file-permission message, and one raised while sending is rethrown.
                actions.Children.Add(upload);
                if (existing)
                {
                    // Delete sends a PATCH with photo set to null. On success the header returns
                    // to the initials, the files tab is reset and the sheet closes. An HTTP
                    // failure keeps the sheet open with a message, and a cancellation closes it.
                    var delete = ActionButton("Supprimer", () => { RunSheet(NativeLanguage.Text("Supprimer la photo"), async (form, saveToken) => { try { await api.DashboardWriteAsync(new HttpMethod("PATCH"), "patients/" + Uri.EscapeDataString(id), new Dictionary<string, object> { { "photo", null } }, saveToken); if (saveToken.IsCancellationRequested) return; PhotoRemoved(); if (FilesTab != null) { FilesTab.Content = null; if (FilesTab.IsSelected) LoadTab(); } CancelSheet(); } catch (OperationCanceledException) { CancelSheet(); } catch (HttpRequestException) { SetState(form, "La photo n’a pas pu être supprimée."); } }, false); }); actions.Children.Add(delete);
                }
            }, false);
        }
        /// <summary>
        /// Maps a feedback code (source, sentiment, status, reason or channel) to its label. An
        /// unknown code is returned as it is.
        /// </summary>
        internal static string FeedbackLabel(string value)
        {
            switch (value)
            {
                case "message_campaign": return NativeLanguage.Text("Envois groupés");
                case "cabinet_feedback": return NativeLanguage.Text("Retour recueilli au cabinet");
                // These three lowercase codes are also how FeedbackChoiceLabel labels a tone.
                case "positive": return NativeLanguage.Text("Très bien");
                case "neutral": return NativeLanguage.Text("Correct");
                case "negative": return NativeLanguage.Text("Mal passé");
                case "treatment_completed": return NativeLanguage.Text("Fin de traitement");
                case "appointment_no_show": return NativeLanguage.Text("Rendez-vous manqué");
                case "teleconsultation_completed": return NativeLanguage.Text("E-consultation terminée");
                case "active": return NativeLanguage.Text("Questionnaire ouvert");
                case "pending": return NativeLanguage.Text("En attente");
                case "sent": return NativeLanguage.Text("Envoyé");
                case "sending": return NativeLanguage.Text("En cours d’envoi");
                case "skipped": return NativeLanguage.Text("Non envoyé");
                case "blocked": return NativeLanguage.Text("Bloqué");
                case "cancelled": return NativeLanguage.Text("Annulé");
                case "uncertain": return NativeLanguage.Text("Envoi à vérifier");
                case "failed": return NativeLanguage.Text("Échec de l’envoi");
                case "expired": return NativeLanguage.Text("Expiré");
                case "responded": return NativeLanguage.Text("Réponse reçue");
                case "forgot": return NativeLanguage.Text("Oubli"); case "unavailable": return NativeLanguage.Text("Indisponibilité"); case "transport": return NativeLanguage.Text("Transport"); case "health": return NativeLanguage.Text("Raison de santé"); case "other": return NativeLanguage.Text("Autre"); case "email": return NativeLanguage.Text("E-mail"); case "sms": return NativeLanguage.Text("SMS"); default: return value;
            }
        }
        /// <summary>
        /// An explicit sentiment wins. Otherwise a score from 0 to 10 is banded: 9–10 Positive, 7–8
        /// Neutral, 0–6 Negative. A missing, unparsable or out-of-range score gives "", meaning no
        /// tone. Example: "8" gives Neutral.
        /// </summary>
        internal static string FeedbackTone(DayRow response)
        {
            var sentiment = response.Text("sentiment"); switch (sentiment) { case "positive": return "Positive"; case "neutral": return "Neutral"; case "negative": return "Negative"; }
            int score; if (!int.TryParse(response.Text("score"), out score) || score < 0 || score > 10) return ""; return score >= 9 ? "Positive" : score >= 7 ? "Neutral" : "Negative";
        }
        /// <summary>
        /// Parses invariantly and treats a value without an offset as UTC, then shows it in local
        /// time as "d MMM yyyy" in NativeLanguage.Culture. An unparsable value gives "".
        /// </summary>
        static string FeedbackDate(string value) { DateTimeOffset date; return DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out date) ? date.ToLocalTime().ToString("d MMM yyyy", NativeLanguage.Culture) : ""; }
        /// <summary>
        /// No tone reads as "response received". Otherwise the tone is lowercased to reuse the
        /// sentiment labels, so "Neutral" gives "Correct".
        /// </summary>
        static string FeedbackChoiceLabel(string tone) { return tone == "" ? NativeLanguage.Text("Réponse reçue") : FeedbackLabel(tone.ToLowerInvariant()); }
        /// <summary>
        /// Draws a face on a 24-unit box: a circle of radius 10 centred at (12,12) made of two
        /// arcs, two short strokes as eyes, and a mouth that frowns for Negative, is flat for
        /// Neutral and smiles otherwise.
        /// </summary>
        static Geometry FeedbackMark(string tone) { var mouth = tone == "Negative" ? "M7,16 Q12,11 17,16" : tone == "Neutral" ? "M8,15 H16" : "M7,14 Q12,19 17,14"; return Geometry.Parse("M22,12 A10,10 0 1 1 2,12 A10,10 0 1 1 22,12 M8,9 H8.1 M16,9 H16.1 " + mouth); }
        /// <summary>
        /// Stores the latest feedback for FeedbackClick and restyles the header badge. Without a
        /// toned response the badge shows the SmileMark resource with no text and the default
        /// colours. With a tone it shows the label, the matching face, a dated tooltip and the
        /// resources named from the tone, such as "FeedbackPositiveGradient".
        /// </summary>
        void SetFeedbackBadge(DayRow latest)
        {
            latestFeedback = latest; var response = latest == null ? null : latest.Child("response"); var tone = response == null ? "" : FeedbackTone(response);
            // The accessible name reuses the tooltip text.
            FeedbackAction.Content = tone == "" ? null : FeedbackChoiceLabel(tone); FeedbackAction.Tag = tone == "" ? FindResource("SmileMark") : FeedbackMark(tone); FeedbackAction.ToolTip = tone == "" ? NativeLanguage.Text("Satisfaction du patient") : NativeLanguage.Text("Dernier retour · ") + FeedbackAction.Content + " · " + FeedbackDate(response.Text("submittedAt")); AutomationProperties.SetName(FeedbackAction, (string)FeedbackAction.ToolTip);
            if (tone == "") { FeedbackAction.ClearValue(BackgroundProperty); FeedbackAction.SetResourceReference(ForegroundProperty, "IdentityInk"); } else { FeedbackAction.SetResourceReference(BackgroundProperty, "Feedback" + tone + "Gradient"); FeedbackAction.SetResourceReference(ForegroundProperty, "Feedback" + tone + "Text"); }
        }
        static string FeedbackPath(string id) { return "patients/" + Uri.EscapeDataString(id) + "/nps"; }
        /// <summary>
        /// Before any feedback exists, a user with PATIENT_MANAGE gets the form to record one.
        /// Everyone else, and every later click, opens page 1 of the feedback list.
        /// </summary>
        void FeedbackClick(object sender, RoutedEventArgs e) { if (latestFeedback == null && access.Can("PATIENT_MANAGE")) OpenFeedbackForm(); else ShowFeedback(1); }
        /// <summary>A page shown in a sheet: its parts are stacked from the top.</summary>
        sealed class PopupPage : StackPanel { }
        /// <summary>
        /// A cancelled read shows nothing; any other failure goes through Fail, which reports an
        /// expired session or shows the notice.
        /// </summary>
        void ShowHistoryError(Exception error) { if (!(error is OperationCanceledException)) Fail(error); }
        /// <summary>One listed entry: its title, then its non-empty details on a muted line.</summary>
        UIElement Line(string title, string[] details)
        {
            var entry = new StackPanel { Margin = new Thickness(0, 4, 0, 6) };
            entry.Children.Add(Text(title, 14, true));
            // Blank details are dropped. When all are blank the muted line stays empty.
            var detail = Text(string.Join(" · ", details.Where(value => !string.IsNullOrWhiteSpace(value))), 12.5, false); detail.SetResourceReference(TextBlock.ForegroundProperty, "PatientMuted");
            entry.Children.Add(detail);
            return entry;
        }
        /// <summary>
        /// Lists the items of a page read from the service: each line is titled by titleKey, and
        /// the fields that details names for the item follow it.
        /// </summary>
        UIElement Result(object page, string kind, string titleKey, Func<DayRow, string[]> details)
        {
            // The list is named by kind for screen readers.
            var list = new StackPanel(); AutomationProperties.SetName(list, kind);
            var rows = DayRow.List(new DayRow(page).Get("items"));
            // An empty page shows a single "no version saved" line.
            if (rows.Count == 0) list.Children.Add(Text(NativeLanguage.Text("Aucune version enregistrée."), 14, false));
            // details returns field names, and each is read from the row as text.
            foreach (var row in rows) list.Children.Add(Line(row.Text(titleKey), details(row).Select(row.Text).ToArray()));
            return list;
        }
        /// <summary>A captioned group added to the parent; the caller fills it.</summary>
        static StackPanel Note(Panel parent, string caption)
        {
            var group = new StackPanel { Margin = new Thickness(0, 8, 0, 6) };
            group.Children.Add(Text(caption, 14, true));
            parent.Children.Add(group);
            return group;
        }
        /// <summary>A wrapped message in the given size and colour.</summary>
        internal static TextBlock Note(string message, double size, Brush ink)
        {
            var note = Text(message, size, false); note.Foreground = ink;
            return note;
        }
        /// <summary>
        /// Shows the sheet's state line, added once at the end of the form; an error is drawn in the
        /// danger colour.
        /// </summary>
        static void SetState(StackPanel form, string message, bool error = true)
        {
            // The state line is found by its "state" tag, so repeated calls update one line
            // instead of adding more.
            var state = form.Children.OfType<TextBlock>().FirstOrDefault(block => Equals(block.Tag, "state"));
            if (state == null) { state = Text("", 14, false); state.Tag = "state"; form.Children.Add(state); }
            // The message goes through NativeLanguage.Text here, so callers may pass the
            // untranslated text.
            state.Text = NativeLanguage.Text(message);
            state.SetResourceReference(TextBlock.ForegroundProperty, error ? "PatientDanger" : "PatientText");
        }
        /// <summary>Closes the sheet on top, if one is shown.</summary>
        void CancelSheet() { if (Overlay.Visibility == Visibility.Visible) Dismiss(); }
        /// <summary>The header goes back to the initials once the photo is gone.</summary>
        void PhotoRemoved()
        {
            hasPatientPhoto = false;
            PhotoImage.Source = null; PhotoImage.Visibility = Visibility.Collapsed; PhotoFallback.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Reads a dotted path such as "response.score" through the row's children; a missing part
        /// reads as "".
        /// </summary>
        static string Text(DayRow row, string path)
        {
            // Example: "photo.hash" walks into the "photo" child and reads "hash". A part that is
            // not a map ends the walk, which gives "".
            var parts = path.Split('.');
            for (var i = 0; row != null && i < parts.Length - 1; i++) row = row.Get(parts[i]) is IDictionary<string, object> ? row.Child(parts[i]) : null;
            return row == null ? "" : row.Text(parts[parts.Length - 1]);
        }
    }
}
