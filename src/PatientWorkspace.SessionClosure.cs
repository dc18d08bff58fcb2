/*
 * Builds two sheets that close out patient work. The first is the session-closure form. It lists a
 * session's invoices, finalized prescriptions and consents, and attachable stored files for
 * preview, download, print and e-mail delivery. The second is the treatment-plan form, which
 * archives a chosen plan as a PDF in the patient record. Both read their data from ClinicApi in
 * parallel, stop on cancellation, and then add controls to the given StackPanel. Document buttons
 * run through Dispatch, which locks the form and, on failure, shows the message the clicked button
 * left in the form's Tag; e-mail delivery is a preview request followed by a confirmed send
 * through DeliveryCountClient.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;


namespace CyteRel.Native {
    public partial class PatientWorkspace : UserControl {
        /// <summary>
        /// Fills the closure form for one session: delivery is the delivery route (its query is
        /// dropped when posting), path is the session's read route, and every listed document must
        /// match context. The four reads run together; without BILLING_MANAGE the billing slot is
        /// an already completed task with a null result, so WhenAll still waits on four tasks.
        /// </summary>
        async Task LoadClosureAsync(string delivery, string path, IDictionary<string, object> context, StackPanel form, CancellationToken token) {
            var deliveryRead = api.DashboardReadAsync(delivery, token);
            var documentsRead = api.DashboardReadAsync(path + "/documents", token);
            var clinicalRead = api.DashboardReadAsync(path + "/clinical", token);
            var canBill = access.Can("BILLING_MANAGE");
            var billingRead = canBill ? api.RecordBillingAsync(patientId, token) : Task.FromResult<IDictionary<string, object>>(null);
            await Task.WhenAll(deliveryRead, documentsRead, clinicalRead, billingRead);
            // Stops before any control is added if the sheet was cancelled during the reads.
            token.ThrowIfCancellationRequested();
            var deliveryRow = new DayRow(deliveryRead.Result);
            var recipient = deliveryRow.Text("recipient");
            form.Children.Add(Text(NativeLanguage.Text("Séance finalisée · ") + PatientPaneControls.Str(context, "title"), 15, true));
            // canSend comes from the address display and gates both the care-report send and the
            // e-mail delivery below.
            bool canSend = DisplayDeliveryAddress(form, deliveryRow);
            // The care report goes out on its own through the four-argument Send, as one
            // care_report piece whose id is "clinical-note:" plus the delivery route; the notice
            // is set only if that send returned without throwing.
            form.Children.Add(ActionButton(NativeLanguage.Text("Envoyer le rapport de soins"), delegate() {
                ConfirmDelivery(canSend, delegate() {
                new DeliveryCountClient(api, token).Send(recipient, delivery,
                "clinical-note:" + delivery, context);
                }, delegate() { Notice.Text = NativeLanguage.Text("Rapport de soins envoyé."); });
            }));
            // Holds one entry per listed piece, with its Send checkbox; the send button's enabling
            // and EnableSendAssertions read this list.
            var documents = new List<DeliveryDocument>();
            // Adds one document section: a heading, Preview, an optional Print, Download and a
            // Send checkbox, then records the piece in documents. A non-null render draws an
            // invoice or clinical paper; a null render marks a stored file, whose preview and
            // download take the stored-file paths.
            var add = new Action<string, string,string,bool,int,Func<Dictionary<string,object>, FlowDocument>>((kind, id, name, traceable, size, render) => {
                AddSection(form, name);
                var preview = ApplyPreviewSupport(new Button() { Height=29, MinWidth=104, Content=Text(NativeLanguage.Text("Aperçu"),14,false), Margin=new Thickness(0,0,7,4) });
                var download = new Button() { Height=29, MinWidth=104, Content=Text(NativeLanguage.Text("Télécharger"),14,false), Margin=new Thickness(0,0,7,4) };
                var check = new CheckBox() { Content=Text(NativeLanguage.Text("Envoyer"),14,false), Margin=new Thickness(0,0,0,4) };
                check.Tag = context;
                // These hooks are added before the Dispatch handlers, and WPF runs Click handlers
                // in the order they were added, so the button's failure message is already in
                // form.Tag when Dispatch reads it.
                SecurityText.AssignError(form, preview, NativeLanguage.Text("Consultation indisponible."));
                SecurityText.AssignError(form, download, NativeLanguage.Text("Téléchargement indisponible."));
                preview.Click += (_, e) => Dispatch(form, delegate() { return PreviewRecord(this, api, patientId, kind, id, context, render, token); });
                download.Click += (_, e) => { Dispatch(form, delegate() { return DownloadRecord(this, api, patientId, kind, id, context, name, render, token); }); };
                var row = new WrapPanel();
                row.Children.Add(preview);
                // Only stored files get a Print button; drawn papers can be downloaded as PDF
                // instead.
                if (render == null) {
                    row.Children.Add(ApplyPreviewSupport(new Button { Height = 29, MinWidth = 104, Content = Text(NativeLanguage.Text("Imprimer"), 14, false), Margin = new Thickness(0, 0, 7, 4) }, () =>
                        Dispatch(form, () => PrintRecord(this, api, patientId, kind, id, context, name, token))));
                }
                row.Children.Add(download);
                row.Children.Add(check);
                form.Children.Add(row);
                documents.Add(new DeliveryDocument() { Kind = kind, Id = id, Name = name, Checkbox = check });
            });
            // Billing is null when BILLING_MANAGE was missing, and then neither invoices nor the
            // no-invoice notice appear.
            var billing = billingRead.Result;
            var version = PatientPaneControls.Str(billing, "version");
            if (billing != null) {
                // Only invoices whose context matches this session are listed; each one is drawn
                // on demand by RenderInvoice with paper settings fetched at click time.
                var invoices = ListOf(new DayRow(billing).Get("items")).Where(i => PatientPaneControls.Matches(context, new DayRow(i).Get("context") as IDictionary<string, object>)).ToArray();
                foreach (var invoice in invoices) {
                    var reference = PatientPaneControls.Str(invoice, "reference");
                    add("invoice", PatientPaneControls.Str(invoice, "id"), "Facture " + reference + " · " + PatientBillingPane.Money(invoice, "montant"), true, 0, settings => RenderInvoice(invoice, settings));
                }
                // Shown only when billing was read but no invoice matched the session.
                if (invoices.Length == 0) form.Children.Add(Text(NativeLanguage.Text("Aucune facture pour cette séance. Vous pouvez en créer une dans l’onglet Facturation."), 14));
            }
            foreach (var entry in DayRow.List(new DayRow(clinicalRead.Result).Get("items"))) {
                // Only finalized prescriptions and consents qualify; drafts and other clinical
                // types are skipped, as are entries without a payload or with a payload context
                // that does not match.
                if (entry.Status == "finalized" && (entry.Text("type") == "prescription" || entry.Text("type") == "consent")) {
                    var payload = entry.Child("payload");
                    if (payload != null && PatientPaneControls.Matches(context, payload.Get("context") as IDictionary<string, object>)) {
                        var prescription = entry.Text("type") == "prescription";
                        var subject = prescription ? payload.Text("medication") : payload.Text("treatment");
                        // For a consent whose treatment is "Extraction" the heading is
                        // "Consentement · Extraction"; with an empty treatment it is just
                        // "Consentement".
                        add("clinical", entry.Id, (prescription ? "Ordonnance" : "Consentement") + (subject == "" ? "" : " · " + subject), false, 0, settings => RenderClinical(payload, prescription, settings));
                    }
                }
            }
            foreach (var file in DayRow.List(new DayRow(documentsRead.Result).Get("items"))) {
                // A stored file qualifies by MIME type in DeliveryTypes, by size and by matching
                // context; the size bound is inclusive, so a file exactly at DeliveryLimit is
                // listed.
                if (DeliveryTypes.Contains(file.Text("mimeType")) && file.Number("size") <= DeliveryLimit && PatientPaneControls.Matches(context, file.Get("context") as IDictionary<string, object>))
                    add("file", file.Id, file.Text("name"), false, (int)file.Number("size"), null);
            }
            // With nothing to send, only the notice is shown and no confirmation or send button is
            // built.
            if(documents.Count==0)form.Children.Add(Text(NativeLanguage.Text("Aucun document à envoyer pour cette séance."),14));else{
            var confirmation=new CheckBox{Content=Text(NativeLanguage.Text("J’ai vérifié l’adresse et les pièces à envoyer."),14),Margin=new Thickness(0,14,0,3),MinHeight=33};
            // nonce and previous stay empty strings and go into both delivery requests. While
            // cachedConfig is null the next click previews; once it is set, the next click
            // confirms.
            form.Children.Add(confirmation);var nonce="";var previous="";PreviewConfig cachedConfig=null;Button send=null;
            // One button runs both steps on shared closure state: the first successful click asks
            // the service for a preview and caches its recipient, and the following click sends.
            send=Submit(form,NativeLanguage.Text("Envoyer par e-mail"),async()=>{
                if(cachedConfig==null){
                    // Without a usable address no preview is requested.
                    if(!canSend)throw new WarningException(NativeLanguage.Text("Cette action n’est pas disponible."));
                    const int settingsContext=(int)SettingsContext.ClinicalDocuments;
                    var preview=new DeliveryCountClient(api,token).Preview(
                        recipient,
                        delivery,
                        context,version,previous,nonce,settingsContext,null);
                    var returnedPreview=preview.Preview;
                    // The checksum is lowercased before the check, so an uppercase checksum
                    // passes; a missing one becomes empty and fails.
                    var returnedChecksum=preview.Checksum?.ToLowerInvariant()??"";
                    // The preview is accepted only as a dictionary with a checksum of exactly 64
                    // hexadecimal characters; anything else stops this click with a warning and
                    // leaves cachedConfig unset.
                    if(!(returnedPreview is IDictionary<string,object> previewValue)||
                        returnedChecksum.Length!=64||returnedChecksum.Any(c=>!"0123456789abcdef".Contains(c))){
                        throw new WarningException(NativeLanguage.Text("Aperçu de l’envoi invalide."));
                    }
                    // Four counts from the service preview are read here and placed into the
                    // summary below.
                    int displayCount=(int)PatientPaneControls.Number(previewValue,"displayCount");
                    int factTotal=(int)PatientPaneControls.Number(previewValue,"factCount");
                    int chartTotal=(int)PatientPaneControls.Number(previewValue,"chartCount");
                    int fileTotal=(int)PatientPaneControls.Number(previewValue,"fileCount");
                    // The summary from DeliveryPreview is split into lines so that the counts can
                    // be placed among them.
                    string [] lines=PatientFilesPane.DeliveryPreview(delivery,PatientPaneControls.Str(previewValue,"destinataire"), documents.Select(d=>(d.Kind,d.Name))).Split(new []{"\n"},StringSplitOptions.None);
                    var body=new List<string>(lines);
                    // The four counts go after the sixth line, or at the end when there are fewer
                    // lines: with four lines they follow the fourth.
                    body.InsertRange(Math.Min(6,body.Count),new []{
                        string.Format(NativeLanguage.Text("Types de documents : {0}"),displayCount),
                        string.Format(NativeLanguage.Text("Factures : {0}"),factTotal),
                        string.Format(NativeLanguage.Text("Documents cliniques : {0}"),chartTotal),
                        string.Format(NativeLanguage.Text("Fichiers : {0}"),fileTotal)});
                    form.Children.Add(Text("\n"+string.Join("\n",body),15));
                    // Caches the recipient the service named, or an empty string when it is
                    // absent, for comparison at confirmation.
                    cachedConfig=new PreviewConfig{Recipient=PatientPaneControls.Str(previewValue,"destinataire")??""};
                    // Relabels the button so the second click reads as a confirmation.
                    send.Content=NativeLanguage.Text("Confirmer l’envoi par e-mail");
                }else{
                    try{
                        // canSend is checked again on the confirming click.
                        if(!canSend)throw new WarningException(NativeLanguage.Text("L\u2018\xe9tat de l\u2018envoi a chang\xe9. Rouvrez l\u2018aper\xe7u avant de confirmer."));
                        var config=cachedConfig;
                        // If the previewed recipient is not this session's recipient, the send is
                        // refused and the user must reopen the preview.
                        if(config.Recipient!=recipient)throw new WarningException(NativeLanguage.Text("L\u2018adresse indiquée a chang\xe9. Rouvrez l\u2018aper\xe7u avant de confirmer."));
                        // The confirmed request reuses nonce as requestId. Both "sent" and
                        // "already_sent" count as delivered; any other status, a missing one
                        // included, is reported as still in progress.
                        var sentNonce=PatientPaneControls.Str(new DeliveryCountClient(api,token).Send(config.Recipient,delivery,context,version,previous,nonce,nonce,""),"status");
                        Notice.Text=sentNonce=="sent"||sentNonce=="already_sent"?NativeLanguage.Text("Documents envoyés au patient."):NativeLanguage.Text("L’envoi est en cours de traitement.");
                    }catch(Exception ex){throw CleanDeliveryError(ex);}
                }
            },delegate(){ EnableSendAssertions(form,documents); },null);
            // Makes the send button visible and clears the confirmation, which leaves the button
            // disabled until the box is checked.
            Action update=delegate(){ send.Visibility=Visibility.Visible;EnableSendAssertions(form,documents); };
            // Checking the confirmation enables Send only with a usable address and at least one
            // piece; unchecking it disables Send.
            confirmation.Checked+=(_,e)=>send.IsEnabled=canSend&&documents.Count>0;confirmation.Unchecked+=(_,e)=>send.IsEnabled=false;
            // Toggling any piece's Send box disables the button, so after a change of pieces the
            // confirmation must be unchecked and checked again.
            foreach(var item in documents){item.Checkbox.Checked+=(_,e)=>send.IsEnabled=false;item.Checkbox.Unchecked+=(_,e)=>send.IsEnabled=false;}
            // Runs once while the form is built.
            update();
            }
        }

        /// <summary>
        /// Lists the patient's treatment plans and archives the chosen one as a PDF in the
        /// patient's files. Interventions, plans and the patient summary are read together; visit
        /// progress is read only with both APPOINTMENT_VIEW and PATIENT_VIEW.
        /// </summary>
        async Task CompleteTreatmentPlanAsync(string recordId, string agreementId, StackPanel form, CancellationToken token) {
            var id = patientId;
            var patientRoute = "patient/" + Uri.EscapeDataString(id);
            var readinessRead = api.DashboardReadAsync(patientRoute + "/interventions", token);
            var plansRead = api.DashboardReadAsync("treatment-plans?patientId=" + Uri.EscapeDataString(id), token);
            var summaryRead = api.DashboardReadAsync("patients/" + Uri.EscapeDataString(id), token);
            var progressRead = access.Can("APPOINTMENT_VIEW") && access.Can("PATIENT_VIEW")
                ? api.DashboardReadAsync("patients/" + Uri.EscapeDataString(id) + "/visit-progress", token)
                : Task.FromResult<object>(null);
            await Task.WhenAll(readinessRead, plansRead, summaryRead, progressRead);
            token.ThrowIfCancellationRequested();
            var patient = new DayRow(summaryRead.Result);
            // The summary must describe the same patient; a different or missing id stops the
            // sheet with an error before anything is shown.
            if (patient.Id != id) throw new InvalidOperationException(NativeLanguage.Text("Le dossier patient est indisponible."));
            // Without visit progress, Collect gets an empty planned-session list. An empty
            // recordId or agreementId applies no filter on that key.
            var plans = TreatmentPlanDocument.Collect(
                    id,
                    ListOf(readinessRead.Result),
                    ListOf(new DayRow(plansRead.Result).Get("items")),
                    progressRead.Result == null ? new List<IDictionary<string, object>>() : ListOf(new DayRow(progressRead.Result).Get("plannedSessions")).ToList())
                .Where(p => string.IsNullOrEmpty(recordId) || p.RecordId == recordId)
                .Where(p => string.IsNullOrEmpty(agreementId) || p.AgreementId == agreementId)
                .ToList();
            if (plans.Count == 0) {
                form.Children.Add(Text(NativeLanguage.Text("Aucun plan de traitement disponible."), 14));
                return;
            }
            var settings = new Dictionary<string, object>();
            var currency = "";
            // Without PRACTICE_VIEW the paper is drawn with empty settings and an empty currency.
            if (access.Can("PRACTICE_VIEW")) {
                var settingsRead = api.DashboardReadAsync("practice-configurations/document-defaults", token);
                var practiceRead = api.DashboardReadAsync("practices/me", token);
                await Task.WhenAll(settingsRead, practiceRead);
                token.ThrowIfCancellationRequested();
                settings = DocumentStudio.Map(new DayRow(settingsRead.Result).Get("value"));
                var practice = new DayRow(practiceRead.Result);
                // The practice's own name fills practiceName only when the document defaults leave
                // it empty.
                if (DocumentStudio.Text(settings, "practiceName", "") == "") settings["practiceName"] = practice.Text("name");
                currency = practice.Text("currency");
            }
            form.Children.Add(Text(patient.Name, 17, true));
            form.Children.Add(Text(NativeLanguage.Text("Choisir le plan de traitement"), 14));
            var choices = new WrapPanel();
            form.Children.Add(choices);
            TreatmentPlanDocument selected = null;
            DayRow archived = null;
            // The button stays disabled until a plan is chosen. A click draws the selected plan's
            // paper with the settings, patient name and currency, uploads it as a PDF under
            // "treatment-plan:complete", and keeps the reply in archived for the preview that
            // follows.
            var save = Submit(form, NativeLanguage.Text("Archiver le PDF"), async delegate() {
                var selectedPlan = selected;
                var exportedAt = DateTime.Now;
                var source = selectedPlan.Source();
                // Keeps at most 80 characters of the title and turns invalid file-name characters
                // into hyphens, so "Plan A/B" becomes "Plan A-B".
                var safeTitle = new string(selectedPlan.Title.Take(80).Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '-' : c).ToArray());
                // The name joins the translated label, the safe title and the export day in
                // yyyy-MM-dd form, ending in .pdf.
                var fileName = NativeLanguage.Text("Plan de traitement") + " - " + safeTitle + " - " + exportedAt.ToString("yyyy-MM-dd") + ".pdf";
                // exportedAt travels in round-trip "o" format, which keeps the full time of day
                // that the file name leaves out.
                var context = new { source, language = NativeLanguage.Code, title = selectedPlan.Title, documentName = fileName, exportedAt = exportedAt.ToString("o") };
                using (var pdf = NativeRecordPdf.Create(selectedPlan.Paper(settings, patient.Name, currency, exportedAt)))
                    archived = await api.UploadRecordFileAsync(id, pdf, fileName, source, "treatment-plan:complete", context, token);
            }, async delegate() {
                Dismiss();
                InvalidateOtherDocumentList(form);
                Notice.Text = NativeLanguage.Text("Document archivé dans le dossier patient.");
                // The archive is already stored at this point; a failing preview is reported only
                // when the sheet was not cancelled.
                try { await PatientFilesPane.PreviewRecordFile(this, api, id, archived, token, message => Notice.Text = message); }
                catch (Exception ex) { if (!token.IsCancellationRequested) Fail(ex); }
            }, null);
            // Disabled until a radio's Checked handler sets selected.
            save.IsEnabled = false;
            foreach (var plan in plans) {
                var reference = plan.AgreementId != "" ? plan.AgreementId : plan.RecordId;
                // Empty parts are dropped and only the last six characters of the reference are
                // shown: title "Implants", state "active", an empty date and reference
                // "AB12345678" give "Implants · active · 345678". A shorter reference is shown
                // whole.
                var radio = PatientPaneControls.Radio(choices, string.Join(" · ", new[] { plan.Title, plan.State, plan.Date, reference.Substring(Math.Max(0, reference.Length - 6)) }.Where(v => v != "")));
                radio.Checked += (_, e) => { selected = plan; save.IsEnabled = true; };
                // Setting IsChecked raises Checked, so a single plan is selected and the button
                // enabled without a click.
                if (plans.Count == 1) radio.IsChecked = true;
            }
        }

        /// <summary>The complete treatment plan of the record, or of one agreement, archived as a PDF.</summary>
        internal void CreateTreatmentPlanDocument(string recordId, string agreementId) {
            // Opens the treatment-plan sheet; RunSheet supplies the form and the token.
            RunSheet(NativeLanguage.Text("PDF du plan de traitement"), (form, token) => CompleteTreatmentPlanAsync(recordId, agreementId, form, token));
        }

        /// <summary>The types a stored file may have to go out as an e-mail attachment.</summary>
        static readonly HashSet<string> DeliveryTypes = new HashSet<string> { "application/pdf", "image/jpeg", "image/png" };

        /// <summary>What the service previewed for a delivery: only its recipient is kept.</summary>
        sealed class PreviewConfig { public string Recipient; }

        /// <summary>The settings a delivery preview is prepared with.</summary>
        enum SettingsContext { ClinicalDocuments }

        /// <summary>
        /// A delivery of session documents through ClinicApi, answered before the caller goes on:
        /// the care report, the preview of a selection, and its confirmed send. The delivery is
        /// posted to its path without the query it was read with.
        /// </summary>
        sealed class DeliveryCountClient(ClinicApi api, CancellationToken token) {
            /// <summary>
            /// Carries the two fields the preview step checks: the preview body and its checksum.
            /// </summary>
            internal sealed class PreviewReply(object preview, string checksum) {
                internal object Preview { get; } = preview;
                internal string Checksum { get; } = checksum;
            }
            /// <summary>
            /// Waits synchronously for the API task and posts to the route without its query, so
            /// "a/b?x=1" becomes "a/b". A reply that is not a dictionary becomes an empty one, so
            /// callers read keys without a null check; GetResult surfaces a failure as its own
            /// exception rather than an AggregateException.
            /// </summary>
            IDictionary<string, object> Post(string delivery, object payload) {
                return api.DeliverSessionDocumentsAsync(delivery.Split('?')[0], payload, token).GetAwaiter().GetResult() as IDictionary<string, object> ?? new Dictionary<string, object>();
            }
            internal IDictionary<string, object> Send(string recipient, string delivery, string report, IDictionary<string, object> context) {
                // Each call makes a fresh 32-character hexadecimal nonce (Guid format "N"), so two
                // clicks are two separate requests.
                return Post(delivery, new { source = context, recipient, documents = new[] { new { kind = "care_report", id = report } }, nonce = Guid.NewGuid().ToString("N"), confirmed = true });
            }
            internal PreviewReply Preview(string recipient, string delivery, IDictionary<string, object> context, string version, string selection, string nonce, int settings, string note) {
                // Flagged with preview = true. The checksum comes back null when it is absent or
                // not a string, and the caller then reads it as empty.
                var reply = Post(delivery, new { source = context, recipient, version, selection, nonce, settings, note, preview = true });
                return new PreviewReply(reply.TryGetValue("preview", out var preview) ? preview : null, reply.TryGetValue("checksum", out var checksum) ? checksum as string : null);
            }
            internal IDictionary<string, object> Send(string recipient, string delivery, IDictionary<string, object> context, string version, string selection, string nonce, string requestId, string note) {
                // The confirmed send of the previewed selection carries the same version,
                // selection and nonce fields as the preview, plus requestId.
                return Post(delivery, new { source = context, recipient, version, selection, nonce, requestId, note, confirmed = true });
            }
        }

        /// <summary>
        /// Sends after a confirmation, then reports; nothing is sent without a usable address.
        /// </summary>
        void ConfirmDelivery(bool canSend, Action send, Action sent) {
            // With no usable address the user gets a notice and no dialog.
            if (!canSend) { Notice.Text = NativeLanguage.Text("Aucune adresse e-mail utilisable n’est enregistrée pour ce patient."); return; }
            // The dialog defaults to No, and anything but Yes ends the action silently.
            if (MessageBox.Show(Window.GetWindow(this), NativeLanguage.Text("Envoyer le rapport de soins au patient ?"), NativeLanguage.Text("Rapport de soins"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            // sent runs only after send returned; a failure reaches Fail with one
            // AggregateException layer removed.
            try { send(); sent(); } catch (Exception error) { Fail(CleanDeliveryError(error)); }
        }

        /// <summary>
        /// Section headings are bold with a 12-unit top margin to set each piece apart.
        /// </summary>
        static void AddSection(StackPanel form, string name) { var title = Text(name, 15, true); title.Margin = new Thickness(0, 12, 0, 4); form.Children.Add(title); }

        /// <summary>A document button named for screen readers; with click, the button runs it.</summary>
        static Button ApplyPreviewSupport(Button button, Action click = null) {
            // The screen-reader name is the button's TextBlock text, or an empty string when the
            // content is anything else.
            System.Windows.Automation.AutomationProperties.SetName(button, (button.Content as TextBlock)?.Text ?? "");
            if (click != null) button.Click += (_, e) => click();
            return button;
        }

        /// <summary>The message a failed document action leaves in the form.</summary>
        static class SecurityText {
            /// <summary>
            /// The message is written on every click, before the action runs, and Dispatch clears
            /// it when the action ends.
            /// </summary>
            internal static void AssignError(StackPanel form, Button button, string message) { button.Click += (_, e) => form.Tag = message; }
        }

        /// <summary>
        /// Runs one document action with the form held still; a failure shows the message the
        /// clicked button assigned.
        /// </summary>
        async void Dispatch(StackPanel form, Func<Task> action) {
            // Dispatch is async void, so every exception must end here; the whole form is disabled
            // so no second action starts meanwhile.
            form.IsEnabled = false;
            try { await action(); }
            catch (UnauthorizedAccessException error) { Fail(error); }
            catch (Exception error) { if (!(error is OperationCanceledException)) SetState(form, form.Tag as string ?? CleanDeliveryError(error).Message); }
            finally { form.IsEnabled = true; form.Tag = null; }
        }

        /// <summary>The document defaults that papers are drawn with; empty without PRACTICE_VIEW.</summary>
        static async Task<Dictionary<string, object>> PaperSettings(PatientWorkspace owner, ClinicApi api, CancellationToken token) {
            // Reads the same document defaults as the treatment-plan sheet; without PRACTICE_VIEW
            // no request is made.
            return owner.access.Can("PRACTICE_VIEW") ? DocumentStudio.Map(new DayRow(await api.DashboardReadAsync("practice-configurations/document-defaults", token)).Get("value")) : new Dictionary<string, object>();
        }
        /// <summary>
        /// A minimal file row with only an id, a name and an empty MIME type, enough for the
        /// stored-file preview and export calls.
        /// </summary>
        static DayRow StoredFile(string id, string name) { return new DayRow(new Dictionary<string, object> { { "id", id }, { "name", name }, { "mimeType", "" } }); }

        /// <summary>A drawn document opens as its paper in a sheet; a stored file in the file preview.</summary>
        static async Task PreviewRecord(PatientWorkspace owner, ClinicApi api, string patient, string kind, string id, IDictionary<string, object> context, Func<Dictionary<string, object>, FlowDocument> render, CancellationToken token) {
            // A stored file is previewed under a generic name, not its listed name.
            if (render == null) { await PatientFilesPane.PreviewRecordFile(owner, api, patient, StoredFile(id, NativeLanguage.Text("Document du dossier")), token, message => owner.Notice.Text = message); return; }
            // Settings are fetched at click time, and a cancellation during that read stops before
            // anything is shown.
            var paper = render(await PaperSettings(owner, api, token)); token.ThrowIfCancellationRequested();
            owner.Present(NativeLanguage.Text("Aperçu"), new FlowDocumentScrollViewer { Document = paper, MinHeight = 600 }, true);
        }

        /// <summary>A drawn document is saved as a PDF; a stored file as a copy.</summary>
        static async Task DownloadRecord(PatientWorkspace owner, ClinicApi api, string patient, string kind, string id, IDictionary<string, object> context, string name, Func<Dictionary<string, object>, FlowDocument> render, CancellationToken token) {
            if (render == null) { await PatientFilesPane.Export(api, patient, StoredFile(id, name), owner, token, message => owner.Notice.Text = message); return; }
            var paper = render(await PaperSettings(owner, api, token)); token.ThrowIfCancellationRequested();
            // The suggested name has invalid file-name characters replaced by hyphens and .pdf
            // appended.
            var dialog = new Microsoft.Win32.SaveFileDialog { Title = NativeLanguage.Text("Enregistrer le PDF"), FileName = new string(name.Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '-' : c).ToArray()) + ".pdf", Filter = "PDF|*.pdf", OverwritePrompt = true };
            // Closing the dialog without saving leaves no file and no notice.
            if (dialog.ShowDialog(Window.GetWindow(owner)) != true) return;
            using (var pdf = NativeRecordPdf.Create(paper)) File.WriteAllBytes(dialog.FileName, pdf.ToArray());
            owner.Notice.Text = NativeLanguage.Text("Copie enregistrée.");
        }

        /// <summary>A stored file is copied to a temporary file and handed to the Windows print verb.</summary>
        static async Task PrintRecord(PatientWorkspace owner, ClinicApi api, string patient, string kind, string id, IDictionary<string, object> context, string name, CancellationToken token) {
            // The temporary name is a fresh GUID plus the listed name's extension, so "scan.pdf"
            // gives a .pdf file and the shell chooses its handler by that extension.
            var copy = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N") + System.IO.Path.GetExtension(name));
            // The stream is closed before printing, so the print handler opens a complete file.
            using (var target = File.Create(copy)) await api.CopyRecordFileAsync(patient, id, target, token);
            token.ThrowIfCancellationRequested();
            // Printing is left to whatever program Windows associates with the file's extension.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(copy) { Verb = "print", UseShellExecute = true });
        }

        FlowDocument RenderInvoice(IDictionary<string, object> invoice, Dictionary<string, object> settings) { return SessionInvoicePaper(PatientName.Text, invoice, settings); }

        FlowDocument RenderClinical(DayRow payload, bool prescription, Dictionary<string, object> settings) {
            // A prescription is drawn from its medication and instructions; a consent is drawn by
            // ConsentPaper from the payload alone.
            return prescription ? PrescriptionViewer.CreatePaper(PatientName.Text, payload.Text("medication"), payload.Text("instructions"), payload, new DayRow(settings)) : ConsentPaper(PatientName.Text, payload, payload);
        }

        /// <summary>A failure as the user sees it: the cause of a wrapped failure, or the failure itself.</summary>
        static Exception CleanDeliveryError(Exception error) { return error is AggregateException wrapped && wrapped.InnerException != null ? wrapped.InnerException : error; }

        /// <summary>
        /// After a send or a change of the pieces, the confirmation must be given again: every box
        /// of the form other than the pieces' own is cleared.
        /// </summary>
        static void EnableSendAssertions(StackPanel form, List<DeliveryDocument> documents) {
            // Only direct children of the form are examined. The pieces' boxes sit inside row
            // panels and are also excluded by identity, so the boxes cleared are those added
            // straight to the form, such as the confirmation.
            foreach (var box in form.Children.OfType<CheckBox>().Where(box => !documents.Any(document => document.Checkbox == box))) box.IsChecked = false;
        }
    }
}
