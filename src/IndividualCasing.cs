using System.Linq;

namespace CyteRel.Native
{
    /// <summary>Casing of the texts that name people and actions.</summary>
    internal static class IndividualCasing
    {
        /// <summary>The text with its first letter in capitals, as a sentence starts.</summary>
        internal static string SentenceText(string value)
        {
            value = (value ?? "").Trim();
            return value.Length == 0 ? value : char.ToUpper(value[0], DayLabels.French) + value.Substring(1);
        }

        /// <summary>
        /// A person as an account identifies them, readable: "jean.dupont@cabinet.fr" reads "Jean
        /// Dupont"; a name that already has spaces is kept as it is.
        /// </summary>
        internal static string HumanIdentifier(string value)
        {
            value = (value ?? "").Trim();
            if (value.Length == 0 || value.Contains(" ")) return value;
            var local = value.Split('@')[0];
            return string.Join(" ", local.Split(new[] { '.', '_', '-' }, System.StringSplitOptions.RemoveEmptyEntries).Select(SentenceText));
        }
    }
}
