/*
 * Holds the static, shared state of the scan-analysis pipeline: a pending queue, a running list, a
 * processed list, a wait-save queue and the path of the current image. Initialization must run
 * before any other member, since every collection starts null; it also queues the images already
 * in the scan folder. Items enter through Enqueue or LoadFile, DeQueue adds them to the running
 * list, and AddComplete moves them to the processed list. Duplicates are recognised by the MD5
 * hash of the file contents.
 */
using privizo.WinApp.Settings;
using privizo.WinApp.Util;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace privizo.WinApp.Analysis
{
    /// <summary>
    /// 解析队列
    /// </summary>
    public static class AnalysisQueue
    {
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        private static ConcurrentQueue<AnalysisQueueItem> _queueList = null;
        private static List<AnalysisQueueItem> _processedList = null;
        private static List<AnalysisQueueItem> _runingQueue;
        private static ConcurrentQueue<AnalysisQueueItem> _waitSaveList = null;
        private static readonly string[] _imgExtensions = new string[] { ".jpg", ".png", ".gif", ".jpeg" };
        /// <summary>
        /// The path shown by GetCurrentAnalysisImageBase64. Both dequeue methods set it and
        /// AddComplete clears it; an empty string means no image is current.
        /// </summary>
        private static string _currentAnalysisImageFile = "";

        /// <summary>
        /// 初始化队列
        /// </summary>
        public static void Initialization()
        {
            _queueList = new ConcurrentQueue<AnalysisQueueItem>();
            _processedList = new List<AnalysisQueueItem>();
            _runingQueue = new List<AnalysisQueueItem>();
            _waitSaveList = new ConcurrentQueue<AnalysisQueueItem>();
            LoadFile();
        }

        /// <summary>
        /// Reads only the top level of the scan folder, so files already moved into its success and
        /// failure subfolders are not queued again. A file is skipped only when the same path is
        /// already pending; the processed list is not checked here. The log line runs for every
        /// image, whether it was queued or not.
        /// </summary>
        public static void LoadFile()
        {
            var files = Directory.GetFiles(Settings.Folder.ScanImageFolder);
            foreach (var item in files)
            {
                var ext = Path.GetExtension(item).ToLower();
                if (_imgExtensions.Contains(ext))
                {
                    if (!_queueList.Any(t => t.File == item))
                    {
                        var fileHash = "";
                        if (!string.IsNullOrEmpty(item))
                        {
                            fileHash = HashHelper.ComputeMD5(item);
                            Console.WriteLine($"{item}的文件hash值：{fileHash}");
                        }

                        _queueList.Enqueue(new AnalysisQueueItem()
                        {
                            CreatTime = DateTime.Now,
                            File = item,
                            FileHash = fileHash,
                            FileInfo = new FileInfo(item)
                        });
                    }

                    _logger.Info("扫描页解析\t加入目录已有图片\t{0}", item);
                }
            }
        }

        /// <summary>
        /// 获取当前正在分析的图片Base64编码
        /// </summary>
        /// <returns></returns>
        public static string GetCurrentAnalysisImageBase64()
        {
            // Returns an empty string when no image is current, when the file is gone or when
            // loading fails. Otherwise it returns a Base64 thumbnail made by ImageHelper, with 300
            // and 240 as the size arguments.
            if (string.IsNullOrEmpty(_currentAnalysisImageFile)) return "";
            if (!File.Exists(_currentAnalysisImageFile)) return "";
            string img = "";
            try
            {
                using (var bitmap = new Bitmap(_currentAnalysisImageFile))
                {
                    using (var thumb = ImageHelper.GetThumbnail(bitmap, 300, 240))
                    {
                        img = ImageHelper.ToBase64(thumb);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, ex.Message);
                return "";
            }

            return img;
        }

        public static IEnumerable<AnalysisQueueItem> GetRuningQueue()
        {
            if (_runingQueue.Any()) return _runingQueue.OrderBy(t => t.CreatTime).AsEnumerable();
            return new List<AnalysisQueueItem>();
        }

        public static IEnumerable<AnalysisQueueItem> GetProcessedQueues()
        {
            if (_processedList.Any()) return _processedList.OrderBy(t => t.CreatTime).AsEnumerable();
            return new List<AnalysisQueueItem>();
        }

        /// <summary>
        /// Concatenates running, pending and processed items in that order. Distinct keeps the
        /// first item for each file hash, so a running item hides a pending or processed one with
        /// the same hash. The result is then sorted by creation time.
        /// </summary>
        public static IEnumerable<AnalysisQueueItem> GetAnalysisQueueItems()
        {
            List<AnalysisQueueItem> items = new List<AnalysisQueueItem>();
            foreach (var item in _runingQueue)
            {
                items.Add(item);
            }
            foreach (var item in _queueList)
            {
                items.Add(item);
            }
            foreach (var item in _processedList)
            {
                items.Add(item);
            }

            return items.Distinct(new AnalysisQueueCompare()).OrderBy(t => t.CreatTime);
        }

        /// <summary>
        /// Checks only the pending queue and the running list, so processed and wait-save items
        /// never match.
        /// </summary>
        public static bool Exist(Func<AnalysisQueueItem, bool> match)
        {
            return _queueList.Any(match) || _runingQueue.Any(match);
        }

        /// <summary>
        /// Hashes the file and attaches a FileInfo when a path is set. If the hash is already in
        /// the processed list, the same content was handled before, so the new file is deleted and
        /// the item dropped. If the hash is already pending, the item is dropped but the file is
        /// kept. The running list is not checked.
        /// </summary>
        public static void Enqueue(AnalysisQueueItem item)
        {
            var fileHash = "";
            if (!string.IsNullOrEmpty(item.File))
            {
                fileHash = HashHelper.ComputeMD5(item.File);
                Console.WriteLine($"{item.File}的文件hash值：{fileHash}");
                item.FileHash = fileHash;
                item.FileInfo = new FileInfo(item.File);
            }

            if (_processedList.Exists(t => t.FileHash == item.FileHash))
            {
                System.IO.File.Delete(item.File);
                return;
            }
            if (_queueList.Any(t => t.FileHash == item.FileHash))
            {
                return;
            }
            _logger.Info("扫描页解析\t加入解析队列\t{0}\t{1}", item.FileHash, item.File);
            _queueList.Enqueue(item);
        }
        
        /// <summary>
        /// The item joins the running list only when no running item has the same hash, but it is
        /// returned and made current either way.
        /// </summary>
        public static AnalysisQueueItem DeQueue()
        {
            if (_queueList.TryDequeue(out AnalysisQueueItem item))
            {
                if (!(_runingQueue.Exists(t => t.FileHash == item.FileHash)))
                {
                    _runingQueue.Add(item);
                }
                _currentAnalysisImageFile = item.File;
                return item;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Makes the item current for the preview without touching the running list.
        /// </summary>
        public static AnalysisQueueItem DequeueWaitSave()
        {
            if (_waitSaveList.TryDequeue(out AnalysisQueueItem item))
            {
                _currentAnalysisImageFile = item.File;
                return item;
            }
            else
            {
                return null;
            }
        }

        public static void AddWaitSave(AnalysisQueueItem item)
        {
            _waitSaveList.Enqueue(item);
        }

        /// <summary>
        /// AnalysisQueueItem does not override Equals, so Remove matches by reference and needs the
        /// same instance that DeQueue returned.
        /// </summary>
        public static void AddComplete(AnalysisQueueItem item)
        {
            _runingQueue.Remove(item);
            _processedList.Add(item);
            _currentAnalysisImageFile = "";
            _logger.Info("扫描页解析\t完成\t{0}\t{1}", item.FileHash, item.File);
        }

        public static void Clear()
        {
            _processedList.Clear();
        }

        /// <summary>
        /// Finds the processed item by the Guid set during recognition; that item must exist. It
        /// overwrites the reading-feedback values and sets Color to a fixed light grey.
        /// </summary>
        public static void UpdateProcessedList(string guid, string ocrReadingTime, string ocrCorrectCount, string ocrQuestionCount, string ocrStrangeWordCount, bool disabled)
        {
            var item = _processedList.FirstOrDefault(t => t.Guid == guid);
            item.OCRReadingTime = ocrReadingTime;
            item.OCRCorrectCount = ocrCorrectCount;
            item.OCRQuestionCount = ocrQuestionCount;
            item.OCRStrangeWordCount = ocrStrangeWordCount;
            item.Disabled = disabled;
            item.Color = "#EEEEEE";
        }
    }

    /// <summary>
    /// Treats two items as equal when their FileHash strings are equal. A null hash hashes to 0.
    /// </summary>
    class AnalysisQueueCompare : IEqualityComparer<AnalysisQueueItem>
    {
        public bool Equals(AnalysisQueueItem x, AnalysisQueueItem y)
        {
            return x.FileHash.Equals(y.FileHash); // 此处仅用Hash值判断，不在集合中重复增加与已有文件Hash值相同的文件
        }

        public int GetHashCode(AnalysisQueueItem obj)
        {
            return obj.FileHash?.GetHashCode() ?? 0;
        }
    }
}
