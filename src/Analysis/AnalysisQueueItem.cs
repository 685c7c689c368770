/*
 * Carries one scanned image through the pipeline: its path, content hash and FileInfo, the device
 * tag, the values copied from the recognition response, and a per-item log list whose last entry
 * is shown as Message. AnalysisAsync fills these fields and raises OnAnalysisComplete on failure.
 * MoveFile then moves the image into a success subfolder or a dated failure subfolder of the scan
 * folder, or deletes it. FileInfo must be set before MoveFile runs; AnalysisQueue.Enqueue and
 * LoadFile set it.
 */
using privizo.WinApp.Entity;
using privizo.WinApp.Settings;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading;

namespace privizo.WinApp.Analysis
{
    public class AnalysisQueueItem
    {
        static ILogger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 解析完成事件
        /// </summary>
        public event AnalysisCompleteEventHandler OnAnalysisComplete;

        /// <summary>
        /// 学生Id
        /// </summary>
        public int StudentId { get; set; }


        /// <summary>
        /// 学生姓名
        /// </summary>
        public string StudentName { get; set; }

        /// <summary>
        /// 学生编号
        /// </summary>
        public string StudentNumber { get; set; }

        /// <summary>
        /// 词汇量
        /// </summary>
        public int Vocabulary { get; set; }

        /// <summary>
        /// Set to false on an upload or recognition failure and to true once a recognition response
        /// arrives.
        /// </summary>
        public bool Successed { get; set; }

        /// <summary>
        /// 默写过程截图
        /// </summary>
        public string StudyScreenshot { get; set; }

        /// <summary>
        /// 阅读反馈表 总阅读用时
        /// </summary>
        public string OCRReadingTime { get; set; }

        /// <summary>
        /// 阅读反馈表 正确个数
        /// </summary>
        public string OCRCorrectCount { get; set; }

        /// <summary>
        /// 阅读反馈表 阅读篇数
        /// </summary>
        public string OCRQuestionCount { get; set; }

        /// <summary>
        /// 阅读反馈表 生词总量
        /// </summary>
        public string OCRStrangeWordCount { get; set; }

        /// <summary>
        /// 阅读反馈表 是否无效
        /// </summary>
        public bool Disabled { get; set; }

        /// <summary>
        /// 阅读反馈表 表格颜色
        /// </summary>
        public string Color { get; set; }

        /// <summary>
        /// 阅读反馈表 唯一ID
        /// </summary>
        public string Guid { get; set; }




        /// <summary>
        /// 解析结果
        /// </summary>
        public string Result { get; set; }

        /// <summary>
        /// 图片文件
        /// </summary>
        public string File { get; set; }

        /// <summary>
        /// 文件Hash
        /// </summary>
        public string FileHash { get; set; }

        /// <summary>
        /// 图片文件Url
        /// </summary>
        public string ImageUrl { get; set; }

        /// <summary>
        /// 文件
        /// </summary>
        [JsonIgnore]
        public FileInfo FileInfo { get; set; }

        /// <summary>
        /// Filled from the response's Number.
        /// </summary>
        public string PageId { get; set; }

        /// <summary>
        /// 页面类型
        /// </summary>
        public short PageType { get; set; }

        /// <summary>
        /// 解析过程的日志记录
        /// </summary>
        public List<string> Logs { get;  } = new List<string>();

        /// <summary>
        /// 消息信息
        /// </summary>
        public string Message => Logs.LastOrDefault();

        /// <summary>
        /// 勾选数量
        /// </summary>
        public int MarkedCount { get; set; }

        public string Tuple { get; set; }
        /// <summary>
        /// When true, a successful MoveFile deletes the image instead of moving it.
        /// </summary>
        public bool NeedDeleteOnSuccess { get; set; }
        /// <summary>
        /// Copied into the recognition response's ClassId once recognition succeeds.
        /// </summary>
        public int TargetClassId { get; set; }
        public int StudentClassId { get; set; }
        public RecognitionResponse RecognitionResponse { get; internal set; }
        public string Device { get; set; }

        /// <summary>
        /// 解析项队列创建时间
        /// </summary>
        public DateTime CreatTime { get; set; } = DateTime.Now;

