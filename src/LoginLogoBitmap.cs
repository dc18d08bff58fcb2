/*
 * Prepares an uploaded logo bitmap and judges which surface suits it. Prepare first scales the
 * image so its longest side is at most 1024 and reads it as BGRA bytes. If the image is fully
 * opaque with a white border, it flood-fills the white from the edges to transparent. It then
 * crops to the visible pixels plus a margin and freezes the result. PrefersLightSurface samples a
 * 64-pixel copy and compares alpha-weighted dark and light coverage. The file also defines
 * WorkspaceLink, a Button with a boolean IsCurrent dependency property that defaults to false.
 */
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CyteRel.Native
{
    public sealed class WorkspaceLink : System.Windows.Controls.Button
    {
        public static readonly System.Windows.DependencyProperty IsCurrentProperty =
            System.Windows.DependencyProperty.Register("IsCurrent", typeof(bool), typeof(WorkspaceLink),
                new System.Windows.PropertyMetadata(false));

        public bool IsCurrent
        {
            get { return (bool)GetValue(IsCurrentProperty); }
            set { SetValue(IsCurrentProperty, value); }
        }
    }

    internal static class LoginLogoBitmap
    {
        private const int MaxSide = 1024;

        internal static BitmapSource Prepare(BitmapSource source)
        {
            // Returns null for a missing or zero-sized source.
            if (source == null || source.PixelWidth < 1 || source.PixelHeight < 1) return null;
            source = Fit(source, MaxSide);

            int width = source.PixelWidth, height = source.PixelHeight;
            int stride = width * 4;
            byte[] pixels = new byte[stride * height];
            // The stride is width × 4 because Bgra32 stores B, G, R, A for each pixel.
            Bgra(source).CopyPixels(pixels, stride, 0);

            bool opaque = true;
            // The scan stops at the first alpha byte below 255.
            for (int i = 3; i < pixels.Length && opaque; i += 4) opaque = pixels[i] == 255;
            if (opaque)
            {
                // An opaque image without a white frame is returned only resized, never cropped.
                if (!HasWhiteFrame(pixels, width, height)) return source;
                RemoveWhiteBackground(pixels, width, height);
            }

            // The bounds start inverted, so right < left afterwards means no visible pixel was
            // found.
            int left = width, right = -1, top = height, bottom = -1;
            for (int y = 0; y < height; y++)
            {
                int p = y * stride + 3;
                for (int x = 0; x < width; x++, p += 4)
                {
                    if (pixels[p] == 0) continue;
                    left = System.Math.Min(left, x);
                    right = System.Math.Max(right, x);
                    top = System.Math.Min(top, y);
                    // Rows are scanned top-down, so the latest visible row is the bottom.
                    bottom = y;
                }
            }

            if (right < left) return null;
            // The margin is 1/40 of the larger content side, at least 1. Content 400×200 gets 10
            // px; content 30×30 gets 0, raised to 1.
            int margin = System.Math.Max(1, System.Math.Max(right - left + 1, bottom - top + 1) / 40);
            left = System.Math.Max(0, left - margin);
            right = System.Math.Min(width - 1, right + margin);
            top = System.Math.Max(0, top - margin);
            bottom = System.Math.Min(height - 1, bottom + margin);

            int preparedWidth = right - left + 1;
            int preparedHeight = bottom - top + 1;
            // After white removal the pixels differ from the source, so an opaque image is always
            // rebuilt even when nothing is cropped.
            if (!opaque && preparedWidth == width && preparedHeight == height) return source;

            var prepared = new WriteableBitmap(preparedWidth, preparedHeight, 96, 96, PixelFormats.Bgra32, null);
            // The offset selects the crop's top-left pixel, and the full-width stride steps
            // between rows of the original buffer.
            prepared.WritePixels(new System.Windows.Int32Rect(0, 0, preparedWidth, preparedHeight),
                pixels, stride, top * stride + left * 4);
            prepared.Freeze();
            return prepared;
        }

        /// <summary>
        /// Returns true when dark pixels outweigh light ones. It returns false for null input and
        /// for a tie.
        /// </summary>
        internal static bool PrefersLightSurface(BitmapSource prepared)
        {
            if (prepared == null) return false;
            BitmapSource sample = Fit(prepared, 64);
            int stride = sample.PixelWidth * 4;
            byte[] pixels = new byte[stride * sample.PixelHeight];
            Bgra(sample).CopyPixels(pixels, stride, 0);

            int darkCoverage = 0;
            int lightCoverage = 0;
            for (int i = 0; i < pixels.Length; i += 4)
            {
                int alpha = pixels[i + 3];
                if (alpha == 0) continue;
                // Relative luminance uses the Rec. 709 weights on linearised sRGB channels. Each
                // pixel counts by its alpha, so a half-transparent pixel weighs about half.
                double luminance = 0.2126 * Linear(pixels[i + 2]) + 0.7152 * Linear(pixels[i + 1]) + 0.0722 * Linear(pixels[i]);
                if (luminance < 0.21) darkCoverage += alpha;
                else lightCoverage += alpha;
            }
            return darkCoverage > lightCoverage;
        }

        /// <summary>
        /// Each axis gets its scale from a rounded target size, so the result has whole dimensions.
        /// For example, 2000×500 into 1024 gives 1024×256. A 5000×2 image would round its height to
        /// 0, which is raised to 1.
        /// </summary>
        private static BitmapSource Fit(BitmapSource source, int side)
        {
            int longestSide = System.Math.Max(source.PixelWidth, source.PixelHeight);
            if (longestSide <= side) return source;
            double scale = (double)side / longestSide;
            return new TransformedBitmap(source, new ScaleTransform(
                System.Math.Max(1, System.Math.Round(source.PixelWidth * scale)) / source.PixelWidth,
                System.Math.Max(1, System.Math.Round(source.PixelHeight * scale)) / source.PixelHeight));
        }

        private static BitmapSource Bgra(BitmapSource source)
        {
            return source.Format == PixelFormats.Bgra32
                ? source : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        }

        /// <summary>
        /// Decodes the sRGB transfer curve to linear light.
        /// </summary>
        private static double Linear(byte channel)
        {
            double value = channel / 255.0;
            return value <= 0.04045 ? value / 12.92 : System.Math.Pow((value + 0.055) / 1.055, 2.4);
        }

        private static bool IsWhite(byte[] pixels, int index)
        {
            // The index counts pixels, not bytes. In the lines below, high holds the smallest
            // channel and low the largest. A pixel counts as white when every channel is at least
            // 248 and they differ by at most 4; for example, (249, 252, 250) qualifies.
            int p = index * 4, b = pixels[p], g = pixels[p + 1], r = pixels[p + 2];
            int high = System.Math.Min(r, System.Math.Min(g, b));
            int low = System.Math.Max(r, System.Math.Max(g, b));
            return high >= 248 && low - high <= 4;
        }

        /// <summary>
        /// All four corners must be white and each edge at least 95% white.
        /// </summary>
        private static bool HasWhiteFrame(byte[] pixels, int width, int height)
        {
            int bottomRow = (height - 1) * width;
            return IsWhite(pixels, 0) && IsWhite(pixels, width - 1) &&
                IsWhite(pixels, bottomRow) && IsWhite(pixels, bottomRow + width - 1) &&
                WhiteEdge(pixels, 0, 1, width) && WhiteEdge(pixels, bottomRow, 1, width) &&
                WhiteEdge(pixels, 0, width, height) && WhiteEdge(pixels, width - 1, width, height);
        }

        private static bool WhiteEdge(byte[] pixels, int start, int step, int length)
        {
            int whiteCount = 0;
            for (int i = 0; i < length; i++) if (IsWhite(pixels, start + i * step)) whiteCount++;
            // Integer form of the 95% test; an edge of 100 pixels needs 95 white ones.
            return whiteCount * 100 >= length * 95;
        }

        private static void EnqueueWhite(byte[] pixels, int index, Queue<int> queue)
        {
            int p = index * 4 + 3;
            // Clearing alpha on enqueue marks the pixel as visited, so each pixel enters the queue
            // at most once.
            if (pixels[p] == 0 || !IsWhite(pixels, index)) return;
            pixels[p] = 0;
            queue.Enqueue(index);
        }

        /// <summary>
        /// A 4-connected breadth-first fill seeded from every border pixel, so only white connected
        /// to the edge becomes transparent. White fully enclosed by the logo stays.
        /// </summary>
        private static void RemoveWhiteBackground(byte[] pixels, int width, int height)
        {
            var queue = new Queue<int>();
            int bottomRow = (height - 1) * width;
            for (int x = 0; x < width; x++)
            {
                EnqueueWhite(pixels, x, queue);
                EnqueueWhite(pixels, bottomRow + x, queue);
            }
            // y walks the starting pixel index of each interior row, seeding its first and last
            // columns.
            for (int y = width; y < bottomRow; y += width)
            {
                EnqueueWhite(pixels, y, queue);
                EnqueueWhite(pixels, y + width - 1, queue);
            }
            while (queue.Count > 0)
            {
                int index = queue.Dequeue();
                int x = index % width;
                if (x > 0) EnqueueWhite(pixels, index - 1, queue);
                if (x + 1 < width) EnqueueWhite(pixels, index + 1, queue);
                if (index >= width) EnqueueWhite(pixels, index - width, queue);
                // An index below bottomRow is not in the last row, so a pixel below it exists.
                if (index < bottomRow) EnqueueWhite(pixels, index + width, queue);
            }
        }
    }
}
