using System.Windows.Media;

namespace CyteRel.Native
{
    /// <summary>Appointment status colours as the agenda rail paints them.</summary>
    internal static class RailPalette
    {
        internal sealed class StatusColor(Color color, bool hidden)
        {
            internal Color Color { get; } = color;
            /// <summary>A fully transparent status colour marks a status the rail does not show.</summary>
            internal bool Hidden { get; } = hidden;
        }

        /// <summary>
        /// Reads a colour such as "#35A28B", "#0035A28B" or "transparent"; an unreadable value is
        /// kept visible.
        /// </summary>
        internal static StatusColor Status(string value)
        {
            Color color;
            try { color = (Color)ColorConverter.ConvertFromString(value.Trim()); }
            catch (System.FormatException) { return new StatusColor(Colors.Transparent, false); }
            return new StatusColor(color, color.A == 0);
        }
    }
}
