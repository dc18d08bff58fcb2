/*
 * Turns one agenda row into the text, colours and flags an appointment card displays. The
 * constructor derives the care badge, the last-consultation date, the accent colour, the merged
 * attendance status and the header colour once; most other properties are computed on each read
 * from Data and those fields. DayLabels holds the shared status tests and the labels that
 * AgendaVisit and other callers use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyteRel.Native
{
    internal sealed class AgendaVisit
    {
        /// <summary>
        /// Holds a care category's label, help text and one background/foreground colour pair for
        /// each of the light and dark themes.
        /// </summary>
        sealed class CareBadge
        {
            public readonly string Label;
            public readonly string Help;
            public readonly string LightBackground;
            public readonly string LightForeground;
            public readonly string DarkBackground;
            public readonly string DarkForeground;

            public CareBadge(string label, string help, string lightBackground, string lightForeground, string darkBackground, string darkForeground)
            {
                Label = label;
                Help = help;
                LightBackground = lightBackground;
                LightForeground = lightForeground;
                DarkBackground = darkBackground;
                DarkForeground = darkForeground;
            }
        }

        /// <summary>
        /// Keys are matched exactly and case-sensitively. A category not listed here leaves badge
        /// null, so every care property falls back to an empty string or "Transparent".
        /// </summary>
        static readonly Dictionary<string, CareBadge> careBadges = new Dictionary<string, CareBadge>(StringComparer.Ordinal)
        {
            { "new", new CareBadge("Nouveau", "Aucun soin commencé ou réalisé dans ce cabinet. Une consultation seule ne change pas cette catégorie.", "#DCFCE7", "#166534", "#14532D", "#DCFCE7") },
            { "ongoing", new CareBadge("En cours", "Au moins un soin ou plan de traitement est en cours dans ce cabinet.", "#CCFBF1", "#115E59", "#134E4A", "#CCFBF1") },
            { "returning", new CareBadge("De retour", "Des soins ont déjà été réalisés dans ce cabinet et aucun traitement n’est en cours.", "#EDE9FE", "#5B21B6", "#4C1D95", "#EDE9FE") }
        };

        private readonly CareBadge badge;
        private readonly string actColor;
        private readonly string headerColor;

        public DayRow Data { get; private set; }
        public DateTime LocalStart { get; private set; }
        public string Status { get; private set; }
        public string AttendanceStatus { get; private set; }
        private readonly string uncertainty;
        public bool IsUncertain { get { return uncertainty.Length > 0; } }
        public string StatusLabel { get { return IsUncertain ? uncertainty : DayLabels.Status(Status); } }
        public string CancelledLabel { get { return NativeLanguage.Text("ANNULÉ"); } }
        public string Clock { get { return LocalStart.ToString("HH:mm"); } }
        public string DayTime { get { return LocalStart.ToString("ddd dd/MM · HH:mm", NativeLanguage.Culture); } }
        public string Patient { get { return Data.Patient; } }
        public string Practitioner { get { return Data.Practitioner; } }
        public string Treatment { get { return Data.Treatment; } }
        public bool IsRemote { get { return Data.Text("consultationType") == "remote"; } }
        public static string RemoteLabel { get { return NativeLanguage.Text("À distance"); } }
        public string LocationLabel { get { return IsRemote ? RemoteLabel : (String.IsNullOrWhiteSpace(Data.Room) ? NativeLanguage.Text("Au cabinet") : NativeLanguage.Text("Au cabinet · ") + Data.Room); } }
        /// <summary>
        /// Returns the raw category only when it matched a badge, so an unknown value reads as "".
        /// </summary>
        public string CareCategory { get { return badge == null ? "" : Data.Text("patientCareCategory"); } }
        public string CareLabel { get { return badge == null ? "" : NativeLanguage.Text(badge.Label); } }
        public string CareBackground { get { return badge == null ? "Transparent" : (NativeTheme.IsDark ? badge.DarkBackground : badge.LightBackground); } }
        public string CareForeground { get { return badge == null ? "Transparent" : (NativeTheme.IsDark ? badge.DarkForeground : badge.LightForeground); } }
        public string LastConsultationDate { get; private set; }
        /// <summary>
        /// The date is added only when the constructor parsed one, which happens only for the
        /// "returning" category.
        /// </summary>
        public string CareDescription { get { return LastConsultationDate.Length > 0 ? CareLabel + NativeLanguage.Text(" · Dernière consultation : ") + LastConsultationDate : CareLabel; } }
        public string CareHelp { get { return badge == null ? "" : NativeLanguage.Text(badge.Help) + " " + CareDescription; } }
        /// <summary>
        /// A missing, zero or negative duration becomes 30 minutes, and longer ones are capped at a
        /// full day. For example, 2000 gives 1440.
        /// </summary>
        public int DurationMinutes { get { return Data.Number("durationMinutes") > 0 ? (int)Math.Min(1440, Data.Number("durationMinutes")) : 30; } }
        public string Assignment { get { return String.Join(" · ", new[] { Treatment, Practitioner }.Where(v => !String.IsNullOrWhiteSpace(v))); } }
        /// <summary>
        /// Joins only the non-blank parts. The location part is the bare room name, not
        /// LocationLabel, so an on-site visit with no room adds nothing.
        /// </summary>
        public string Description { get { return String.Join(" · ", new[] { Patient, CareDescription, DayTime, Assignment, IsRemote ? RemoteLabel : Data.Room, StatusLabel }.Where(v => !String.IsNullOrWhiteSpace(v))); } }
        public bool Cancelled { get { return DayLabels.Cancelled(Status); } }
        /// <summary>
        /// Cancelled cards use a fixed grey header instead of the colour derived from the accent.
        /// </summary>
        public string CardHeader { get { return Cancelled ? (NativeTheme.IsDark ? "#34434F" : "#E2E8F0") : headerColor; } }
        public string CardHeaderForeground { get { return Cancelled && NativeTheme.IsDark ? "#E2E8F0" : "#003C57"; } }
        public string CardAccent { get { return Cancelled ? "#CBD5E1" : actColor; } }

        public AgendaVisit(DayRow row, TimeZoneInfo zone, DayRow arrival) : this(row, zone, arrival, null) { }

        public AgendaVisit(DayRow row, TimeZoneInfo zone, DayRow arrival, string color)
        {
            Data = row;
            // The badge must be set before the next step, because CareCategory reads it.
            careBadges.TryGetValue(row.Text("patientCareCategory"), out badge);
            DateTime lastDate;
            // A date that is missing, not in yyyy-MM-dd form, or on a non-returning patient leaves
            // this as "", which CareDescription treats as absent.
            LastConsultationDate = CareCategory == "returning" && DateTime.TryParseExact(row.Text("patientLastConsultationDate"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out lastDate) ? lastDate.ToString("dd/MM/yyyy", NativeLanguage.Culture) : "";
            // Only a "#RRGGBB" value made of hex digits is kept, and anything else falls back to
            // the default. This guarantees the hex parse further down succeeds.
            actColor = color != null && color.Length == 7 && color[0] == '#' && color.Skip(1).All(Uri.IsHexDigit) ? color : "#35A28B";
            var utc = row.Instant("startAt");
            LocalStart = TimeZoneInfo.ConvertTime(utc, zone).DateTime;
            var rawStatus = row.Status;
            // The arrival row's status replaces the appointment's own unless there is no arrival,
            // or the appointment is already cancelled, absent or completed.
            AttendanceStatus = arrival == null || DayLabels.Cancelled(rawStatus) || DayLabels.Absent(rawStatus) || rawStatus == "completed" ? rawStatus : arrival.Status;
            // "in_care" on the appointment itself wins even over an arrival status.
            Status = rawStatus == "in_care" ? rawStatus : AttendanceStatus;
            // The visit counts as elapsed once its start plus DurationMinutes is in the past.
            // DurationMinutes reads Data, so Data must already be set.
            uncertainty = DayLabels.AppointmentUncertainty(Status, utc.AddMinutes(DurationMinutes) < DateTimeOffset.UtcNow);
            int value = int.Parse(actColor.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            // Each channel is lightened the same way. When the visit is uncertain, a leading DC
            // byte is added, giving a nine-character "#DCRRGGBB" value.
            headerColor = String.Format(CultureInfo.InvariantCulture, IsUncertain ? "#DC{0:X2}{1:X2}{2:X2}" : "#{0:X2}{1:X2}{2:X2}", HeaderChannel(value >> 16), HeaderChannel((value >> 8) & 255), HeaderChannel(value & 255));
        }

        /// <summary>
        /// Computes 22% of the channel plus 198.9, rounded by the +50 before the integer division.
        /// For example, 0 gives 199, 255 gives 255, and 0x35 (53) gives 211.
        /// </summary>
        static int HeaderChannel(int channel) { return (22 * channel + 19890 + 50) / 100; }
    }

    internal static class DayLabels
    {
        public static readonly CultureInfo French = CultureInfo.GetCultureInfo("fr-FR");

        public static bool Cancelled(string s)
        {
            // Accepts several spellings of a cancellation, including French ones with and without
            // the accent.
            return new[] { "cancelled", "canceled", "cancelled_by_patient", "annulé", "annule" }.Contains(s);
        }

        public static bool Absent(string s)
        {
            return s == "no_show" || s == "no-show" || s == "absent";
        }

        public static bool Present(string s)
        {
            // These are the statuses that mean the patient has arrived or been seen.
            return new[] { "waiting", "called", "checked_in", "in_care", "completed" }.Contains(s);
        }

        /// <summary>
        /// Returns "" for any settled state: present, absent or cancelled. An elapsed visit reports
        /// missing attendance before a pending confirmation is considered, so an overdue
        /// "pending_confirmation" shows the attendance message.
        /// </summary>
        public static string AppointmentUncertainty(string status, bool elapsed)
        {
            if (Present(status) || status == "present" || Absent(status) || Cancelled(status)) { return ""; }
            if (elapsed) { return NativeLanguage.Text("Présence non renseignée"); }
            if (status == "pending_confirmation") { return NativeLanguage.Text("À confirmer"); }
            return "";
        }

        public static string Status(string s)
        {
            // The absent and cancelled spellings are checked first so that all their variants
            // share one label. "away" below also maps to the absent label.
            if (Absent(s)) return NativeLanguage.Text("Absent");
            if (Cancelled(s)) return NativeLanguage.Text("Annulé");
            switch (s)
            {
                case "confirmed": return NativeLanguage.Text("Confirmé");
                case "pending_confirmation": return NativeLanguage.Text("À confirmer");
                case "scheduled": return NativeLanguage.Text("Programmé");
                case "waiting": return NativeLanguage.Text("En attente");
                case "called": return NativeLanguage.Text("Appelé");
                case "checked_in": return NativeLanguage.Text("Arrivé");
                case "in_care": return NativeLanguage.Text("En soin");
                case "completed": return NativeLanguage.Text("Terminé");
                case "present": return NativeLanguage.Text("Présent");
                case "busy": return NativeLanguage.Text("Occupé");
                case "away": return NativeLanguage.Text("Absent");
                case "not_started": return NativeLanguage.Text("Journée non commencée");
                // An unknown status is shown as-is, and null or empty shows a dash.
                default: return string.IsNullOrEmpty(s) ? "—" : s;
            }
        }

        public static string Money(decimal amount, string currency)
        {
            // The format keeps at most two decimals and drops trailing zeros, so 12.50 prints its
            // digits as 12.5. Trim removes the trailing space when the currency is empty.
            return (amount.ToString("#,0.##", NativeLanguage.Culture) + " " + currency).Trim();
        }
    }
}
