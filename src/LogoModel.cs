/*
 * Holds one immutable logo style: a key and display name, primary and accent colour strings, a
 * font name, a composition, the WPF font weight and style, and a text-preserving flag.
 */
using System.Windows;
using System.Windows.Media.Effects;

namespace CyteRel.Native
{
    internal sealed class LogoModel
    {
        internal readonly string Key;
        internal readonly string Name;
        internal readonly string Primary;
        internal readonly string Accent;
        internal readonly string Font;
        internal readonly LogoComposition Composition;
        internal readonly System.Windows.FontWeight Weight;
        internal readonly System.Windows.FontStyle Style;
        internal readonly bool PreserveText;

        internal LogoModel(string key, string name, string primary, string accent, string font, LogoComposition composition, System.Windows.FontWeight weight, bool italic = false, bool preserveText = false)
        {
            Key = key; Name = name; Primary = primary; Accent = accent; Font = font; Composition = composition; Weight = weight;
            // The italic flag is stored as a WPF FontStyle, Italic or Normal, so callers can apply
            // it directly.
            Style = italic ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal; PreserveText = preserveText;
        }
    }
}
