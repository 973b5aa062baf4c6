/*
 * Supplies the shared pieces behind a photo grouping UI: a palette of frozen brushes and fonts
 * loaded from embedded resources, a per-file record of size, dimensions, orientation and capture
 * time, and a metadata reader that needs only the file header. PhotoMeta.Read opens a file, reads
 * at most its first 512 KB and checks the leading bytes to pick a format parser, which then fills
 * a PhotoInfo. JPEG and TIFF parsing both lead into the same IFD walker, which also supplies the
 * EXIF orientation and time. PhotoInfo then derives its orientation and resolution labels and an
 * effective time from those fields. Read and font loading catch their errors, so a broken file
 * still yields a PhotoInfo and a failed font load yields a system font.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SolvaLio.PhotoHelper
{
    // ============================================================
    //  共享配色
    // ============================================================
    public static class Palette
    {
        // ---------------------------------------------------------
        // 十六进制常量
        // ---------------------------------------------------------
        public const string ORANGE        = "#F97316";
        public const string ORANGE_DARK   = "#EA580C";
        public const string ORANGE_LIGHT  = "#FFF7ED";
        public const string ORANGE_BORDER = "#FED7AA";
        public const string ORANGE_TEXT   = "#C2410C";
        public const string CLOSE_HOVER   = "#C42B1C";
        public const string BTN_HOVER_SUBTLE = "#E2E8F0";
        public const string BTN_CANCEL_BG    = "#E5E7EB";
        public const string GREEN         = "#2E7D32";
        public const string GREEN_DARK    = "#1B5E20";
        public const string GREEN_LIGHT   = "#E8F5E9";
        public const string GREEN_BORDER  = "#A5D6A7";
        public const string WHITE         = "#FFFFFF";
        public const string BG_MAIN       = "#F8FAFC";
        public const string BG_CARD       = "#FFFFFF";
        public const string BG_SUBTLE     = "#FAFAFA";
        public const string BORDER        = "#E0E0E0";
        public const string BORDER_STRONG = "#D6D6D6";
        public const string SCROLL_THUMB  = "#C9CDD4";
        public const string FG_STRONG     = "#1A1A1A";
        public const string FG_BODY       = "#333333";
        public const string FG_SECOND     = "#555555";
        public const string FG_MUTED      = "#4A5158";
        public const string FG_FAINT      = "#5C6470";
        public const string ERROR         = "#DC2626";
        public const string ERROR_BG      = "#FEF2F2";
        public const string WARN          = "#B45309";
        public const string DROP_BORDER   = "#F97316";
        public const string DROP_FILL     = "#FFF7ED";

        // ---------------------------------------------------------
        // 冻结画笔工厂
        // ---------------------------------------------------------
        private static Brush Brush(string hex)
        {
            // ColorConverter parses a string such as #F97316; an unparsable string would throw
            // here, while Palette's static fields are being initialized.
            SolidColorBrush b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            // Freezing makes the brush immutable, so each static instance can be shared across
            // threads and needs no change tracking.
            b.Freeze();
            return b;
        }

        /// === 字体随程序嵌入为资源 ===
        /// 解压为 .ttf 放在本地应用数据目录，再以该目录为基址引用；失败时回退到系统字体。
        private static FontFamily LoadFont(string fileName, string family, string fallback)
        {
            try
            {
                // Fonts are cached in a subfolder of the per-user local app data folder;
                // CreateDirectory does nothing when the folder already exists.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppInfo.DataDirName);
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, fileName);
                // 若文件缺失或体积异常小，则从嵌入资源提取写盘
                bool need = !File.Exists(path) || new FileInfo(path).Length < 1000000;
                if (need)
                {
                    // ReadResource returns null when no manifest resource has exactly this name;
                    // nothing is then written, and the existence check below decides the outcome.
                    byte[] data = ReadResource(fileName);
                    if (data != null)
                    {
                        // Writing a .tmp sibling first and swapping it in keeps a half-written
                        // font from sitting at path.
                        string tmp = path + ".tmp";
                        File.WriteAllBytes(tmp, data);
                        // File.Replace needs an existing destination; on first run it throws
                        // FileNotFoundException, an IOException, so the temp file is copied over
                        // path with overwrite and then deleted.
                        try { File.Replace(tmp, path, null); } catch (IOException) { File.Copy(tmp, path, true); File.Delete(tmp); }
                    }
                }
                if (File.Exists(path))
                {
                    // WPF resolves the font from a base directory URI plus a relative location;
                    // backslashes become forward slashes and a trailing slash is added so
                    // ./fileName lands inside dir.
                    Uri baseUri = new Uri("file:///" + dir.Replace('\\', '/') + "/");
                    // The part after # names the font family inside the .ttf file.
                    return new FontFamily(baseUri, "./" + fileName + "#" + family);
                }
            }
            catch (Exception) { }
            // Reached when the font file still does not exist or when any step above threw;
            // fallback is a system family name.
            return new FontFamily(fallback);
        }
        private static byte[] ReadResource(string name)
        {
            try
            {
                // The resource is looked up by its exact manifest name in the assembly holding
                // this code, and the name passed here is the bare file name.
                Assembly asm = Assembly.GetExecutingAssembly();
                using (Stream s = asm.GetManifestResourceStream(name))
                {
                    if (s == null) return null;
                    // Reads in a loop because Stream.Read may return fewer bytes than asked; if
                    // the stream ends early, the rest of the buffer stays zero.
                    byte[] buf = new byte[s.Length]; int off = 0, n;
                    while (off < buf.Length && (n = s.Read(buf, off, buf.Length - off)) > 0) off += n;
                    return buf;
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Static initializers run in textual order on first use of Palette, so every brush and
        /// then both fonts are built once and shared.
        /// </summary>
        public static readonly Brush BrushOrange       = Brush(ORANGE);
        public static readonly Brush BrushOrangeDark   = Brush(ORANGE_DARK);
        public static readonly Brush BrushOrangeLight  = Brush(ORANGE_LIGHT);
        public static readonly Brush BrushOrangeBorder = Brush(ORANGE_BORDER);
        public static readonly Brush BrushOrangeText   = Brush(ORANGE_TEXT);
        public static readonly Brush BrushGreen        = Brush(GREEN);
        public static readonly Brush BrushBgMain       = Brush(BG_MAIN);
        public static readonly Brush BrushCard         = Brush(BG_CARD);
        public static readonly Brush BrushWhite        = Brush(WHITE);
        public static readonly Brush BrushBorder       = Brush(BORDER);
        public static readonly Brush BrushBorderStrong = Brush(BORDER_STRONG);
        public static readonly Brush BrushFgStrong     = Brush(FG_STRONG);
        public static readonly Brush BrushFgBody       = Brush(FG_BODY);
        public static readonly Brush BrushFgSecond     = Brush(FG_SECOND);
        public static readonly Brush BrushFgMuted      = Brush(FG_MUTED);
        public static readonly Brush BrushFgFaint      = Brush(FG_FAINT);
        public static readonly Brush BrushCloseHover   = Brush(CLOSE_HOVER);
        public static readonly Brush BrushHoverSubtle  = Brush(BTN_HOVER_SUBTLE);
        public static readonly Brush BrushError        = Brush(ERROR);
        public static readonly Brush BrushErrorBg      = Brush(ERROR_BG);
        public static readonly Brush BrushWarn         = Brush(WARN);
        public static readonly Brush BrushDropFill     = Brush(DROP_FILL);

        /// === 正文字体与中粗字体 ===
        /// 加载失败时 LoadFont() 会回退到系统字体。
        public static readonly FontFamily FontMain   = LoadFont("SolvaLioSansSC-Regular.ttf", "SolvaLio Sans SC",     "Microsoft YaHei UI");
        public static readonly FontFamily FontMedium = LoadFont("SolvaLioSansSC-Medium.ttf",  "SolvaLio Sans SC Medium","Microsoft YaHei UI");
    }

    // ============================================================
    //  照片元数据
    // ============================================================
    public sealed class PhotoInfo
    {
        /// <summary>
        /// Public fields filled by PhotoMeta.Read: Path, Name, lower-cased Ext and Size are set
        /// before parsing, the rest only when a parser finds them.
        /// </summary>
        public string Path;
        public string Name;
        public string Ext;
        /// <summary>
        /// Width and Height are stored as read from the file, before any EXIF rotation, and stay 0
        /// when not found.
        /// </summary>
        public int Width;
        public int Height;
        public DateTime? TakenAt;          // EXIF 拍摄时间（无则 null）
        public long Size;
        /// <summary>
        /// Parsers set this only when both sides are positive; the two group properties test it
        /// rather than the raw values.
        /// </summary>
        public bool DimKnown;
        public int Orientation = 1;        // EXIF 方向 1..8

        /// <summary>
        /// Classifies the displayed shape by the aspect ratio after rotation, with 0.90 to 1.10
        /// counted as near-square; e.g. 4000x3000 with Orientation 6 is swapped to 3000x4000, r =
        /// 0.75, giving portrait.
        /// </summary>
        public string OrientationGroup
        {
            get
            {
                // Unknown dimensions or a zero height return the unknown label before the
                // division.
                if (!DimKnown || Height <= 0) return "未知";
                int w = Width, h = Height;
                // EXIF 方向 5-8 是旋转 90°/270°，宽高需交换
                if (Orientation >= 5 && Orientation <= 8) { int tmp = w; w = h; h = tmp; }
                double r = (double)w / h;
                if (r > 1.10) return "横版";
                if (r < 0.90) return "竖版";
                return "近方形";
            }
        }
        /// <summary>
        /// Buckets by the shorter side, so rotation does not matter: 3840x2160 gives 4K, 1920x1080
        /// gives 1080p, 1280x720 gives 720p, and anything smaller or unknown goes to the other
        /// bucket.
        /// </summary>
        public string ResolutionGroup
        {
            get
            {
                if (!DimKnown) return "其他";
                int m = Math.Min(Width, Height);
                if (m >= 2160) return "4K";
                if (m >= 1080) return "1080p";
                if (m >= 720)  return "720p";
                return "其他";
            }
        }
        /// <summary>
        /// The caller supplies a fallback time, such as a file-system time; the result is the EXIF
        /// capture time when one was parsed, otherwise that fallback.
        /// </summary>
        public DateTime EffectiveTime(DateTime fileTime)
        {
            return TakenAt.HasValue ? TakenAt.Value : fileTime;
        }
    }

    // ============================================================
    //  元数据读取（EXIF 拍摄时间 + 尺寸）
    //  手动解析文件头，零依赖：
    //    · JPEG（SOF 尺寸 + EXIF APP1）
    //    · PNG / GIF / BMP / WEBP（尺寸）
    //    · TIFF IFD（CR2/NEF/ARW 等本身是 TIFF 容器，直接走 TIFF IFD 读取）
    // ============================================================
    public static class PhotoMeta
    {
        /// <summary>目标扩展名（小写）</summary>
        public static readonly string[] Extensions = { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".tif", ".tiff" };

        /// <summary>
        /// Only this many leading bytes are read; an EXIF block, IFD or SOF marker past this point
        /// fails the parsers' bounds checks and counts as absent.
        /// </summary>
        private const int HeadMax = 524288; // 512KB

        /// <summary>
        /// Matches by extension only, ignoring case, against the list above; the file content is
        /// not checked.
        /// </summary>
        public static bool IsImage(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            foreach (string e in Extensions) if (e == ext) return true;
            return false;
        }

        /// <summary>
        /// Path, Name and Ext are set before the try, so an I/O or parse error still returns a
        /// record carrying them, with whatever fields were filled before the error.
        /// </summary>
        public static PhotoInfo Read(string path)
        {
            PhotoInfo info = new PhotoInfo();
            info.Path = path;
            info.Name = Path.GetFileName(path);
            info.Ext  = Path.GetExtension(path).ToLowerInvariant();
            try
            {
                FileInfo fi = new FileInfo(path);
                info.Size = fi.Length;
                byte[] head = ReadHead(path, HeadMax);
                int len = head.Length;
                // Fewer than 12 bytes is treated as too short to identify; the WEBP test below
                // reads index 8, so this check also keeps those reads in range.
                if (len < 12) return info;

                // The parser is chosen by leading magic bytes, not by extension, and the first
                // matching test wins.
                if (head[0] == 0xFF && head[1] == 0xD8) ParseJpeg(head, len, info);                 // JPEG
                else if (head[0]==137 && head[1]==80 && head[2]==78) ParsePng(head, len, info);     // PNG
                else if (head[0]==71 && head[1]==73 && head[2]==70) ParseGif(head, info);            // GIF
                else if (head[0]==66 && head[1]==77) ParseBmp(head, len, info);                      // BMP
                else if (head[0]==73 && head[1]==73 || head[0]==77 && head[1]==77) ParseTiff(head, len, 0, info); // TIFF / CR2 / NEF / ARW
                else if (head[0]==82 && head[1]==73 && head[8]==87) ParseWebp(head, len, info);      // WEBP
            }
            catch (Exception) { /* 无法解析的文件按 0 尺寸 + 未知日期处理 */ }
            return info;
        }

        /// <summary>仅读文件头若干字节（不锁文件、快）</summary>
        private static byte[] ReadHead(string path, int max)
        {
            // FileShare.ReadWrite lets the open succeed while another process has the file open
            // for writing.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536))
            {
                // Clamped to the file length, so a small file gets a buffer of its exact size.
                int readMax = (int)Math.Min(max, fs.Length);
                byte[] buf = new byte[readMax];
                int total = 0, n;
                while (total < readMax && (n = fs.Read(buf, total, readMax - total)) > 0) total += n;
                // A short read is copied into a trimmed array, so Length stays the true byte count
                // that callers use as len.
                if (total == readMax) return buf;
                byte[] trimmed = new byte[total];
                Buffer.BlockCopy(buf, 0, trimmed, 0, total);
                return trimmed;
            }
        }

        // --------------------------------------------------------
        //  JPEG / JFIF
        // --------------------------------------------------------
        private static void ParseJpeg(byte[] b, int len, PhotoInfo info)
        {
            // Starts after the FFD8 SOI marker; pos + 3 < len keeps the marker and both length
            // bytes in range.
            int pos = 2;
            while (pos + 3 < len)
            {
                // Bytes other than FF are skipped one at a time until the next marker is found.
                if (b[pos] != 0xFF) { pos++; continue; }
                byte m = b[pos + 1];
                if (m == 0xFF) { pos++; continue; }                                              // 标记前的 0xFF 填充字节
                if (m == 0xD8 || m == 0x01 || (m >= 0xD0 && m <= 0xD7)) { pos += 2; continue; }  // 无段长
                if (m == 0xD9) break;                                                            // EOI
                if (m == 0xDA) break;                                                            // SOS 后仅压缩数据，无需再解析
                // 其余段：16-bit 段长
                int segLen = (b[pos + 2] << 8) | b[pos + 3];
                // A length below 2 would leave pos stuck or send it backwards, so parsing stops.
                if (segLen < 2) break;
                int segStart = pos + 4;
                // For an APP1 segment starting with the Exif signature, the TIFF header that
                // follows becomes the base for all EXIF offsets.
                if (m == 0xE1 && segStart + 6 < len)
                {
                    if (b[segStart]==0x45 && b[segStart+1]==0x78 && b[segStart+2]==0x69 && b[segStart+3]==0x66 && b[segStart+4]==0 && b[segStart+5]==0)
                        ParseTiff(b, len, segStart + 6, info);   // "Exif\0\0" 后面就是 TIFF
                }
                else if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                {
                    // A SOF payload is one precision byte, then 16-bit height, then width,
                    // big-endian; C4, C8 and CC fall in the C0..CF range but are not frame headers
                    // and are excluded above.
                    if (segStart + 4 < len)
                    {
                        info.Height = (b[segStart+1] << 8) | b[segStart+2];
                        info.Width  = (b[segStart+3] << 8) | b[segStart+4];
                        // SOF runs after any APP1, so these values replace dimensions the TIFF
                        // walk may have set earlier.
                        info.DimKnown = info.Width > 0 && info.Height > 0;
                    }
                }
                pos += 2 + segLen;
            }
        }

        // --------------------------------------------------------
        //  PNG
        // --------------------------------------------------------
        private static void ParsePng(byte[] b, int len, PhotoInfo info)
        {
            // IHDR：宽高位于 bytes 16..23
            if (len < 24) return;
            // The first chunk must be IHDR; its type sits at bytes 12..15, after the 8-byte
            // signature and the 4-byte chunk length.
            if (b[12] != 'I' || b[13] != 'H' || b[14] != 'D' || b[15] != 'R') return;
            // A big-endian value with its top bit set turns negative here and then fails the
            // positive check below.
            info.Width  = (b[16]<<24) | (b[17]<<16) | (b[18]<<8) | b[19];
            info.Height = (b[20]<<24) | (b[21]<<16) | (b[22]<<8) | b[23];
            info.DimKnown = info.Width > 0 && info.Height > 0;
        }

        // --------------------------------------------------------
        //  GIF
        // --------------------------------------------------------
        private static void ParseGif(byte[] b, PhotoInfo info)
        {
            // Logical screen size as 16-bit little-endian values at bytes 6..9, after the 6-byte
            // header; Read has already ensured at least 12 bytes.
            info.Width  = b[6] | (b[7] << 8);
            info.Height = b[8] | (b[9] << 8);
            info.DimKnown = info.Width > 0 && info.Height > 0;
        }

        // --------------------------------------------------------
        //  BMP
        // --------------------------------------------------------
        private static void ParseBmp(byte[] b, int len, PhotoInfo info)
        {
            if (len < 26) return;
            // Width at 18 and height at 22 as Int32 in host byte order; a negative height marks a
            // top-down bitmap, so its absolute value is kept.
            info.Width  = BitConverter.ToInt32(b, 18);
            info.Height = Math.Abs(BitConverter.ToInt32(b, 22));
            info.DimKnown = info.Width > 0 && info.Height > 0;
        }

        // --------------------------------------------------------
        //  WEBP
        // --------------------------------------------------------
        private static void ParseWebp(byte[] b, int len, PhotoInfo info)
        {
            // 30 bytes covers the VP8X fields; the FourCC at bytes 12..15 picks the extended,
            // lossy or lossless layout.
            if (len < 30) return;
            string sig = Encoding.ASCII.GetString(b, 12, 4);
            if (sig == "VP8X")
            {
                // VP8X: 24-bit (width-1)、24-bit (height-1)
                info.Width  = (b[24] | (b[25] << 8) | (b[26] << 16)) + 1;
                info.Height = (b[27] | (b[28] << 8) | (b[29] << 16)) + 1;
            }
            else if (sig == "VP8 ")
            {
                // 简化：从第 26 字节起 4 字节，宽高各取低 14 位
                int o = 26;
                if (len >= o + 4)
                {
                    // Each 16-bit little-endian field keeps only its low 14 bits.
                    info.Width  = (b[o] | (b[o+1] << 8)) & 0x3FFF;
                    info.Height = (b[o+2] | (b[o+3] << 8)) & 0x3FFF;
                }
            }
            else if (sig == "VP8L" && len >= 25)
            {
                // The word starting after the one-byte signature at 20 packs width-1 in bits 0..13
                // and height-1 in bits 14..27; e.g. low bits 0x077F give width 1920.
                int data = b[21] | (b[22] << 8) | (b[23] << 16) | (b[24] << 24);
                info.Width  = (data & 0x3FFF) + 1;
                info.Height = ((data >> 14) & 0x3FFF) + 1;
            }
            // Also reached for an unknown FourCC, which leaves both sides 0 and so sets false.
            info.DimKnown = info.Width > 0 && info.Height > 0;
        }

        // --------------------------------------------------------
        //  TIFF（CR2/NEF/ARW/JPEG APP1 均可复用）
        //  baseOff：TIFF 头在 b[] 中的绝对起始偏移
        // --------------------------------------------------------
        private static void ParseTiff(byte[] b, int len, int baseOff, PhotoInfo info)
        {
            // Needs the 8-byte header: the byte-order mark, two more bytes, then the first IFD
            // offset at +4.
            if (baseOff + 8 > len) return;
            bool little;
            if (b[baseOff] == 0x49 && b[baseOff+1] == 0x49) little = true;
            else if (b[baseOff] == 0x4D && b[baseOff+1] == 0x4D) little = false;
            else return;
            // IFD offsets are relative to the TIFF header, so baseOff is added before each walk.
            uint ifdOff = ReadU32(b, len, baseOff + 4, little);
            if (ifdOff == 0) return;

            // 沿 IFD 链读一遍：IFD0 + ExifIFD
            int nextIfd = -1;
            // nextIfd starts at -1; the first walk stores any Exif IFD pointer in it and the
            // second call visits that directory, so only these two directories are read.
            WalkIfd(b, len, baseOff, baseOff + (int)ifdOff, little, info, ref nextIfd);
            // The second walk gets the same ref, so another Exif pointer found there only
            // overwrites the variable and starts no third walk.
            if (nextIfd > 0) WalkIfd(b, len, baseOff, baseOff + nextIfd, little, info, ref nextIfd);
            // WalkIfd sets Width and Height without touching DimKnown, so the flag is derived here
            // once both are known.
            if (info.Width > 0 && info.Height > 0) info.DimKnown = true;
        }

        /// <summary>遍历一个 IFD；若含 Exif 指针，则经 exifIfdOff 返回其相对 TIFF 头的偏移，由调用方再跳</summary>
        private static void WalkIfd(byte[] b, int len, int baseOff, int ifd, bool little, PhotoInfo info, ref int exifIfdOff)
        {
            // ifd is an absolute index into b; a directory is a 16-bit entry count followed by
            // 12-byte entries.
            if (ifd < 0 || ifd + 2 > len) return;
            int count = ReadU16(b, len, ifd, little);
            // Entry counts above 512 are rejected and the directory is skipped.
            if (count <= 0 || count > 512) return;
            for (int i = 0; i < count; i++)
            {
                // E.g. for ifd 100, entry 0 starts at 102 and entry 1 at 114.
                int e = ifd + 2 + i * 12;
                // Stops at the first entry that runs past the buffer, keeping whatever earlier
                // entries set.
                if (e + 12 > len) return;
                int tag   = ReadU16(b, len, e + 0, little);
                int type  = ReadU16(b, len, e + 2, little);
                uint cnt  = ReadU32(b, len, e + 4, little);
                // 每项 12 字节，值/偏移自第 8 字节起
                int valAt = e + 8;
                if (tag == 0x0112)   // Orientation (SHORT)
                {
                    // Type 3 is SHORT, stored at the start of the value field, so reading 16 bits
                    // at valAt works in either byte order; other types fall back to 1.
                    int o = type == 3 ? ReadU16(b, len, valAt, little) : 1;
                    if (o >= 1 && o <= 8) info.Orientation = o;
                }
                else if (tag == 0x0100 && info.Width <= 0)  // ImageWidth
                {
                    // Taken only while still unset, so IFD0 wins over the Exif IFD; type 3 reads a
                    // SHORT, any other type a LONG.
                    int v = (int)(type == 3 ? (uint)ReadU16(b, len, valAt, little) : ReadU32(b, len, valAt, little));
                    if (v > 0) info.Width = v;
                }
                else if (tag == 0x0101 && info.Height <= 0) // ImageLength
                {
                    int v = (int)(type == 3 ? (uint)ReadU16(b, len, valAt, little) : ReadU32(b, len, valAt, little));
                    if (v > 0) info.Height = v;
                }
                else if (tag == 0x8769)        // ExifIFDPointer（LONG 值为相对 TIFF 头的偏移）
                {
                    // Relative to the TIFF header; ParseTiff adds baseOff before the second walk.
                    exifIfdOff = (int)ReadU32(b, len, valAt, little);
                }
                else if (tag == 0x9003 || tag == 0x9004 || tag == 0x0132)  // DateTimeOriginal / DateTimeDigitized / DateTime
                {
                    // Once a time is set, only tag 0x9003 may replace it, so the original capture
                    // time wins whatever order the tags come in.
                    if (info.TakenAt == null || tag == 0x9003)
                    {
                        // 字符串指针：>4 字节则值在文件更后的某处
                        int dataOff = cnt > 4 ? (int)ReadU32(b, len, valAt, little) : valAt;
                        int datAbs = baseOff + dataOff;
                        DateTime t;
                        if (TryParseExifTime(b, len, datAbs, out t))
                        {
                            // 优先用拍摄时间（9003）；若只有数字化时间(9004) 就留着凑合
                            if (tag == 0x9003) info.TakenAt = t;
                            else if (tag == 0x9004 && info.TakenAt == null) info.TakenAt = t;
                            else if (tag == 0x0132 && info.TakenAt == null) info.TakenAt = t;
                        }
                    }
                }
            }
        }

        /// <summary>EXIF DateTime 格式 "YYYY:MM:DD HH:MM:SS"（20 字节含结尾 0）</summary>
        private static bool TryParseExifTime(byte[] b, int len, int off, out DateTime dt)
        {
            dt = DateTime.MinValue;
            // 19 characters are required; the trailing NUL is not read.
            if (off < 0 || off + 19 > len) return false;
            string s = Encoding.ASCII.GetString(b, off, 19);
            try
            {
                // Fixed positions skip the separators, so any separator character is accepted,
                // while a non-numeric field makes int.Parse throw and the method return false.
                int yr = int.Parse(s.Substring(0, 4));
                int mo = int.Parse(s.Substring(5, 2));
                int dy = int.Parse(s.Substring(8, 2));
                int hh = int.Parse(s.Substring(11, 2));
                int mm = int.Parse(s.Substring(14, 2));
                int ss = int.Parse(s.Substring(17, 2));
                // Years outside 1970..2200 are rejected; an invalid month, day or time makes the
                // DateTime constructor throw, which also returns false.
                if (yr < 1970 || yr > 2200) return false;
                // The string carries no time zone, so the result is marked Local.
                dt = new DateTime(yr, mo, dy, hh, mm, ss, DateTimeKind.Local);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Reads past len return 0 instead of throwing, and callers treat 0 as absent: no entries,
        /// no offset, no match.
        /// </summary>
        private static int ReadU16(byte[] b, int len, int off, bool little)
        {
            if (off + 2 > len) return 0;
            // Shifts bind tighter than |, so this is b[off] | (b[off+1] << 8), and the reverse for
            // big-endian.
            return little ? (b[off] | b[off+1] << 8) : (b[off] << 8 | b[off+1]);
        }
        private static uint ReadU32(byte[] b, int len, int off, bool little)
        {
            if (off + 4 > len) return 0;
            return little ? (uint)(b[off] | b[off+1] << 8 | b[off+2] << 16 | b[off+3] << 24)
                          : (uint)(b[off] << 24 | b[off+1] << 16 | b[off+2] << 8 | b[off+3]);
        }
    }

    // ============================================================
    //  归类参数
    // ============================================================
    public enum GroupMode { Orientation, Resolution, None }
    /// <summary>
    /// GroupMode names the two PhotoInfo group properties and SubMode time and format keys, each
    /// with None; FileOp picks copying or moving.
    /// </summary>
    public enum SubMode  { Year, YearMonth, Date, Format, None }
    public enum FileOp   { Copy, Move }

    #region DWM — 系统级窗口属性
    /// <summary>
    /// P/Invoke for setting a DWM window attribute: PreserveSig returns the HRESULT as an int
    /// instead of throwing, and the value goes by reference with its byte size.
    /// </summary>
    internal static class Dwm
    {
        [DllImport("dwmapi.dll", PreserveSig = true)]
        public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
    }
    #endregion
}
