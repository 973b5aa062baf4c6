/*
 * Performs one sorting run on a worker thread: Run lists matching images from the source folders,
 * creates the output root, and handles each file in turn. Each file gets a group folder and an
 * optional subfolder from its metadata, then is copied or moved there. A name clash with an
 * equal-sized file is skipped; any other clash gets a numbered name. Per-file failures are counted
 * without stopping the run. Cancel or a false verify result stops the run before the next file,
 * and report is called after each file.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SolvaLio.PhotoHelper
{
    /// <summary>本次整理的选项（由界面收集）</summary>
    public sealed class ClassifyOptions
    {
        public List<string> Sources = new List<string>();
        public bool IncludeSubfolders;          // 是否递归子文件夹
        public GroupMode Group;                 // 按横竖照分 / 按分辨率分
        public SubMode Sub = SubMode.None;      // 再按什么细分
        public FileOp Op;                       // 复制 / 移动
        public string Output = "";              // 保存位置
    }

    /// <summary>一次整理的结果，用于在界面上汇报</summary>
    public sealed class ClassifyResult
    {
        public int Total;                       // 扫描到的图片总数
        public int Processed;                   // 实际处理（复制/移动）了多少张
        public int Skipped;                     // 因重复而跳过了多少张
        public int Failed;                      // 失败了多少张
        public int Written { get { return Processed; } }  // 成功数

        public bool Cancelled;
        public string FatalError;
        public TimeSpan Elapsed;

        public List<string> Failures = new List<string>();
    }

    /// <summary>
    /// 整理内核：扫描 → 读 EXIF → 归入对应文件夹。
    /// 与界面完全解耦，后台线程调用，进度通过回调上报。
    /// </summary>
    public sealed class Classifier
    {
        private readonly ClassifyOptions _options;
        /// <summary>
        /// volatile so a Cancel call from the UI thread is seen by the loop in Run on the worker
        /// thread.
        /// </summary>
        private volatile bool _cancel;

        public Classifier(ClassifyOptions options)
        {
            _options = options;
        }

        public void Cancel()
        {
            _cancel = true;
        }

        /// <summary>先把要处理的文件全部列出来（只这一步有了个数，进度条才有意义）</summary>
        public List<string> Scan(out string error)
        {
            error = null;
            List<string> list = new List<string>();

            // Missing folders are skipped silently. If listing a folder throws, that folder adds
            // no files and error holds only the last such message. Overlapping sources, such as a
            // parent and child with subfolders on, list the same file twice.
            foreach (string src in _options.Sources)
            {
                if (!Directory.Exists(src)) continue;
                try
                {
                    if (_options.IncludeSubfolders)
                    {
                        string[] files = Directory.GetFiles(src, "*", SearchOption.AllDirectories);
                        for (int i = 0; i < files.Length; i++)
                            if (PhotoMeta.IsImage(files[i])) list.Add(files[i]);
                    }
                    else
                    {
                        string[] files = Directory.GetFiles(src);
                        for (int i = 0; i < files.Length; i++)
                            if (PhotoMeta.IsImage(files[i])) list.Add(files[i]);
                    }
                }
                catch (Exception ex)
                {
                    error = "读取文件夹失败：" + src + "\r\n" + ex.Message;
                }
            }

            // Ordinal, case-insensitive sorting gives a stable processing order across runs.
            list.Sort(StringComparer.OrdinalIgnoreCase);
            return list;
        }

        public ClassifyResult Run(Action<int, int, string> report, Func<bool> verify)
        {
            DateTime t0 = DateTime.Now;
            ClassifyResult r = new ClassifyResult();

            string scanError;
            List<string> files = Scan(out scanError);
            r.Total = files.Count;
            // A scan error is fatal only when nothing was found. Example: one unreadable source
            // and one holding 10 images gives Total 10, and the error is dropped.
            if (!string.IsNullOrEmpty(scanError) && r.Total == 0)
            {
                r.FatalError = scanError;
                return r;
            }

            string root = _options.Output;
            try
            {
                Directory.CreateDirectory(root);
            }
            catch (Exception ex)
            {
                r.FatalError = "无法创建保存位置：" + root + "\r\n" + ex.Message;
                return r;
            }

            for (int i = 0; i < files.Count; i++)
            {
                // 每处理一个文件前检查是否要中止
                if (_cancel || (verify != null && !verify()))
                {
                    r.Cancelled = true;
                    break;
                }

                string path = files[i];
                try
                {
                    PhotoInfo info = PhotoMeta.Read(path);
                    string group = GroupName(info);
                    string sub = SubName(info, path);
                    // sub can contain '/', for year/month or date, which Path.Combine leaves in
                    // place, so CreateDirectory builds nested folders such as
                    // root\group\year\month.
                    string outDir = string.IsNullOrEmpty(sub)
                        ? Path.Combine(root, group)
                        : Path.Combine(root, group, sub);
                    Directory.CreateDirectory(outDir);

                    string outFile = Path.Combine(outDir, info.Name);
                    bool skip = false;
                    // On a skip nothing is written, and in move mode the source stays where it
                    // was.
                    if (File.Exists(outFile))
                    {
                        // 重名时：同名同大小 ⇒ 跳过；同名不同大小 ⇒ 自动加序号
                        if (SameFile(outFile, path))
                            skip = true;
                        else
                            outFile = UniquePath(outDir, info.Name);
                    }

                    if (skip)
                    {
                        r.Skipped++;
                    }
                    else
                    {
                        // Copy with overwrite false throws if the target appeared after the
                        // existence check; that file is then counted as failed.
                        if (_options.Op == FileOp.Move)
                            File.Move(path, outFile);
                        else
                            File.Copy(path, outFile, false);    // false = 不覆盖

                        r.Processed++;
                    }
                }
                catch (Exception ex)
                {
                    r.Failed++;
                    // Only the first 20 messages are kept; Failed still counts every failure.
                    if (r.Failures.Count < 20)
                        r.Failures.Add(Path.GetFileName(path) + "：" + ex.Message);
                }

                // Called after every file, including skipped and failed ones, with a 1-based
                // count, for example (3, 10, name) after the third of ten.
                if (report != null)
                    report(i + 1, files.Count, Path.GetFileName(path));
            }

            // Early returns leave Elapsed at zero.
            r.Elapsed = DateTime.Now - t0;
            return r;
        }

        /// <summary>按选项算出这张照片归入哪一组</summary>
        private string GroupName(PhotoInfo info)
        {
            switch (_options.Group)
            {
                case GroupMode.Orientation: return info.OrientationGroup;
                case GroupMode.Resolution:  return info.ResolutionGroup;
                // Any other mode puts every file in one shared folder.
                default:                    return "全部照片";
            }
        }

        private string SubName(PhotoInfo info, string path)
        {
            if (_options.Sub == SubMode.None) return "";

            DateTime t;
            // The file's last write time is passed into EffectiveTime. If either call throws, the
            // current time is used, so the file lands under today's folder.
            try { t = info.EffectiveTime(File.GetLastWriteTime(path)); }
            catch (Exception) { t = DateTime.Now; }

            switch (_options.Sub)
            {
                case SubMode.Year:      return t.Year.ToString();
                // Months are zero-padded so folders sort in calendar order, for example 03 before
                // 11.
                case SubMode.YearMonth: return t.Year + "/" + t.Month.ToString("00");
                case SubMode.Date:      return t.Year + "/" + t.Month.ToString("00") + "/" + t.Day.ToString("00");
                case SubMode.Format:
                    // The extension without its dot is upper-cased, so ".jpg" becomes "JPG"; a
                    // file with no extension goes to a fixed placeholder folder.
                    string ext = info.Ext.TrimStart('.');
                    return string.IsNullOrEmpty(ext) ? "未知" : ext.ToUpperInvariant();
                default:                return "";
            }
        }

        /// <summary>
        /// Only lengths are compared, so two different files of equal size count as the same. Any
        /// error returns false, which gives the new file a numbered name rather than skipping it.
        /// </summary>
        private static bool SameFile(string a, string b)
        {
            try
            {
                FileInfo fa = new FileInfo(a);
                FileInfo fb = new FileInfo(b);
                return fa.Length == fb.Length;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Tries stem_1, stem_2 and so on up to stem_9999. Example: with IMG.jpg and IMG_1.jpg
        /// taken, the result is IMG_2.jpg. If all are taken, a GUID suffix is used.
        /// </summary>
        private static string UniquePath(string dir, string name)
        {
            string stem = Path.GetFileNameWithoutExtension(name);
            string ext = Path.GetExtension(name);
            for (int i = 1; i < 10000; i++)
            {
                string p = Path.Combine(dir, stem + "_" + i + ext);
                if (!File.Exists(p)) return p;
            }
            return Path.Combine(dir, stem + "_" + Guid.NewGuid().ToString("N") + ext);
        }
    }
}
