/*
 * Opens a URL by passing it to Explorer.exe, which hands it to the default browser.
 */
namespace privizo.WinApp.Util
{
    public static class BrowserHelper
    {
        /// <summary>
        /// 用系统默认浏览器打开网址
        /// </summary>
        public static void OpenBrowserUrl(string url)
        {
            System.Diagnostics.Process.Start("Explorer.exe", url);
        }
    }
}
