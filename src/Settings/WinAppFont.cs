/*
 * Installs the fonts bundled with the client and reports whether they are present. Startup calls
 * Initialization, which compares the bundled list against installed families and installs the
 * missing ones. InstallFont copies the file into the system Fonts folder, adds it for the session
 * and registers it in the fonts profile section. Exist answers for one bundled name by checking
 * installed families, then the per-user fonts folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using FontFamily = System.Drawing.FontFamily;
using NLog;

namespace privizo.WinApp.Settings
{
    public static class Font
    {
        static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 写入配置文件里的字体信息
        /// </summary>
        /// <param name="lpszSection"></param>
        /// <param name="lpszKeyName"></param>
        /// <param name="lpszString"></param>
        /// <returns></returns>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int WriteProfileString(string lpszSection, string lpszKeyName, string lpszString);

        [DllImport("user32.dll")]
        private static extern int SendMessage(int hWnd, uint Msg, int wParam, int lParam);

        /// <summary>
        /// 添加字体
        /// </summary>
        /// <param name="lpFileName"></param>
        /// <returns></returns>
        [DllImport("gdi32", CharSet = CharSet.Unicode)]
        static extern int AddFontResource(string lpFileName);

        /// <summary>
        /// 删除字体
        /// </summary>
        /// <param name="lpFileName"></param>
        /// <returns></returns>
        [DllImport("gdi32")]
        static extern int RemoveFontResource(string lpFileName);
        /// <summary>
        /// Each Name must equal the family name the system reports, because Initialization and
        /// Exist match on it exactly. FileName is resolved under Resources\font by GetFontFile.
        /// </summary>
        public static List<FontInfo> GetFontFamilies()
        {
            return new List<FontInfo>
            {
                new FontInfo("YunFan", "YunFan-junior.ttf", ""),
                new FontInfo("YunFan TNR", "YunFan TNR.ttf", ""),
                new FontInfo("YunZhiXue-HengShui", "YunZhiXue-HengShui.ttf", ""),
                new FontInfo("Times Newer Roman", "TimesNewerRoman.ttc", "")
            };
        }

        /// <summary>
        /// The installed families are read once before the loop. InstallFont's result is ignored,
        /// so a failed install is only logged and retried on the next run.
        /// </summary>
        public static void Initialization()
        {
            var list = GetFontFamilies();
            var fonts = FontFamily.Families;
            foreach (var item in list)
            {
                // The comparison is ordinal and case-sensitive, so a family whose reported name
                // differs in case counts as missing.
                var installed = fonts.Any(t => t.Name == item.Name);
                if (!installed)
                {
                    InstallFont(GetFontFile(item.FileName), item.Name);
                }
            }
        }
        /// <summary>
        /// 文件是否存在，如不存在时，还需要检查系统是否安装，有时候文件被删除了，但是已经安装了
        /// </summary>
        /// <param name="fontName"></param>
        /// <returns></returns>
        internal static bool Exist(string fontName)
        {
            var collection = new System.Drawing.Text.InstalledFontCollection();

            var fontList = GetFontFamilies();
            try
            {
                // Names outside the bundled list return false even if such a font is installed.
                var fontInfo = fontList.FirstOrDefault(t => t.Name == fontName);
                if (fontInfo == null)
                    return false;

                var exist = collection.Families.Any(t => t.Name == fontName);
                if (!exist)
                {
                    // When the family is not listed, a file with the bundled name in the per-user
                    // fonts folder under LocalApplicationData still counts as present.
                    var fileFontInfo = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts", fontInfo.FileName));
                    exist = fileFontInfo.Exists;
                }

                return exist;
            }
            catch (ArgumentException)
            {
            }
            finally
            {
                collection.Dispose();
            }
            return false;
        }

        /// <summary>
        /// 获取字体文件路径
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static string GetFontFile(string fileName)
        {
            // The path depends on the current working directory, as with the cache folders.
            return Path.Combine(Directory.GetCurrentDirectory(), "Resources", "font", fileName);
        }
        /// <summary>
        /// 预览字体文件
        /// </summary>
        /// <param name="fontFile"></param>
        public static void OpenFont(string fontFile)
        {
            if (File.Exists(fontFile))
            {
                // The file is handed to the shell, which opens it with its default handler; a
                // missing file does nothing.
                Process.Start(new ProcessStartInfo(fontFile) { UseShellExecute = true });
            }
        }
        /// <summary>
        /// 安装字体
        /// </summary>
        /// <param name="fontFile"></param>
        public static bool InstallFont(string fontFile, string fontName)
        {
            var info = new FileInfo(fontFile);
            var isBreak = false;
            try
            {
                if (info.Exists)
                {
                    // The file keeps its bundled name in the Fonts folder, and an existing file of
                    // that name is reused without overwriting.
                    var destinationPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), info.Name);
                    if (!File.Exists(destinationPath))
                        File.Copy(fontFile, destinationPath, false);
                    // A font that AddFontResource does not add is only logged as a warning, and the
                    // profile entry is still written.
                    if (AddFontResource(destinationPath) == 0)
                    {
                        _logger.Warn("字体安装出错：{0}", destinationPath);
                    }
                    // The key is the font name followed by "(TrueType)", and the value is the bare
                    // file name inside the Fonts folder.
                    var error = WriteProfileString("fonts", fontName + "(TrueType)", info.Name) == 0 ? Marshal.GetLastWin32Error() : 0;
                    if (error != 0)
                    {
                        _logger.Warn("字体安装出错：{0}", new Win32Exception(error).Message);
                    }
                    else
                    {
                        _logger.Info("字体：{0} 安装成功。", fontName);
                    }
                }
                else
                {
                    _logger.Warn("字体文件不存在：{0}。", fontFile);
                }
            }
            catch (UnauthorizedAccessException uae)
            {
                _logger.Error("字体安装出错：" + uae, uae.Message);
                isBreak = true;
            }
            catch (Exception e)
            {
                _logger.Error("字体安装出错：" + e, e.Message);
                isBreak = true;
            }
            // False comes only from an exception; a missing source file is logged and still
            // returns true.
            return !isBreak;
        }
    }
    /// <summary>
    /// Title is empty for every bundled entry and is not read in this class.
    /// </summary>
    public class FontInfo
    {
        public string Name { get; set; }
        public string FileName { get; set; }
        public string Title { get; set; }

        public FontInfo(string name, string fileName, string title)
        {
            this.Name = name;
            this.FileName = fileName;
            this.Title = title;
        }
    }
}
