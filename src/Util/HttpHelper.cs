/*
 * Downloads a URL to a file with WebClient. Any exception is logged as a warning and turned into a
 * false result instead of being thrown.
 */
using NLog;
using System;
using System.Net;
using System.Threading.Tasks;

namespace privizo.WinApp.Util
{
    public static class HttpHelper
    {
        private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 下载文件，失败时返回 false
        /// </summary>
        public static bool HttpDownload(string url, string path)
        {
            // The async method runs on a thread-pool thread before blocking. Blocking directly
            // could deadlock a UI thread, because the await would try to resume on that thread's
            // context.
            return Task.Run(() => HttpDownloadAsync(url, path)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// 异步下载文件，失败时返回 false
        /// </summary>
        public static async Task<bool> HttpDownloadAsync(string url, string path)
        {
            try
            {
                using (var client = new WebClient())
                {
                    await client.DownloadFileTaskAsync(url, path);
                }
                return true;
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "文件下载失败：{0}", url);
                return false;
            }
        }
    }
}
