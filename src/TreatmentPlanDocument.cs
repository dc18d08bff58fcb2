/*
 * Builds one printable treatment plan for each agreement of a patient, plus one for each record
 * that no agreement points to, from loosely typed dictionaries keyed by field name. The
 * constructor pulls items, delivered steps, planned sessions and booked appointments out of those
 * dictionaries once. Paper then lays them out as a FlowDocument through a paper theme, writing
 * each field as its own paragraph and skipping blank ones. Sessions are numbered across the
 * planned sessions first and then across any remaining delivered steps. Source gives the
 * identifiers that tie a printed document back to its record and agreement.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace CyteRel.Native
{
    // Resolves an agreement and its surviving treatment record into one printable document.
    internal sealed class TreatmentPlanDocument
    {
        /// <summary>
        /// Null when an agreement names no known record and carries no care dictionary.
        /// </summary>
        private readonly IDictionary<string, object> record;
        /// <summary>
        /// Null for records printed without an agreement.
        /// </summary>
        private readonly IDictionary<string, object> agreement;
        private readonly List<IDictionary<string, object>> items;
        private readonly List<IDictionary<string, object>> steps;
        /// <summary>
        /// Planned sessions, matched to delivered steps through each step's plannedSessionId.
        /// </summary>
        private readonly List<IDictionary<string, object>> planned;
        /// <summary>
        /// Booked appointment per planned session id, taken only from visits whose interventionId
        /// equals RecordId.
        /// </summary>
        private readonly Dictionary<string, IDictionary<string, object>> bookings;
        internal readonly string Title, RecordId, AgreementId, State, Date;

        private static string S(IDictionary<string, object> row, string key)
        {
            return PatientPaneControls.Str(row, key);
        }
        private static object Value(IDictionary<string, object> row, string key)
        {
            object value;
            // Accepts a null row, so fields of a missing agreement or step read as null.
            return row != null && row.TryGetValue(key, out value) ? value : null;
        }
        private static string First(params string[] values)
        {
            // Returns the first non-blank argument, or empty text when all are blank, so callers
            // can chain fallbacks that end in a translated default.
            return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";
        }
        private static string Join(params string[] values)
        {
            // Blank parts are skipped, so ("A", "", "B") gives "A   ·   B", and all-blank input
            // gives empty text, which Line then drops.
            return string.Join("   ·   ", values.Where(v => !string.IsNullOrWhiteSpace(v)));
        }
        private static string T(string label) { return NativeLanguage.Text(label); }
        private static List<IDictionary<string, object>> Rows(
            IDictionary<string, object> row, string key)
        {
            return PatientWorkspace.ListOf(Value(row, key)).ToList();
        }
        private static string Teeth(IDictionary<string, object> row, string key)
        {
            // Only an object[] value is listed, so [11, 12] gives "11, 12". Any other type or a
            // missing key gives empty text, which lets First fall back to a plain string field.
            return string.Join(", ", ((Value(row, key) as object[]) ?? new object[0])
                .Select(x => Convert.ToString(
                    x, System.Globalization.CultureInfo.InvariantCulture)));
        }

        // Also indexes the record's booked appointments by planned session.
        private TreatmentPlanDocument(IDictionary<string, object> record,
            IDictionary<string, object> agreement, List<IDictionary<string, object>> visits)
        {
            this.record = record;
            this.agreement = agreement;
            RecordId = S(record, "id");
            AgreementId = S(agreement, "id");
            items = Rows(agreement, "items");
            steps = Rows(record, "steps");
            planned = Rows(record, "plannedSessions");
            // With no items the joined labels are empty, and the translated default is used.
            Title = First(S(record, "planTitle"), S(record, "type"),
                string.Join(" · ", items.Select(i => S(i, "label"))),
                T("Plan de traitement"));
            State = PatientCarePane.State(First(
                S(agreement, "stage"), S(agreement, "status"), S(record, "statut")));
            Date = PatientPaneControls.Date(S(record, "date"), null);
            // When a planned session carries several booked appointments for this record, the
            // first one is kept.
            bookings = visits.Where(v => S(v, "interventionId") == RecordId &&
                Value(v, "appointment") is IDictionary<string, object>)
                .GroupBy(v => S(v, "plannedSessionId")).ToDictionary(
                    g => g.Key,
                    g => (IDictionary<string, object>)Value(g.First(), "appointment"));
        }

        /// <summary>
        /// Agreements of other patients are skipped. Each remaining agreement is paired with the
        /// record whose id equals its clinicalRecordId, or else with its embedded care dictionary.
        /// </summary>
        internal static List<TreatmentPlanDocument> Collect(string patientId,
            IList<IDictionary<string, object>> records, IList<IDictionary<string, object>> agreements,
            List<IDictionary<string, object>> visits)
        {
            // ToDictionary throws ArgumentException if two records share an id.
            Dictionary<string, IDictionary<string, object>> byId =
                records.ToDictionary(r => S(r, "id"));
            HashSet<string> linked = new HashSet<string>();
            List<TreatmentPlanDocument> documents = new List<TreatmentPlanDocument>();
            foreach (IDictionary<string, object> agreement in agreements.Where(
                a => S(a, "patientId") == patientId))
            {
                string key = S(agreement, "clinicalRecordId");
                IDictionary<string, object> record;
                if (!byId.TryGetValue(key, out record))
                    record = Value(agreement, "care") as IDictionary<string, object>;
                // The key is added even when no record matched; it only serves to keep records out
                // of the standalone list below.
                linked.Add(key);
                documents.Add(new TreatmentPlanDocument(record, agreement, visits));
            }
            // Older plans exist without an agreement; each such record gets its own document.
            documents.AddRange(records.Where(r => !linked.Contains(S(r, "id")))
                .Select(r => new TreatmentPlanDocument(r, null, visits)));
            // Agreement documents come first in agreement order, followed by the standalone
            // records in record order.
            return documents;
        }

        internal IDictionary<string, object> Source()
        {
            Dictionary<string, object> value = new Dictionary<string, object>();
            // Empty ids are left out, so a document with neither id returns an empty dictionary.
            if (RecordId != "")
                value.Add("interventionId", RecordId);
            if (AgreementId != "")
                value.Add("treatmentPlanId", AgreementId);
            return value;
        }

        private static Paragraph Line(FlowDocument document, string content, bool heading = false)
        {
            // Blank content adds nothing and returns null, so callers that style the result must
            // pass non-blank text.
            if (string.IsNullOrWhiteSpace(content))
                return null;
            // A heading gets a 13-unit top gap and is kept on the same page as the following
            // block.
            Paragraph paragraph = new Paragraph(new Run(content)) {
                Margin = new Thickness(0, heading ? 13 : 0, 0, 5),
                KeepWithNext = heading,
                FontWeight = heading ? FontWeights.SemiBold : FontWeights.Normal
            };
            document.Blocks.Add(paragraph);
            return paragraph;
        }

        private static string Label(string label, string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "" : T(label) + " · " + value;
        }

        // Describes every session actually delivered rather than only the planning summary.
        internal FlowDocument Paper(Dictionary<string, object> settings, string patient,
            string practiceCurrency, DateTime issued)
        {
            DocumentPaperTheme theme = new DocumentPaperTheme(settings, "template");
            FlowDocument document = theme.Begin(T("Plan de traitement complet"), null);
            // Direction follows NativeLanguage.Culture, so right-to-left languages lay out right
            // to left.
            document.FlowDirection = NativeLanguage.Culture.TextInfo.IsRightToLeft
                ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            theme.AddSubject(document, Join(
                patient, issued.ToString("d MMMM yyyy", NativeLanguage.Culture)));
            Line(document, Title, true);
            Line(document, Join(State, Date, S(record, "praticien")));
            Line(document, Label("Référence", First(AgreementId, RecordId)));
            Line(document, Label("Diagnostic", S(record, "diagnosis")));
            // The description is skipped when it repeats the diagnosis printed just above.
            if (S(record, "planDescription") != S(record, "diagnosis"))
                Line(document, S(record, "planDescription"));
            // The plannedTeeth array is used first; the free-text dents field is used only when
            // the array is missing or empty.
            Line(document, Label("Dents", First(Teeth(record, "plannedTeeth"), S(record, "dents"))));
            // Per-tooth descriptions, ordered by tooth.
            IDictionary<string, object> definitions =
                Value(record, "plannedToothDescriptions") as IDictionary<string, object>;
            if (definitions != null)
            {
                // Keys are compared as strings, so "3" sorts after "21".
                foreach (KeyValuePair<string, object> definition in definitions.OrderBy(t => t.Key))
                    Line(document, Label("Dent", definition.Key) + "   " + definition.Value);
            }
            Line(document, S(record, "cancelReason"));
            // The agreement's currency is used first, then the practice's; when both are blank,
            // Amount prints a translated placeholder.
            string currency = First(S(agreement, "currency"), practiceCurrency);
            if (items.Count > 0)
            {
                Line(document, T("Actes proposés"), true);
                foreach (IDictionary<string, object> item in items)
                {
                    // totalMinor is divided by 100, so 12550 becomes 125.50 before DayLabels.Money
                    // formats it.
                    Line(document, Join(S(item, "label"), Label("Dents", Teeth(item, "teeth")),
                        Amount(item, "totalMinor", currency, 100)));
                }
            }
            else if (S(record, "medicalActLabel") != Title)
                Line(document, Label("Acte", S(record, "medicalActLabel")));
            IDictionary<string, object> quote =
                Value(record, "quote") as IDictionary<string, object>;
            // Fallback order is the agreement total in minor units, then the quote's
            // proposedAmount, then the record's cout; the last two are used without division.
            string proposed = First(Amount(agreement, "totalMinor", currency, 100),
                Amount(quote, "proposedAmount", currency), Amount(record, "cout", currency));
            Line(document, Label("Montant proposé", proposed));
            Line(document, S(quote, "note"));
            Line(document, T("Séances"), true);
            // Tracks steps already printed, by reference, so a step reached through a planned
            // session is not printed again in the final pass.
            HashSet<IDictionary<string, object>> completed =
                new HashSet<IDictionary<string, object>>();
            int number = 0;
            // Steps without a plannedSessionId stay out of the lookup and are printed by the final
            // loop.
            ILookup<string, IDictionary<string, object>> byPlannedSession = steps
                .Where(s => S(s, "plannedSessionId") != "")
                .ToLookup(s => S(s, "plannedSessionId"));
            // For example, planned session A with steps s1 and s2, planned session B with no
            // steps, and an unplanned step s3 print as 1 A/s1, 2 A/s2, 3 B, 4 s3.
            foreach (IDictionary<string, object> session in planned)
            {
                List<IDictionary<string, object>> delivered =
                    byPlannedSession[S(session, "id")].ToList();
                // A planned session with no delivered step still gets one numbered entry, shown as
                // planned or done according to its status.
                if (delivered.Count == 0)
                    Session(document, ++number, session, null);
                foreach (IDictionary<string, object> step in delivered)
                {
                    if (completed.Add(step))
                        Session(document, ++number, session, step);
                }
            }
            // This pass also prints steps whose plannedSessionId matches no planned session.
            foreach (IDictionary<string, object> step in steps.Where(s => !completed.Contains(s)))
                Session(document, ++number, null, step);
            // number counts every printed entry, so zero means neither planned sessions nor steps
            // exist.
            if (number == 0)
                Line(document, T("Aucune séance renseignée."));
            theme.Finish(document);
            return document;
        }

        private static string Amount(
            IDictionary<string, object> source, string key, string currency, decimal divisor = 1)
        {
            decimal value;
            // Blank or non-numeric text gives empty text, which lets First try the next source.
            if (!decimal.TryParse(S(source, key), NumberStyles.Number,
                CultureInfo.InvariantCulture, out value))
                return "";
            return DayLabels.Money(value / divisor, First(currency, T("Devise non renseignée")));
        }

        private void Session(FlowDocument paper, int number, IDictionary<string, object> session,
            IDictionary<string, object> step)
        {
            string title = First(S(step, "title"), S(session, "title"), T("Séance"));
            // A delivered step takes its state from StepClosed; a session without a step counts as
            // done only when its status is exactly "réalisée".
            string state = step != null
                ? T(PatientCarePane.StepClosed(record, step) ? "Finalisée" : "En cours")
                : S(session, "status") == "réalisée" ? T("Finalisée") : T("Prévue");
            // The numbered heading is never blank, so Line always returns a paragraph here for the
            // styling below.
            Paragraph paragraph = Line(paper,
                number.ToString(NativeLanguage.Culture) + ". " + title + "   ·   " + state);
            paragraph.FontWeight = FontWeights.SemiBold;
            paragraph.Margin = new Thickness(0, 6, 0, 4);
            IDictionary<string, object> booking;
            if (bookings.TryGetValue(S(session, "id"), out booking))
            {
                string start = S(booking, "startAt");
                DateTimeOffset moment;
                // Text without an offset is read as local time, and text that does not parse is
                // printed as stored.
                if (DateTimeOffset.TryParse(start, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeLocal, out moment))
                {
                    DateTimeOffset local = moment.ToLocalTime();
                    start = local.ToString("g", NativeLanguage.Culture);
                }
                Line(paper, Label("Rendez-vous", Join(start, DayLabels.Status(S(booking, "status")))));
            }
            else
                Line(paper, Label("Date souhaitée", PatientPaneControls.Date(S(session, "scheduledAt"), null)));
            // Puts the step's date, practitioner and duration on one line; nothing is added when
            // all three are blank.
            Line(paper, Join(PatientPaneControls.Date(S(step, "date"), null),
                S(step, "practitioner"), Minutes(step)));
            // Preserve both the delivered step and its original plan purpose.
            if (step != null && S(session, "title") != title)
                Line(paper, Label("Séance prévue", S(session, "title")));
            // The planned description is printed only when it differs from the step's description,
            // so identical text appears once.
            if (S(session, "description") != S(step, "description"))
                Line(paper, S(session, "description"));
            Line(paper, S(step, "description"));
            Line(paper, Label("Dents", Teeth(step, "changedTeeth")));
            foreach (IDictionary<string, object> operation in Rows(step, "operations"))
            {
                Line(paper, Join(S(operation, "title"), Minutes(operation)));
                Line(paper, S(operation, "description"));
            }
            // The heading is kept with what follows only if something was added after it; when it
            // is the last block, there is nothing to keep it with.
            paragraph.KeepWithNext = paragraph != paper.Blocks.LastBlock;
        }

        private static string Minutes(IDictionary<string, object> row)
        {
            // The duration is printed as given with a min suffix, so 45 becomes "45 min".
            return S(row, "durationMinutes") == "" ? ""
                : S(row, "durationMinutes") + " min";
        }
    }
}
