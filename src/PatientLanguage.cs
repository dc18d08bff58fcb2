namespace CyteRel.Native
{
    /// <summary>Wording of patient record states.</summary>
    internal static class PatientLanguage
    {
        /// <summary>
        /// The directory names only the states that differ from an ordinary active record; active
        /// and unknown states read as "".
        /// </summary>
        internal static string DirectoryStatus(string status)
        {
            switch (status)
            {
                case "provisional": return NativeLanguage.Text("Fiche provisoire");
                case "archived": return NativeLanguage.Text("Archivé");
                case "inactive": return NativeLanguage.Text("Inactif");
                case "deceased": return NativeLanguage.Text("Décédé");
                default: return "";
            }
        }
    }
}
