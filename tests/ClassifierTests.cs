/*
 * Drives Classifier end to end the way the main window does. Each test writes synthetic image
 * headers from Img into a per-test temporary folder, then checks the relative paths that appear
 * under the output folder. Run builds options for the single src folder and records each progress
 * report as "i/n name". Output lists everything under out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace SolvaLio.PhotoHelper.Tests
{
    /// <summary>和 MainWindow 一样：ClassifyOptions → new Classifier(o).Run(report, null)</summary>
    public class ClassifierTests : TempDir
    {
        private string Src { get { return Path.Combine(Dir, "src"); } }
        private string Out { get { return Path.Combine(Dir, "out"); } }
        /// <summary>
        /// xUnit creates a fresh class instance for every test, so each test gets its own list.
        /// </summary>
        private readonly List<string> _reports = new List<string>();

        private ClassifyResult Run(GroupMode g, SubMode s, FileOp op = FileOp.Copy, bool subfolders = false)
        {
            ClassifyOptions o = new ClassifyOptions { Group = g, Sub = s, Op = op, Output = Out, IncludeSubfolders = subfolders };
            o.Sources.Add(Src);
            return new Classifier(o).Run(delegate(int i, int n, string name) { _reports.Add(i + "/" + n + " " + name); }, null);
        }

        private string[] Output()
        {
            if (!Directory.Exists(Out)) return new string[0];
            // Strips the output root and its separator and switches to forward slashes; the
            // ordinal sort fixes the comparison order.
            return Directory.GetFiles(Out, "*", SearchOption.AllDirectories)
                .Select(p => p.Substring(Out.Length + 1).Replace('\\', '/')).OrderBy(p => p, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void OrientationAndYearMonth_UseExifDateElseFileTime_AndReportEachFile()
        {
            Write("src/land.jpg", Img.Jpeg(400, 300, "2021:03:05 10:00:00"));
            Write("src/port.jpg", Img.Jpeg(300, 400, "2022:11:30 08:00:00", little: false));
            // The 100×105 square.png lands in the near-square group. Neither it nor the 3-byte
            // broken.gif carries an Exif date, so their folders come from the file times set
            // below.
            string square = Write("src/square.png", Img.Png(100, 105));
            string broken = Write("src/broken.gif", new byte[] { 1, 2, 3 });
            File.SetLastWriteTime(square, new DateTime(2019, 7, 1, 12, 0, 0));
            File.SetLastWriteTime(broken, new DateTime(2018, 1, 2, 12, 0, 0));
            // Not an image, so it is not counted: Total is 4 for five files.
            Write("src/notes.txt", new byte[20]);

            ClassifyResult r = Run(GroupMode.Orientation, SubMode.YearMonth);

            Assert.Equal(new[] { "未知/2018/01/broken.gif", "横版/2021/03/land.jpg", "竖版/2022/11/port.jpg", "近方形/2019/07/square.png" }, Output());
            Assert.Equal(4, r.Total);
            Assert.Equal(4, r.Written);
            // Progress is reported once per image, numbered from 1 to the total, in file-name
            // order.
            Assert.Equal(new[] { "1/4 broken.gif", "2/4 land.jpg", "3/4 port.jpg", "4/4 square.png" }, _reports);
            Assert.True(File.Exists(square));   // 复制保留原文件
        }

        [Fact]
        public void ResolutionAndFormat_NoneAndDate_NameTheFolders()
        {
            Write("src/a.jpg", Img.Jpeg(3840, 2160));
            Write("src/b.jpeg", Img.Jpeg(1280, 720, "2020:02:09 00:00:00"));
            Write("src/c.png", Img.Png(1920, 1080));
            Run(GroupMode.Resolution, SubMode.Format);
            // The short side picks the resolution folder, and the upper-cased extension names the
            // format folder, so .jpg and .jpeg stay apart.
            Assert.Equal(new[] { "1080p/PNG/c.png", "4K/JPG/a.jpg", "720p/JPEG/b.jpeg" }, Output());

            Directory.Delete(Out, true);
            Run(GroupMode.None, SubMode.Date);
            // Only b.jpeg has an Exif date; the others would be dated by their current file times,
            // so only its path is asserted.
            Assert.Contains("全部照片/2020/02/09/b.jpeg", Output());

            Directory.Delete(Out, true);
            Run(GroupMode.None, SubMode.None);
            Assert.Equal(new[] { "全部照片/a.jpg", "全部照片/b.jpeg", "全部照片/c.png" }, Output());
        }

        [Fact]
        public void Subfolders_AreReadOnlyWhenAsked()
        {
            Write("src/top.jpg", Img.Jpeg(10, 10));
            Write("src/deep/inner.jpg", Img.Jpeg(10, 10));
            Assert.Equal(1, Run(GroupMode.None, SubMode.None).Total);
            Assert.Equal(2, Run(GroupMode.None, SubMode.None, subfolders: true).Total);
        }

        [Fact]
        public void Move_TakesTheSourceAway()
        {
            string p = Write("src/a.jpg", Img.Jpeg(10, 10));
            ClassifyResult r = Run(GroupMode.None, SubMode.None, FileOp.Move);
            Assert.Equal(1, r.Written);
            Assert.False(File.Exists(p));
            Assert.Equal(new[] { "全部照片/a.jpg" }, Output());
        }

        [Fact]
        public void Duplicates_SameSizeSkipped_OtherSizeNumbered()
        {
            byte[] img = Img.Jpeg(10, 10);
            Write("src/same.jpg", img);
            Write("src/diff.jpg", img);
            // same.jpg already exists at the same size and is skipped. diff.jpg exists at a
            // different size, so the copy is written as diff_1.jpg, giving three files.
            Write("out/全部照片/same.jpg", img);
            Write("out/全部照片/diff.jpg", new byte[3]);

            ClassifyResult r = Run(GroupMode.None, SubMode.None);

            Assert.Equal(1, r.Skipped);
            Assert.Equal(1, r.Written);
            Assert.Equal(img.Length, new FileInfo(Path.Combine(Out, "全部照片", "diff_1.jpg")).Length);
            Assert.Equal(3, Output().Length);
        }

        [Fact]
        public void Stops_CancelEmptyOutputAndMissingSource()
        {
            Write("src/a.jpg", Img.Jpeg(10, 10));

            ClassifyOptions o = new ClassifyOptions { Output = Out };
            o.Sources.Add(Src);
            Classifier c = new Classifier(o);
            // Cancelling before Run stops the run without writing anything; a null report callback
            // is accepted.
            c.Cancel();
            ClassifyResult r = c.Run(null, null);
            Assert.True(r.Cancelled);
            Assert.Equal(0, r.Written);
            Assert.Empty(Output());

            o.Output = "";
            Assert.False(string.IsNullOrEmpty(new Classifier(o).Run(null, null).FatalError));

            o.Output = Out;
            // A missing source ahead of the real one is not fatal, and the file from src is still
            // written into the output folder that the cancelled run left empty.
            o.Sources.Insert(0, Path.Combine(Dir, "missing"));
            r = new Classifier(o).Run(null, null);
            Assert.Null(r.FatalError);
            Assert.Equal(1, r.Written);
        }
    }
}
