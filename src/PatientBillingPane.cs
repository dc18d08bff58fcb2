/*
 * Shows a patient's invoices from a billing snapshot and lets the user bill an open session,
 * record payments or refunds, or cancel an invoice that has received nothing. LoadAsync fetches
 * the snapshot and Apply keeps its invoice list and version, then rebuilds the pane's children.
 * Each change copies that list, replaces or inserts one dictionary, and sends the whole list with
 * the stored version through SaveItems. SaveItems then applies the returned snapshot. LoadAsync
 * must have succeeded before any action, because it sets the invoices, version and cancellation
 * token that the later steps read.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;


namespace CyteRel.Native
{
    /// <summary>
    /// A StackPanel whose children are cleared and rebuilt on every load or successful save, so
    /// controls added elsewhere do not survive a refresh.
    /// </summary>
    internal sealed class PatientBillingPane : StackPanel
    {
        /// <summary>
        /// The access profile gates the whole pane, status receives user-facing messages, and
        /// expired is called when the API throws UnauthorizedAccessException.
        /// </summary>
        private readonly ClinicApi api; private readonly string patientId; private readonly DayProfile access; private readonly System.Action<string> status; private readonly System.Action expired;
        /// <summary>
        /// A non-null context limits the list to invoices that Matches it. readOnly suppresses
        /// every button that would change data.
        /// </summary>
        private readonly System.Collections.Generic.IDictionary<string, object> context; private readonly bool readOnly;
        /// <summary>
        /// Set only by Apply. Edits copy it and locate their row by reference, so a row passed to a
        /// handler must come from the current list.
        /// </summary>
        private List<System.Collections.Generic.IDictionary<string, object>> invoices;
        /// <summary>
        /// version is sent back with every save as the snapshot revision. saving is true while a
        /// save is in flight and blocks new edits and confirm clicks.
        /// </summary>
        private string version; private bool saving;
        /// <summary>
        /// Captured by LoadAsync and reused by SaveItems, so saves are cancelled along with the
        /// pane's load.
        /// </summary>
        private System.Threading.CancellationToken lifetime;
        /// <summary>
        /// Full, editable list with no context filter.
        /// </summary>
        internal PatientBillingPane(ClinicApi api, string patientId, DayProfile access, System.Action<string> setStatus, System.Action expired) : this(api, patientId, access, setStatus, expired, null, false) { }
        internal PatientBillingPane(ClinicApi api, string patientId, DayProfile access, System.Action<string> setStatus, System.Action expired, System.Collections.Generic.IDictionary<string, object> context, bool readOnly) { this.api = api; this.patientId = patientId; this.access = access; status = setStatus; this.expired = expired; this.context = context; this.readOnly = readOnly; }
        /// <summary>
        /// Returns null both for a null dictionary and for a missing key.
        /// </summary>
        private static object Value(System.Collections.Generic.IDictionary<string, object> data, string key) { object value; return data != null && data.TryGetValue(key, out value) ? value : null; }
        private static string Str(System.Collections.Generic.IDictionary<string, object> data, string key) { return PatientPaneControls.Str(data, key); }
        /// <summary>
        /// Convert.ToDecimal turns null into 0, so a missing amount reads as zero. Strings are
        /// parsed with the invariant culture, so "12.50" gives 12.50.
        /// </summary>
        private static decimal Number(System.Collections.Generic.IDictionary<string, object> data, string key) { return System.Convert.ToDecimal(Value(data, key), System.Globalization.CultureInfo.InvariantCulture); }
        /// <summary>
        /// Formats two decimals in the display culture and appends the currency. TrimEnd drops the
        /// trailing space when there is no currency, so 12.5 with no currency gives just the
        /// number.
        /// </summary>
        internal static string Money(System.Collections.Generic.IDictionary<string, object> data, string key) { return (Number(data, key).ToString("N2", NativeLanguage.Culture) + " " + Str(data, "currency")).TrimEnd(); }
        public async System.Threading.Tasks.Task LoadAsync(System.Threading.CancellationToken token)
        {
            // The token is stored before any await so later saves use the same lifetime.
            lifetime = token; Children.Clear();
            // Without billing permission only a notice is shown, and invoices stays unset.
            if (!access.Can("BILLING_MANAGE")) { Children.Add(PatientPaneControls.Text(NativeLanguage.Text("Vous n’avez pas accès à la facturation."))); return; }
            try
            {
                var snapshot = await api.RecordBillingAsync(patientId, token);
                // A cancellation that lands after the response arrives discards the snapshot
                // instead of applying it.
                token.ThrowIfCancellationRequested();
                Apply(snapshot);
            }
            catch (System.UnauthorizedAccessException) { expired(); }
            catch (System.Exception error)
            {
                // Errors that follow cancellation are dropped silently. Other errors add a notice,
                // a retry button and a status message.
                if (token.IsCancellationRequested) return;
                Children.Add(PatientPaneControls.Text(NativeLanguage.Text("Facturation indisponible.")));
                PatientPaneControls.Button(this, NativeLanguage.Text("Réessayer"), async delegate { await LoadAsync(token); }); status(error.Message);
            }
        }
        /// <summary>
        /// Validates the snapshot, stores its invoices and version, then rebuilds the visible list.
        /// </summary>
        private void Apply(System.Collections.Generic.IDictionary<string, object> snapshot)
        {
            var rows = Value(snapshot, "items") as object[]; version = Str(snapshot, "version");
            // A missing items array or an empty version raises InvalidOperationException. In
            // SaveItems, that type leads to the refresh button.
            if (rows == null || string.IsNullOrEmpty(version)) throw new System.InvalidOperationException(NativeLanguage.Text("La facturation du patient est illisible."));
            // Every item must be a dictionary, otherwise Cast throws while the list is built.
            invoices = rows.Cast<System.Collections.Generic.IDictionary<string, object>>().ToList();
            Children.Clear();
            // Shown only when needsReview is a boolean true; other values are ignored.
            if (Value(snapshot, "needsReview") is bool review && review)
                Children.Add(PatientPaneControls.Text(NativeLanguage.Text("Des écritures historiques doivent être rapprochées de leur cabinet.")));
            var shown = invoices.Where(row => context == null || Matches(context, row)).ToList();
            // Without a context the pane offers a session picker. With a session context it offers
            // direct billing only while no shown invoice has a status other than "annulée". A
            // plan-only context gets no billing button.
            if (!readOnly && context == null)
                PatientPaneControls.Button(this, NativeLanguage.Text("Facturer une séance…"), delegate { ChooseSession(); });
            else if (!readOnly && IsSession(context) && !shown.Any(i => Str(i, "statut") != "annulée"))
                PatientPaneControls.Button(this, NativeLanguage.Text("Facturer cette séance"), delegate { Edit(null, null, false, context); });
            // The empty message counts only the filtered rows, so a context with no matching
            // invoices shows it even when other invoices exist.
            if (shown.Count == 0) Children.Add(PatientPaneControls.Text("Aucune facture enregistrée.", true));
            foreach (var item in shown)
            {
                var row = item;
                // The amount line is a button that opens the invoice drawer. Its reference, date
                // and status follow as a separate text line.
                var listed = PatientPaneControls.Button(this, Str(row, "acte") + "  ·  " + Money(row, "montant"), delegate { Details(row); });
                listed.ToolTip = NativeLanguage.Text("Consulter la facture");
                listed.Margin = new Thickness(0, 8, 0, 0);
                Children.Add(PatientPaneControls.Text(Str(row, "reference") + "  ·  " + PatientPaneControls.Date(Str(row, "date"), NativeLanguage.Culture) + "  ·  " + Str(row, "statut"), true));
            }
        }
        /// <summary>
        /// A session is either a clinical entry or a plan step. For example, interventionId "p1"
        /// alone is not a session, but adding stepId "s2" makes it one.
        /// </summary>
        private static bool IsSession(System.Collections.Generic.IDictionary<string, object> source) { return Str(source, "clinicalEntryId") != "" || (Str(source, "interventionId") != "" && Str(source, "stepId") != ""); }
        /// <summary>
        /// First tries the shared context comparison against the row's stored context. If that
        /// fails, it falls back to a plan-level rule for rows that cover an entire plan.
        /// </summary>
        internal static bool Matches(System.Collections.Generic.IDictionary<string, object> context, System.Collections.Generic.IDictionary<string, object> row)
        {
            var rowContext = Value(row, "context") as System.Collections.Generic.IDictionary<string, object>;
            if (PatientPaneControls.Matches(context, rowContext)) return true;
            // The plan id comes from the row's context, or from the row itself when the context
            // has none.
            string plan = Str(rowContext, "interventionId"); if (plan == "") plan = Str(row, "interventionId");
            // Only applies to contexts without a clinical entry. The row must cover the whole
            // plan: wholePlan when it is a bool, otherwise a stored context with no stepId. Rows
            // created by Edit set wholePlan false, so they never match through this rule.
            return Str(context, "clinicalEntryId") == "" && plan != "" && Str(context, "interventionId") == plan && (Value(row, "wholePlan") as bool? ?? Str(rowContext, "stepId") == "");
        }
        /// <summary>
        /// Builds "title · date", using "Séance" when there is no title and leaving the date out
        /// when it is empty.
        /// </summary>
        private static string SessionLabel(System.Collections.Generic.IDictionary<string, object> source)
        {
            string title = Str(source, "title"); string date = Str(source, "date");
            System.DateTimeOffset parsed;
            // Values without an offset are read as local time. Unparseable dates are shown exactly
            // as given.
            if (System.DateTimeOffset.TryParse(date, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out parsed))
            {
                // A date-only value of ten characters shows day, month and year. A longer value
                // also shows hours and minutes.
                var localized = parsed.ToLocalTime(); date = localized.ToString(date.Length > 10 ? "dd/MM/yyyy HH:mm" : "dd/MM/yyyy", NativeLanguage.Culture);
            }
            return string.Join(" · ", new[] { title.Length > 0 ? title : "Séance", date }.Where(v => v.Length > 0));
        }
        /// <summary>
        /// Collects sessions that could still be invoiced, keeps those with no live invoice, and
        /// sorts them newest first.
        /// </summary>
        private async Task<System.Collections.Generic.List<System.Collections.Generic.IDictionary<string, object>>> BillableSessions(System.Threading.CancellationToken token)
        {
            var result = new System.Collections.Generic.List<System.Collections.Generic.IDictionary<string, object>>();
            // Escaped because the id is inserted into URL paths.
            string patient = System.Uri.EscapeDataString(patientId);
            // Clinical managers see open encounters and open steps of plans whose statut is not
            // "annulée". Other users see unfinalized visits from visit-progress, using each
            // visit's context.
            if (access.Can("CLINICAL_MANAGE"))
            {
                var clinicalTask = api.DashboardReadAsync("patients/" + patient + "/clinical", token);
                var carePlansTask = api.DashboardReadAsync("patient/" + patient + "/interventions", token);
                // Both reads run concurrently, and Result is read only after WhenAll has
                // completed.
                await System.Threading.Tasks.Task.WhenAll(clinicalTask, carePlansTask);
                foreach (var row in PatientWorkspace.ListOf(new DayRow(clinicalTask.Result).Get("items")))
                    if (Str(row, "type") == "encounter" && Str(row, "status") != "finalized") result.Add(PatientCarePane.EncounterContext(row));
                foreach (var plan in PatientWorkspace.ListOf(carePlansTask.Result))
                {
                    if (Str(plan, "statut") == "annulée") continue;
                    foreach (var step in PatientWorkspace.ListOf(Value(plan, "steps")))
                        if (!PatientCarePane.StepClosed(plan, step)) result.Add(PatientCarePane.StepContext(plan, step));
                }
            }
            else
            {
                var progress = new DayRow(await api.DashboardReadAsync("patients/" + patient + "/visit-progress", token));
                foreach (var row in DayRow.List(progress.Get("items")))
                    if (row.Text("noteStatus") != "finalized") result.Add(row.Get("context") as System.Collections.Generic.IDictionary<string, object>);
            }
            // Unbilled reads invoices, so this depends on a prior Apply.
            return result.Where(Unbilled).OrderByDescending(SessionDate).ToList();
        }
        /// <summary>
        /// Opens a sheet that loads billable sessions as radio buttons and hands the chosen one to
        /// Edit.
        /// </summary>
        private void ChooseSession()
        {
            // Does nothing without a hosting workspace or in read-only mode.
            var owner = PatientWorkspace.Owner(this); if (owner == null || readOnly) return;
            owner.RunSheet(NativeLanguage.Text("Choisir la séance à facturer"), async delegate(System.Windows.Controls.StackPanel form, System.Threading.CancellationToken token)
            {
                var sessions = await BillableSessions(token); token.ThrowIfCancellationRequested();
                if (sessions.Count == 0) { form.Children.Add(PatientPaneControls.Text(NativeLanguage.Text("Aucune séance ouverte à facturer."), true)); return; }
                System.Collections.Generic.IDictionary<string, object> selected = null;
                var choices = new System.Windows.Controls.StackPanel(); form.Children.Add(choices);
                // Stays disabled until a radio is checked, so Edit never receives a null session
                // from here.
                var next = PatientPaneControls.Button(form, NativeLanguage.Text("Préparer la facture"), delegate { Edit(null, form, false, selected); }); next.IsEnabled = false;
                foreach (var source in sessions)
                {
                    var radio = PatientPaneControls.Radio(choices, SessionLabel(source));
                    // Checking a radio records its session in the shared closure variable that the
                    // button reads.
                    radio.Checked += delegate { selected = source; next.IsEnabled = true; };
                }
            }, false);
        }
        /// <summary>
        /// Read-only invoice drawer. Its action buttons follow the amounts: for example, montant
        /// 100 with received 40 and remaining 60 offers refund and payment but not cancellation.
        /// Invoices whose statut is "annulée" get no actions.
        /// </summary>
        private void Details(System.Collections.Generic.IDictionary<string, object> row)
        {
            var form = new StackPanel(); form.Children.Add(PatientPaneControls.Text(Str(row, "acte")));
            var session = Value(row, "context") as System.Collections.Generic.IDictionary<string, object>;
            if (IsSession(session)) form.Children.Add(PatientPaneControls.Text(NativeLanguage.Text("Séance associée · ") + SessionLabel(session), true));
            form.Children.Add(PatientPaneControls.Text(PatientPaneControls.Date(Str(row, "date"), NativeLanguage.Culture) + "  ·  " + Str(row, "statut"), true));
            form.Children.Add(PatientPaneControls.Text("Montant  " + Money(row, "montant"))); if (Str(row, "statut") != "annulée") form.Children.Add(PatientPaneControls.Text("Reste à payer  " + Money(row, "remaining")));
            if (Str(row, "dueDate") != "") form.Children.Add(PatientPaneControls.Text("Échéance  " + PatientPaneControls.Date(Str(row, "dueDate"), NativeLanguage.Culture)));
            if (Str(row, "note") != "") form.Children.Add(PatientPaneControls.Text(Str(row, "note")));
            // Each payment entry must be a dictionary, or the explicit cast in the loop throws.
            foreach (System.Collections.Generic.IDictionary<string, object> payment in Value(row, "payments") as object[] ?? new object[0])
            {
                string label = Str(payment, "type") == "refund" ? "Remboursement" : "Paiement";
                // Payments carry no currency of their own, so the invoice's currency is shown.
                form.Children.Add(PatientPaneControls.Text(label + "  ·  " + PatientPaneControls.Date(Str(payment, "date"), NativeLanguage.Culture) + "  ·  " + Number(payment, "amount").ToString("N2", NativeLanguage.Culture) + " " + Str(row, "currency") + "  ·  " + Str(payment, "method") + (Str(payment, "reason") == "" ? "" : " · " + Str(payment, "reason")), true));
            }
            if (Str(row, "cancellationReason") != "") form.Children.Add(PatientPaneControls.Text(NativeLanguage.Text("Motif d’annulation · ") + Str(row, "cancellationReason")));
            if (!readOnly && Number(row, "received") > 0 && Str(row, "statut") != "annulée") PatientPaneControls.Button(form, NativeLanguage.Text("Enregistrer un remboursement"), delegate { Edit(row, form, true); });
            if (!readOnly && Number(row, "received") == 0 && Str(row, "statut") != "annulée") PatientPaneControls.Button(form, NativeLanguage.Text("Annuler la facture"), delegate { CancelInvoice(row, form); });
            if (!readOnly && Number(row, "remaining") > 0 && Str(row, "statut") != "annulée") PatientPaneControls.Button(form, NativeLanguage.Text("Enregistrer un paiement"), delegate { Edit(row, form); });
            PatientWorkspace.ShowDrawer(this, Str(row, "reference") == "" ? NativeLanguage.Text("Facture") : Str(row, "reference"), form, false);
        }
        /// <summary>
        /// Disables the form and sets saving while the full list is posted with the stored version.
        /// On success it closes the drawer, applies the returned snapshot, notifies the workspace
        /// and reports the message. The finally block always re-enables the form.
        /// </summary>
        private async Task SaveItems(System.Collections.Generic.List<System.Collections.Generic.IDictionary<string, object>> items, StackPanel form, System.Windows.FrameworkElement origin, TextBlock problem, string message)
        {
            // The owner is looked up from the form before the drawer is closed.
            var owner = PatientWorkspace.Owner(form); saving = true; form.IsEnabled = false;
            try
            {
                var updated = await api.SaveRecordBillingAsync(patientId, version, items, lifetime);
                lifetime.ThrowIfCancellationRequested(); PatientWorkspace.CloseDrawer(form, origin); Apply(updated);
                if (owner != null) owner.RefreshBilling(this, updated); status(message);
            }
            catch (System.UnauthorizedAccessException) { if (!lifetime.IsCancellationRequested) expired(); }
            catch (System.Exception error)
            {
                // Errors after cancellation are ignored. Other errors are shown in the form's
                // problem text.
                if (lifetime.IsCancellationRequested) return; problem.Text = error.Message;
                // On InvalidOperationException, a button appears that closes the drawer and
                // reloads from the server.
                if (error is System.InvalidOperationException) PatientPaneControls.Button(form, NativeLanguage.Text("Actualiser la liste"), async delegate { PatientWorkspace.CloseDrawer(form, origin); await LoadAsync(lifetime); });
            }
            finally { saving = false; form.IsEnabled = true; }
        }
        /// <summary>
        /// Cancellation is allowed only for invoices that are not yet cancelled and have received
        /// nothing, with no save in flight.
        /// </summary>
        private void CancelInvoice(System.Collections.Generic.IDictionary<string, object> row, System.Windows.FrameworkElement origin)
        {
            if (readOnly || saving || Number(row, "received") != 0 || Str(row, "statut") == "annulée") return;
            var form = new StackPanel(); form.Children.Add(PatientPaneControls.Text(Str(row, "acte") + " · " + Money(row, "montant")));
            var reason = PatientPaneControls.Input(form, NativeLanguage.Text("Motif d’annulation"), true); reason.MaxLength = 500;
            var error = PatientPaneControls.Text(""); form.Children.Add(error);
            PatientPaneControls.Button(form, NativeLanguage.Text("Confirmer l’annulation"), async delegate
            {
                if (saving) return;
                if (string.IsNullOrWhiteSpace(reason.Text)) { error.Text = NativeLanguage.Text("Indiquez le motif d’annulation."); return; }
                // The list and row are copied, so the current invoices stay unchanged if the save
                // fails.
                var items = new System.Collections.Generic.List<System.Collections.Generic.IDictionary<string, object>>(invoices);
                var changed = new System.Collections.Generic.Dictionary<string, object>(row); changed["statut"] = "annulée"; changed["cancellationReason"] = reason.Text.Trim();
                // The lookup is by reference. If a reload or another save has replaced invoices
                // since the drawer opened, the row is not found and the user is asked to refresh.
                int index = items.IndexOf(row);
                if (index < 0) { error.Text = NativeLanguage.Text("La liste des factures a changé. Actualisez-la."); return; }
                items[index] = changed;
                await SaveItems(items, form, origin, error, NativeLanguage.Text("Facture annulée."));
            });
            PatientWorkspace.ShowDrawer(origin, NativeLanguage.Text("Annuler la facture"), form, false);
        }
        /// <summary>
        /// Three modes: a null row creates an invoice for a session, a row with refund records a
        /// refund, and a row alone records a payment.
        /// </summary>
        private void Edit(System.Collections.Generic.IDictionary<string, object> row, System.Windows.FrameworkElement origin = null, bool refund = false, System.Collections.Generic.IDictionary<string, object> session = null)
        {
            // In read-only mode only edits to an existing row are blocked here. The new-invoice
            // entry points are themselves hidden when readOnly is set.
            if ((readOnly && row != null) || saving) return;
            var form = new StackPanel(); System.Windows.Controls.TextBox care = null;
            if (row == null)
            {
                // Refuses anything that is not a session, and any session that already has an
                // invoice whose statut is not "annulée". This blocks double billing.
                if (!IsSession(session) || invoices.Any(i => Str(i, "statut") != "annulée" && Matches(session, i))) return;
                form.Children.Add(PatientPaneControls.Text(NativeLanguage.Text("Séance associée · ") + SessionLabel(session)));
                care = PatientPaneControls.Input(form, NativeLanguage.Text("Acte ou prestation")); care.Text = Str(session, "title"); care.MaxLength = 500;
            }
            else form.Children.Add(PatientPaneControls.Text(refund ? NativeLanguage.Text("Montant remboursable  ") + Money(row, "received") : NativeLanguage.Text("Reste à payer  ") + Money(row, "remaining")));
            // For an existing row, the full refundable or outstanding amount is prefilled in the
            // current culture. Parsing accepts either a comma or a dot as the decimal separator.
            var amount = PatientPaneControls.Input(form, row == null ? NativeLanguage.Text("Montant de la facture") : refund ? NativeLanguage.Text("Montant du remboursement") : NativeLanguage.Text("Montant du paiement")); if (row != null) { amount.Text = Number(row, refund ? "received" : "remaining").ToString("0.00", System.Globalization.CultureInfo.CurrentCulture); }
            form.Children.Add(PatientPaneControls.Text(row == null ? NativeLanguage.Text("Date d’émission") : refund ? NativeLanguage.Text("Date du remboursement") : NativeLanguage.Text("Date du paiement")));
            var date = new DatePicker { SelectedDate = System.DateTime.Today, Margin = new Thickness(0, 0, 0, 10) }; form.Children.Add(date);
            System.Windows.Controls.ComboBox method = null;
            if (row != null) { form.Children.Add(PatientPaneControls.Text(refund ? NativeLanguage.Text("Mode de remboursement") : NativeLanguage.Text("Mode de paiement"))); method = new ComboBox { ItemsSource = new[] { "Espèces", "Carte bancaire", "Virement", "Chèque" }, SelectedIndex = 0 }; form.Children.Add(method); }
            System.Windows.Controls.TextBox reason = null;
            if (refund) { reason = PatientPaneControls.Input(form, NativeLanguage.Text("Motif du remboursement"), true); reason.MaxLength = 500; }
            var problem = PatientPaneControls.Text(""); form.Children.Add(problem);
            // Generated once per form, so every click on the same form reuses this id.
            string id = System.Guid.NewGuid().ToString("N");
            PatientPaneControls.Button(form, refund ? NativeLanguage.Text("Confirmer le remboursement") : NativeLanguage.Text("Enregistrer"), async delegate
            {
                if (saving) return;
                if (refund && string.IsNullOrWhiteSpace(reason.Text)) { problem.Text = NativeLanguage.Text("Indiquez le motif du remboursement."); return; }
                decimal value;
                // Plain spaces are removed and commas become dots, so "1 234,5" becomes "1234.5".
                string sourceAmount = amount.Text.Trim().Replace(" ", "").Replace(',', '.');
                // AllowDecimalPoint rejects signs and thousands separators. The amount must be
                // above 0, at most 99999999.99 and have at most two decimals, so 12.345 fails. It
                // also cannot exceed the row's received or remaining amount, a date is required,
                // and a new invoice needs an act.
                if (!decimal.TryParse(sourceAmount, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out value) || value <= 0 || value > 99999999.99m || value != decimal.Round(value, 2) || (row != null && value > Number(row, refund ? "received" : "remaining")) || date.SelectedDate == null || (care != null && string.IsNullOrWhiteSpace(care.Text))) { problem.Text = NativeLanguage.Text("Vérifiez la date, la prestation et le montant."); return; }
                var items = new System.Collections.Generic.List<System.Collections.Generic.IDictionary<string, object>>(invoices);
                string serviceDate = date.SelectedDate.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                if (row == null)
                {
                    // New invoices start with statut "impayée", a decimal montant and an invariant
                    // yyyy-MM-dd date.
                    var fresh = new System.Collections.Generic.Dictionary<string, object> { { "id", id }, { "acte", care.Text.Trim() }, { "date", serviceDate }, { "montant", value }, { "statut", "impayée" } };
                    fresh["context"] = session;
                    // Plan steps also record the plan id with wholePlan false, so the invoice
                    // counts for its step and not for the whole plan.
                    if (Str(session, "interventionId") != "") { fresh["interventionId"] = Str(session, "interventionId"); fresh["wholePlan"] = false; }
                    // Inserted first, matching the newest-first order of the list.
                    items.Insert(0, fresh);
                }
                else
                {
                // Only the payment history changes here. The received and remaining figures shown
                // afterwards come from the snapshot the save returns.
                var changed = new System.Collections.Generic.Dictionary<string, object>(row);
                var payments = new System.Collections.Generic.List<object>(Value(row, "payments") as object[] ?? new object[0]);
                // The combo box starts at index 0, so a method is always selected.
                var payment = new System.Collections.Generic.Dictionary<string, object> { { "id", id }, { "type", refund ? "refund" : "payment" }, { "amount", value }, { "date", serviceDate }, { "method", method.SelectedItem.ToString() } };
                if (refund) payment["reason"] = reason.Text.Trim();
                int index = items.IndexOf(row);
                if (index < 0) { problem.Text = NativeLanguage.Text("La liste des factures a changé. Actualisez-la."); return; }
                payments.Add(payment); changed["payments"] = payments; items[index] = changed;
                }
                await SaveItems(items, form, origin, problem, row == null ? "Facture enregistrée." : refund ? NativeLanguage.Text("Remboursement enregistré.") : NativeLanguage.Text("Paiement enregistré."));
            });
            // The drawer opens from the caller's element, or from the pane itself when none is
            // given.
            PatientWorkspace.ShowDrawer(origin ?? this, row == null ? NativeLanguage.Text("Facture de la séance") : refund ? NativeLanguage.Text("Enregistrer un remboursement") : NativeLanguage.Text("Nouveau paiement"), form, false);
        }

        /// <summary>
        /// An unparseable date yields the default value, so such sessions sort last in the
        /// descending order.
        /// </summary>
        private static System.DateTimeOffset SessionDate(System.Collections.Generic.IDictionary<string, object> s)
        {
            System.DateTimeOffset value;
            System.DateTimeOffset.TryParse(Str(s, "date"), out value);
            return value;
        }

        /// <summary>
        /// A session is unbilled when it has no matching invoice whose statut is not "annulée". The
        /// same rule guards Edit.
        /// </summary>
        private bool Unbilled(System.Collections.Generic.IDictionary<string, object> s) { return IsSession(s) && !invoices.Any(i => Str(i, "statut") != "annulée" && Matches(s, i)); }
    }

}
