// Test-only stand-in for WPF's PresentationCore: the types models name in JSON-ignored
// properties, and a PNG encoder for the conversations demo world's images. Nothing else.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace System.Windows.Media
{
    public struct Color { }

    public struct PixelFormat { }

    public static class PixelFormats
    {
        /// <summary>The only format the demo images use.</summary>
        public static PixelFormat Bgra32 => default;
    }
}

namespace System.Windows.Media.Imaging
{
    public sealed class BitmapPalette { }

    /// <summary>32-bit BGRA pixels, as the demo world fills them.</summary>
    public abstract class BitmapSource
    {
        internal int Width, Height;
        internal byte[] Bgra = [];

        /// <summary>
        /// Copies each source row of stride bytes into a packed row of pixelWidth * 4 bytes, which
        /// drops row padding. For example, width 3 with stride 16 keeps 12 bytes per row and skips
        /// 4. The pixels must be a byte array, or the cast throws. DPI, format and palette are
        /// ignored.
        /// </summary>
        public static BitmapSource Create(int pixelWidth, int pixelHeight, double dpiX, double dpiY,
            PixelFormat pixelFormat, BitmapPalette palette, Array pixels, int stride)
        {
            var src = (byte[])pixels;
            var bgra = new byte[pixelWidth * pixelHeight * 4];
            for (var y = 0; y < pixelHeight; y++) Buffer.BlockCopy(src, y * stride, bgra, y * pixelWidth * 4, pixelWidth * 4);
            return new BitmapFrame { Width = pixelWidth, Height = pixelHeight, Bgra = bgra };
        }
    }

    public sealed class BitmapFrame : BitmapSource
    {
        /// <summary>
        /// The new frame shares the source's pixel array rather than copying it.
        /// </summary>
        public static BitmapFrame Create(BitmapSource source) =>
            new() { Width = source.Width, Height = source.Height, Bgra = source.Bgra };
    }

    public abstract class BitmapEncoder
    {
        public IList<BitmapFrame> Frames { get; set; } = new List<BitmapFrame>();

        public abstract void Save(Stream stream);
    }

    /// <summary>Writes the first frame as an 8-bit RGBA PNG.</summary>
    public sealed class PngBitmapEncoder : BitmapEncoder
    {
        public override void Save(Stream stream)
        {
            // Only the first frame is written. An empty Frames list throws here.
            var f = Frames[0];
            // The fixed eight-byte PNG signature.
            stream.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10]);
            var header = new byte[13];
            BigEndian(header, 0, f.Width); BigEndian(header, 4, f.Height);
            // Bit depth 8 and colour type 6 (truecolour with alpha). The compression, filter and
            // interlace bytes stay zero.
            header[8] = 8; header[9] = 6;
            Chunk(stream, "IHDR", header);
            using var raw = new MemoryStream();
            // The zlib stream must be disposed before raw.ToArray runs, so the compressed data is
            // complete. leaveOpen keeps raw usable after disposal.
            using (var z = new ZLibStream(raw, CompressionLevel.Fastest, leaveOpen: true))
                for (var y = 0; y < f.Height; y++)
                {
                    // Each scanline starts with filter type 0, meaning no filtering.
                    z.WriteByte(0);
                    for (var x = 0; x < f.Width; x++)
                    {
                        var i = (y * f.Width + x) * 4;
                        // Reorders the stored BGRA bytes into the RGBA order that PNG expects.
                        z.Write([f.Bgra[i + 2], f.Bgra[i + 1], f.Bgra[i], f.Bgra[i + 3]]);
                    }
                }
            Chunk(stream, "IDAT", raw.ToArray());
            Chunk(stream, "IEND", []);
        }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            // The chunk layout is a four-byte length, a four-byte type, the data and a four-byte
            // CRC.
            var buf = new byte[data.Length + 12];
            BigEndian(buf, 0, data.Length);
            for (var i = 0; i < 4; i++) buf[4 + i] = (byte)type[i];
            data.CopyTo(buf, 8);
            // A bitwise CRC-32 over the type and data bytes. The length field is excluded, as PNG
            // requires.
            uint crc = 0xFFFFFFFF;
            for (var i = 4; i < buf.Length - 4; i++)
            {
                crc ^= buf[i];
                for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            // The final inversion completes the CRC before it is stored big-endian.
            BigEndian(buf, buf.Length - 4, (int)~crc);
            s.Write(buf);
        }

        private static void BigEndian(byte[] b, int at, int v)
        {
            // Writes the most significant byte first.
            b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
        }
    }
}
