/*
 * Builds minimal in-memory image files for the tests. Each holds just enough header bytes for
 * PhotoMeta to find the size, and the JPEG and TIFF files can also carry an Exif date and
 * orientation. Jpeg embeds the output of Tiff in its Exif segment; Num and Concat do all the byte
 * writing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SolvaLio.PhotoHelper.Tests
{
    /// <summary>只拼出 PhotoMeta 会读的文件头字节</summary>
    internal static class Img
    {
        public static byte[] Jpeg(int w, int h, string date = null, int orient = 1, bool little = true)
        {
            List<byte> b = new List<byte> { 0xFF, 0xD8 };
            if (date != null)
            {
                // The embedded IFD gets zero width and height, so the size has to come from the
                // frame header written below.
                byte[] tiff = Tiff(0, 0, date, orient, little);
                b.AddRange(new byte[] { 0xFF, 0xE1 });
                // The length counts its own two bytes plus the six-byte Exif header, hence 8 plus
                // the TIFF block.
                b.AddRange(Num(8 + tiff.Length, 2, false));
                b.AddRange(Encoding.ASCII.GetBytes("Exif\0\0"));
                b.AddRange(tiff);
            }
            // The length of 17 covers 2 length bytes, 1 byte, a 2-byte height, a 2-byte width and
            // 10 padding bytes; height comes before width, both big-endian.
            b.AddRange(new byte[] { 0xFF, 0xC0, 0, 17, 8 });
            b.AddRange(Num(h, 2, false));
            b.AddRange(Num(w, 2, false));
            b.AddRange(new byte[10]);
            b.AddRange(new byte[] { 0xFF, 0xD9 });
            return b.ToArray();
        }

        /// <summary>IFD0：宽、高、方向、Exif 指针；ExifIFD：拍摄时间</summary>
        public static byte[] Tiff(int w, int h, string date, int orient, bool little)
        {
            List<byte> b = new List<byte>();
            b.AddRange(Encoding.ASCII.GetBytes(little ? "II" : "MM"));
            b.AddRange(Num(42, 2, little));
            b.AddRange(Num(8, 4, little));
            b.AddRange(Num(4, 2, little));
            b.AddRange(Entry(0x0100, 4, 1, w, little));
            b.AddRange(Entry(0x0101, 3, 1, h, little));
            b.AddRange(Entry(0x0112, 3, 1, orient, little));
            // The Exif IFD starts at offset 62: an 8-byte header, a 2-byte count, four 12-byte
            // entries and a 4-byte next-IFD link.
            b.AddRange(Entry(0x8769, 4, 1, 62, little));
            b.AddRange(Num(0, 4, little));
            b.AddRange(Num(1, 2, little));
            // The date string sits at offset 80 (62 + 2 + 12 + 4), and the count of 20 holds a
            // 19-character date plus its terminating NUL.
            b.AddRange(Entry(0x9003, 2, 20, 80, little));
            b.AddRange(Num(0, 4, little));
            b.AddRange(Encoding.ASCII.GetBytes(date + "\0"));
            return b.ToArray();
        }

        public static byte[] Png(int w, int h)
        {
            return Concat(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13 },
                Encoding.ASCII.GetBytes("IHDR"), Num(w, 4, false), Num(h, 4, false), new byte[5]);
        }

        public static byte[] Gif(int w, int h)
        {
            return Concat(Encoding.ASCII.GetBytes("GIF89a"), Num(w, 2, true), Num(h, 2, true), new byte[4]);
        }

        public static byte[] Bmp(int w, int h)
        {
            return Concat(Encoding.ASCII.GetBytes("BM"), new byte[16], Num(w, 4, true), Num(h, 4, true), new byte[28]);
        }

        /// <summary>kind 为 "VP8X" / "VP8L" / "VP8 "</summary>
        public static byte[] Webp(string kind, int w, int h)
        {
            byte[] body;
            // VP8X stores width−1 and height−1 in 3 bytes each. VP8L packs width−1 into the low 14
            // bits with height−1 above, so 1024×768 gives 1023 | 767 << 14.
            if (kind == "VP8X") body = Concat(new byte[4], Num(w - 1, 3, true), Num(h - 1, 3, true));
            else if (kind == "VP8L") body = Concat(new byte[] { 0x2F }, Num((w - 1) | ((h - 1) << 14), 4, true), new byte[5]);
            else body = Concat(new byte[] { 0, 0, 0, 0x9D, 0x01, 0x2A }, Num(w, 2, true), Num(h, 2, true));
            return Concat(Encoding.ASCII.GetBytes("RIFF"), new byte[4], Encoding.ASCII.GetBytes("WEBP" + kind), new byte[4], body);
        }

        private static byte[] Entry(int tag, int type, int count, int value, bool little)
        {
            // SHORT 值放在值域的前 2 字节
            byte[] v = type == 3 ? Concat(Num(value, 2, little), new byte[2]) : Num(value, 4, little);
            // Each IFD entry is 12 bytes (tag, type, count, value), and the offsets in Tiff rely
            // on that.
            return Concat(Num(tag, 2, little), Num(type, 2, little), Num(count, 4, little), v);
        }

        private static byte[] Num(long v, int n, bool little)
        {
            byte[] b = new byte[n];
            // Writes the low n bytes of v, lowest first when little is true; Num(0x1234, 2, false)
            // gives 0x12 0x34. Negative values keep their two's-complement bytes.
            for (int i = 0; i < n; i++) b[little ? i : n - 1 - i] = (byte)(v >> (8 * i));
            return b;
        }

        private static byte[] Concat(params byte[][] parts)
        {
            return parts.SelectMany(p => p).ToArray();
        }
    }

    /// <summary>每个测试一个临时文件夹</summary>
    public abstract class TempDir : IDisposable
    {
        /// <summary>
        /// A fresh GUID-named folder for each instance keeps tests from sharing files.
        /// </summary>
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "photohelper-" + Guid.NewGuid().ToString("N"));

        protected string Write(string rel, byte[] data)
        {
            string p = Path.Combine(Dir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllBytes(p, data);
            return p;
        }

        public void Dispose()
        {
            // xUnit calls Dispose after each test, which deletes the folder and everything in it.
            if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
        }
    }
}
