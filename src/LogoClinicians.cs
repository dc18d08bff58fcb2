/*
 * Builds clinician artwork from fixed path markup that is parsed once into frozen static
 * geometries. Offering composes a single figure on a 100 by 100 grid and returns it as a
 * DrawingGroup. DrawVirguleTeam draws two crossed-arm figures straight into a caller's
 * DrawingContext, sized and placed from a foreground rectangle. The only shared state is the
 * immutable geometries; Outline makes a fresh Pen for every stroke.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace CyteRel.Native;

internal static class LogoClinicians
{
    /// <summary>
    /// Offering's shapes use a 0–100 space, matching the transparent square Offering draws first.
    /// </summary>
    private static readonly Geometry Profile = Shape(
        "M23,22 C23,14 28,10 35,11 C43,11 47,16 46,23 L48.7,27 Q49.4,28.8 46.8,29.2 L45.5,29.5 C44.5,36.8 41.6,39.2 36.1,38.6 L35.7,43.4 M24.4,29.5 C23.9,35 26.7,37.7 27,39 L25,43");
    private static readonly Geometry ShortHair = Shape(
        "M17.7,25 C14.7,18 17.5,10.8 24.1,8.3 C25.9,4.2 31.1,4.6 35.6,6.1 C40.2,7.8 44.8,7.4 47.2,6.2 C49,12.6 45.1,16.1 40.3,16.7 C36,17.4 32.7,15.7 30.5,16.3 C28.8,16.9 28.7,21.6 25.4,23.3 C23,21.8 20.4,22.9 21.5,26.1 C22.2,28 23.8,29.4 25.4,29.6 L24.4,34.9 C20.7,33.4 18.4,29.9 17.7,25 Z");
    private static readonly Geometry TiedHair = Shape(
        "M17.2,18.9 C19.4,9.1 26.4,5.2 34.1,6.1 C41.1,6.7 46.8,10.7 47.4,16.7 C42,16.8 38.6,14.5 36.1,12.7 C33.2,17.8 28.4,20.9 24.2,22.9 C21.5,21.9 20.2,24 21.6,26.6 C22.2,28 23.8,29.1 25.2,29.2 L24.1,36.3 C20.3,35.3 17.8,32.5 16.4,29.7 C12.1,32.4 7,29.5 7.2,24.8 C7.3,20 12.8,17.2 17.2,18.9 Z");
    private static readonly Geometry OfferingScrubs = Shape(
        "M23,40.8 L32.8,51.6 L37.3,41.3 Q44,42.1 48.8,46.3 Q52,49.1 54,53.2 L59.5,62 L51.3,68.8 L45.2,60.6 L48,76.9 L45.6,90.4 Q29.3,94.7 10,89.2 L13.5,64.9 L7.1,63.3 L11.6,50.4 Q14,44.5 23,40.8 Z");
    private static readonly Geometry Collar = Shape(
        "M22.4,43.9 L30.5,54.8 Q32.3,57.2 33.6,54.3 L38.9,43.9");
    private static readonly Geometry Sleeve = Shape(
        "M9.3,62.1 L17.6,64.3 M45.1,58 L49.8,65.2");
    private static readonly Geometry Pocket = Shape(
        "M30.7,62.5 L40,62.1 L40.3,68.4 L36,70.6 L31.1,68.6 Z M37.8,59.4 L37.9,63.8");
    private static readonly Geometry LowerArm = Shape(
        "M8.3,66.2 L14.5,67.7 L12.3,81.2 L11.6,87.1 L8.8,86.4 Q5.6,85.7 6.1,81.7 Z");
    private static readonly Geometry OfferedPalm = Shape(
        "M53.7,69.4 L59.8,64.2 L68.8,60 Q71.8,58.7 73.8,55.3 L76.2,51.8 C77.3,50.2 79.4,51.3 79,53.3 L77.6,57.7 Q81.5,57.2 85.4,55.4 L92.1,51.5 C94.5,50.2 96.3,52.3 94.2,54.4 L87.8,60.3 Q83.8,64 77.4,65.7 L62,73.2 Q57.1,75.4 53.7,69.4 Z");
    private static readonly Geometry Crown = Shape(
        "M74,21.1 C69.5,18.2 64.6,17.3 61.6,20.6 C57.7,25 61.5,31.5 63,36 C64.7,40.5 63.7,47.6 67.6,48.3 C71.4,48.8 70.6,38.3 74.1,37.6 C77.1,36.9 77.6,47.4 81,47.7 C84.7,47.9 84.9,39.7 86.1,35.4 C87.4,30.6 92.1,25.9 89.4,21.3 C87.3,17.5 83.1,17.6 78.6,19.9 Q75.4,21.6 72.2,20.5");
    private static readonly Geometry Enamel = Shape("M63.7,24.2 Q66.4,21.2 70.8,23.5");
    /// <summary>
    /// Team shapes use their own local space, which DrawVirguleTeam scales by teamSize / 94.
    /// TeamShortHair dips to y = -1.7, slightly above the origin.
    /// </summary>
    private static readonly Geometry TeamFace = Shape(
        "M14.4,14.1 C14.3,6.6 18.4,4 24,4 C30.3,4 34.1,8.3 33.5,15.3 L32.6,18.8 C31.5,23.6 27.2,27 24,27 C20.2,27 16.8,23.5 15.4,19 Z");
    private static readonly Geometry TeamShortHair = Shape(
        "M13.2,15.8 C11.5,12.6 12.2,7.6 14.4,5 Q14.2,2 18.5,2 C22.9,-1.7 27.6,1.4 30.1,1.8 L34.5,1.4 C35.5,4.7 34.3,6.5 33,7.1 C34.3,9.3 34.9,12.9 33.1,16.3 L30.4,10.3 Q25.7,10 21.9,7.3 Q19,10.3 16.1,10.8 L15.1,17.2 Z");
    private static readonly Geometry TeamTiedHair = Shape(
        "M12.7,13.7 C12.8,6.3 17.6,1.4 24,1.7 C30.1,1.8 34.6,5.6 35,11.9 L35.8,19.2 C40.8,21.3 38,29.1 31.7,28.6 L29.8,25.7 Q33.5,19.7 31.9,12.6 Q26.1,11.2 22.7,6.7 Q19.5,11.8 15.7,13.3 L15.6,20.2 C14.2,22.1 11.9,21.5 12,19.2 Z");
    private static readonly Geometry Uniform = Shape(
        "M17.4,27.8 L24.1,35.8 L30.2,27.8 C34.2,29.2 38.8,30.4 41,33.5 Q44,38.2 45.4,44.8 L39.1,48.4 L35.1,42.2 L38.9,57 L38,64.8 Q24,68.8 8.6,65.1 L9.2,53.2 L12.1,42.1 L8.4,47.9 L2.2,44.4 Q4.1,36.1 7.9,32.9 Q10.8,30.5 17.4,27.8 Z");
    private static readonly Geometry UnderArm = Shape(
        "M3.3,46 L8.2,49.9 L12.1,53.8 L29.9,48.3 Q33,47.9 34.2,49.9 Q35.1,51.5 32.7,52.8 L13.4,59.6 Q9.6,60.6 7.3,57.7 L2.8,50.3 Q1.6,48 3.3,46 Z");
    private static readonly Geometry OverArm = Shape(
        "M44.4,46.9 Q46.1,48 45.5,50.2 L41.4,56.7 Q39,61.5 34.7,59.6 L16.4,51.5 L12.9,49.8 Q10.3,48.2 12.7,46.9 Q14.2,46 16.9,47 L23.6,48.7 L35.6,52.9 L39.3,49.6 Z");
    private static readonly Geometry FoldGap = Shape(
        "M13.3,48.7 L34.9,57.9 Q38.2,59.3 40.3,56.3");
    private static readonly Geometry Cuff = Shape(
        "M33.2,52 L31.4,55.5");
    private static readonly Geometry TeamCollar = Shape(
        "M17.5,31.3 L23.7,39.2 L30.1,31");

    /// <summary>
    /// Freezing makes each geometry read-only, so every drawing can reuse it without change
    /// tracking. Malformed markup throws during static initialization, and that surfaces as a
    /// TypeInitializationException on first use of the class.
    /// </summary>
    private static Geometry Shape(string path)
    {
        var geometry = Geometry.Parse(path);
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// Round caps and joins soften the ends of open strokes such as Collar, Sleeve and Cuff.
    /// </summary>
    private static Pen Outline(Brush ink, double width) => new(ink, width)
    {
        StartLineCap = PenLineCap.Round,
        EndLineCap = PenLineCap.Round,
        LineJoin = PenLineJoin.Round
    };

    /// <summary>
    /// Draw order is stacking order: later shapes cover earlier ones. The female flag only chooses
    /// between the two hair shapes.
    /// </summary>
    internal static DrawingGroup Offering(Brush primary, Brush accent, bool female)
    {
        var group = new DrawingGroup();
        // Disposing the context closes it, which commits the recorded drawing into the group
        // before the caller uses it.
        using var draw = group.Open();
        // The invisible square pins the drawing's bounds to the full 0–100 grid, so the figure
        // keeps its position when the group is stretched to fit.
        draw.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, 100, 100));
        draw.DrawGeometry(null, Outline(primary, 2.3), Profile);
        draw.DrawGeometry(primary, null, female ? TiedHair : ShortHair);
        draw.DrawGeometry(primary, null, OfferingScrubs);
        draw.DrawGeometry(primary, null, LowerArm);
        draw.DrawGeometry(null, Outline(accent, 2.1), Collar);
        draw.DrawGeometry(null, Outline(accent, 1.6), Sleeve);
        draw.DrawGeometry(null, Outline(accent, 1.3), Pocket);
        // The palm comes after the sleeve and pocket strokes, so it covers them where they
        // overlap.
        draw.DrawGeometry(primary, null, OfferedPalm);
        draw.DrawGeometry(null, Outline(accent, 3.6), Crown);
        draw.DrawGeometry(null, Outline(accent, 1.7), Enamel);
        return group;
    }

     /// <summary>
     /// Draws one figure in team-local units: ink for face, hair, uniform and fold line, and trim
     /// for collar and arms. Compact thickens every stroke, for example the face outline from 1.9
     /// to 2.5, and leaves out Cuff.
     /// </summary>
     private static void CrossedArms(DrawingContext draw, Brush ink, Brush trim, bool female, bool compact)
     {
         draw.DrawGeometry(null, Outline(ink, compact ? 2.5 : 1.9), TeamFace);
         draw.DrawGeometry(ink, null, female ? TeamTiedHair : TeamShortHair);
         draw.DrawGeometry(ink, null, Uniform);
         draw.DrawGeometry(null, Outline(trim, compact ? 2.4 : 1.7), TeamCollar);
         // UnderArm goes down before OverArm, and the FoldGap stroke afterwards separates the two
         // arms in ink.
         draw.DrawGeometry(trim, null, UnderArm);
         draw.DrawGeometry(trim, null, OverArm);
         draw.DrawGeometry(null, Outline(ink, compact ? 2.2 : 1.7), FoldGap);
         if (!compact) draw.DrawGeometry(null, Outline(ink, 1.5), Cuff);
     }

     /// <summary>
     /// Two standing clinicians with crossed arms, drawn behind and above the foreground bounds.
     /// </summary>
     internal static void DrawVirguleTeam(
         DrawingContext draw, Rect foregroundBounds, Brush primary, Brush accent, bool compact)
     {
         // An empty Rect has infinite coordinates, which would produce an unusable transform, so
         // nothing is drawn.
         if (foregroundBounds.IsEmpty) return;
         // Size follows bounds height, clamped. For example, height 40 gives compact 80 (within
         // 60–105) and non-compact 106 (within 62–121); height 10 gives 62 for non-compact.
         var teamSize = compact
             ? Math.Min(105, Math.Max(60, foregroundBounds.Height * 2))
             : Math.Min(121, Math.Max(62, foregroundBounds.Height * 2.65));
        // For example, teamSize 106 gives a scale of about 1.128.
        var scale = teamSize / 94;
         // Centers teamSize horizontally. For example, left 0 and width 200 with teamSize 106
         // gives 47.
         var left = foregroundBounds.Left + (foregroundBounds.Width - teamSize) / 2;
         // Lifts the team 65 scaled units and then lowers it by 17% of the height. For example,
         // top 100, height 40 and scale 1.128 give 100 - 73.3 + 6.8 ≈ 33.5.
         var top = foregroundBounds.Top - 65 * scale + foregroundBounds.Height * 0.17;
         draw.PushTransform(new MatrixTransform(scale, 0, 0, scale, left, top));
        // One opacity layer covers both figures, so each is translucent while the shapes inside a
        // figure still stack normally.
        draw.PushOpacity(compact ? 0.77 : 0.65);
         // The first figure uses tied hair with primary ink and sits 4 units lower.
         draw.PushTransform(new TranslateTransform(0, 4));
         CrossedArms(draw, primary, accent, true, compact);
         draw.Pop();
         // The second figure sits 46 units to the right with the colours swapped.
         draw.PushTransform(new TranslateTransform(46, 0));
         CrossedArms(draw, accent, primary, false, compact);
         draw.Pop();
         // Pops the opacity and then the outer matrix, so the four pushes are matched by four pops
         // and the caller's context is left as it was.
         draw.Pop();
         draw.Pop();
     }
}
