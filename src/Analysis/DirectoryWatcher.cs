/*
 * Polls one directory every two seconds on a thread-pool timer and queues each image file it finds
 * for analysis, tagged with this watcher's device. Run starts the polling and Cancel stops it by
 * disposing the timer.
 */
using System;
using System.IO;
using System.Linq;
using NLog;
using System.Threading;
using System.Text.RegularExpressions;

namespace privizo.WinApp.Analysis
{
    public class DirectoryWatcher
    {
        static NLog.ILogger _logger = LogManager.GetCurrentClassLogger();
        System.Threading.Timer timer;

        public string Dir { get; private set; }
        public string Device { get; set; }

        public DirectoryWatcher(string dir, string device)
        {
            this.Dir = dir;
            this.Device = device;
        }

        private readonly object _threadLock = new object();

        public void Run()
        {
            // The timer is created stopped, with due time and period both -1. Change then starts
            // it, with the first tick at once and later ticks every two seconds.
            timer = new System.Threading.Timer((state) =>
            {
                Console.WriteLine("{0}\t{1}", DateTime.Now.ToString(), "监控目录:" + Dir);

                // TryEnter skips a tick entirely while an earlier scan still holds the lock. The
                // missing-directory branch must release the lock itself because it returns before
                // the try block.
                if (Monitor.TryEnter(_threadLock))
                {
                    if (!Directory.Exists(Dir))
                    {
                        Monitor.Exit(_threadLock);
                        return;
                    }
                    try
                    {
                        var files = Directory.GetFiles(Dir).Where(t => Regex.IsMatch(t, @"\.bmp$|\.jpg$|\.png$|\.jpeg$", RegexOptions.IgnoreCase));
                        foreach (var filePath in files)
                        {
                            var fi = new FileInfo(filePath);
                            // A file is first considered on a tick at least three seconds after
                            // its creation time.
                            if (DateTime.Now.Subtract(fi.CreationTime).TotalSeconds < 3) continue;
                            // This path check only sees pending and running items. A file whose
                            // contents match a processed item is instead deleted by Enqueue's hash
                            // check.
                            if (AnalysisQueue.Exist(t => t.File == filePath)) continue; // 如果监控目录中的图片已经在队列中，则不添加。
                            var item = new AnalysisQueueItem(filePath, this.Device);
                            try
                            {
                                AnalysisQueue.Enqueue(item);
                            }
                            catch (Exception ex)
                            {
                                _logger.Warn("解析目录监控，加入待解析图片出错：{0}", ex.Message);
                            }
                        }
                    }
                    finally
                    {
                        Monitor.Exit(_threadLock);
                    }
                }
            }, null, -1, -1);
            timer.Change(TimeSpan.FromTicks(0), TimeSpan.FromSeconds(2));
        }

        public void Cancel()
        {
            this.timer?.Dispose();
        }
    }
}
