/*
 * Builds the drawer for a care record and its optional treatment plan. It shows a heading, the
 * priced plan items, the teeth and the description, then action buttons chosen by plan status,
 * record status and the user's permissions. Actions send requests through Write, usually wrapped
 * in Change and sometimes behind Confirm. Record edits go through SaveRecord, which sends the
 * edited record together with a snapshot of it as read. Recorded steps and planned sessions still
 * "prévue" get their own buttons, and the consents section is filled last by AddPlanStepComposer
 * in a panel reserved earlier.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace CyteRel.Native
{
    /// <summary>Plans et séances cliniques.</summary>
    internal sealed partial class PatientCarePane : StackPanel
    {
        /// <summary>
        /// Copies the record, lets the caller edit the copy and PUTs it to the patient's
        /// intervention path, sending the unedited copy along as "_expectedRecord".
        /// </summary>
        async Task SaveRecord(IDictionary<string, object> record, Action<IDictionary<string, object>> update)
        {
            var expected = new Dictionary<string, object>(record);
            // treatmentPlanId and agreementStatus are removed before content is copied from
            // expected, so neither the snapshot nor the body carries them.
            expected.Remove("treatmentPlanId"); expected.Remove("agreementStatus");
            var content = new Dictionary<string, object>(expected);
            update(content);
            // Added after update so the callback cannot replace it. For example, closing the plan
            // sends statut "réalisée" while the snapshot still holds the earlier statut.
            content["_expectedRecord"] = expected;
            await Write("patient/" + Uri.EscapeDataString(patientId) + "/intervention/" + Enc(record), content, HttpMethod.Put);
        }

        /// <summary>
        /// plan is null for a record without a treatment plan. The heading then shows the record's
        /// statut, and care actions are not gated on plan acceptance.
        /// </summary>
        async Task Details(System.Collections.Generic.IDictionary<string, object> record, System.Collections.Generic.IDictionary<string, object> plan, bool composeConsent = false)
        {
            var drawer = Drawer(RecordTitle(record)); var status = Str(record, "statut");
            Text(drawer, plan == null ? status : State(Str(plan, "stage")), true);
            // totalMinor is in minor units, so 12550 becomes 125.50 in the plan's currency, parsed
            // with the invariant culture.
            if (plan != null) foreach (var item in Rows(Get(plan, "items"))) { decimal amount = Convert.ToDecimal(Get(item, "totalMinor"), CultureInfo.InvariantCulture) / 100; Text(drawer, Str(item, "label") + " · " + DayLabels.Money(amount, Str(plan, "currency"))); }
            if (Str(record, "dents") != "") Text(drawer, NativeLanguage.Text("Dents · ") + Str(record, "dents"));
            if (Str(record, "planDescription") != "") Text(drawer, Str(record, "planDescription"));
            // Added to the drawer now so the consents sit above the action buttons, even though
            // they are filled only at the end.
            var planConsents = new StackPanel();
            drawer.Children.Add(planConsents);
            var actions = new WrapPanel(); drawer.Children.Add(actions);
            if (access.Can("CLINICAL_MANAGE")) AddChartActions(actions, record, null);
            // With a plan, care actions need status "accepted". Without one, they are allowed.
            bool canCare = plan == null || Str(plan, "status") == "accepted";
            // Recording the patient's agreement and sending the plan are offered only while the
            // plan is draft or proposed.
            if (plan != null && (Str(plan, "status") == "draft" || Str(plan, "status") == "proposed"))
            {
                ActionButton(actions, NativeLanguage.Text("Enregistrer l’accord du patient"), () =>
                    Confirm(NativeLanguage.Text("Enregistrer l’accord"), NativeLanguage.Text("Le patient a-t-il accepté ce plan au cabinet ?"), () =>
                        Change(() => Write("treatment-plans/" + Enc(plan) + "/accept", new { accepted = true }))));
                var email = new CheckBox { Content = NativeLanguage.Text("E-mail"), Margin = new Thickness(2, 8, 12, 8) };
                var sms = new CheckBox { Content = NativeLanguage.Text("SMS"), Margin = new Thickness(2, 8, 12, 8) };
                var availability = Map(Get(plan, "deliveryAvailability"));
                // A channel can be ticked only when deliveryAvailability reports it as "pending".
                // If neither channel is pending, the whole send section is left out.
                email.IsEnabled = Str(availability, "email") == "pending";
                sms.IsEnabled = Str(availability, "sms") == "pending";
                if (email.IsEnabled || sms.IsEnabled)
                {
                    Text(drawer, NativeLanguage.Text("Envoyer le plan au patient"), true);
                    var channels = new WrapPanel(); drawer.Children.Add(channels);
                    foreach (var box in new[] { email, sms }) { box.SetResourceReference(Control.ForegroundProperty, "PatientText"); channels.Children.Add(box); }
                    ActionButton(channels, NativeLanguage.Text("Envoyer"), async () =>
                    {
                        var targets = new List<string>();
                        if (email.IsChecked == true) targets.Add("email");
                        if (sms.IsChecked == true) targets.Add("sms");
                        // Checked before the propose request, with a message asking the user to
                        // pick at least one channel.
                        Require(targets.Count > 0, NativeLanguage.Text("Choisissez un canal de communication."));
                        await Change(() => Write("treatment-plans/" + Enc(plan) + "/propose", new { locale = "fr", deliveryTargets = targets }));
                    });
                }
            }
            // No care action is offered once the record is réalisée or annulée.
            if (canCare && status != "réalisée" && status != "annulée")
            {
                // A plan-backed record not yet "en cours" only offers starting care. After that,
                // or for records without a plan, sessions can be added or scheduled and the plan
                // closed.
                if (plan != null && status != "en cours")
                    ActionButton(actions, NativeLanguage.Text("Démarrer les soins"), () => Change(() => Write("treatment-plans/" + Enc(plan) + "/start-care", new { })));
                else
                {
                    ActionButton(actions, NativeLanguage.Text("Ajouter une séance"), () => PlanStepForm(record, null));
                    ActionButton(actions, NativeLanguage.Text("Prévoir une séance"), () => PlanStepForm(record, null, null, true));
                    // Closing first requires every step to pass StepClosed. After confirmation it
                    // saves statut "réalisée" and completedAt as a UTC round-trip timestamp
                    // through SaveRecord.
                    ActionButton(actions, NativeLanguage.Text("Clôturer le plan"), () => { Require(!Rows(Get(record, "steps")).Any(s => !StepClosed(record, s)), NativeLanguage.Text("Finalisez les séances en cours avant de clôturer le plan.")); return Confirm(NativeLanguage.Text("Clôturer le plan"), NativeLanguage.Text("Clôturer ce plan de traitement ?"), () => Change(() => SaveRecord(record, r => { r["statut"] = "réalisée"; r["completedAt"] = DateTime.UtcNow.ToString("o"); }))); });
                }
            }
            // Each recorded step opens its session, which is told whether that step is closed.
            foreach (var step in Rows(Get(record, "steps")))
                ActionButton(drawer, First(Str(step, "title"), "Séance") + " · " + LocalDate(Str(step, "date")), () => OpenSession(StepContext(record, step), step, record, StepClosed(record, step)));
            // Only planned sessions with status "prévue" are listed here.
            foreach (var pending in Rows(Get(record, "plannedSessions")).Where(s => Str(s, "status") == "prévue"))
            {
                Text(drawer, First(Str(pending, "title"), NativeLanguage.Text("Séance prévue")), true);
                Text(drawer, LocalDate(Str(pending, "scheduledAt")));
                // The appointment button appears only when the linked appointment can be found.
                if (FindAppointment(Str(pending, "appointmentId")) != null) ActionButton(drawer, NativeLanguage.Text("Rendez-vous"), () => OpenPlannedAppointment(Str(pending, "appointmentId"), First(Str(pending, "title"), NativeLanguage.Text("Séance prévue")), record, pending));
                if (canCare && status != "réalisée" && status != "annulée")
                {
                    ActionButton(drawer, NativeLanguage.Text("Enregistrer cette séance"), () => PlanStepForm(record, pending));
                    // Booking needs APPOINTMENT_MANAGE and a planned session with no
                    // appointmentId. The new appointment carries the record id and the planned
                    // session id.
                    if (access.Can("APPOINTMENT_MANAGE") && Str(pending, "appointmentId") == "") ActionButton(drawer, NativeLanguage.Text("Réserver le rendez-vous"), () => AppointmentForm(Str(pending, "title"), new { careRecordId = Str(record, "id"), plannedSessionId = Str(pending, "id") }));
                }
            }
            var workspace = PatientWorkspace.Owner(this);
            // The PDF button needs both the owning workspace and CLINICAL_MANAGE.
            if (workspace != null && access.Can("CLINICAL_MANAGE")) ActionButton(actions, NativeLanguage.Text("PDF du plan complet"), () => { workspace.CreateTreatmentPlanDocument(Str(record, "id"), Str(plan, "id")); return Done(); });
            await AddPlanStepComposer(planConsents, record, plan, composeConsent);
        }
        /// <summary>The plan's consents and their composer, which opens at once with composeConsent.</summary>
        async Task AddPlanStepComposer(StackPanel planConsents, IDictionary<string, object> record, IDictionary<string, object> plan, bool composeConsent = true)
        {
            var workspace = PatientWorkspace.Owner(this);
            // Shows nothing without an owning workspace, without CLINICAL_MANAGE, or when the
            // record has no id.
            if (workspace == null || !access.Can("CLINICAL_MANAGE") || Str(record, "id") == "") return;
            var planContext = PlanContext(record);
            // A declined plan, or a record where CanAddConsent is false, is read-only: no compose
            // button, and entries are loaded read-only.
            bool readOnlyPlan = !CanAddConsent(record) || Str(plan, "status") == "declined";
            Text(planConsents, NativeLanguage.Text("Consentements du plan"), true);
            var planEntries = new StackPanel();
            // refresh is the reload passed to WriteClinicalDocument, and it adds a trailing true
            // argument that the first load below leaves out.
            Func<Task> refresh = () => workspace.LoadClinicalEntries(planEntries, "consent", planContext, readOnlyPlan, true);
            Action compose = () => workspace.WriteClinicalDocument("consent", planContext, refresh);
            if (!readOnlyPlan) ActionButton(planConsents, NativeLanguage.Text("Saisir un consentement"), () => { compose(); return Done(); });
            planConsents.Children.Add(planEntries);
            // Details passes false by default, so the composer opens straight away only when a
            // caller asks for it and the plan is not read-only.
            if (composeConsent && !readOnlyPlan) compose();
            await workspace.LoadClinicalEntries(planEntries, "consent", planContext, readOnlyPlan);
        }
    }
}
