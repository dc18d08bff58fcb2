/*
 * Builds a frozen DrawingImage of a logo for the login screen from the drawing produced by
 * LogoArtwork.Preview. It works on a clone, so the preview's drawing is left untouched. The first
 * child's fill is made transparent. For the "email-entrelacs" model, the first sharp-cornered
 * opaque rectangle becomes a hole through everything drawn before it.
 */
using System.Windows;
using System.Windows.Media;

namespace CyteRel.Native
{
    internal static class LoginLogoArtwork
    {
        internal static DrawingImage Create(LogoModel model, string title, string subtitle, Color primary, Color accent)
        {
            // Assumes the preview drawing is a DrawingGroup whose first child is a
            // GeometryDrawing.
            var artwork = (DrawingGroup)LogoArtwork.Preview(model, title, subtitle, primary, accent).Drawing;
            var group = artwork.Clone();
            ((GeometryDrawing)group.Children[0]).Brush = Brushes.Transparent;
            if (model.Key == "email-entrelacs") CutEnamelBand(group);
            var image = new DrawingImage(group);
            // Freezing makes the image immutable and usable across threads.
            image.Freeze();
            return image;
        }

        /// <summary>
        /// Searches depth first. Nested groups are processed in turn, and within one group the
        /// first qualifying rectangle other than index 0 ends the search at that level.
        /// </summary>
        private static void CutEnamelBand(DrawingGroup group)
        {
            for (int i = 0; i < group.Children.Count; i++)
            {
                var child = group.Children[i];
                var nested = child as DrawingGroup;
                if (nested != null)
                {
                    CutEnamelBand(nested);
                    continue;
                }
                var area = child as GeometryDrawing;
                var rectangle = area == null ? null : area.Geometry as RectangleGeometry;
                var brush = area == null ? null : area.Brush as SolidColorBrush;
                if (i == 0 || rectangle == null || rectangle.RadiusX != 0 || brush == null) continue;
                if (brush.Color.A != 255) continue;

                var content = new DrawingGroup();
                for (int j = 0; j < i; j++)
                {
                    content.Children.Add(group.Children[0]);
                    group.Children.RemoveAt(0);
                }
                Rect bounds = content.Bounds;
                // The outer clip is enlarged by 2 on each side so the edges of the content survive
                // the clip and only the rectangle's area is cut away.
                bounds.Inflate(2, 2);
                content.ClipGeometry = new CombinedGeometry(
                    GeometryCombineMode.Exclude,
                    new RectangleGeometry(bounds),
                    rectangle);
                group.Children[0] = content;
                break;
            }
        }
    }
}
