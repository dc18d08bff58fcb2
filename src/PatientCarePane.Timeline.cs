/*
 * Builds a patient's care timeline: one clickable card per treatment plan, plan step, planned
 * session, encounter and appointment, newest first. Render merges several sources (`records`,
 * `plans`, `entries` and the `progress` projection) into `Node` values. It then turns each node
 * into a styled button whose click handler opens a drawer. `ApplyBookingStatus` sets a node's
 * status and flags from the appointment's status and timing. The drawer methods (`OpenPlan`,
 * `NewPlan`, `NewEncounter`, `OpenStandaloneAppointment`) write through `Write`, close the drawers
 * and call `LoadAsync` again to refresh the data.
 */
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
namespace CyteRel.Native
{
    internal sealed partial class PatientCarePane : StackPanel
    {
        /// <summary>
        /// Rebuilds the whole pane from the loaded data each time it is called, so any earlier
        /// cards and buttons are discarded first.
        /// </summary>
        private void Render()
        {
            Children.Clear();
            var actions = new WrapPanel();
            Children.Add(actions);
            // The "new plan" action appears only for users with CLINICAL_MANAGE; the refresh
            // action is offered to everyone.
            if (access.Can("CLINICAL_MANAGE"))
                ActionButton(actions, NativeLanguage.Text("Nouveau plan"), NewPlan);
            ActionButton(actions, NativeLanguage.Text("Actualiser"), () => LoadAsync(lifetime));
            var nodes = new List<Node>();
            foreach (var record in records)
            {
                // Pairs each clinical record with the plan whose clinicalRecordId equals the
                // record id; plan stays null when none matches, and the lambdas below capture that
                // null.
                var plan = plans.FirstOrDefault(p => Str(p, "clinicalRecordId") == Str(record, "id"));
                nodes.Add(new Node
                {
                    Title = RecordTitle(record), IsPlan = true,
                    BillingSource = BillingKey(null, Str(record, "id"), false),
                    Detail = NativeLanguage.Text("Plan de traitement"),
                    Status = State(First(Str(plan, "stage"), Str(plan, "status"), Str(record, "statut"))),
                    Date = Str(record, "date"),
                    Open = () => OpenPlan(record, plan)
                });
                // Each step of the record becomes its own card, with a context built by
                // StepContext so the session drawer can identify the step.
                foreach (var step in Rows(Get(record, "steps")))
                {
                    var ctx = StepContext(record, step);
                    var closed = StepClosed(record, step);
                    nodes.Add(new Node
                    {
                        Title = First(Str(step, "title"), NativeLanguage.Text("Séance")),
                        IsOpen = !closed, BillingSource = BillingKey(ctx, "", false),
                        Detail = NativeLanguage.Text("Séance"),
                        Status = NativeLanguage.Text(closed ? "Finalisée" : "En cours"),
                        Date = Str(step, "date"),
                        Open = () => OpenSession(ctx, step, record, closed)
                    });
                }
                // Only planned sessions whose status is exactly "prévue" are shown; the progress
                // projection is searched for the row matching both this record and this planned
                // session.
                foreach (var pending in Rows(Get(record, "plannedSessions"))
                    .Where(p => Str(p, "status") == "prévue"))
                {
                    var projection = Rows(Get(progress, "plannedSessions")).FirstOrDefault(p =>
                        Str(p, "interventionId") == Str(record, "id") && Str(p, "plannedSessionId") == Str(pending, "id"));
                    var booking = Map(Get(projection, "appointment"));
                    var date = First(Str(booking, "startAt"), Str(pending, "scheduledAt"));
                    // A planned session counts as scheduled only when all three hold: its date
                    // parses to a future instant, the planned row carries no appointmentId, and a
                    // projection row was found. A session dated next week with no appointmentId
                    // and a projection row gets "Programmé"; the same session with an unparsable
                    // date gets "Prévue".
                    var scheduled = IsFuture(date) && Str(pending, "appointmentId") == "" && projection != null;
                    var session = new Node
                    {
                        Title = First(Str(pending, "title"), NativeLanguage.Text("Séance")),
                        Detail = RecordTitle(record),
                        Status = NativeLanguage.Text(scheduled ? "Programmé" : "Prévue"), Date = date,
                        IsScheduled = scheduled,
                        Open = () => OpenPlan(record, plan)
                    };
                    // When the projection carries a booking with a status, the booking decides the
                    // card's status and flags, and clicking opens the appointment instead of the
                    // plan; session.Title is read when the click happens, not now.
                    if (Str(booking, "status") != "")
                    {
                        ApplyBookingStatus(session, booking);
                        session.Open = () => OpenPlannedAppointment(Str(booking, "id"), session.Title, record, pending);
                    }
                    nodes.Add(session);
                }
            }
            // Adds cards for plans whose clinicalRecordId matches no loaded record, so these plans
            // still appear on the timeline.
            foreach (var legacy in plans
                .Where(p => !records.Any(r => Str(r, "id") == Str(p, "clinicalRecordId"))))
            {
                var care = Map(Get(legacy, "care"));
                // A missing planTitle is built from the item labels joined with " · ", so items
                // "A" and "B" give "A · B". The map is copied first so the dictionary held by the
                // plan is not written to.
                if (!care.ContainsKey("planTitle"))
                {
                    care = new Dictionary<string, object>(care);
                    care["planTitle"] = string.Join(" · ", Rows(Get(legacy, "items"))
                        .Select(i => Str(i, "label")));
                }
                nodes.Add(new Node
                {
                    Title = RecordTitle(care), IsPlan = true,
                    BillingSource = BillingKey(null, Str(legacy, "clinicalRecordId"), false),
                    Detail = NativeLanguage.Text("Plan de traitement"),
                    Status = State(First(Str(legacy, "stage"), Str(legacy, "status"))),
                    Date = Str(care, "date"),
                    Open = () => OpenPlan(care, legacy)
                });
            }
            // Only entries typed "encounter" become consultation cards; a status of "finalized"
            // marks them closed, and any other status leaves them open.
            foreach (var entry in entries.Where(e => Str(e, "type") == "encounter"))
            {
                var payload = Map(Get(entry, "payload"));
                var title = First(Str(payload, "diagnosis"), NativeLanguage.Text("Consultation"));
                var ctx = EncounterContext(entry);
                var closed = Str(entry, "status") == "finalized";
                nodes.Add(new Node
                {
                    Title = title, IsOpen = !closed, BillingSource = BillingKey(ctx, "", false),
                    Detail = NativeLanguage.Text("Consultation"),
                    Status = NativeLanguage.Text(closed ? "Finalisée" : "En cours"),
                    Date = Str(entry, "occurredAt"),
                    Open = () => OpenSession(ctx, entry, null, closed)
                });
            }
            // For users without CLINICAL_MANAGE, session cards come from the progress projection's
            // items instead, each opened with its stored context.
            if (!access.Can("CLINICAL_MANAGE"))
                foreach (var item in Rows(Get(progress, "items")))
                {
                    var ctx = Map(Get(item, "context"));
                    var closed = Str(item, "noteStatus") == "finalized";
                    nodes.Add(new Node
                    {
                        Title = NativeLanguage.Text("Séance"), IsOpen = !closed,
                        BillingSource = BillingKey(ctx, "", false),
                        Status = NativeLanguage.Text(closed ? "Finalisée" : "En cours"),
                        Date = Str(ctx, "date"),
                        Open = () => OpenSession(ctx, null, null, closed)
                    });
                }
            // Also for users without CLINICAL_MANAGE, planned sessions become cards only when they
            // carry an appointment map; rows without one are skipped.
            if (!access.Can("CLINICAL_MANAGE"))
                foreach (var planned in Rows(Get(progress, "plannedSessions")))
                {
                    var booking = Get(planned, "appointment") as IDictionary<string, object>;
                    if (booking == null)
                        continue;
                    var node = new Node
                    {
                        Title = NativeLanguage.Text("Séance prévue"),
                        Date = Str(booking, "startAt"),
                        Detail = NativeLanguage.Text("Rendez-vous")
                    };
                    ApplyBookingStatus(node, booking);
                    node.Open = () => OpenPlannedAppointment(Str(booking, "id"), node.Title, null, null);
                    nodes.Add(node);
                }
            // Standalone appointments are added for every user, whatever their permissions.
            foreach (var appointment in Rows(Get(progress, "standaloneAppointments")))
                nodes.Add(AppointmentNode(appointment));
            // The empty-state message is shown above the timeline, which is still added even when
            // it holds no cards.
            if (nodes.Count == 0)
                Text(this, NativeLanguage.Text("Aucun rendez-vous, plan ni séance enregistré."), false);
            var timeline = new PatientTimeline { Margin = new Thickness(0, 10, 0, 0) };
            AutomationProperties.SetName(timeline, NativeLanguage.Text("Parcours de soins"));
            Children.Add(timeline);
            // Cards are laid out newest first, ordered by TimelineDate.
            foreach (var node in nodes.OrderByDescending(TimelineDate))
            {
                var button = ActionButton(timeline, node.Title, node.Open);
                button.HorizontalAlignment = HorizontalAlignment.Stretch;
                button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                button.Padding = new Thickness(14, 10, 14, 10); button.Margin = new Thickness(0);
                button.MinHeight = 96;
                var content = new StackPanel();
                var date = LocalDate(node.Date);
                content.Children.Add(TimelineHeader(node, date));
                Text(content, node.Title, true);
                // The detail line is skipped when it repeats the title, e.g. a standalone "Séance"
                // card whose operation type is empty.
                if (!string.IsNullOrWhiteSpace(node.Detail) && node.Detail != node.Title)
                    Text(content, node.Detail, false);
                // Background resources are applied in order, so a later one overrides an earlier
                // one: plan accent first, then the uncertain colour, then the scheduled colour.
                if (node.IsPlan)
                    button.SetResourceReference(Control.BackgroundProperty, "PatientAccentSurface");
                if (node.IsUncertain)
                {
                    button.SetResourceReference(Control.BackgroundProperty, "UncertainAppointmentBackground");
                    foreach (var text in content.Children.OfType<TextBlock>())
                        text.SetResourceReference(TextBlock.ForegroundProperty, "PatientText");
                }
                // Invoice labels are gathered before the scheduled recolouring, so the
                // muted-foreground loop below covers every text block content holds at that point.
                var invoices = InvoiceLabels(content, node);
                if (node.IsScheduled)
                {
                    button.SetResourceReference(Control.BackgroundProperty, "ScheduledAppointmentBackground");
                    button.SetResourceReference(Control.BorderBrushProperty, "PatientBorder");
                    foreach (var text in content.Children.OfType<TextBlock>())
                        text.SetResourceReference(TextBlock.ForegroundProperty, "PatientMuted");
                }
                button.Content = content;
                // The accessible name joins the non-blank parts in order and drops exact repeats;
                // title "Séance", detail "Séance" and status "En cours" give "Séance, En cours".
                AutomationProperties.SetName(button, string.Join(", ",
                    new[] { node.Title, node.Detail, node.Status, date, invoices }
                        .Where(v => !string.IsNullOrWhiteSpace(v)).Distinct()));
            }
        }