        public AnalysisQueueItem()
        {
            CreatTime = DateTime.Now;
        }

        /// <summary>
        /// Chains to the parameterless constructor so CreatTime is set. The device defaults to the
        /// SCAN tag, and DirectoryWatcher passes its own.
        /// </summary>
        public AnalysisQueueItem(string file, string device = "SCAN") : this()
        {
            this.File = file;
            this.Device = device;
        }

        /// <summary>
        /// 调用解析完成事件
        /// </summary>
        public void InvokeOnAnalysisComplete()
        {
            // Raises the event only when a handler is attached, with this item as sender and an
            // empty EventArgs.
            if (OnAnalysisComplete != null)
            {
                OnAnalysisComplete(this, new EventArgs());
            }
        }

        /// <summary>
        /// An empty error means success. On success the image moves to the success subfolder of the
        /// scan folder, replacing any file of that name, or is deleted when NeedDeleteOnSuccess is
        /// set. On failure it moves to a per-day failure subfolder named in yyyyMMdd form. The
        /// returned path is the target name even when the image was deleted instead.
        /// </summary>
        public string MoveFile(string error)
        {
            string fileName = "";
            if (string.IsNullOrEmpty(error))
            {
                fileName = Path.Combine(Folder.ScanImageFolder, "处理成功", this.FileInfo.Name);
                if (!NeedDeleteOnSuccess)
                {
                    if (System.IO.File.Exists(fileName))
                    {
                        try
                        {
                            System.IO.File.Delete(fileName);
                        }
                        catch (Exception ex)
                        {
                            _logger.Warn("文件删除失败：{0},{1}", fileName, ex.Message);
                        }
                    }
                    if (!System.IO.File.Exists(fileName))
                    {
                        var targetFile = new FileInfo(fileName);
                        if (!Directory.Exists(targetFile.Directory.FullName))
                        {
                            Directory.CreateDirectory(targetFile.Directory.FullName);
                        }
                        // Makes at most six attempts (i from 0 to 5), one second apart. It stops
                        // once a move succeeds or the source no longer exists.
                        for (var i = 0; i <= 5 && FileInfo.Exists; i++)
                        {
                            try
                            {
                                FileInfo.MoveTo(fileName);
                                break;
                            }
                            catch
                            {
                                Thread.Sleep(1000);
                                continue;
                            }
                        }
                    }
                }
                else
                {
                    try
                    {
                        if (this.FileInfo.Exists) FileInfo.Delete();
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn("文件删除失败：{0}，{1}", FileInfo.FullName, ex.Message);
                    }
                }
            }
            else
            {
                var dt = DateTime.Now.ToString("yyyyMMdd");
                fileName = Path.Combine(Folder.ScanImageFolder, "处理失败", dt, FileInfo.Name);
                try
                {
                    if (System.IO.File.Exists(fileName)) System.IO.File.Delete(fileName);
                }
                catch (Exception ex)
                {
                    _logger.Warn("文件删除失败：{0},{1}", fileName, ex.Message);
                }
                if (!System.IO.File.Exists(fileName))
                {
                    var targetFile = new FileInfo(fileName);
                    if (!Directory.Exists(targetFile.Directory.FullName))
                    {
                        Directory.CreateDirectory(targetFile.Directory.FullName);
                    }
                    // Unlike the success branch, this loop has no attempt limit. It retries every
                    // second until the move succeeds or the source file disappears.
                    while (System.IO.File.Exists(FileInfo.FullName))
                    {
                        try
                        {
                            FileInfo.MoveTo(fileName);
                        }
                        catch (Exception ex)
                        {
                            _logger.Warn("文件移动失败：{0},{1}", FileInfo.FullName, ex.Message);
                            Thread.Sleep(1000);
                            continue;
                        }
                        break;
                    }
                }
                else
                {
                    try
                    {
                        // Reached when the old target could not be deleted, so the source image is
                        // deleted rather than moved.
                        FileInfo.Delete();
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn("文件删除失败：{0},{1}", fileName, ex.Message);
                    }
                }
            }

            return fileName;
        }
    }
}
