/*
 * Draws the typographic logo styles as WPF vector drawings: Mark builds a square monogram from the
 * practice's initials, and Preview builds a wide wordmark with the full name over a subtitle. Both
 * compose into a DrawingGroup from shared helpers (lettering, centring, portico, tablet, rhythm
 * strokes, a molar path) chosen by a switch on the model key, and an unknown key throws. Finish
 * then lays the drawing on a rounded backdrop, scaling and centring it, and returns a frozen
 * image.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CyteRel.Native;

internal static class LogoWordmarks
{
    /// <summary>
    /// Parsed once and frozen so every mark reuses the same geometry.
    /// </summary>
    private static readonly Geometry Molar = CreateMolar();

    internal static bool IsWordmark(string key) => key is "type-ligature" or "type-portique" or "type-cartouche" or "type-rythme" or "type-edition";

    /// <summary>
    /// Takes the first letter or digit of each whitespace-separated word, as a whole text element
    /// so surrogate pairs and combining marks stay together, and keeps only the first and last;
    /// "Cabinet du Parc" gives ["C", "P"]. If no word yields one, a blank name gives "C", otherwise
    /// the first text element of the trimmed name.
    /// </summary>
    internal static string[] Initials(string name)
    {
        var result = new List<string>();
        foreach (var word in name.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries))
        {
            var characters = StringInfo.GetTextElementEnumerator(word);
            while (characters.MoveNext()) { var value = characters.GetTextElement(); if (char.IsLetterOrDigit(value, 0)) { result.Add(value.ToUpperInvariant()); break; } }
        }
        return result.Count == 0 ? [string.IsNullOrWhiteSpace(name) ? "C" : StringInfo.GetNextTextElement(name.Trim())] :
            result.Count == 1 ? result.ToArray() : [result[0], result[result.Count - 1]];
    }

    private static DrawingGroup Type(LogoModel model, string value, Brush ink, double size, double width, double height)
    {
        var typeface = new Typeface(new FontFamily(model.Font), model.Style, model.Weight, FontStretches.Normal);
        return LogoArtwork.Lettering(value, typeface, size, width, height, ink, true, true);
    }
    /// <summary>
    /// Empty bounds report an infinite negative size, so these helpers return 0 for empty lettering
    /// instead.
    /// </summary>
    private static double Width(Drawing line) => line.Bounds.IsEmpty ? 0 : line.Bounds.Width;
    private static double Height(Drawing line) => line.Bounds.IsEmpty ? 0 : line.Bounds.Height;
    /// <summary>
    /// Places a line so its horizontal middle falls on centerX, with its top at the given y.
    /// </summary>
    private static void Center(DrawingContext dc, Drawing line, double centerX, double top) =>
        LogoArtwork.PlaceLine(dc, line, centerX - Width(line) / 2, top, Width(line), false, false);
    private static void Line(DrawingContext dc, Brush brush, double thickness, double x1, double y1, double x2, double y2) => dc.DrawLine(new Pen(brush, thickness), new Point(x1, y1), new Point(x2, y2));

    /// <summary>
    /// With two initials the second is drawn first, 8 units lower, overlapping the first by 21% of
    /// the narrower glyph, so the first initial sits on top; widths 40 and 30 put the second at x =
    /// 40 - 6.3 = 33.7. A right-to-left first initial mirrors the order. A single initial gets an
    /// accent dot at its lower right.
    /// </summary>
    private static DrawingGroup Interlock(LogoModel model, string[] initials, Brush primary, Brush accent)
    {
        var result = new DrawingGroup();
        var initial = Type(model, initials[0], primary, 55, 58, 55);
        using var dc = result.Open();
        if (initials.Length == 2)
        {
            var final = Type(model, initials[1], accent, 55, 58, 55);
            var right = LogoArtwork.Direction(initials[0]) == FlowDirection.RightToLeft;
            var overlap = Math.Min(Width(initial), Width(final)) * 0.21;
            LogoArtwork.PlaceLine(dc, final, right ? 0 : Width(initial) - overlap, 8, Width(final), false, false);
            LogoArtwork.PlaceLine(dc, initial, right ? Width(final) - overlap : 0, 0, Width(initial), false, false);
        }
        else
        {
            LogoArtwork.PlaceLine(dc, initial, 0, 0, Width(initial), false, false);
            dc.DrawEllipse(accent, null, new Point(Width(initial) + 3, Height(initial) - 3), 3.3, 3.3);
        }
        return result;
    }

    /// <summary>
    /// A gable rising from y 12 to a peak at y 1, a lintel at 15, two columns from 20 down to the
    /// height, and short base strokes at each foot.
    /// </summary>
    private static void Portico(DrawingContext dc, double width, double height, Brush accent)
    {
        var mid = width / 2;
        Line(dc, accent, 2.5, 0, 12, mid, 1); Line(dc, accent, 2.5, mid, 1, width, 12); Line(dc, accent, 1.4, 4, 15, width - 4, 15);
        Line(dc, accent, 3, 5, 20, 5, height); Line(dc, accent, 3, width - 5, 20, width - 5, height);
        Line(dc, accent, 2, 0, height, 11, height); Line(dc, accent, 2, width - 11, height, width, height);
    }
    private static void Tablet(DrawingContext dc, double width, double height, Brush primary, Brush accent)
    {
        dc.DrawRoundedRectangle(primary, null, new Rect(0, 0, width, height), 4, 4);
        Line(dc, accent, 3.5, 12, height - 6, width * 0.41, height - 6);
        dc.DrawEllipse(accent, null, new Point(width - 10, 10), 2.4, 2.4);
    }
    /// <summary>
    /// Three strokes 7 units apart, each rising 7 + 2.5·i; a sign of -1 steps and leans them to the
    /// left instead.
    /// </summary>
    private static void Beats(DrawingContext dc, Brush accent, double x, double y, int sign)
    { for (int i = 0; i < 3; i++) { var lineX = x + sign * i * 7; Line(dc, accent, 3.2, lineX, y, lineX + sign * 3.5, y - 7 - i * 2.5); } }

    private static Geometry CreateMolar()
    {
        var result = Geometry.Parse("M12,2.5 C8,1 5,-1 2,2 C-1,5 0,9 1.8,12.4 C3.6,15.6 3.4,20.6 5.6,23 C7.6,25.2 9.1,21.8 9.7,18.7 C10.6,15.1 11.3,13.4 12.6,13.6 C14.1,13.8 14.6,16.8 15.3,19.5 C16.1,23.3 17.9,25.6 19.9,22.2 C21.7,19.2 21.2,16 23,12 C25.3,7.8 25.5,4.3 23.5,2 C20.1,-1.7 16.7,0.9 14.2,2 C13.4,2.5 12.7,2.7 12,2.5 Z");
        result.Freeze(); return result;
    }
    private static void DrawMolar(DrawingContext dc, Brush brush, double x, double y, double size)
    {
        // The molar path is drawn in a box about 25 units wide, so scaling by size/25 makes it
        // size units across, placed at (x, y).
        dc.PushTransform(new MatrixTransform(size / 25, 0, 0, size / 25, x, y));
        dc.DrawGeometry(brush, null, Molar);
        dc.Pop();
    }

    /// <summary>
    /// A square canvas is 100 by 100 with the content scaled to fit 82 on its larger side;
    /// otherwise the canvas keeps scale 1 with 10 units of side and 8 of vertical padding. The
    /// translation removes the content's own offset and centres it: a 41×20 drawing in square mode
    /// scales by 2 to 82×40 at (9, 30). Max(…, 1) avoids dividing by zero.
    /// </summary>
    internal static DrawingImage Finish(DrawingGroup content, Brush backdrop, bool square)
    {
        var bounds = content.Bounds;
        double width = square ? 100 : bounds.Width + 20, height = square ? 100 : bounds.Height + 16;
        double scale = square ? Math.Min(82 / Math.Max(bounds.Width, 1), 82 / Math.Max(bounds.Height, 1)) : 1;
        var result = new DrawingGroup();
        using (var dc = result.Open())
        {
            dc.DrawRoundedRectangle(backdrop, null, new Rect(0, 0, width, height), square ? 12 : 6, square ? 12 : 6);
            dc.PushTransform(new MatrixTransform(scale, 0, 0, scale, (width - bounds.Width * scale) / 2 - bounds.X * scale, (height - bounds.Height * scale) / 2 - bounds.Y * scale));
            dc.DrawDrawing(content);
            dc.Pop();
        }
        var image = new DrawingImage(result); image.Freeze(); return image;
    }

    internal static DrawingImage Mark(LogoModel model, string name, Color primary, Color accent)
    {
        var ink = new SolidColorBrush(primary); var signal = new SolidColorBrush(accent); var backdrop = LogoArtwork.Backdrop(primary);
        // A blank name falls back to a default practice name, giving the initials C and D.
        var initials = Initials(string.IsNullOrWhiteSpace(name) ? "Cabinet Dentaire" : name);
        var result = new DrawingGroup();
        // The cartouche style draws letters in the backdrop colour so they read on the filled
        // tablet; the ligature case builds its own glyphs and ignores this one.
        var type = Type(model, string.Concat(initials), model.Key == "type-cartouche" ? backdrop : ink, 56, 68, 59);
        using (var dc = result.Open())
        {
            switch (model.Key)
            {
                case "type-ligature": dc.DrawDrawing(Interlock(model, initials, ink, signal)); break;
                case "type-portique": Portico(dc, 93, 84, signal); Center(dc, type, 46.5, 24); break;
                case "type-cartouche": Tablet(dc, 90, 76, ink, signal); dc.DrawRoundedRectangle(signal, null, new Rect(10, 66, 29, 7), 2, 2); Center(dc, type, 45, (76 - Height(type)) / 2); break;
                case "type-rythme-dent": Center(dc, type, 40, 0); DrawMolar(dc, signal, 18, Height(type) + 2, 27); Beats(dc, signal, 49, Height(type) + 24, 1); break;
                case "type-rythme": Center(dc, type, 40, 0); Beats(dc, signal, 49, Height(type) + 12, 1); break;
                case "type-edition": Line(dc, signal, 4, 0, 1, 81, 1); Line(dc, signal, 1.5, 0, 7, 81, 7); Center(dc, type, 40.5, 16); Line(dc, ink, 2, 0, Height(type) + 24, 81, Height(type) + 24); break;
                default: throw new ArgumentOutOfRangeException(nameof(model));
            }
        }
        return Finish(result, backdrop, true);
    }

    /// <summary>
    /// Each case draws its frame and the name, then sets top to where the subtitle line is centred
    /// below everything.
    /// </summary>
    internal static DrawingImage Preview(LogoModel model, string name, string subtitle, Color primary, Color accent)
    {
        name = string.IsNullOrWhiteSpace(name) ? "Nom du cabinet" : name.Trim(); subtitle = (subtitle ?? "").Trim();
        var ink = new SolidColorBrush(primary); var signal = new SolidColorBrush(accent); var backdrop = LogoArtwork.Backdrop(primary);
        var result = new DrawingGroup();
        var type = Type(model, name, model.Key == "type-cartouche" ? backdrop : ink, 42, 342, 68);
        var tagline = LogoArtwork.Lettering(subtitle, new Typeface("Segoe UI"), 15, 294, 36, ink, true, true);
        // Width starts at the wider of name and subtitle; frame styles then widen it with margins
        // and a minimum.
        double width = Math.Max(Width(type), Width(tagline)), center = width / 2, top;
        using (var dc = result.Open())
        {
            switch (model.Key)
            {
                case "type-ligature":
                    var mark = Interlock(model, Initials(name), ink, signal); Center(dc, mark, center, 0);
                    var markTop = Height(mark) + 5; Center(dc, type, center, markTop); top = markTop + Height(type) + 7; break;
                case "type-portique":
                    // At least 125 units wide, with 21 units of margin on each side of the text.
                    width = Math.Max(125, width + 42); center = width / 2; var portalHeight = 26 + Height(type) + 8;
                    Portico(dc, width, portalHeight, signal); Center(dc, type, center, 22); top = portalHeight + 7; break;
                case "type-cartouche":
                    // The tablet is 29 units taller than the name, which sits 12 units from its
                    // top.
                    width = Math.Max(90, width + 35); center = width / 2; var tabletHeight = Height(type) + 29;
                    Tablet(dc, width, tabletHeight, ink, signal); Center(dc, type, center, 12); top = tabletHeight + 9; break;
                case "type-rythme-dent": case "type-rythme": top = Rhythm(dc, model, name, ink, signal, ref width); center = width / 2; break;
                case "type-edition":
                    width = Math.Max(140, width + 10); center = width / 2; Line(dc, signal, 3, 0, 0, width, 0); Line(dc, signal, 1, 0, 5, width, 5);
                    Center(dc, type, center, 15); var rule = 23 + Height(type); Line(dc, ink, 1, 0, rule, width, rule); top = rule + 7; break;
                case "email-entrelacs":
                    // The emblem is 81% of the name's width, held between 88 and 178, drawn from
                    // its 100-unit box; the name crosses it at 48.5% of its height. A 150-wide
                    // name gives a 121.5 emblem centred at about 58.9.
                    double mark2 = Math.Max(88, Math.Min(178, Width(type) * 0.81)); double markCenter = mark2 * 0.485;
                    center = Math.Max(width, mark2) / 2;
                    dc.PushTransform(new MatrixTransform(mark2 / 100, 0, 0, mark2 / 100, center - mark2 / 2, 0));
                    dc.DrawDrawing(LogoEmblems.Draw(model.Key, ink, signal)); dc.Pop();
                    double textTop = markCenter - Height(type) / 2 - 2;
                    // A backdrop band under the name hides the emblem strokes behind the text.
                    dc.DrawRectangle(backdrop, null, new Rect(center - Math.Max(mark2, Width(type)) / 2, textTop, Math.Max(mark2, Width(type)), Height(type) + 4));
                    // Side rules are drawn only when the name leaves at least 18 units of the
                    // emblem's width free; they run from 5 units beyond the text to 57% of the
                    // emblem size from the centre.
                    if (Width(type) < mark2 - 18)
                    {
                        double outer = mark2 * 0.57, inner = Width(type) / 2 + 5;
                        Line(dc, signal, 1.6, center - outer, markCenter, center - inner, markCenter); Line(dc, signal, 1.6, center + inner, markCenter, center + outer, markCenter);
                    }
                    // The subtitle goes below whichever ends lower, the emblem or the name.
                    Center(dc, type, center, textTop + 2); top = Math.Max(mark2, markCenter + Height(type) / 2) + 1;
                    break;
                default: throw new ArgumentOutOfRangeException(nameof(model));
            }
            Center(dc, tagline, center, top);
        }
        return Finish(result, backdrop, false);
    }

    /// <summary>
    /// Splits the name at its first space, tab or no-break space into a small upper line and a
    /// large lower line indented 26 units; a leading separator or no second part keeps it all on
    /// the lower line, so "Cabinet Lumière" gives "Cabinet" over "Lumière". Width is updated
    /// through the ref: the incoming width is capped at 312 but grown to fit both lines, and the
    /// molar variant widens it further to hold the mark after the upper line, or after the lower
    /// one when there is a single line. Right-to-left names mirror placement and strokes. Returns
    /// the y where the subtitle goes.
    /// </summary>
    private static double Rhythm(DrawingContext dc, LogoModel model, string name, Brush ink, Brush accent, ref double width)
    {
        int gap = name.IndexOfAny([' ', '\t', '\u00A0']); bool two = gap > 0 && gap + 1 < name.Length;
        string first = two ? name.Substring(0, gap) : "", second = two ? name.Substring(gap + 1).TrimStart() : name;
        var top = Type(model, first, ink, 24, 260, 39); var bottom = Type(model, second, ink, 48, 307, 70);
        bool rightToLeft = LogoArtwork.Direction(name) == FlowDirection.RightToLeft;
        width = Math.Max(Math.Min(width, 312), Math.Max(Width(top), Width(bottom) + 28));
        bool dentalBeat = model.Key == "type-rythme-dent"; double markSize = two ? 24 : 30;
        if (dentalBeat) { double anchor = two ? Width(top) : Width(bottom) + 26, occupied = anchor + 7 + markSize; width = Math.Max(width, occupied); double x = rightToLeft ? width - anchor - 7 - markSize : anchor + 7; double available = two ? Height(top) : Height(bottom); DrawMolar(dc, accent, x, (available - markSize) / 2, markSize); }
        LogoArtwork.PlaceLine(dc, top, 0, 0, width, false, rightToLeft); double lower = two ? Height(top) + 2 : 0;
        LogoArtwork.PlaceLine(dc, bottom, rightToLeft ? 0 : 26, lower, width - 26, false, rightToLeft);
        Beats(dc, accent, rightToLeft ? width - 2 : 2, lower + Height(bottom) * 0.8, rightToLeft ? -1 : 1);
        return lower + Height(bottom) + 7;
    }
}
