/*
 * Builds vector logo artwork from two families of designs, each chosen by a string key that its
 * Recognizes method accepts. The tooth designs are fixed geometries in a 100×100 frame: filled and
 * widened paths are cut against each other so that overlapping shapes read as separate pieces,
 * then drawn in a primary and an accent brush. The letter designs lay out the practice name or its
 * initials with LogoArtwork.Lettering and add a small ornament scaled to the text height, mirrored
 * for right-to-left text. Mark and Preview wrap the result through LogoWordmarks.Finish over a
 * backdrop made from the primary colour.
 */
using System;
using System.Windows;
using System.Windows.Media;
namespace CyteRel.Native
{
    internal static class LogoSmileDesigns
    {
        const string LeftSmile = "M21,39 C25,42 31,43 37,38 C36,44 32,47 28,46 C24,46 22,43 21,39 Z";
        const string RightSmile = "M61,34 C66,38 73,38 78,32 C77,39 73,42 69,42 C65,42 62,39 61,34 Z";
        /// <summary>
        /// The F0 prefix selects the even-odd fill rule, so the two small circles (radius 2.3, e.g.
        /// centred at 20.5,33.3) and the closing smile subpath are punched out of the tooth outline
        /// as holes.
        /// </summary>
        const string LeftTooth = "F0 M27,22 C20,17 12,16 7,22 C0,30 4,43 9,53 C13,62 11,77 15,84 C20,91 23,80 26,70 C28,65 30,64 32,70 C35,80 36,87 40,85 C46,82 43,70 48,59 C51,52 57,43 55,33 C54,24 49,18 42,18 C36,17 33,21 27,22 Z M20.5,31 A2.3,2.3 0 1 1 20.5,35.6 A2.3,2.3 0 1 1 20.5,31 Z M36,31 A2.3,2.3 0 1 1 36,35.6 A2.3,2.3 0 1 1 36,31 Z M21,39 C25,42 31,43 37,38 C36,44 32,47 28,46 C24,46 22,43 21,39 Z";
        const string RightTooth = "F0 M72,17 C66,16 62,11 55,14 C47,16 44,24 46,34 C47,44 52,50 54,59 C57,68 53,80 59,84 C64,87 66,73 69,67 C71,62 74,62 76,68 C78,76 79,86 84,84 C90,80 88,65 91,55 C94,44 100,33 96,23 C92,11 82,10 72,17 Z M62,27 A2.3,2.3 0 1 1 62,31.6 A2.3,2.3 0 1 1 62,27 Z M77.5,27 A2.3,2.3 0 1 1 77.5,31.6 A2.3,2.3 0 1 1 77.5,27 Z M61,34 C66,38 73,38 78,32 C77,39 73,42 69,42 C65,42 62,39 61,34 Z";
        const string LeftArm = "M12,50 C20,58 28,61 39,60 C49,60 59,54 65,48";
        const string RightArm = "M88,44 C86,53 78,62 67,65 C56,68 44,66 36,61";
        const string SmileMolar = "M49,15 C37,11 26,4 16,11 C5,19 8,34 13,47 C18,57 20,62 21,74 C22,86 23,93 29,94 C36,96 39,84 42,73 C45,62 48,58 51,60 C56,63 58,82 62,90 C65,97 72,94 75,87 C79,78 78,66 83,55 C87,46 93,36 92,24 C91,11 82,5 72,7 C61,9 56,17 44,20";
        const string Smile = "M7,33 C20,40 34,46 49,45 C66,45 78,36 92,25 C86,42 69,56 50,57 C31,58 16,48 7,36 Q5,32 7,33 Z";

        /// <summary>
        /// Removes both 11-wide arm bands from a tooth, so an arm later drawn 6 wide over the same
        /// centre line leaves a (11-6)/2 = 2.5 unit gap of background on each side.
        /// </summary>
        static Geometry Enamel(string path)
        {
            return Exclude(Exclude(Geometry.Parse(path), FrontClearance), BackClearance);
        }

        static Geometry Tilt(string path, double angle, double x, double y)
        {
            // The transform is set on a copy, and freezing it afterwards lets the shared static
            // geometry be reused across drawings.
            Geometry geometry = Geometry.Parse(path).Clone();
            geometry.Transform = new RotateTransform(angle, x, y);
            geometry.Freeze();
            return geometry;
        }

