/*
 * Rasterises each page of a FlowDocument and wraps the images in a minimal PDF 1.4 file, returned
 * as a rewound MemoryStream. Each page is paginated at the flow's page size, painted over white,
 * rendered to a 144-dpi bitmap, JPEG-encoded, and embedded as a DCTDecode image XObject drawn by a
 * one-line content stream. obj records each object's byte offset as it is written, and those
 * offsets become the cross-reference table, so objects must be emitted in id order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CyteRel.Native
{
    internal static class NativeRecordPdf
    {
        internal static MemoryStream Create(FlowDocument flow)
        {
            DocumentPaginator paginator = ((IDocumentPaginatorSource)flow).DocumentPaginator;
            paginator.PageSize = new Size(flow.PageWidth, flow.PageHeight);
            paginator.ComputePageCount();
            // WPF units are 1/96 inch and PDF points are 1/72 inch, so 0.75 converts; an 816-unit
            // width becomes 612 points.
            string MediaBox = String.Format(CultureInfo.InvariantCulture, "{0:0.##} {1:0.##}", flow.PageWidth * 0.75, flow.PageHeight * 0.75);
            MemoryStream output = new MemoryStream();
            // The leading 0 stands in for the free object 0, so offsets[n] is object n's position.
            List<long> offsets = new List<long> { 0 };
            Action<string> put = s => { byte[] bytes = Encoding.ASCII.GetBytes(s); output.Write(bytes, 0, bytes.Length); };
            Action<int> obj = id => { offsets.Add(output.Position); put(id + " 0 obj\n"); };
            put("%PDF-1.4\n");
            obj(1); put("<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
            // Each page takes three consecutive ids from 3 (page, image, content), so page index 1
            // is object 6.
            obj(2); put("<< /Type /Pages /Count " + paginator.PageCount + " /Kids [" + String.Join(" ", Enumerable.Range(0, paginator.PageCount).Select(i => (3 + i * 3) + " 0 R")) + "] >>\nendobj\n");
            for (int index = 0; index < paginator.PageCount; index++)
            {
                DocumentPage page = paginator.GetPage(index);
                DrawingVisual visual = new DrawingVisual();
                using (DrawingContext drawing = visual.RenderOpen())
                {
                    Rect pageRect = new Rect(0, 0, flow.PageWidth, flow.PageHeight);
                    drawing.DrawRectangle(Brushes.White, null, pageRect);
                    drawing.DrawRectangle(new VisualBrush(page.Visual), null, pageRect);
                }
                // 1.5 times the size at 144 dpi (96 times 1.5) renders the page at that higher
                // resolution.
                RenderTargetBitmap bitmap = new RenderTargetBitmap((int)Math.Ceiling(flow.PageWidth * 1.5), (int)Math.Ceiling(flow.PageHeight * 1.5), 144, 144, PixelFormats.Pbgra32);
                bitmap.Render(visual);
                JpegBitmapEncoder encoder = new JpegBitmapEncoder { QualityLevel = 88 };
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                int first = 3 + index * 3;
                // The content stream scales the unit image square to fill the media box and paints
                // it.
                string content = String.Format(CultureInfo.InvariantCulture, "q {0:0.##} 0 0 {1:0.##} 0 0 cm /Im Do Q\n", flow.PageWidth * 0.75, flow.PageHeight * 0.75);
                using (MemoryStream image = new MemoryStream())
                {
                    encoder.Save(image);
                    obj(first); put("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + MediaBox + "] /Resources << /XObject << /Im " + (first + 1) + " 0 R >> >> /Contents " + (first + 2) + " 0 R >>\nendobj\n");
                    obj(first + 1); put("<< /Type /XObject /Subtype /Image /Width " + bitmap.PixelWidth + " /Height " + bitmap.PixelHeight + " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length " + image.Length + " >>\nstream\n");
                    image.WriteTo(output);
                    put("\nendstream\nendobj\n");
                }
                // content.Length counts characters, which equals bytes because the text is ASCII.
                obj(first + 2); put("<< /Length " + content.Length + " >>\nstream\n" + content + "endstream\nendobj\n");
                page.Dispose();
            }
            long xrefStart = output.Position;
            // Each entry is exactly 20 bytes, including the trailing space and newline, as the
            // xref format requires.
            put("xref\n0 " + offsets.Count + "\n0000000000 65535 f \n");
            foreach (long offset in offsets.Skip(1)) put(offset.ToString("0000000000", CultureInfo.InvariantCulture) + " 00000 n \n");
            put("trailer\n<< /Size " + offsets.Count + " /Root 1 0 R >>\nstartxref\n" + xrefStart + "\n%%EOF\n");
            // Rewinds so the caller reads from the start; disposing the stream is left to the
            // caller.
            output.Position = 0;
            return output;
        }
    }
}
