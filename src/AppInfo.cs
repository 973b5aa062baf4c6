/*
 * Holds app-wide constants: the display name, version, data folder name and web links. It also
 * provides the per-user data folder (created on demand), a cached check for running with a package
 * identity, a URL opener that swallows failures, and the user-facing changelog table.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

namespace SolvaLio.PhotoHelper
{
    /// <summary>
    /// 应用常量与用户数据目录。
    /// 用户数据统一放在 %LOCALAPPDATA% 下，不再看当前工作目录。
    /// </summary>
    public static class AppInfo
    {
        /// <summary>
        /// SingleInstance matches window titles against this value, so the main window title has to
        /// keep containing it for a second launch to find the running copy.
        /// </summary>
        public const string Name     = "元圭照片助手";
        public const string Version  = "2.0.0";
        /// <summary>
        /// Changing this moves the crash log and other user data to a new, empty folder.
        /// </summary>
        public const string DataDirName = "元圭照片助手";

        public const string SiteUrl   = "https://www.sorter-app.example/download.html";
        public const string DonateUrl = "https://www.sorter-app.example/#donate";

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetCurrentPackageFullName(ref uint length, StringBuilder name);

        /// <summary>
        /// Cache for IsPackaged: -1 not yet checked, 0 not packaged, 1 packaged. Concurrent first
        /// reads may each call the API, but they store the same result.
        /// </summary>
        private static int _packaged = -1;

        /// <summary>true = 以 MSIX 包身份运行</summary>
        public static bool IsPackaged
        {
            get
            {
                if (_packaged >= 0) return _packaged == 1;
                bool p = false;
                try
                {
                    uint n = 0;
                    // A zero length and null buffer ask only for the status. Any code other than
                    // the two listed, including a buffer-size error when a package name exists,
                    // counts as packaged. A failed P/Invoke lands in the catch and counts as not
                    // packaged.
                    int r = GetCurrentPackageFullName(ref n, null);
                    p = r != 15700 && r != 87;  // APPMODEL_ERROR_NO_PACKAGE / ERROR_INVALID_PARAMETER
                }
                catch (Exception) { p = false; }
                _packaged = p ? 1 : 0;
                return p;
            }
        }

        public static string UserDir
        {
            get
            {
                // Rebuilt on every read. CreateDirectory does nothing if the folder exists, and
                // its errors are ignored, so the path is returned even when the folder could not
                // be made.
                string dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    DataDirName);

                try { Directory.CreateDirectory(dir); } catch (Exception) { }
                return dir;
            }
        }

        /// <summary>用系统默认浏览器打开链接。失败静默 —— 页面打不开不能把应用带死</summary>
        public static void OpenUrl(string url)
        {
            // Any exception, such as no handler for the link, is swallowed and nothing is shown to
            // the user.
            try { Process.Start(url); }
            catch (Exception) { }
        }

        /// <summary>
        /// 更新日志：从新到旧。发一个新版本就在最前面插一行；
        /// 带时间，用户看"这次更新了什么"而不是版本演变史。
        /// </summary>
        public static readonly string[][] Changelog = new string[][]
        {
            new string[] {
                "v2.0.0", "2026-11",
                "内核与界面全部重写，改为原生 Windows 程序",
                "安装包体积从 31MB 降到 6MB 左右，启动不再解压",
                "按日期分组改用照片拍摄时间（EXIF），不再被文件复制时间带偏",
                "整理过程可随时取消，重复照片自动跳过不再堆副本",
            },
            new string[] {
                "v1.0.1", "2026-10",
                "修复高 DPI 下界面模糊", "首次使用增加操作提示",
            },
            new string[] { "v1.0.0", "2026-09", "首个上架版本" },
        };
    }
}
