/*
 * Starts the WPF application by hand: a named mutex detects an earlier launch, and that launch's
 * window is brought to the front instead of opening a second one. Otherwise an Application is
 * built, global button and scroll bar styles are installed, and the main window runs until it
 * closes. Exceptions from any thread are appended to a crash log in the user data folder.
 * Dispatcher exceptions are also shown in a warning box and marked handled, so the window keeps
 * running. SingleInstance finds the other copy by scanning top-level windows of other processes
 * for a title containing the app name.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

namespace SolvaLio.PhotoHelper
{
    public static class App
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // Read before the try so the log path is known even if startup fails; the UserDir
            // getter also creates the folder, so WriteCrash has somewhere to append.
            string dir = AppInfo.UserDir;
            string log = Path.Combine(dir, "crash.log");
            try
            {
                // Hooked first so exceptions on any thread, including non-UI threads, are logged;
                // this handler only writes the log and does not keep the process alive.
                AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs ev)
                {
                    WriteCrash(log, ev.ExceptionObject as Exception);
                };

                bool created;
                // The first launch creates and owns the mutex and gets created == true; any later
                // launch while it lives gets created == false.
                Mutex mutex = new Mutex(true, @"SolvaLio.PhotoHelper.Wpf.Instance", out created);
                try
                {
                    // If created is false but no window of the running copy is found within the
                    // retry period, startup carries on and a second window opens.
                    if (!created && SingleInstance.TryActivateExisting())
                    {
                        // Exit ends the process here; the return only completes the control flow
                        // for the compiler.
                        Environment.Exit(0);
                        return;
                    }

                    Application app = new Application();
                    // Styles go in before the window is built, so its buttons and scroll bars find
                    // them as type-keyed implicit styles from the application resources.
                    InstallGlobalStyles(app);
                    MainWindow win = new MainWindow();
                    // Logs first, then shows the log path; the message box is wrapped so a failure
                    // while showing it cannot escape from the exception handler. Setting Handled
                    // lets the dispatcher keep pumping instead of ending the app.
                    app.DispatcherUnhandledException += delegate(object s, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs ev)
                    {
                        WriteCrash(log, ev.Exception);
                        try
                        {
                            MessageBox.Show(
                                "程序遇到一个内部错误，已拦截并继续运行。\r\n" +
                                "如反复出现，请把下面的日志反馈给作者：\r\n" + log,
                                AppInfo.Name, MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        catch (Exception) { }
                        ev.Handled = true;
                    };
                    // Blocks until the main window closes and the dispatcher shuts down.
                    app.Run(win);
                    // Keeps the mutex object reachable for as long as Run is executing, so other
                    // launches keep seeing created == false while this window is open.
                    GC.KeepAlive(mutex);
                }
                finally
                {
                    // Closing this handle lets the named mutex disappear once no process holds it,
                    // so the next launch gets created == true.
                    if (mutex != null) mutex.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Failures outside the dispatcher, such as in building the window, are logged and
                // then rethrown so the process still ends with the original exception.
                WriteCrash(log, ex);
                throw;
            }
        }

        private static void InstallGlobalStyles(Application app)
        {
            // 1) 全局去掉按钮的焦点虚线框（否则在扁平按钮上会出现边框叠框）
            Style noFocus = new Style(typeof(Button));
            noFocus.Setters.Add(new Setter(Control.FocusVisualStyleProperty, null));
            // Keyed by typeof(Button), this becomes the implicit style; a button that sets its own
            // Style does not get it.
            app.Resources.Add(typeof(Button), noFocus);

            // 2) ScrollBar 样式在代码里构建一次，根上 try/catch
            //    （XamlReader.Parse 偶发失败会让整个 App.Main 提前退出）
            try
            {
                // If parsing throws, no scroll bar style is added and scroll bars keep the system
                // template.
                app.Resources.Add(typeof(ScrollBar), BuildScrollBarStyle());
            }
            catch (Exception) { }
        }

        /// <summary>
        /// 极细的灰色滚动条：替换默认模板，
        /// 竖向 8px 宽、横向 8px 高，滑块为 4px 圆角色块
        /// </summary>
        private static Style BuildScrollBarStyle()
        {
            // The templates live in Style.Resources, so the StaticResource lookups in the triggers
            // resolve during the same parse. Each template names its Track PART_Track, which
            // ScrollBar needs to drive the thumb. The vertical track is reversed so the minimum
            // value sits at the top. The triggers pick the template and fix the thickness at 8
            // from Orientation.
            const string Xaml =
                "<Style xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"\r\n" +
                "       xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"\r\n" +
                "       TargetType=\"{x:Type ScrollBar}\">\r\n" +
                "  <Style.Resources>\r\n" +
                "    <ControlTemplate x:Key=\"ThumbTpl\" TargetType=\"{x:Type Thumb}\">\r\n" +
                "      <Border Background=\"#C9CDD4\" CornerRadius=\"4\" Margin=\"1\"/>\r\n" +
                "    </ControlTemplate>\r\n" +
                "    <ControlTemplate x:Key=\"VBar\" TargetType=\"{x:Type ScrollBar}\">\r\n" +
                "      <Grid Background=\"Transparent\">\r\n" +
                "        <Track x:Name=\"PART_Track\" IsDirectionReversed=\"True\">\r\n" +
                "          <Track.Thumb>\r\n" +
                "            <Thumb Template=\"{StaticResource ThumbTpl}\"/>\r\n" +
                "          </Track.Thumb>\r\n" +
                "        </Track>\r\n" +
                "      </Grid>\r\n" +
                "    </ControlTemplate>\r\n" +
                "    <ControlTemplate x:Key=\"HBar\" TargetType=\"{x:Type ScrollBar}\">\r\n" +
                "      <Grid Background=\"Transparent\">\r\n" +
                "        <Track x:Name=\"PART_Track\" Orientation=\"Horizontal\">\r\n" +
                "          <Track.Thumb>\r\n" +
                "            <Thumb Template=\"{StaticResource ThumbTpl}\"/>\r\n" +
                "          </Track.Thumb>\r\n" +
                "        </Track>\r\n" +
                "      </Grid>\r\n" +
                "    </ControlTemplate>\r\n" +
                "  </Style.Resources>\r\n" +
                "  <Style.Triggers>\r\n" +
                "    <Trigger Property=\"Orientation\" Value=\"Vertical\">\r\n" +
                "      <Setter Property=\"Width\" Value=\"8\"/>\r\n" +
                "      <Setter Property=\"Template\" Value=\"{StaticResource VBar}\"/>\r\n" +
                "    </Trigger>\r\n" +
                "    <Trigger Property=\"Orientation\" Value=\"Horizontal\">\r\n" +
                "      <Setter Property=\"Height\" Value=\"8\"/>\r\n" +
                "      <Setter Property=\"Template\" Value=\"{StaticResource HBar}\"/>\r\n" +
                "    </Trigger>\r\n" +
                "  </Style.Triggers>\r\n" +
                "</Style>";
            // Throws on malformed XAML; InstallGlobalStyles catches that.
            return (Style)XamlReader.Parse(Xaml);
        }

        /// <summary>
        /// Every step is guarded, because this runs inside crash handlers and must not throw there.
        /// Each entry is a header line with local time and assembly version ("?" if unavailable),
        /// then the exception text with its stack, then a blank line. A null exception, such as a
        /// non-Exception object from UnhandledException, is written as "unknown". AppendAllText
        /// creates the file if it is missing.
        /// </summary>
        private static void WriteCrash(string log, Exception ex)
        {
            try
            {
                string ver;
                try { ver = Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
                catch (Exception) { ver = "?"; }

                string msg = "==== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") +
                             "  v" + ver + " ====\r\n" +
                             (ex == null ? "unknown" : ex.ToString()) + "\r\n\r\n";
                File.AppendAllText(log, msg);
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// 单实例第二次启动时把已存在的主窗口拎到前台。
    /// 通过窗口标题中的程序名查找，避免引入额外进程间通信。
    /// </summary>
    internal static class SingleInstance
    {
        /// <summary>
        /// Matches the EnumWindows callback: return true to continue enumeration, false to stop it.
        /// </summary>
        private delegate bool EnumProc(IntPtr hwnd, IntPtr lparam);

        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc cb, IntPtr lparam);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr hwnd, StringBuilder sb, int max);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hwnd, int cmd);
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hwnd);
        [DllImport("kernel32.dll")] private static extern int GetCurrentProcessId();

        /// <summary>
        /// 查找已有实例，最多 4 次，每次没找到就等 300ms 再试。
        /// </summary>
        public static bool TryActivateExisting()
        {
            // Each miss sleeps 300 ms, including the last, so with no window found this returns
            // false after about 4 × 300 = 1200 ms plus search time.
            for (int i = 0; i < 4; i++)
            {
                IntPtr h = FindMainWindow();
                if (h != IntPtr.Zero)
                {
                    // Activation errors are swallowed and true is still returned once a window was
                    // found, so the caller exits even if the window did not come forward.
                    try
                    {
                        if (IsIconic(h)) ShowWindow(h, 9);  // SW_RESTORE
                        if (!IsWindowVisible(h)) ShowWindow(h, 5);  // SW_SHOW
                        SetForegroundWindow(h);
                    }
                    catch (Exception) { }
                    return true;
                }
                // 旧实例可能刚启动，窗口还没建好
                try { Thread.Sleep(300); } catch (Exception) { }
            }
            return false;
        }

        private static IntPtr FindMainWindow()
        {
            // The API returns int; it is reinterpreted as uint without an overflow check so it
            // compares directly with the pid from GetWindowThreadProcessId.
            uint self = unchecked((uint)GetCurrentProcessId());
            IntPtr found = IntPtr.Zero;
            try
            {
                // Windows owned by this process are skipped, and the title must contain
                // AppInfo.Name as an ordinal substring. A visible match is taken at once and stops
                // the scan. A hidden match is kept only if nothing was found earlier, so a visible
                // window beats a hidden one. Example: hidden A, then visible B, gives B.
                EnumProc proc = delegate(IntPtr h, IntPtr l)
                {
                    uint pid;
                    GetWindowThreadProcessId(h, out pid);
                    if (pid == self) return true;
                    // Titles longer than the 256-character buffer are truncated, so the name has
                    // to appear near the start of the title.
                    StringBuilder sb = new StringBuilder(256);
                    GetWindowText(h, sb, 256);
                    string title = sb.ToString();
                    if (title.IndexOf(AppInfo.Name, StringComparison.Ordinal) < 0) return true;
                    if (IsWindowVisible(h))
                    {
                        found = h;
                        return false; // stop
                    }
                    if (found == IntPtr.Zero) found = h;
                    return true;
                };
                // Runs the callback synchronously on this thread, so writes to found are complete
                // when it returns.
                EnumWindows(proc, IntPtr.Zero);
            }
            catch (Exception) { }
            // Zero when nothing matched or when enumeration threw.
            return found;
        }
    }
}
