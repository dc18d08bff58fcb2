// Stand-in for Windows.Data.Pdf (WinRT), which is a renderer: it counts the pages of the document and
// reads each page's MediaBox, but renders every page as a blank white PNG of the requested size.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Data.Pdf
{
    public sealed class PdfPageRenderOptions
    {
        public uint DestinationWidth { get; set; }
        public uint DestinationHeight { get; set; }
    }

    public sealed class PdfDocument
    {
        private readonly Foundation.Size[] pages;

        private PdfDocument(Foundation.Size[] pages) { this.pages = pages; }

        public uint PageCount { get { return (uint)pages.Length; } }

        /// <summary>
        /// Parsing finishes before this returns, unlike the real loader, which runs asynchronously.
        /// </summary>
        public static Completed<PdfDocument> LoadFromStreamAsync(InMemoryRandomAccessStream input)
        {
            return new Completed<PdfDocument>(() =>
            {
                var text = Encoding.GetEncoding(28591).GetString(input.Data.ToArray());
                if (!text.StartsWith("%PDF-", StringComparison.Ordinal)) throw new ArgumentException("Not a PDF document.");
                var found = Regex.Matches(text, @"/Type\s*/Page(?![a-zA-Z])");
                if (found.Count == 0) throw new ArgumentException("The document has no page.");
                var boxes = Regex.Matches(text, @"/MediaBox\s*\[\s*([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)\s*\]");
                var size = new Foundation.Size(595, 842);
                if (boxes.Count > 0)
                {
                    Func<int, double> at = i => double.Parse(boxes[0].Groups[i].Value, CultureInfo.InvariantCulture);
                    // Every page takes the size of the first MediaBox in the file, or 595 by 842
                    // when none is found, whereas the real renderer sizes each page from its own
                    // boxes.
                    size = new Foundation.Size(Math.Abs(at(3) - at(1)), Math.Abs(at(4) - at(2)));
                }
                var pages = new Foundation.Size[found.Count];
                for (var i = 0; i < pages.Length; i++) pages[i] = size;
                return new PdfDocument(pages);
            });
        }

        public PdfPage GetPage(uint index) { return new PdfPage(pages[index]); }
    }

    public sealed class PdfPage : IDisposable
    {
        internal PdfPage(Foundation.Size size) { Size = size; }

        public Foundation.Size Size { get; private set; }

        public Completed<bool> RenderToStreamAsync(InMemoryRandomAccessStream output, PdfPageRenderOptions options)
        {
            return new Completed<bool>(() =>
            {
                using (var bitmap = new Bitmap((int)options.DestinationWidth, (int)options.DestinationHeight))
                {
                    using (var graphics = Graphics.FromImage(bitmap)) graphics.Clear(Color.White);
                    output.Data.SetLength(0);
                    bitmap.Save(output.Data, ImageFormat.Png);
                }
                return true;
            });
        }

        public void Dispose() { }
    }
}
