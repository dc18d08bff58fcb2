namespace CyteRel.Native
{
    /// <summary>Casing of French text.</summary>
    internal static class FrenchText
    {
        /// <summary>Lower case by French rules, e.g. to put a date inside a sentence.</summary>
        internal static string Lower(string value)
        {
            return (value ?? "").ToLower(DayLabels.French);
        }
    }
}
