/*
 * Runs the pane's save and reload work. Each action button wraps its task in a GuardedAction,
 * which turns failures into a status message or a session expiry. Change allows one write at a
 * time: it saves, closes the drawers, reloads through LoadAsync and can then reopen a view.
 * LoadAsync fetches its data in parallel, and permissions decide which requests are made.
 * EncounterForm and PlanForm check their input with Require before they write. The lifetime token,
 * the writing flag and billingRevision are shared by these methods.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace CyteRel.Native {
    internal sealed partial class PatientCarePane : StackPanel {
        private sealed partial class GuardedAction {
            public Button button; public PatientCarePane pane; public Func<Task> action;

            public async void Run(object sender, RoutedEventArgs e) {
                // A disabled button means this action is already running, so a repeated click does
                // nothing; after the pane's lifetime is cancelled, clicks are ignored too.
                if (!button.IsEnabled || pane.lifetime.IsCancellationRequested) return;
                button.IsEnabled = false;
                // A cancellation is reported as slow service only while the pane is still alive.
                // InvalidOperationException messages are shown as they are, which is how
                // PlanSave.Reopen's text reaches the user. Any other error gets a generic message.
                try {
                    try {
                        await action();
                    }
                    catch (OperationCanceledException) { if (!pane.lifetime.IsCancellationRequested) pane.setStatus(NativeLanguage.Text("Le service local a mis trop de temps à répondre. Réessayez.")); }
                    catch (UnauthorizedAccessException) { pane.expired(); }
                    catch (Exception error) { pane.setStatus(error is InvalidOperationException ? error.Message : NativeLanguage.Text("Impossible d’effectuer cette opération sur le poste.")); }
                } finally { button.IsEnabled = true; }
            }
        }

        /// <summary>
        /// Adds a button whose action runs through GuardedAction, so a click is ignored while the
        /// action is running and failures end up in the status line.
        /// </summary>
        private Button ActionButton(Panel panel, string label, Func<Task> action) {
            var button = new Button { Content = label, Margin = new Thickness(0, 4, 8, 4), Padding = new Thickness(12, 6, 12, 6), MinHeight = 34 };
            Themed(button);
            // Each button gets its own GuardedAction, which holds the button, the pane and the
            // action for its handler.
            button.Click += new GuardedAction { button = button, pane = this, action = action }.Run;
            panel.Children.Add(button);
            return button;
        }

        private async Task Change(Func<Task> save, Func<Task> reopen = null) {
            // A second Change that starts while a write is running returns at once and its save is
            // dropped.
            if (writing) return;
            writing = true;
            try {
                await save();
                // The lifetime is checked after each await, so a pane that was closed meanwhile is
                // not reloaded or reopened.
                if (lifetime.IsCancellationRequested) return;
                PatientWorkspace.CloseDrawers(this);
                // The reload happens before reopen, so reopen sees fresh records; PlanSave.Reopen
                // depends on this to find the new plan's record.
                await LoadAsync(lifetime);
                if (lifetime.IsCancellationRequested || reopen == null) return;
                await reopen();
            }
            finally { writing = false; }
        }

        public async Task LoadAsync(CancellationToken token) {
            // The token is stored as lifetime, and GuardedAction and Change check it later.
            lifetime = token;
            Task<object> progressTask = Read(patientPath + "/visit-progress");
            // Both tasks start here, before any await, so they run alongside the clinical reads.
            Task invoicesTask = LoadTimelineInvoices(token);
            if (access.Can("CLINICAL_MANAGE")) {
                Task<object> recordsTask = Read("patient/" + Uri.EscapeDataString(patientId) + "/interventions");
                Task<object> plansTask = Read("treatment-plans?patientId=" + Uri.EscapeDataString(patientId));
                Task<object> entriesTask = Read(clinicalPath);
                await Task.WhenAll(progressTask, recordsTask, plansTask, entriesTask, invoicesTask);
                token.ThrowIfCancellationRequested();
                records = Rows(recordsTask.Result);
                // Plans and entries come back wrapped under "items", while the records response is
                // used directly.
                plans = Rows(Get(Map(plansTask.Result), "items"));
                entries = Rows(Get(Map(entriesTask.Result), "items"));
            }
            else {
                await Task.WhenAll(progressTask, invoicesTask);
                token.ThrowIfCancellationRequested();
                // Without CLINICAL_MANAGE the lists are empty instead of left over from an earlier
                // load.
                records = new List<IDictionary<string,object>>();
                plans = new List<IDictionary<string,object>>();
                entries = new List<IDictionary<string,object>>();
            }
            progress = Map(progressTask.Result);
            Render();
        }

        private async Task LoadTimelineInvoices(CancellationToken token) {
            if (!access.Can("BILLING_MANAGE")) return;
            // Only the latest billing load may apply its result. For example, if load 1 and then
            // load 2 start and load 1 finishes last, its revision 1 no longer equals 2 and is
            // discarded.
            int revision = ++billingRevision;
            // An authorisation failure is passed up so the session can expire. Other errors do not
            // fail the load: they clear timelineInvoices and set a status message, unless the
            // token was cancelled.
            try {
                IDictionary<string,object> billing = await api.RecordBillingAsync(patientId, token);
                token.ThrowIfCancellationRequested();
                if (revision == billingRevision) IndexInvoices(billing);
            }
            catch (UnauthorizedAccessException) { throw; }
            catch (Exception) { token.ThrowIfCancellationRequested(); if (revision == billingRevision) { timelineInvoices = null; setStatus(NativeLanguage.Text("Les montants des factures sont indisponibles. Actualisez le parcours pour réessayer.")); } }
        }

        private sealed class EncounterForm {
            public string scope; public TextBox title; public TextBox note; public CheckBox checkedHistory; public PatientCarePane pane; public IDictionary<string,object> appointment;

            public async Task Save() {
                // Validation runs before Change, so a missing note or an unticked review checkbox
                // blocks the write entirely.
                Require((note.Text.Trim() != "") && (checkedHistory.IsChecked == true), NativeLanguage.Text("Renseignez la note et confirmez la revue du dossier médical."));
                // created is filled in by the save lambda and read by the reopen lambda after the
                // reload.
                IDictionary<string,object> created = null;
                await pane.Change(async () => {
                    var encounter = new Dictionary<string,object>();
                    encounter.Add("diagnosis", title.Text.Trim());
                    encounter.Add("clinicalNote", note.Text.Trim());
                    // The review time is written in UTC with the round-trip "o" format.
                    encounter.Add("medicalReviewedAt", DateTime.UtcNow.ToString("o"));
                    if (appointment != null) encounter["appointmentId"] = Str(appointment, "id");
                    object result = await pane.Write(pane.clinicalPath, new { type = "encounter", payload = encounter }, null);
                    created = Map(Get(Map(result), "item"));
                    // The drafts are dropped only after the write has succeeded.
                    pane.drafts.Remove(scope + "-title");
                    pane.drafts.Remove(scope + "-note");
                }, () => pane.OpenSession(EncounterContext(created), created, null, false));
            }
        }

        private sealed partial class PlanForm {
            public List<IDictionary<string,object>> items; public StackPanel rows; public TextBox title; public TextBox price; public TextBox teeth; public Action add;
            public RadioButton withConsent; public Button createPlan; public PatientCarePane pane;

            public void AddItem() {
                Require(!string.IsNullOrWhiteSpace(title.Text), NativeLanguage.Text("Renseignez le nom de l’acte."));
                decimal a;
                // A dot is replaced with a comma before parsing with DayLabels.French.
                Require(decimal.TryParse(price.Text.Replace('.', ','), NumberStyles.Number, DayLabels.French, out a), NativeLanguage.Text("Indiquez un montant valide."));
                // The upper bound keeps the amount times 100 within int range (21474836 × 100 =
                // 2147483600), and the two-decimal rule makes the cast exact; for example, 12.34
                // is stored as 1234.
                Require((a >= 0m) && (a <= 21474836m) && (decimal.Round(a, 2) == a), NativeLanguage.Text("Le montant doit être positif ou nul, avec deux décimales maximum."));
                // Tooth numbers may be separated by spaces, commas or semicolons. For example,
                // "11, 21" gives ["11", "21"]. Leaving the field empty is allowed.
                string[] b = teeth.Text.Split(new[]{' ', ',', ';'}, StringSplitOptions.RemoveEmptyEntries);
                Require(b.All(v => (v.Length == 2) && v.All(char.IsDigit)), NativeLanguage.Text("Indiquez les numéros des dents sur deux chiffres."));
                items.Add(new Dictionary<string,object>{{"label", title.Text.Trim()}, {"totalMinor", (int)(a * 100m)}, {"teeth", b}});
                // The visible row shows the price as typed, not as parsed.
                Text(rows, title.Text + " · " + price.Text, false);
                title.Clear();
                price.Clear();
                teeth.Clear();
            }

            public Task AddAndFinish() {
                // If add throws, pane.Done is not called.
                add();
                return this.pane.Done();
            }

            public void OnWithConsentChecked(object sender, RoutedEventArgs e) {
                createPlan.Content = NativeLanguage.Text("Créer le plan et saisir le consentement");
            }

            public void OnWithoutConsentChecked(object sender, RoutedEventArgs e) {
                createPlan.Content = NativeLanguage.Text("Créer le plan");
            }

            internal sealed class PlanSave {
                /// <summary>
                /// Save and Reopen are used as Change's save and reopen steps, so created links the
                /// plan write to the reopened view.
                /// </summary>
                public PlanForm form; public bool compose; public IDictionary<string,object> created;

                public async Task Save() {
                    object result = await form.pane.Write("treatment-plans", new { patientId = form.pane.patientId, items = form.items }, null);
                    created = Map(Get(Map(result), "item"));
                    // The pending items are cleared only after the plan write has returned.
                    form.items.Clear();
                }

                public async Task Reopen() {
                    // compose tells Reopen whether to go on to open the plan after saving; without
                    // it, Reopen does nothing.
                    if (!compose) return;
                    IDictionary<string,object> record = form.pane.records.FirstOrDefault(IsCreatedRecord);
                    // The plan already exists at this point, so the message asks the user to
                    // reopen it rather than save again.
                    if (record == null) throw new InvalidOperationException(NativeLanguage.Text("Le plan a été créé. Rouvrez-le pour saisir le consentement."));
                    await form.pane.OpenPlan(record, created, true);
                }

                /// <summary>
                /// This compares the record id with the new plan's clinicalRecordId, both read with
                /// Str.
                /// </summary>
                public bool IsCreatedRecord(IDictionary<string,object> r) => Str(r, "id") == Str(created, "clinicalRecordId");
            }
        }
    }
}