        static Geometry Exclude(Geometry shape, Geometry mask)
        {
            PathGeometry result = Geometry.Combine(shape, mask, GeometryCombineMode.Exclude, null);
            result.Freeze();
            return result;
        }

        static Geometry Stroke(string path, double width)
        {
            // Only the outline of the widened pen matters, so the brush colour has no effect;
            // round caps and joins give the arm bands rounded ends.
            Pen pen = new Pen(Brushes.Black, width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
            PathGeometry result = Geometry.Parse(path).GetWidenedPathGeometry(pen);
            result.Freeze();
            return result;
        }

        internal static bool Recognizes(string key)
        {
            return key == "dents-complices-sourires" || key == "dents-complices" || key == "dent-sourire-fond";
        }

        internal static DrawingGroup Draw(string key, Brush primary, Brush accent)
        {
            DrawingGroup drawing = new DrawingGroup();
            using (DrawingContext o = drawing.Open())
            {
                // The transparent 100×100 rectangle fixes the drawing bounds to the whole frame,
                // so every design scales and aligns the same way whatever its shapes cover.
                o.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, 100, 100));
                // Draw order sets the overlap: in the arm design the back arm is drawn before the
                // front arm, and an unknown key throws instead of returning an empty drawing.
                if (key == "dents-complices-sourires") { o.DrawGeometry(primary, null, LeaningLeft); o.DrawGeometry(accent, null, LeaningRight); }
                else if (key == "dents-complices") { o.DrawGeometry(primary, null, First); o.DrawGeometry(accent, null, Second); o.DrawGeometry(accent, null, BackArm); o.DrawGeometry(primary, null, FrontArm); }
                else if (key == "dent-sourire-fond") { o.DrawGeometry(primary, null, MolarInk); o.DrawGeometry(accent, null, SmileInk); }
                else throw new ArgumentOutOfRangeException("key");
            }
            return drawing;
        }

