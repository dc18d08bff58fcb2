using System;

namespace CyteRel.Native
{
    /// <summary>Calendar times given as a day and a minute of that day.</summary>
    internal static class WallClock
    {
        /// <summary>
        /// The wall-clock time of the given minute of the day, with no zone attached.
        /// </summary>
        internal static DateTime DateAndMinute(int year, int month, int day, int minute)
        {
            return new DateTime(year, month, day, 0, 0, 0, DateTimeKind.Unspecified).AddMinutes(minute);
        }

        /// <summary>
        /// The instant of a wall-clock time in the given zone, with that zone's offset.
        /// </summary>
        internal static DateTimeOffset InZone(DateTime local, TimeZoneInfo zone)
        {
            return new DateTimeOffset(local, zone.GetUtcOffset(local));
        }
    }
}
