/*
 * Builds the whole main window in code and gathers source folders, grouping, sub-grouping,
 * copy-or-move and the output folder into a ClassifyOptions. It then runs a Classifier on a
 * background thread. Progress callbacks from that thread are posted back to the UI dispatcher, and
 * OnFinished turns the final ClassifyResult into a summary dialog. The field _running holds the
 * run state: it is non-null from the moment a run starts until OnFinished clears it. While it is
 * set, the start button acts as cancel and SetBusy keeps the option panel disabled.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SolvaLio.PhotoHelper
{
    /// <summary>
    /// 主窗口：收集整理选项（ClassifyOptions），后台跑 Classifier，结束后汇报 ClassifyResult。
    /// 控件全部在代码里构建，不用 XAML。
    /// </summary>
    public class MainWindow : Window
    {
        /// <summary>
        /// Items are plain folder path strings added only through AddSource, which is why OnStart
        /// can cast each item back to string.
        /// </summary>
        private readonly ListBox _sources = new ListBox();
        private readonly CheckBox _subfolders = new CheckBox();
        /// <summary>
        /// OnStart casts the checked position straight to the enum, and the constructor checks the
        /// button at the enum's default value. Reordering or inserting a label text therefore
        /// shifts what every choice means.
        /// </summary>
        private readonly RadioButton[] _group;   // 顺序与 GroupMode 一致
        private readonly RadioButton[] _sub;     // 顺序与 SubMode 一致
        private readonly RadioButton[] _op;      // 顺序与 FileOp 一致
        private readonly TextBox _output = new TextBox();
        /// <summary>
        /// Holds every input control, so SetBusy can lock them all during a run by disabling this
        /// one panel. The progress bar and start button sit outside it and stay usable.
        /// </summary>
        private readonly StackPanel _options = new StackPanel();
        private readonly ProgressBar _progress = new ProgressBar();
        private readonly TextBlock _status = new TextBlock();
        private readonly Button _start;

        /// <summary>正在运行的整理；null 表示空闲</summary>
        private Classifier _running;

        /// <summary>
        /// The Caption and Radios calls below append to _options as they go, so their order here is
        /// the on-screen order.
        /// </summary>
        public MainWindow()
        {
            // 标题必须含程序名：SingleInstance 靠它找到已运行的窗口
            Title = AppInfo.Name;
            Width = 640;
            // Width stays fixed while height follows the content, so extra rows grow the window
            // downward; with CanMinimize the user cannot resize it.
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.CanMinimize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Palette.BrushBgMain;
            FontFamily = Palette.FontMain;
            Foreground = Palette.BrushFgBody;

            StackPanel root = new StackPanel();
            root.Margin = new Thickness(20, 16, 20, 18);
            root.Children.Add(BuildHeader());

            // ---- 来源文件夹：按钮添加，或从资源管理器拖进来 ----
            _options.Children.Add(Caption("照片所在文件夹"));
            _sources.Height = 110;
            _sources.BorderThickness = new Thickness(0);
            _sources.Background = Brushes.Transparent;
            Border drop = new Border();
            drop.BorderThickness = new Thickness(1);
            drop.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(Palette.DROP_BORDER));
            drop.Background = Palette.BrushDropFill;
            drop.CornerRadius = new CornerRadius(4);
            drop.Padding = new Thickness(4);
            drop.AllowDrop = true;
            drop.Child = _sources;
            // Offers a copy cursor only when the drag carries file-system paths; marking the event
            // handled stops it from routing further.
            drop.DragOver += delegate(object s, DragEventArgs e)
            {
                e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
                e.Handled = true;
            };
            drop.Drop += delegate(object s, DragEventArgs e)
            {
                // The as-cast yields null for drop data that is not a string array, and such a
                // drop is ignored.
                string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (paths == null) return;
                // 只收文件夹，拖进来的单个文件忽略
                foreach (string p in paths)
                    if (Directory.Exists(p)) AddSource(p);
            };
            _options.Children.Add(drop);

            StackPanel srcBtns = Row();
            srcBtns.Margin = new Thickness(0, 8, 0, 0);
            Button add = SmallButton("添加文件夹");
            add.Margin = new Thickness(0);
            add.Click += delegate
            {
                string dir = PickFolder();
                if (dir != null) AddSource(dir);
            };
            Button remove = SmallButton("移除所选");
            remove.Click += delegate
            {
                // Removes only the single selected entry; with nothing selected the click does
                // nothing.
                if (_sources.SelectedItem != null) _sources.Items.Remove(_sources.SelectedItem);
            };
            _subfolders.Content = "包含子文件夹";
            _subfolders.VerticalAlignment = VerticalAlignment.Center;
            _subfolders.Margin = new Thickness(14, 0, 0, 0);
            srcBtns.Children.Add(add);
            srcBtns.Children.Add(remove);
            srcBtns.Children.Add(_subfolders);
            _options.Children.Add(srcBtns);

            // ---- 整理方式：默认选中 ClassifyOptions 的初始值 ----
            ClassifyOptions def = new ClassifyOptions();
            // The checkbox and radio buttons start from a fresh ClassifyOptions, so changing its
            // defaults changes what the window shows at startup.
            _subfolders.IsChecked = def.IncludeSubfolders;
            _options.Children.Add(Caption("先按什么分组"));
            // Radios adds its row to _options itself, so each Caption must be added just before
            // its matching Radios call.
            _group = Radios("group", (int)def.Group, "按横竖版", "按分辨率", "不分组");
            _options.Children.Add(Caption("再按什么细分"));
            _sub = Radios("sub", (int)def.Sub, "按年", "按年月", "按日期", "按格式", "不细分");
            _options.Children.Add(Caption("照片处理方式"));
            _op = Radios("op", (int)def.Op, "复制", "移动");

            // ---- 保存位置 ----
            _options.Children.Add(Caption("保存位置"));
            // The docked button is added first so that the text box, as the DockPanel's last
            // child, fills the remaining width.
            DockPanel outRow = new DockPanel();
            Button pick = SmallButton("选择…");
            pick.Click += delegate
            {
                string dir = PickFolder();
                if (dir != null) _output.Text = dir;
            };
            DockPanel.SetDock(pick, Dock.Right);
            outRow.Children.Add(pick);
            // The path can also be typed by hand; OnStart trims it and rejects it only when blank.
            _output.Height = 30;
            _output.VerticalContentAlignment = VerticalAlignment.Center;
            _output.BorderBrush = Palette.BrushBorderStrong;
            outRow.Children.Add(_output);
            _options.Children.Add(outRow);
            root.Children.Add(_options);

            // ---- 进度 + 开始/取消 ----
            _progress.Height = 6;
            _progress.Margin = new Thickness(0, 18, 0, 0);
            _progress.Foreground = Palette.BrushOrange;
            _progress.Background = Palette.BrushBorder;
            _progress.BorderThickness = new Thickness(0);
            root.Children.Add(_progress);

            DockPanel bottom = new DockPanel();
            bottom.Margin = new Thickness(0, 10, 0, 0);
            // Every click goes to OnStart, which starts a run when idle and requests cancellation
            // while one is running.
            _start = ConfirmDialog.DlgButton("开始整理", Palette.ORANGE, Palette.BrushWhite);
            _start.Width = 110;
            _start.Click += delegate { OnStart(); };
            // Uses the same layout as the output row: the status text fills what the button
            // leaves. Long file paths are cut with an ellipsis instead of widening the window.
            DockPanel.SetDock(_start, Dock.Right);
            bottom.Children.Add(_start);
            _status.VerticalAlignment = VerticalAlignment.Center;
            _status.TextTrimming = TextTrimming.CharacterEllipsis;
            _status.Foreground = Palette.BrushFgSecond;
            bottom.Children.Add(_status);
            root.Children.Add(bottom);

            Content = root;
        }

        /// <summary>顶部：程序名 + 版本号，右侧是更新日志、官网、支持作者</summary>
        private UIElement BuildHeader()
        {
            // The links row is docked right and added before the title, so the title takes the
            // remaining space on the left.
            DockPanel head = new DockPanel();
            head.Margin = new Thickness(0, 0, 0, 6);

            StackPanel links = Row();
            DockPanel.SetDock(links, Dock.Right);
            Button log = LinkButton("更新日志");
            log.Click += delegate
            {
                // In each changelog entry, the first two elements form a heading and the rest
                // become bullet lines, with a blank line between entries. For example, {"a", "b",
                // "c"} renders as "a（b）" followed by "· c".
                StringBuilder sb = new StringBuilder();
                // Changelog 本身就是从新到旧排列
                foreach (string[] entry in AppInfo.Changelog)
                {
                    if (sb.Length > 0) sb.Append("\r\n\r\n");
                    sb.Append(entry[0] + "（" + entry[1] + "）");
                    for (int i = 2; i < entry.Length; i++) sb.Append("\r\n· " + entry[i]);
                }
                new InfoDialog(this, "更新日志", sb.ToString()).ShowDialog();
            };
            links.Children.Add(log);
            // 商店（MSIX）安装由商店负责更新，不再给下载页的入口
            if (!AppInfo.IsPackaged)
            {
                Button site = LinkButton("官网");
                site.Click += delegate { AppInfo.OpenUrl(AppInfo.SiteUrl); };
                links.Children.Add(site);
            }
            Button donate = LinkButton("支持作者");
            donate.Click += delegate { AppInfo.OpenUrl(AppInfo.DonateUrl); };
            links.Children.Add(donate);
            head.Children.Add(links);

            TextBlock name = new TextBlock();
            name.Text = AppInfo.Name;
            name.FontFamily = Palette.FontMedium;
            name.FontSize = 20;
            name.Foreground = Palette.BrushFgStrong;
            name.VerticalAlignment = VerticalAlignment.Center;
            TextBlock ver = new TextBlock();
            ver.Text = "v" + AppInfo.Version;
            ver.FontSize = 12;
            ver.Foreground = Palette.BrushFgFaint;
            ver.Margin = new Thickness(8, 6, 0, 0);
            ver.VerticalAlignment = VerticalAlignment.Center;
            StackPanel title = Row();
            title.Children.Add(name);
            title.Children.Add(ver);
            head.Children.Add(title);
            return head;
        }

        /// <summary>
        /// ItemCollection.Contains uses string equality, so only an exact, case-sensitive repeat of
        /// the path is skipped.
        /// </summary>
        private void AddSource(string dir)
        {
            if (!_sources.Items.Contains(dir)) _sources.Items.Add(dir);
        }

        /// <summary>弹出系统的选择文件夹对话框；取消返回 null</summary>
        private static string PickFolder()
        {
            // Any dialog result other than OK, including closing the dialog, gives null; the using
            // block disposes the WinForms dialog after the path is read.
            using (System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                return dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dlg.SelectedPath : null;
            }
        }

        /// <summary>运行中再点一次就是“取消”</summary>
        private void OnStart()
        {
            // A running Classifier stays in _running until OnFinished, so repeated clicks while
            // cancelling just call Cancel again and never start a second run.
            if (_running != null)
            {
                _running.Cancel();
                _status.Text = "正在取消…";
                return;
            }

            // Only emptiness is checked here; whether the folders still exist is left to the
            // Classifier.
            if (_sources.Items.Count == 0)
            {
                new InfoDialog(this, "提示", "请先添加要整理的照片文件夹（可直接拖进列表）。").ShowDialog();
                return;
            }
            if (_output.Text.Trim().Length == 0)
            {
                new InfoDialog(this, "提示", "请先选择保存位置。").ShowDialog();
                return;
            }

            ClassifyOptions o = new ClassifyOptions();
            foreach (object item in _sources.Items) o.Sources.Add((string)item);
            // IsChecked is a nullable bool, so an indeterminate state counts as unchecked.
            o.IncludeSubfolders = _subfolders.IsChecked == true;
            o.Group = (GroupMode)CheckedIndex(_group);
            o.Sub = (SubMode)CheckedIndex(_sub);
            o.Op = (FileOp)CheckedIndex(_op);
            o.Output = _output.Text.Trim();

            if (o.Op == FileOp.Move)
            {
                ConfirmDialog ask = new ConfirmDialog(this, "确认移动",
                    "移动会把照片从原文件夹搬到保存位置，原文件夹里将不再保留。确定继续吗？", "移动");
                // ShowDialog returns a nullable bool. Anything but true, including closing the
                // dialog, aborts before _running or the UI is touched.
                if (ask.ShowDialog() != true) return;
            }

            Classifier c = new Classifier(o);
            // _running and the busy state are set before the thread starts, so a click that
            // arrives during startup already takes the cancel path.
            _running = c;
            SetBusy(true);
            Thread worker = new Thread(delegate()
            {
                // The callback runs on the worker thread. BeginInvoke posts each update to the UI
                // thread without making the worker wait; i and n become the bar's value and
                // maximum.
                ClassifyResult r = c.Run(delegate(int i, int n, string file)
                {
                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        _progress.Maximum = n;
                        _progress.Value = i;
                        _status.Text = i + " / " + n + "  " + file;
                    }));
                }, null);  // 没有额外的校验条件
                // This is posted from the same thread after every progress update, so the summary
                // runs after them and no late progress message overwrites its status text.
                Dispatcher.BeginInvoke(new Action(delegate { OnFinished(r); }));
            });
            // A background thread does not keep the process alive, so closing the window ends the
            // program even in the middle of a run.
            worker.IsBackground = true;
            worker.Start();
        }

        private void OnFinished(ClassifyResult r)
        {
            // Clearing _running first makes the next start-button click begin a new run rather
            // than cancel one.
            _running = null;
            SetBusy(false);

            // A fatal error replaces the summary entirely; none of the counts are shown.
            if (!string.IsNullOrEmpty(r.FatalError))
            {
                _status.Text = "整理失败";
                new InfoDialog(this, "整理失败", r.FatalError).ShowDialog();
                return;
            }

            StringBuilder sb = new StringBuilder();
            if (r.Cancelled) sb.Append("整理已中途取消，下面是取消前的结果。\r\n\r\n");
            sb.Append("共找到照片：" + r.Total + " 张\r\n");
            sb.Append("成功：" + r.Written + " 张\r\n");
            sb.Append("重复跳过：" + r.Skipped + " 张\r\n");
            sb.Append("失败：" + r.Failed + " 张\r\n");
            // Shows seconds with one decimal, so 12.34 s appears as "12.3".
            sb.Append("用时：" + r.Elapsed.TotalSeconds.ToString("0.0") + " 秒");
            if (r.Failures.Count > 0)
            {
                sb.Append("\r\n\r\n失败的文件：");
                foreach (string f in r.Failures) sb.Append("\r\n" + f);
            }
            // A cancelled run still reports the counts and failures collected before it stopped.
            _status.Text = r.Cancelled ? "已取消" : "整理完成";
            new InfoDialog(this, r.Cancelled ? "整理已取消" : "整理完成", sb.ToString()).ShowDialog();
        }

        /// <summary>运行时锁住所有选项，开始按钮变成取消</summary>
        private void SetBusy(bool busy)
        {
            // SetBusy(false) leaves the progress bar and status as they were, so OnFinished can
            // set the final status itself.
            _options.IsEnabled = !busy;
            _start.Content = busy ? "取消" : "开始整理";
            if (busy)
            {
                // The bar restarts at zero; its Maximum is updated only when the first progress
                // callback arrives.
                _progress.Value = 0;
                _status.Text = "正在扫描…";
            }
        }

        // ---------------------------------------------------------
        //  控件工厂
        // ---------------------------------------------------------
        private static int CheckedIndex(RadioButton[] radios)
        {
            // With no button checked this returns 0, which OnStart casts to the first enum member.
            for (int i = 0; i < radios.Length; i++)
                if (radios[i].IsChecked == true) return i;
            return 0;
        }

        /// <summary>一行同组单选按钮，加进选项区；返回顺序与文字顺序一致</summary>
        private RadioButton[] Radios(string group, int check, params string[] texts)
        {
            // Buttons that share a GroupName are mutually exclusive. If check is outside the range
            // of texts, no button starts checked and CheckedIndex later falls back to 0.
            StackPanel row = Row();
            RadioButton[] radios = new RadioButton[texts.Length];
            for (int i = 0; i < texts.Length; i++)
            {
                RadioButton rb = new RadioButton();
                rb.GroupName = group;
                rb.Content = texts[i];
                rb.IsChecked = i == check;
                rb.Margin = new Thickness(0, 0, 18, 0);
                rb.Foreground = Palette.BrushFgBody;
                radios[i] = rb;
                row.Children.Add(rb);
            }
            _options.Children.Add(row);
            return radios;
        }

        private static StackPanel Row()
        {
            StackPanel p = new StackPanel();
            p.Orientation = Orientation.Horizontal;
            return p;
        }

        private static TextBlock Caption(string text)
        {
            TextBlock t = new TextBlock();
            t.Text = text;
            t.FontFamily = Palette.FontMedium;
            t.FontSize = 13;
            t.Foreground = Palette.BrushFgStrong;
            t.Margin = new Thickness(0, 14, 0, 6);
            return t;
        }

        private static Button SmallButton(string text)
        {
            // Reuses the dialog button style with the cancel-button background, at a smaller
            // height and font.
            Button b = ConfirmDialog.DlgButton(text, Palette.BTN_CANCEL_BG, Palette.BrushFgStrong);
            b.Height = 30;
            b.FontSize = 13;
            return b;
        }

        private static Button LinkButton(string text)
        {
            // A borderless, transparent button with a hand cursor, so it looks like a text link.
            Button b = new Button();
            b.Content = text;
            b.FontSize = 13;
            b.Margin = new Thickness(12, 0, 0, 0);
            b.Padding = new Thickness(0);
            b.Background = Brushes.Transparent;
            b.BorderThickness = new Thickness(0);
            b.Foreground = Palette.BrushOrangeText;
            b.Cursor = Cursors.Hand;
            b.VerticalAlignment = VerticalAlignment.Center;
            return b;
        }
    }
}