        /// <summary>
        /// Static initializers run in textual order and later fields read earlier ones (Enamel
        /// needs both clearances, LeaningLeft needs LeaningRight, MolarInk needs SmileInk), so
        /// reordering these lines would feed a still-null field into the geometry calls.
        /// </summary>
        static readonly Geometry FrontArm = Stroke(LeftArm, 6);
        static readonly Geometry FrontClearance = Stroke(LeftArm, 11);
        static readonly Geometry BackClearance = Stroke(RightArm, 11);
        static readonly Geometry First = Enamel(LeftTooth);
        static readonly Geometry Second = Enamel(RightTooth);
        /// <summary>
        /// The back arm loses the front arm's clearance band, so where the arms cross it appears to
        /// pass underneath.
        /// </summary>
        static readonly Geometry BackArm = Exclude(Stroke(RightArm, 6), FrontClearance);
        static readonly Geometry LeaningRight = Tilt(RightTooth, -7, 70, 53);
        /// <summary>
        /// Widening the right tooth's outline with a 3-wide pen and subtracting it cuts a 1.5 unit
        /// gap into the left tooth wherever the two tilted teeth overlap.
        /// </summary>
        static readonly Geometry LeaningLeft = Exclude(Tilt(LeftTooth, 7, 30, 53), LeaningRight.GetWidenedPathGeometry(new Pen(Brushes.Black, 3)));
        static readonly Geometry SmileInk = (Geometry)Geometry.Parse(Smile).GetAsFrozen();
        /// <summary>
        /// The molar line is cut by the filled smile plus a 4-wide band around its outline, leaving
        /// a 2 unit margin between the smile and the molar.
        /// </summary>
        static readonly Geometry MolarInk = Exclude(Stroke(SmileMolar, 4.9), Geometry.Combine(SmileInk, Stroke(Smile, 4), GeometryCombineMode.Union, null));
    }

    internal static class LogoLetterDesigns
    {
        internal static bool Recognizes(string key)
        {
            return key == "type-bicolore" || key == "type-orbite" || key == "type-virgule" || key == "type-virgule-duo" || key == "type-empreinte";
        }

        static Geometry Path(string path) { Geometry g = Geometry.Parse(path); g.Freeze(); return g; }
        static Pen Stroke(Brush ink, double thickness) { return new Pen(ink, thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }; }

        /// <summary>
        /// Ornament paths are in a local frame whose origin Word places at one end of the lettering
        /// and scales to the text height.
        /// </summary>
        static readonly Geometry Orbit = Path("M29,53 C5,67 -19,65 -20,49 C-21,29 3,4 30,-9 C43,-15 55,-16 63,-12");
        static readonly Geometry Quill = Path("M-1,26 C10,24 17,16 18,8 C18,4 16,3 13,1 C10,-2 12,-7 17,-9 C24,-12 31,-6 30,2 C28,14 14,25 -1,29 Z");
        static readonly Geometry[] Ridges = { Path("M-28,36 C-28,16 -21,-3 1,-13"), Path("M-20,40 C-20,22 -16,6 3,-5"), Path("M-12,43 C-11,30 -10,17 5,6"), Path("M-3,43 C-2,34 0,27 7,21") };

        /// <summary>
        /// Returns the index of the first non-space character that follows a space, e.g. "Dr
        /// Martin" gives 3; starting at 1 and stopping before the last character keeps value[i + 1]
        /// in range, and one word or empty text gives -1.
        /// </summary>
        static int SecondWord(string value)
        {
            for (int i = 1; i < value.Length - 1; i++)
                if (char.IsWhiteSpace(value[i]) && !char.IsWhiteSpace(value[i + 1])) return i + 1;
            return -1;
        }

        static void SetTwoInks(FormattedText lettering, string text, Color primary, Color accent, bool initials)
        {
            int index = SecondWord(text);
            // For initials with no space, the split falls after the first text element (grapheme),
            // so "AB" colours B; a single-element string keeps index -1.
            if (initials && index < 0) { int first = System.Globalization.StringInfo.GetNextTextElement(text).Length; if (first < text.Length) index = first; }
            // From the split to the end the text is accent and bold.
            if (index > 0) { lettering.SetForegroundBrush(new SolidColorBrush(accent), index, text.Length - index); lettering.SetFontWeight(FontWeights.Bold, index, text.Length - index); }
            else
            {
                // With no split, both gradient stops sit at .52, giving a hard diagonal edge
                // across the text's box: primary on one side, accent on the other.
                LinearGradientBrush ink = new LinearGradientBrush(); ink.StartPoint = new Point(.19, .12); ink.EndPoint = new Point(.83, .87); ink.GradientStops.Add(new GradientStop(primary, .52)); ink.GradientStops.Add(new GradientStop(accent, .52)); lettering.SetForegroundBrush(ink);
            }
        }

        static DrawingGroup Word(LogoModel model, string text, Color primary, Color accent, bool compact)
        {
            SolidColorBrush primaryBrush = new SolidColorBrush(primary), accentBrush = new SolidColorBrush(accent);
            Typeface typeface = new Typeface(new FontFamily(model.Font), model.Style, model.Weight, FontStretches.Normal);
            Action<FormattedText> ink = null;
            // The ink callback lets Lettering apply per-character styling to the FormattedText it
            // builds; only the two-colour and fingerprint keys use it.
            if (model.Key == "type-bicolore") ink = delegate(FormattedText formatted) { SetTwoInks(formatted, text, primary, accent, compact); };
            if (model.Key == "type-empreinte") ink = delegate(FormattedText formatted) { formatted.SetFontWeight(FontWeights.ExtraBold, 0, System.Globalization.StringInfo.GetNextTextElement(text).Length); };
            DrawingGroup lettering = LogoArtwork.Lettering(text, typeface, compact ? 61 : 47, compact ? 94 : 350, compact ? 65 : 75, primaryBrush, true, true, ink);
            DrawingGroup drawing = new DrawingGroup();
            using (DrawingContext o = drawing.Open())
            {
                // Returning inside the using block still closes the context, so empty text yields
                // an empty drawing with no ornament.
                if (lettering.Bounds.IsEmpty) return drawing;
                bool rtl = LogoArtwork.Direction(text) == FlowDirection.RightToLeft;
                bool remainder = model.Key == "type-virgule" || model.Key == "type-virgule-duo";
                if (model.Key == "type-virgule-duo") LogoClinicians.DrawVirguleTeam(o, lettering.Bounds, primaryBrush, accentBrush, compact);
                // Comparing the two flags picks the ornament's edge: left-to-right puts the orbit
                // or ridges at x=0 and the quill at the right edge, and right-to-left swaps both.
                double anchor = remainder == rtl ? 0 : lettering.Bounds.Width;
                // Ornament size follows the text height, clamped: height 24 gives .5, height 60
                // gives 1.25, capped to 1.22.
                double scale = Math.Min(1.22, Math.Max(.49, lettering.Bounds.Height / 48.0));
                // A negative x scale mirrors the ornament for right-to-left text around the chosen
                // anchor.
                o.PushTransform(new MatrixTransform(rtl ? -scale : scale, 0, 0, scale, anchor, 0));
                switch (model.Key)
                {
                    case "type-orbite": o.DrawGeometry(null, Stroke(accentBrush, compact ? 4.8 : 2.7), Orbit); o.DrawEllipse(accentBrush, null, new Point(31, -9.5), compact ? 6.3 : 4.5, compact ? 6.3 : 4.5); break;
                    case "type-virgule": case "type-virgule-duo": o.PushTransform(new TranslateTransform(2, 29)); o.DrawGeometry(accentBrush, null, Quill); o.Pop(); break;
                    // Only the third ridge (index 2) uses the primary brush; compact marks get
                    // thicker strokes so they stay visible at small size.
                    case "type-empreinte": for (int ridge = 0; ridge < Ridges.Length; ridge++) o.DrawGeometry(null, Stroke(ridge == 2 ? primaryBrush : accentBrush, compact ? 4.7 : 3), Ridges[ridge]); break;
                }
                // The ornament transform is popped before the lettering is drawn, so the text
                // keeps its own coordinates and lies on top of the ornament.
                o.Pop(); o.DrawDrawing(lettering);
            }
            return drawing;
        }

        internal static DrawingImage Mark(LogoModel model, string name, Color primary, Color accent)
        {
            string source = string.IsNullOrWhiteSpace(name) ? "Cabinet dentaire" : name.Trim();
            // Initials are joined into one string and laid out in compact mode, where SetTwoInks
            // may split them by text element.
            string initials = string.Concat(LogoWordmarks.Initials(source));
            DrawingGroup drawing = Word(model, initials, primary, accent, true);
            return LogoWordmarks.Finish(drawing, LogoArtwork.Backdrop(primary), true);
        }

        internal static DrawingImage Preview(LogoModel model, string name, string subtitle, Color primary, Color accent)
        {
            string text = string.IsNullOrWhiteSpace(name) ? "Nom du cabinet" : name.Trim();
            DrawingGroup group = Word(model, text, primary, accent, false);
            // A blank or null subtitle produces empty bounds, and the block below then places
            // nothing.
            DrawingGroup sub = LogoArtwork.Lettering((subtitle ?? "").Trim(), new Typeface("Segoe UI"), 15, 305, 37, new SolidColorBrush(primary), true, true, null);
            DrawingGroup mark = new DrawingGroup();
            using (DrawingContext o = mark.Open())
            {
                o.DrawDrawing(group);
                if (!sub.Bounds.IsEmpty)
                {
                    Rect bounds = group.Bounds;
                    bool centered = model.Key == "type-bicolore" || model.Key == "type-virgule" || model.Key == "type-virgule-duo";
                    // The subtitle goes 7 units under the name, right-aligned for right-to-left
                    // names, left-aligned otherwise, and centred for the centred keys: a 300-wide
                    // name at 0 with a 100-wide subtitle gives x = 100.
                    double x = LogoArtwork.Direction(text) == FlowDirection.RightToLeft ? bounds.Right - sub.Bounds.Width : bounds.Left;
                    if (centered) x = bounds.Left + (bounds.Width - sub.Bounds.Width) / 2;
                    o.PushTransform(new TranslateTransform(x, bounds.Bottom + 7)); o.DrawDrawing(sub); o.Pop();
                }
            }
            return LogoWordmarks.Finish(mark, LogoArtwork.Backdrop(primary), false);
        }
    }
}
