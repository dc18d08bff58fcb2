/*
 * Decodes the first frame of an uncompressed DICOM file from a stream into a frozen WPF bitmap, or
 * returns null when the data is unsupported or inconsistent. Read checks the preamble marker, then
 * walks data elements in order, using the little-endian file meta group to learn the transfer
 * syntax before switching byte order and VR mode for the dataset. Image attributes from group 0028
 * are kept in locals as they pass, so they must precede the pixel data element. At that element,
 * 8-bit RGB goes straight to Rgb24 and monochrome is rescaled, windowed and mapped to Gray8. U16,
 * U32 and DS are the byte and decimal-string helpers it relies on.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CyteRel.Native
{
    internal static class NativeRecordDicom
    {
        /// <summary>
        /// Reads two bytes at i as an unsigned 16-bit value; for bytes 0x34 0x12, little gives
        /// 0x1234 and big gives 0x3412.
        /// </summary>
        private static ushort U16(byte[] b, int i, bool little)
        {
            return little ? (ushort)(b[i] | b[i + 1] << 8) : (ushort)(b[i] << 8 | b[i + 1]);
        }

        /// <summary>
        /// Joins two U16 halves with the low half first when little, so bytes 78 56 34 12 read
        /// little give 0x12345678.
        /// </summary>
        private static uint U32(byte[] b, int i, bool little)
        {
            return little ? (uint)(U16(b, i, true) | U16(b, i + 2, true) << 16)
                          : (uint)(U16(b, i, false) << 16 | U16(b, i + 2, false));
        }

        /// <summary>
        /// Parses only the first backslash-separated value of an n-byte ASCII decimal string after
        /// trimming space and NUL padding, so "2.5\3" gives 2.5; unparsable, infinite or NaN text
        /// yields fallback.
        /// </summary>
        private static double DS(byte[] b, int n, double fallback)
        {
            string text = Encoding.ASCII.GetString(b, 0, n);
            double value;
            return Double.TryParse(text.Trim(' ', '\0').Split('\\')[0], System.Globalization.NumberStyles.Float,
                CultureInfo.InvariantCulture, out value) && !Double.IsInfinity(value) && !Double.IsNaN(value)
                ? value : fallback;
        }

        internal static BitmapSource Read(Stream stream)
        {
            // leaveOpen is true, so disposing the reader leaves the caller's stream open.
            using (BinaryReader reader = new BinaryReader(stream, Encoding.ASCII, true))
            {
                // The 128-byte preamble plus the four-byte marker need at least 132 bytes.
                if (stream.Length < 132) return null;
                stream.Position = 128;
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "DICM") return null;
                string syntax = null, photometric = "";
                // meta starts true because group 0002 elements are explicit VR little endian
                // whatever the dataset syntax is.
                bool little = true, explicitVr = true, meta = true;
                int rows = 0, columns = 0, samples = 1, allocated = 0, stored = 0, high = -1, signed = 0, planes = 0;
                double slope = 1, intercept = 0, center = double.NaN, width = 0;
                // Each pass consumes one element; eight bytes is the shortest header, either tag
                // plus VR and 16-bit length, or tag plus 32-bit length.
                while (stream.Position + 8 <= stream.Length)
                {
                    long elementStart = stream.Position;
                    byte[] header = reader.ReadBytes(8);
                    if (meta && U16(header, 0, true) != 0x0002) // Explicit-VR file meta group, always little-endian
                    {
                        meta = false;
                        if (syntax != "1.2.840.10008.1.2" && syntax != "1.2.840.10008.1.2.1" && syntax != "1.2.840.10008.1.2.2") return null;
                        little = syntax != "1.2.840.10008.1.2.2"; // Explicit Big Endian
                        explicitVr = syntax != "1.2.840.10008.1.2"; // Implicit VR Little Endian
                    }
                    // Group becomes the high 16 bits and element the low, so (0028,0010) becomes
                    // 0x00280010, matching the case labels below.
                    uint tag = (uint)(U16(header, 0, little) << 16 | U16(header, 2, little));
                    uint length;
                    if (!explicitVr)
                    {
                        length = U32(header, 4, little);
                    }
                    else
                    {
                        string vr = Encoding.ASCII.GetString(header, 4, 2);
                        // These VRs have two reserved bytes followed by a 32-bit length, so four
                        // more bytes are read; other VRs use the 16-bit length already in the
                        // header.
                        if ("|OB|OD|OF|OL|OV|OW|SQ|SV|UC|UN|UR|UT|UV|".Contains("|" + vr + "|"))
                        {
                            byte[] extended = reader.ReadBytes(4);
                            if (extended.Length != 4) return null;
                            length = U32(extended, 0, little);
                        }
                        else
                        {
                            length = U16(header, 6, little);
                        }
                    }
                    // Undefined lengths and lengths that run past the end of the stream end
                    // decoding, so sequences and encapsulated pixel data are never walked.
                    if (length == 0xffffffffU || length > stream.Length - stream.Position) return null;
                    if (tag == 0x7fe00010)
                    {
                        // With at most 16 million pixels and 8 or 16 bits allocated,
                        // count*samples*2 stays within int range, at most 96,000,000.
                        if (rows < 1 || columns < 1 || (long)rows * columns > 16000000 || (allocated != 8 && allocated != 16)) return null;
                        int count = rows * columns;
                        if (samples != 1 && samples != 3) return null;
                        // Without these tags, a 16-bit image reads all 16 bits, with the high bit
                        // at 15.
                        if (stored == 0) stored = allocated;
                        if (high < 0) high = stored - 1;
                        // Stored bits must fit below the high bit inside the allocated width: 16
                        // allocated, 12 stored and high 11 shift by 0, and high 15 shifts by 4.
                        if (stored < 1 || stored > allocated || high >= allocated || high + 1 < stored) return null;
                        int bytes = count * samples * (allocated / 8);
                        if (length < bytes) return null;
                        // Only the first frame's bytes are read, even when the element is longer.
                        byte[] data = reader.ReadBytes(bytes);
                        if (samples == 3 && photometric == "RGB" && allocated == 8)
                        {
                            // Planar configuration 1 stores whole red, green and blue planes, so
                            // pixel i is gathered from offsets i, count+i and 2*count+i.
                            if (planes == 1)
                            {
                                byte[] interleaved = new byte[bytes];
                                for (int i = 0; i < count; i++)
                                    for (int c = 0; c < 3; c++)
                                        interleaved[3 * i + c] = data[c * count + i];
                                data = interleaved;
                            }
                            else if (planes != 0)
                            {
                                return null;
                            }
                            BitmapSource color = BitmapSource.Create(columns, rows, 96, 96, PixelFormats.Rgb24, null, data, columns * 3);
                            color.Freeze();
                            return color;
                        }
                        if (samples != 1 || (photometric != "MONOCHROME1" && photometric != "MONOCHROME2")) return null;
                        // For 12 stored bits, mask is 0xFFF.
                        int mask = (1 << stored) - 1;
                        Func<int, double> value = i =>
                        {
                            // Takes pixel i, shifts it so the high bit lands at bit stored-1,
                            // masks it, and sign-extends when pixel representation is 1. The
                            // rescale then applies, so a signed 12-bit 0xFFF becomes -1 before
                            // slope and intercept.
                            int raw = allocated == 8 ? data[i] : U16(data, i * 2, little);
                            raw = (raw >> (high + 1 - stored)) & mask;
                            if (signed == 1 && (raw & (1 << (stored - 1))) != 0) raw -= 1 << stored;
                            return raw * slope + intercept;
                        };
                        double low = double.MaxValue, high2 = double.MinValue;
                        bool explicitWindow = width >= 1 && !double.IsNaN(center);
                        // With no usable window (width below 1 or no centre), a first pass finds
                        // the rescaled minimum and maximum for a full-range stretch.
                        if (!explicitWindow) for (int i = 0; i < count; i++) { double hu = value(i); low = Math.Min(low, hu); high2 = Math.Max(high2, hu); }
                        byte[] output = new byte[count];
                        for (int i = 0; i < count; i++)
                        {
                            double hu = value(i), scaled;
                            if (explicitWindow)
                            {
                                // PS 3.3 C.11.2.1.2: width 1 is an exact binary threshold
                                scaled = width == 1 ? hu > center - .5 ? 255 : 0
                                    : ((hu - (center - .5)) / (width - 1) + .5) * 255;
                            }
                            else
                            {
                                // A flat image maps every pixel to 0.
                                scaled = high2 == low ? 0 : (hu - low) / (high2 - low) * 255;
                            }
                            // Rounds, then clamps into 0..255.
                            int gray = (int)Math.Max(0, Math.Min(255, Math.Round(scaled)));
                            // MONOCHROME1 shows low values bright, so the gray level is inverted.
                            output[i] = (byte)(photometric == "MONOCHROME1" ? 255 - gray : gray);
                        }
                        BitmapSource image = BitmapSource.Create(columns, rows, 96, 96, PixelFormats.Gray8, null, output, columns);
                        image.Freeze();
                        return image;
                    }
                    // Only the transfer syntax and group 0028 elements of up to 128 bytes are
                    // read; all others are skipped by seeking.
                    if (length <= 128 && (tag == 0x00020010 || (tag >> 16) == 0x0028))
                    {
                        byte[] value = reader.ReadBytes((int)length);
                        // Numeric attributes use the first 16-bit value in the current byte order,
                        // or 0 when the value is shorter than two bytes.
                        ushort number = value.Length < 2 ? (ushort)0 : U16(value, 0, little);
                        switch (tag)
                        {
                            case 0x00020010: syntax = Encoding.ASCII.GetString(value).Trim(' ', '\0'); break;
                            case 0x00280002: samples = number; break;
                            case 0x00280004: photometric = Encoding.ASCII.GetString(value).Trim(' ', '\0'); break;
                            case 0x00280006: planes = number; break;
                            case 0x00280010: rows = number; break;
                            case 0x00280011: columns = number; break;
                            case 0x00280100: allocated = number; break;
                            case 0x00280101: stored = number; break;
                            case 0x00280102: high = number; break;
                            case 0x00280103: signed = number; break;
                            case 0x00281050: center = DS(value, value.Length, double.NaN); break;
                            case 0x00281051: width = DS(value, value.Length, 0); break;
                            case 0x00281052: intercept = DS(value, value.Length, 0); break;
                            case 0x00281053: slope = DS(value, value.Length, 1); break;
                        }
                        if (stream.Position <= elementStart) return null;
                    }
                    else
                    {
                        // Seeking stays inside the stream because length was bounded against the
                        // remaining bytes above.
                        stream.Position += length;
                    }
                }
                // Reached when the element walk ends without finding pixel data.
                return null;
            }
        }
    }
}
