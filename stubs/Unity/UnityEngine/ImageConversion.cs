// Stand-in for Unity's UnityEngine.ImageConversion: PNG decoding and encoding for real (8- and 16-bit
// grey, grey+alpha, RGB, RGBA and palette images, not interlaced), over System.IO.Compression's zlib.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Converts between PNG bytes and a Texture2D's top-row-first RGBA32 pixels. LoadImage gives
    /// false for any bytes that are not a PNG of the kinds listed above. Unity's LoadImage also
    /// decodes JPG data.
    /// </summary>
    public static class ImageConversion
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>Decodes a PNG into the texture, resizing it; false when the bytes are not a PNG it reads.</summary>
        public static bool LoadImage(this Texture2D texture, byte[] data, bool markNonReadable = false)
        {
            try
            {
                // markNonReadable is never read, so the texture stays readable. In Unity, passing
                // true makes the texture's pixels unreadable from script after the load.
                return Decode(texture, data);
            }
            catch (Exception e) when (e is IOException or InvalidDataException or IndexOutOfRangeException or ArgumentException)
            {
                return false;
            }
        }

        public static byte[] EncodeToPNG(this Texture2D texture)
        {
            using var output = new MemoryStream();
            output.Write(Signature);
            var header = new byte[13];
            BigEndian(header, 0, (uint)texture.width);
            BigEndian(header, 4, (uint)texture.height);
            header[8] = 8;
            header[9] = 6;
            Chunk(output, "IHDR", header);
            using (var rows = new MemoryStream())
            {
                using (var zlib = new ZLibStream(rows, CompressionLevel.Optimal, true))
                    for (int y = 0; y < texture.height; y++)
                    {
                        zlib.WriteByte(0);
                        zlib.Write(texture.rawData, y * texture.width * 4, texture.width * 4);
                    }
                Chunk(output, "IDAT", rows.ToArray());
            }
            Chunk(output, "IEND", Array.Empty<byte>());
            return output.ToArray();
        }

        private static bool Decode(Texture2D texture, byte[] data)
        {
            if (data == null || data.Length < 8 || !data.AsSpan(0, 8).SequenceEqual(Signature)) return false;
            int width = 0, height = 0, depth = 0, type = 0;
            byte[] palette = null, alpha = null;
            using var compressed = new MemoryStream();
            for (int at = 8; at + 8 <= data.Length;)
            {
                int length = (int)ReadBigEndian(data, at);
                string id = Encoding.ASCII.GetString(data, at + 4, 4);
                var body = data.AsSpan(at + 8, length);
                if (id == "IHDR")
                {
                    (width, height, depth, type) = ((int)ReadBigEndian(data, at + 8), (int)ReadBigEndian(data, at + 12), body[8], body[9]);
                    if (body[12] != 0 || depth is not (8 or 16) || type is not (0 or 2 or 3 or 4 or 6)) return false;
                }
                else if (id == "PLTE") palette = body.ToArray();
                else if (id == "tRNS") alpha = body.ToArray();
                else if (id == "IDAT") compressed.Write(body);
                else if (id == "IEND") break;
                at += 12 + length;
            }
            if (width <= 0 || height <= 0) return false;
            int channels = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, _ => 4 };
            int pixelBytes = channels * depth / 8, stride = width * pixelBytes;
            var raw = new byte[(stride + 1) * height];
            compressed.Position = 0;
            using (var zlib = new ZLibStream(compressed, CompressionMode.Decompress))
                zlib.ReadExactly(raw);
            texture.Resize(width, height);
            var previous = new byte[stride];
            var line = new byte[stride];
            for (int y = 0; y < height; y++)
            {
                Unfilter(raw[y * (stride + 1)], raw.AsSpan(y * (stride + 1) + 1, stride), previous, line, pixelBytes);
                for (int x = 0; x < width; x++)
                {
                    Span<byte> rgba = texture.rawData.AsSpan((y * width + x) * 4, 4);
                    byte Sample(int channel) => line[x * pixelBytes + channel * depth / 8];
                    switch (type)
                    {
                        case 0: rgba[0] = rgba[1] = rgba[2] = Sample(0); rgba[3] = 255; break;
                        case 4: rgba[0] = rgba[1] = rgba[2] = Sample(0); rgba[3] = Sample(1); break;
                        case 2: rgba[0] = Sample(0); rgba[1] = Sample(1); rgba[2] = Sample(2); rgba[3] = 255; break;
                        case 6: rgba[0] = Sample(0); rgba[1] = Sample(1); rgba[2] = Sample(2); rgba[3] = Sample(3); break;
                        default:
                            int index = line[x];
                            palette.AsSpan(index * 3, 3).CopyTo(rgba);
                            rgba[3] = alpha != null && index < alpha.Length ? alpha[index] : (byte)255;
                            break;
                    }
                }
                (previous, line) = (line, previous);
            }
            return true;
        }

        private static void Unfilter(byte filter, ReadOnlySpan<byte> source, byte[] previous, byte[] line, int bpp)
        {
            for (int i = 0; i < source.Length; i++)
            {
                int left = i >= bpp ? line[i - bpp] : 0, up = previous[i], corner = i >= bpp ? previous[i - bpp] : 0;
                int predictor = filter switch
                {
                    0 => 0,
                    1 => left,
                    2 => up,
                    3 => (left + up) / 2,
                    4 => Paeth(left, up, corner),
                    _ => throw new InvalidDataException("unknown PNG filter"),
                };
                line[i] = (byte)(source[i] + predictor);
            }
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        private static void Chunk(Stream output, string id, byte[] body)
        {
            var head = new byte[8];
            BigEndian(head, 0, (uint)body.Length);
            Encoding.ASCII.GetBytes(id, 0, 4, head, 4);
            output.Write(head);
            output.Write(body);
            uint crc = Crc(Crc(0xFFFFFFFF, head.AsSpan(4)), body) ^ 0xFFFFFFFF;
            var tail = new byte[4];
            BigEndian(tail, 0, crc);
            output.Write(tail);
        }

        private static uint Crc(uint crc, ReadOnlySpan<byte> bytes)
        {
            foreach (byte b in bytes)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            return crc;
        }

        private static void BigEndian(byte[] buffer, int at, uint value)
        {
            buffer[at] = (byte)(value >> 24); buffer[at + 1] = (byte)(value >> 16); buffer[at + 2] = (byte)(value >> 8); buffer[at + 3] = (byte)value;
        }

        private static uint ReadBigEndian(byte[] buffer, int at) =>
            (uint)(buffer[at] << 24 | buffer[at + 1] << 16 | buffer[at + 2] << 8 | buffer[at + 3]);
    }
}