        /// <summary>
        /// Builds the card's top row: the date on its own, or the date plus a rotated status badge
        /// in a second column.
        /// </summary>
        private static Grid TimelineHeader(Node node, string date)
        {
            var grid = new Grid();
            var dateText = Text(grid, date, false);
            dateText.VerticalAlignment = VerticalAlignment.Center;
            if (node.IsUncertain)
                dateText.SetResourceReference(TextBlock.ForegroundProperty, "PatientText");
            // A blank status or a status of "—" leaves only the date, with no columns and no
            // badge.
            if (string.IsNullOrWhiteSpace(node.Status) || node.Status == "—")
                return grid;
            // The star widths split the row about 44% to 56% between the date and the badge (1 :
            // 1.25).
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.25, GridUnitType.Star) });
            // Colour precedence: a scheduled card is muted, otherwise an open card uses the
            // accent, and any other card uses normal text.
            var resource = node.IsScheduled ? "PatientMuted" : node.IsOpen ? "PatientAccent" : "PatientText";
            var label = new TextBlock
            {
                Text = node.Status.ToUpper(NativeLanguage.Culture), FontSize = 12,
                FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center
            };
            label.SetResourceReference(TextBlock.ForegroundProperty, resource);
            // LayoutTransform rather than RenderTransform, so the -5° tilt is taken into account
            // when the grid measures the badge.
            var badge = new Border
            {
                Child = label, BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(3), Padding = new Thickness(7, 3, 7, 3),
                Margin = new Thickness(4, 0, 0, 0), LayoutTransform = new RotateTransform(-5),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top
            };
            // Scheduled badges take a dedicated outline brush; all other badges reuse the label's
            // foreground resource for their border.
            badge.SetResourceReference(Border.BorderBrushProperty,
                node.IsScheduled ? "ScheduledAppointmentOutline" : resource);
            Grid.SetColumn(badge, 1);
            grid.Children.Add(badge);
            return grid;
        }
        /// <summary>
        /// Parses with invariant culture and reads offset-less strings as UTC; an empty or
        /// unparsable date gives false.
        /// </summary>
        private static bool IsFuture(string date)
        {
            DateTimeOffset value;
            return DateTimeOffset.TryParse(date, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out value) && value > DateTimeOffset.UtcNow;
        }

        /// <summary>
        /// Statuses that mean the patient actually came; "in_care" also marks the visit as still in
        /// progress.
        /// </summary>
        private static bool AttendedBooking(string status)
        {
            return status == "completed" || status == "present" || status == "in_care";
        }

        private static void ApplyBookingStatus(Node node,
            IDictionary<string, object> appointment)
        {
            // Being in the waiting room overrides the stored status with "checked_in"; otherwise
            // the status is compared in lower case.
            var status = Flag(appointment, "inWaitingRoom")
                ? "checked_in" : Str(appointment, "status").ToLowerInvariant();
            DateTimeOffset start;
            int duration;
            // A missing, non-numeric or sub-one-minute duration falls back to 30 minutes.
            if (!int.TryParse(Str(appointment, "durationMinutes"), out duration) || duration < 1)
                duration = 30;
            // The slot counts as passed once start plus duration is before now: a 09:00Z start
            // lasting 45 minutes is passed from 09:45Z. An unparsable date never counts as passed.
            var passed = DateTimeOffset.TryParse(node.Date, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out start) && start.AddMinutes(duration) < DateTimeOffset.UtcNow;
            // A non-empty uncertainty label from DayLabels marks the card uncertain and replaces
            // its status text, with an early return.
            var uncertainty = DayLabels.AppointmentUncertainty(status, passed);
            node.IsOpen = status == "in_care";
            node.IsUncertain = uncertainty.Length > 0;
            // IsScheduled is only set for a "scheduled" booking that is not uncertain, so a
            // scheduled slot reported as uncertain keeps the uncertain styling.
            node.IsScheduled = status == "scheduled" && !node.IsUncertain;
            if (node.IsUncertain)
            {
                node.Status = uncertainty;
                return;
            }
            // Attended bookings read "En cours" while in care and "Honorée" otherwise; absences
            // read "Non honoré", and any other status goes to DayLabels.Status.
            if (AttendedBooking(status))
                node.Status = NativeLanguage.Text(node.IsOpen ? "En cours" : "Honorée");
            else if (DayLabels.Absent(status))
                node.Status = NativeLanguage.Text("Non honoré");
            else
                node.Status = DayLabels.Status(status);
        }

        /// <summary>
        /// An attended appointment is labelled as a session, otherwise as an appointment; the
        /// operation type is passed to First ahead of that label for the title.
        /// </summary>
        private Node AppointmentNode(IDictionary<string, object> appointment)
        {
            var attended = AttendedBooking(Str(appointment, "status").ToLowerInvariant());
            var kind = attended ? NativeLanguage.Text("Séance") : NativeLanguage.Text("Rendez-vous");
            var node = new Node
            {
                Title = First(Str(appointment, "operationType"), kind),
                Detail = kind, Date = Str(appointment, "startAt")
            };
            ApplyBookingStatus(node, appointment);
            // The handler reads node.Title when the click happens, not when the node is built.
            node.Open = () => OpenStandaloneAppointment(appointment, kind, node.Title, attended);
            return node;
        }

        /// <summary>
        /// Shows the appointment's details; the button that records the session appears only for
        /// attended appointments and users with CLINICAL_MANAGE.
        /// </summary>
        private Task OpenStandaloneAppointment(IDictionary<string, object> appointment,
            string kind, string title, bool attended)
        {
            var pane = Drawer(kind);
            Text(pane, title, true);
            AddSessionAppointment(pane, Str(appointment, "id"));
            if (Str(appointment, "practitioner") != "")
                Text(pane, NativeLanguage.Text("Praticien · ") + Str(appointment, "practitioner"), false);
            if (Str(appointment, "consultationType") == "remote")
                Text(pane, NativeLanguage.Text("Visioconsultation"), false);
            if (attended && access.Can("CLINICAL_MANAGE"))
                ActionButton(pane, NativeLanguage.Text("Renseigner la séance"),
                    () => NewEncounter(appointment));
            return Done();
        }

        /// <summary>
        /// Turns an encounter entry into the context map used to open its session; appointmentId is
        /// added only when the payload has a non-empty one, so otherwise the key is absent.
        /// </summary>
        internal static IDictionary<string, object> EncounterContext(
            IDictionary<string, object> encounter)
        {
            var payload = Map(Get(encounter, "payload"));
            var result = new Dictionary<string, object> {
                { "clinicalEntryId", Str(encounter, "id") },
                { "title", First(Str(payload, "diagnosis"), "Consultation") },
                { "date", Str(encounter, "occurredAt") } };
            if (Str(payload, "appointmentId") != "")
                result["appointmentId"] = Str(payload, "appointmentId");
            return result;
        }
        /// <summary>
        /// Same shape as EncounterContext for a plan step, keyed by interventionId and stepId
        /// instead of clinicalEntryId.
        /// </summary>
        internal static IDictionary<string, object> StepContext(IDictionary<string, object> record,
            IDictionary<string, object> step)
        {
            var result = new Dictionary<string, object> { { "interventionId", Str(record, "id") },
                { "stepId", Str(step, "id") }, { "title", Str(step, "title") },
                { "date", Str(step, "date") } };
            if (Str(step, "appointmentId") != "")
                result["appointmentId"] = Str(step, "appointmentId");
            return result;
        }

        internal static IDictionary<string, object> PlanContext(IDictionary<string, object> record)
        {
            return new Dictionary<string, object> { { "interventionId", Str(record, "id") },
                { "title", RecordTitle(record) }, { "date", Str(record, "date") } };
        }

        /// <summary>
        /// A new consent is allowed only for a record that has an id, is neither "réalisée" nor
        /// "annulée", and whose agreement is not "declined".
        /// </summary>
        internal static bool CanAddConsent(IDictionary<string, object> record)
        {
            return Str(record, "id") != "" && Str(record, "statut") != "réalisée"
                && Str(record, "statut") != "annulée"
                && Str(record, "agreementStatus") != "declined";
        }

        /// <summary>
        /// A step is closed when its session is finalized, or when it has no session status and the
        /// whole record is "réalisée".
        /// </summary>
        internal static bool StepClosed(IDictionary<string, object> rec, IDictionary<string, object> step)
        {
            return Str(step, "sessionStatus") == "finalized"
                || (Str(step, "sessionStatus") == "" && Str(rec, "statut") == "réalisée");
        }

        /// <summary>
        /// Two contexts match by clinicalEntryId when the first map has one. Otherwise they match
        /// when both interventionId (non-empty) and stepId are equal; two maps with empty stepIds
        /// on the same intervention therefore match.
        /// </summary>
        private static bool Same(IDictionary<string, object> a, IDictionary<string, object> b)
        {
            return Str(a, "clinicalEntryId") != ""
                ? Str(a, "clinicalEntryId") == Str(b, "clinicalEntryId")
                : Str(a, "interventionId") != "" && Str(a, "interventionId") == Str(b, "interventionId")
                    && Str(a, "stepId") == Str(b, "stepId");
        }

        internal Task NewEncounter()
        {
            return NewEncounter(null);
        }

        /// <summary>
        /// The scope keys the two inputs per appointment: "encounter-title", or
        /// "encounter-42-title" for appointment 42.
        /// </summary>
        private Task NewEncounter(IDictionary<string, object> appointment)
        {
            var pane = Drawer(NativeLanguage.Text("Démarrer une séance"));
            var scope = appointment == null
                ? "encounter" : "encounter-" + Str(appointment, "id");
            var title = Input(pane, NativeLanguage.Text("Motif de consultation"),
                Str(appointment, "operationType"), scope + "-title", false);
            var note = Input(pane, NativeLanguage.Text("Note clinique"), "",
                scope + "-note", true);
            var checkedHistory = new CheckBox
            {
                Content = NativeLanguage.Text("J’ai vérifié les antécédents et allergies du patient."),
                Margin = new Thickness(0, 8, 0, 8)
            };
            checkedHistory.SetResourceReference(Control.ForegroundProperty, "PatientText");
            pane.Children.Add(checkedHistory);
            // Both checks throw before Write, so nothing is saved unless the history box is ticked
            // and the note is non-blank. A blank title is sent as the localized "Consultation".
            ActionButton(pane, NativeLanguage.Text("Enregistrer la séance"), async () =>
            {
                Require(checkedHistory.IsChecked == true, NativeLanguage.Text("Veuillez confirmer la vérification des antécédents."));
                Require(note.Text.Trim() != "", NativeLanguage.Text("La note clinique est obligatoire."));
                await Write("patient-care/encounters", new Dictionary<string, object> { { "patientId", patientId },
                    { "appointmentId", appointment == null ? (object)null : Str(appointment, "id") },
                    { "title", title.Text.Trim() != "" ? title.Text.Trim()
                        : NativeLanguage.Text("Consultation") },
                    { "note", note.Text.Trim() }, { "checkedHistory", checkedHistory.IsChecked == true } });
                // The drawers are closed and the data reloaded only after the write completes.
                CloseDrawers(null); await LoadAsync(lifetime);
            });
            return Done();
        }

        /// <summary>
        /// Validation reports failure by throwing InvalidOperationException with the user-facing
        /// message.
        /// </summary>
        private static void Require(bool valid, string message)
        {
            if (!valid) throw new InvalidOperationException(message);
        }

        /// <summary>
        /// The caller's data rides in the item's Tag, where Choice reads it back.
        /// </summary>
        private static void AddChoice(ComboBox box, string label, object data)
        {
            box.Items.Add(new ComboBoxItem { Content = label, Tag = data });
        }

        /// <summary>
        /// Returns null when nothing is selected or when the selected Tag is not a string-keyed
        /// map.
        /// </summary>
        private static IDictionary<string, object> Choice(ComboBox box)
        {
            var item = box.SelectedItem as ComboBoxItem;
            return item == null ? null : item.Tag as IDictionary<string, object>;
        }

        private Task NewPlan()
        {
            var pane = Drawer(NativeLanguage.Text("Nouveau plan de traitement"));
            // items is the planDraft list itself, so acts added here stay in the draft across
            // drawer openings until a successful create clears it.
            var items = planDraft;
            var rows = new StackPanel();
            pane.Children.Add(rows);
            // totalMinor is in hundredths: 12050 is shown as 120.5, formatted with
            // DayLabels.French.
            foreach (var item in items)
                Text(rows, Str(item, "label") + " · " + (Convert.ToDecimal(Get(item, "totalMinor"))
                    / 100m).ToString("0.##", DayLabels.French), false);
            var title = Input(pane, NativeLanguage.Text("Acte ou traitement"), "", "plan-title", false);
            var price = Input(pane, NativeLanguage.Text("Montant proposé"), "", "plan-price", false);
            var teeth = Input(pane, NativeLanguage.Text("Dents concernées (facultatif)"), "", "plan-teeth", false);
            // Appends one manual act with quantity 1, then clears the inputs and redraws the list;
            // a blank title throws before anything is added.
            Action add = () =>
            {
                Require(title.Text.Trim() != "",
                    NativeLanguage.Text("Le titre de l’acte est obligatoire."));
                items.Add(new Dictionary<string, object> { { "catalog", "manual" },
                    { "label", title.Text.Trim() }, { "quantity", 1 }, { "holder", 0 },
                    { "holdLabel", "Non applicable" },
                    { "totalMinor", (long)Math.Round((double.TryParse(price.Text.Trim(),
                        NumberStyles.Number, NativeLanguage.Culture, out var amount) ? amount : 0) * 100) },
                    { "teeth", teeth.Text.Trim() } });
                title.Text = ""; price.Text = ""; teeth.Text = "";
                rows.Children.Clear();
                foreach (var item in items)
                    Text(rows, Str(item, "label") + " · " + (Convert.ToDecimal(Get(item, "totalMinor"))
                        / 100m).ToString("0.##", DayLabels.French), false);
            };
            ActionButton(pane, NativeLanguage.Text("Ajouter un autre acte"), () => { add(); return Done(); });
            Text(pane, NativeLanguage.Text("Consentement"), true);
            var mode = new WrapPanel(); pane.Children.Add(mode);
            var withoutConsent = PatientPaneControls.Radio(mode, NativeLanguage.Text("Sans consentement")); withoutConsent.IsChecked = true;
            var withConsent = PatientPaneControls.Radio(mode, NativeLanguage.Text("Avec consentement"));
            var createPlan = ActionButton(pane, NativeLanguage.Text("Créer le plan"), async () =>
            {
                // A typed but not yet added act is included automatically. When the list is empty
                // and the title blank, add() throws the title-required message first.
                if (items.Count == 0 || title.Text.Trim() != "")
                    add();
                Require(items.Count > 0, NativeLanguage.Text("Ajoutez au moins un acte dans le plan."));
                await Write("patient-care/plans", new Dictionary<string, object> {
                    { "patientId", patientId }, { "createConsent", withConsent.IsChecked == true }, { "items", items } });
                planDraft.Clear();
                CloseDrawers(null);
                await LoadAsync(lifetime);
            });
            // The radio buttons only relabel the create button; the choice itself is sent as
            // createConsent.
            withConsent.Checked += (_, __) => createPlan.Content = NativeLanguage.Text("Créer le consentement");
            withConsent.Unchecked += (_, __) => createPlan.Content = NativeLanguage.Text("Créer le plan");
            return Done();
        }
        /// <summary>
        /// Generic confirmation drawer: the accept button reuses the title as its label, and cancel
        /// closes only this drawer.
        /// </summary>
        private Task Confirm(string title, string question, Func<Task> accept)
        {
            var pane = Drawer(title);
            Text(pane, question, false);
            var row = new WrapPanel(); pane.Children.Add(row);
            ActionButton(row, title, accept);
            ActionButton(row, NativeLanguage.Text("Annuler"), () =>
            {
                PatientWorkspace.CloseDrawer(pane, null);
                return Done();
            });
            return Done();
        }
        /// <summary>
        /// Shows a plan's summary. With composeConsent set it embeds the consent step composer;
        /// otherwise it offers a button that reopens the drawer in that mode.
        /// </summary>
        private async Task OpenPlan(IDictionary<string, object> record,
            IDictionary<string, object> plan, bool composeConsent = false)
        {
            var pane = Drawer(RecordTitle(record));
            Text(pane, NativeLanguage.Text("Plan de traitement"), true);
            Text(pane, State(Str(record, "agreementStatus")), false);
            Text(pane, NativeLanguage.Text("Progression : ") + Str(record, "progressionLabel")
                + (Str(record, "balance") == "" ? "" : NativeLanguage.Text(" · Reste : ") + Str(record, "balance")), false);
            var refresh = Get(record, "versionRefreshedAt");
            // The regularised step count is the length of autoIncludedSteps when it is an array,
            // otherwise 0.
            var affected = Get(record, "autoIncludedSteps") as Array;
            var date = refresh == null ? "" : LocalDate(Convert.ToString(refresh)) + " · ";
            Text(pane, date + NativeLanguage.Text("La dernière version de chaque article vendu est appliquée aux étapes à venir.")
                + NativeLanguage.Text((affected == null ? 0 : affected.Length) + " étape(s) régularisée(s) durant le dernier passage."), false);
            foreach (var step in Rows(Get(record, "steps")))
                Text(pane, (Flag(step, "catchUpApplied") ? "⚖ " : "") + First(Str(step, "title"), NativeLanguage.Text("Étape")), false);
            // The composer and the re-sign button each need both CLINICAL_MANAGE and
            // CanAddConsent; the button closes this drawer before reopening the plan in compose
            // mode.
            if (access.Can("CLINICAL_MANAGE") && CanAddConsent(record) && composeConsent)
                await AddPlanStepComposer(pane, record, plan);
            else if (access.Can("CLINICAL_MANAGE") && CanAddConsent(record))
                ActionButton(pane, NativeLanguage.Text("Faire signer un nouveau consentement"), () =>
                {
                    CloseDrawers(pane);
                    return OpenPlan(record, plan, true);
                });
            var documents = Get(record, "boundDocuments") as IDictionary<string, object>;
            if (documents != null && documents.Count > 0)
                Text(pane, NativeLanguage.Text("Modèles liés : ")
                    + string.Join(" · ", documents.Keys.Select(Convert.ToString)), false);
            if (access.Can("CLINICAL_MANAGE"))
            {
                ActionButton(pane, NativeLanguage.Text("Modifier"), () =>
                {
                    CloseDrawers(pane); return Details(record, plan);
                });
                // Closing is offered only for records not already "réalisée" or "annulée". The
                // request sends the progress sequence as expectedSequence alongside the "close"
                // action.
                if (Str(record, "statut") != "réalisée" && Str(record, "statut") != "annulée")
                    ActionButton(pane, NativeLanguage.Text("Clore"), () =>
                        Confirm(NativeLanguage.Text("Clore"), NativeLanguage.Text("Cette saisie sera close sans être supprimée."), async () =>
                        { await Write("patient-care/plans/" + Str(record, "id") + "/progress",
                            new Dictionary<string, object> { { "clinicalRecordId", Str(record, "id") },
                            { "expectedSequence", Get(progress, "sequence") }, { "action", "close" } }); CloseDrawers(null); await LoadAsync(lifetime); }));
            }
            // Documents are listed under the record id, or under the plan's own id when the record
            // has none.
            if (Str(record, "id") != "")
                await AddDocuments(pane, Str(record, "id"), "");
            else
            {
                var old = plan == null ? null : plan["id"];
                if (old != null)
                    await AddDocuments(pane, Convert.ToString(old), "");
            }
        }
    }
}
