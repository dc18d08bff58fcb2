using System;
using System.Linq;

namespace CyteRel.Native;

/// <summary>
/// Dates of the day pages: today on this computer, weeks keyed by their Monday, and dates written
/// for reading or typed as AAAA-MM-JJ.
/// </summary>
internal static class DashboardWeek
{
    public static DateTime LocalToday() => DateTime.Today;

    /// <summary>The key of a week is its Monday: a Sunday belongs to the week that began six days before.</summary>
    public static DateTime KeyOf(DateTime date) => date.Date.AddDays(-(((int)date.DayOfWeek + 6) % 7));

    public static DateTime DateFromKey(DateTime key) => key.Date;

    /// <summary>A date away from today, with its weekday; the year is written only when it is not this year's.</summary>
    public static string FarDate(DateTime date) =>
        date.ToString(date.Year == LocalToday().Year ? "dddd d MMMM" : "dddd d MMMM yyyy", NativeLanguage.Culture);

    /// <summary>
    /// Keeps the first eight digits of what was typed and places the dashes of AAAA-MM-JJ after the
    /// year and the month, so "20240315" reads "2024-03-15".
    /// </summary>
    public static string FormatDateInput(string text)
    {
        var digits = new string((text ?? "").Where(char.IsDigit).Take(8).ToArray());
        if (digits.Length <= 4) return digits;
        if (digits.Length <= 6) return digits.Substring(0, 4) + "-" + digits.Substring(4);
        return digits.Substring(0, 4) + "-" + digits.Substring(4, 2) + "-" + digits.Substring(6);
    }
}
