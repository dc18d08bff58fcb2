/*
 * Turns a time-zone id into a TimeZoneInfo, first mapping IANA ids to Windows ids through a table
 * read once from an embedded resource.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace CyteRel.Native;

internal static class PracticeClock
{
    private static readonly Dictionary<string, string> windowsIds = ReadZones();

    /// <summary>
    /// Each line reads "WindowsId|iana1 iana2 …"; lines without exactly one separator are skipped,
    /// later lines win on a repeated id, and lookups ignore case.
    /// </summary>
    private static Dictionary<string, string> ReadZones()
    {
        var windows = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CyteRel.TimeZones")!;
        using var reader = new StreamReader(stream);
        string line;
        while ((line = reader.ReadLine()) != null)
        {
            var parts = line.Split('|');
            if (parts.Length != 2) continue;
            foreach (var ianaZone in parts[1].Split(' ')) windows[ianaZone] = parts[0];
        }
        return windows;
    }

    /// <summary>
    /// A blank id means UTC; an id not in the table is passed through unchanged, so Windows ids
    /// also work and unknown ones throw TimeZoneNotFoundException.
    /// </summary>
    public static TimeZoneInfo Find(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) id = "UTC";
        return TimeZoneInfo.FindSystemTimeZoneById(windowsIds.TryGetValue(id, out var windowsId) ? windowsId : id);
    }
}
