/*
 * Holds patient data handed out of the native layer: short summaries for lists, pages of those
 * summaries with a flag for more results, and a full patient record. Getters are public and
 * setters internal, so only this assembly fills these objects, while some fields stay internal
 * altogether.
 */
using System.Collections.Generic;

namespace CyteRel.Native
{
    /// <summary>
    /// Phone, Email, Initials, names and Status are hidden from callers outside the assembly,
    /// unlike Id, DisplayName and Subtitle.
    /// </summary>
    public sealed class PatientSummary
    {
        public string Id { get; internal set; }
        public string DisplayName { get; internal set; }
        public string Subtitle { get; internal set; }
        internal string Phone { get; set; }
        internal string Email { get; set; }
        internal string Initials { get; set; }
        internal string FirstName { get; set; }
        internal string LastName { get; set; }
        internal string Status { get; set; }
        /// <summary>
        /// False when the service lists the patient but withholds the record from this account.
        /// </summary>
        internal bool Accessible { get; set; }
    }

    public sealed class PatientPage
    {
        public List<PatientSummary> Items { get; internal set; }
        public bool HasNext { get; internal set; }
    }

    public sealed class PatientRecord
    {
        public string DisplayName { get; internal set; }
        public string Demographics { get; internal set; }
        internal string BirthDate { get; set; }
        /// <summary>
        /// AgeYears is nullable so an unknown age stays distinct from an age of zero.
        /// </summary>
        internal int? AgeYears { get; set; }
        public string PhotoUrl { get; internal set; }
        public string Phone { get; internal set; }
        public string Email { get; internal set; }
        public string Insurance { get; internal set; }
        public string Allergies { get; internal set; }
        internal string[] AllergyLabels { get; set; }
        internal string[] InsuranceProviders { get; set; }
    }
}
