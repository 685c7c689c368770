/*
 * Exposes one COM-visible object whose public methods are called from script to reach the desktop:
 * sign-in, opening windows and folders, reading client, printer, font and office details, queuing
 * exercise documents for generation and printing, driving a WIA scanner that feeds scanned pages
 * into the analysis queue, and downloading or printing files from URLs. Most methods answer with a
 * plain string ("success", an empty string or an error message) or with JSON from
 * System.Text.Json; several use web defaults, so property names come out camelCase. Scanning uses
 * shared static state: StartScan sets _scaning and clears BatchStatusList, each analysed page adds
 * an entry through QueueItem_OnAnalysisComplete, and StopScan reads that list back as a summary.
 * Paths that come from script are checked with IsPathInsideFolder before a folder is opened or a
 * file is written.
 */
using privizo.WinApp.Analysis;
using privizo.WinApp.Entity;
using privizo.WinApp.Exercise;
using privizo.WinApp.Print;
using privizo.WinApp.Scanner;
using privizo.WinApp.Settings;
using privizo.WinApp.Util;
using NLog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Application = System.Windows.Forms.Application;

namespace privizo.WinApp
{
    /// <summary>
    /// 用于程序内部与JS交互，如果需要增加与js交互，请在这里增加函数
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)] //COM接口必须这么写,否则会报错("应为RCW" JScripts error)
    [ComVisible(true)]
    public class JSBridge
    {
        /// <summary>
        /// Returns the shared bridge, creating it on the first call. Because the constructor is
        /// private, this is the only way to get an instance, so every caller shares one
        /// OnCloseSignInForm event.
        /// </summary>
        public static JSBridge GetInstance()
        {
            if (jSBridge == null)
            {
                jSBridge = new JSBridge();
            }
            return jSBridge;
        }

        private JSBridge() { }

        /// <summary>
        /// Static flag shared by all scan calls. StartScan sets it, and it is cleared by StopScan,
        /// by the scanner's complete and error handlers, and when BeginScan fails. IsScaning
        /// reports it.
        /// </summary>
        private static bool _scaning = false;//扫描标记
        private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Holds the lazily created instance handed out by GetInstance.
        /// </summary>
        private static JSBridge jSBridge = null;

        /// <summary>
        /// Raised by OpenMainForm after the main form is shown, with a null sender and null
        /// arguments.
        /// </summary>
        internal event EventHandler OnCloseSignInForm;


        /// <summary>
        /// 账户登陆
        /// </summary>
        /// <returns></returns>
        public string SetSignIn(string businessId, string account, string token)
        {
            // The sign-in happens only when businessId parses as a Guid. A non-Guid id skips the
            // sign-in, yet the method still returns "success".
            if (Guid.TryParse(businessId, out Guid id))
            {
                ApplicationUser.SignIn(account, id, token);
            }
            return "success";
        }


        /// <summary>
        /// 打开主窗口
        /// </summary>
        /// <returns></returns>
        public string OpenMainForm()
        {

            try
            {
                // The main form is shown before the sign-in event is raised, so subscribers that
                // close the sign-in form do so while another form is already open.
                var mainForm = new FrmMain();
                mainForm.Show();
                _logger.Info("main form opened");

                OnCloseSignInForm?.Invoke(null, null);
                _logger.Info("signIn form close");
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                // On failure the exception message goes back to script in place of "success", so
                // the caller can tell the two apart by comparing the string.
                return ex.Message;
            }
            return "success";
        }




        /// <summary>
        /// 获取版本号
        /// </summary>
        /// <returns></returns>
        public string GetVersion()
        {
            return Application.ProductVersion;
        }

        /// <summary>
        /// 获取客户端设备信息
        /// <para>Version客户端版本 OsVersion 操作系统版本  CommandLine 文件所在目录 UserName 操作系统用户名 MachineName 计算机名称
        /// Is64BitOperatingSystem 是否64位操作系统 FullPrimaryScreenHeight 主屏分辨率高度 FullPrimaryScreenWidth 主屏分辨率宽度</para>
        /// </summary>
        /// <returns></returns>
        public string GetClientInfo()
        {
            // CommandLine carries the current working directory, not the command line. Screen
            // height and width come from WPF SystemParameters rather than WinForms.
            var result = new
            {
                Version = Application.ProductVersion,
                OsVersion = Environment.OSVersion.VersionString,
                CommandLine = Environment.CurrentDirectory,
                UserName = SystemInformation.UserName,
                MachineName = SystemInformation.ComputerName,
                Is64BitOperatingSystem = Environment.Is64BitOperatingSystem,
                FullPrimaryScreenHeight = System.Windows.SystemParameters.FullPrimaryScreenHeight,
                FullPrimaryScreenWidth = System.Windows.SystemParameters.FullPrimaryScreenWidth
            };
            return System.Text.Json.JsonSerializer.Serialize(result);
        }

        /// <summary>
        /// 获取本机安装office版本
        /// </summary>
        /// <returns></returns>
        public string GetOfficeInfo()
        {
            // Takes the first installed-software entry whose name contains either office-suite
            // string, matched case-insensitively on the lower-cased key.
            var office = SoftWare.GetSoftWares().Where(t => t.Key.ToLower().IndexOf("microsoft office") > -1 || t.Key.ToLower().IndexOf("wps") > -1)
                .FirstOrDefault();
            // An entry with an empty or null key means no match, and script receives an empty
            // string instead of JSON.
            if (string.IsNullOrEmpty(office.Key))
            {
                return "";
            }
            return System.Text.Json.JsonSerializer.Serialize(new
            {
                Name = office.Key,
                Version = office.Value
            });
        }

        /// <summary>
        /// 调用windows 系统打印机设置
        /// </summary>
        public void OpenPrinterSetting()
        {
            System.Diagnostics.Process.Start("rundll32.exe", "shell32.dll,SHHelpShortcuts_RunDLL PrintersFolder");
        }

        /// <summary>
        /// 获取打印机信息
        /// </summary>
        /// <returns></returns>
        public string GetPrinterInfo()
        {
            var deviceInfoJson="";
            // The printer description is cached in the default MemoryCache, so only the first call
            // queries the printer. Later calls return that same JSON for as long as the cache
            // keeps it, up to one year.
            if (MemoryCache.Default.Contains(Constant.CACHE_CAKEY_DEVICEINFO, null)) {
               deviceInfoJson=MemoryCache.Default.Get(Constant.CACHE_CAKEY_DEVICEINFO)?.ToString();
            }
            if (!string.IsNullOrEmpty(deviceInfoJson)) {
                return deviceInfoJson;
            }
            var printDocument = new System.Drawing.Printing.PrintDocument();
            // A new PrintDocument starts on the system default printer, so this is the default
            // printer's name.
            var printName = printDocument.PrinterSettings.PrinterName;
            var print = new Printer();
            dynamic info = new System.Dynamic.ExpandoObject();
            info.name = printName;
            try
            {
                // When CheckPrinter throws, the JSON carries connectError from ErrerPrint and has
                // no connected property. Either form is what gets cached.
                info.connected = print.CheckPrinter();
            }
            catch (Exception ex)
            {
                var errors = print.ErrerPrint(ex);
                info.connectError = errors;
            }
            finally
            {
                // The PrintDocument is disposed whether or not the check throws. Only the name was
                // needed from it.
                printDocument.Dispose();
            }
            deviceInfoJson = System.Text.Json.JsonSerializer.Serialize(info);
            // The cache entry is written even when the check failed, so a connection error keeps
            // being returned until the entry expires or the process restarts.
            MemoryCache.Default.Set(Constant.CACHE_CAKEY_DEVICEINFO, deviceInfoJson, DateTimeOffset.Now.AddYears(1));
            return deviceInfoJson;
        }


        public string GetReleaseInfo()
        {
            // The relative name is resolved against the current working directory, not the
            // executable's folder.
            const string filename = "release.txt";
            var defaultResult = "[]";

            try
            {
                if (!System.IO.File.Exists(filename))
                {
                    return defaultResult;
                }
                // Each line of the file becomes one element of a JSON string array. A missing file
                // or a read error both leave the result as "[]".
                defaultResult = System.Text.Json.JsonSerializer.Serialize(System.IO.File.ReadAllLines(filename));
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            return defaultResult;
        }


        public string GetExerciseDir()
        {
            return Settings.Folder.ExerciseFolder;
        }

        /// <summary>
        /// 打开指定文件夹
        /// </summary>
        public void OpenExplorer(string dir)
        {
            // Only existing directories strictly below Folder.FolderPath are opened. The root
            // folder itself and any path outside it are silently ignored.
            if (!System.IO.Directory.Exists(dir) || !IsPathInsideFolder(Folder.FolderPath, dir))
            {
                return;
            }
            System.Diagnostics.Process.Start("Explorer.exe", dir);
        }

        public void OpenExerciseExplorer(int id, string studentName)
        {
            // Falls back to the general exercise folder when the per-student directory does not
            // exist, so Explorer always gets a directory to open.
            var dir = Folder.GetExerciseDir(id, studentName);
            if (!System.IO.Directory.Exists(dir))
            {
                dir = Folder.ExerciseFolder;
            }
            System.Diagnostics.Process.Start("Explorer.exe", dir);
        }
        public void OpenExerciseFolderExplorer(string exerciseFolder)
        {
            // Same fallback as OpenExerciseExplorer, but the directory comes from a named exercise
            // folder.
            var dir = Folder.GetDocumentExerciseDir(exerciseFolder);
            if (!System.IO.Directory.Exists(dir))
            {
                dir = Folder.ExerciseFolder;
            }
            System.Diagnostics.Process.Start("Explorer.exe", dir);
        }

        /// <summary>
        /// 调用系统浏览器打开
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public string OpenBrowser(string url)
        {
            try
            {
                // Any exception from opening the browser is returned as its message, not rethrown
                // into script.
                BrowserHelper.OpenBrowserUrl(url);
                return "success";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// 获取字体列表
        /// </summary>
        /// <returns></returns>
        public string GetFonts()
        {
            var fonts = Font.GetFontFamilies();
            var result = new List<Object>();
            foreach (var font in fonts)
            {
                // Each family is also checked for presence on this machine, so script can tell
                // which fonts are installed.
                var exist = Font.Exist(font.Name);
                result.Add(new
                {
                    name = font.Name,
                    fileName = font.FileName,//字体文件名
                    exist = exist
                });
            }
            return System.Text.Json.JsonSerializer.Serialize(result);
        }


        /// <summary>
        /// 获取作业生成队列
        /// </summary>
        /// <returns></returns>
        public string GetMakingExerciseQueues()
        {
            var queues = ExerciseQueue.GetMaking();
            // The three queue getters below serialise with web defaults, so the queue items reach
            // script with camelCase property names.
            return System.Text.Json.JsonSerializer.Serialize(queues, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));
        }
        /// <summary>
        /// 获取作业生成完成队列（直发打印队列）
        /// </summary>
        /// <returns></returns>
        public string GetMakedExerciseQueues()
        {
            var queues = ExerciseQueue.GetMaked();
            return System.Text.Json.JsonSerializer.Serialize(queues, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));
        }
        /// <summary>
        /// 获取作业生成错误队列
        /// </summary>
        /// <returns></returns>
        public string GetErrorExerciseQueues()
        {
            var queues = ExerciseQueue.GetError();
            return System.Text.Json.JsonSerializer.Serialize(queues, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));
        }


        /// <summary>
        /// 打印摸底卷
        /// </summary>
        /// <param name="studentId"></param>
        /// <param name="studentName"></param>
        /// <param name="json"></param>
        /// <returns></returns>
        public string PrintSurvey(int studentId, string studentName, string json)
        {
            // Survey items are always queued with ExerciseType 0. The parameters JSON from script
            // is stored as-is for the queue to use.
            var queue = new SurveyQueueItem
            {
                Id = Guid.NewGuid(),
                ExerciseType = 0,
                ExerciseParametersJson = json,
                StudentId = studentId,
                StudentName = studentName
            };
            queue.Time = DateTime.Now;
            // Every print method wires the same three handlers before enqueuing. Only OnPrinted
            // does work, reporting the printed page count back through ExerciseCallback.
            queue.OnPrintError += ExerciseQueue_OnPrintError;
            queue.OnPrinted += ExerciseQueue_OnPrinted;
            queue.OnMakeError += ExerciseQueue_OnMakeError;
            // The method returns "success" once the item is enqueued, whatever the later make or
            // print outcome.
            ExerciseQueue.EnQueue(queue);
            _logger.Info("加入摸底生成队列:{queueItem}", queue);
            return "success";
        }

        /// <summary>
        /// 打印作业
        /// </summary>
        /// <param name="json"></param>
        /// <param name="studentId"></param>
        /// <param name="studentName"></param>
        /// <returns></returns>
        public string PrintExercise(int studentId, string studentName, short type, string json, string exerciseFolder)
        {
            // Unlike the other print methods, the exercise type and target exercise folder come
            // from script here.
            var queue = new ExerciseQueueItem
            {
                Id = Guid.NewGuid(),
                ExerciseType = type,
                ExerciseParametersJson = json,
                StudentId = studentId,
                StudentName = studentName,
                ExerciseFolder = exerciseFolder
            };
            queue.Time = DateTime.Now;
            queue.OnPrintError += ExerciseQueue_OnPrintError;
            queue.OnPrinted += ExerciseQueue_OnPrinted;
            queue.OnMakeError += ExerciseQueue_OnMakeError;
            ExerciseQueue.EnQueue(queue);
            _logger.Info("加入作业生成队列:{queueItem}", queue);
            return "success";
        }
        public string PrintLastExercise(int studentId, string studentName)
        {
            // The item carries no parameters JSON; only the student identifies what is queued.
            var queue = new LastExerciseQueueItem()
            {
                Id = Guid.NewGuid(),
                ExerciseType = 0,
                ExerciseParametersJson = "",
                StudentId = studentId,
                StudentName = studentName
            };
            queue.Time = DateTime.Now;
            queue.OnPrintError += ExerciseQueue_OnPrintError;
            queue.OnPrinted += ExerciseQueue_OnPrinted;
            queue.OnMakeError += ExerciseQueue_OnMakeError;
            ExerciseQueue.EnQueue(queue);
            _logger.Info("加入作业生成队列:{queueItem}", queue);
            return "success";
        }

        /// <summary>
        /// 打印专项作业
        /// </summary>
        /// <param name="studentId"></param>
        /// <param name="studentName"></param>
        /// <param name="specialSubjectId">专项作业id</param>
        /// <param name="json"></param>
        /// <returns></returns>
        public string PrintSpecialSubject(int studentId, string studentName, int specialSubjectId, string json)
        {
            // The special-subject id travels on the queue item alongside the parameters JSON.
            var queue = new SpecialSubjectQueueItem
            {
                SpecialSubjectId = specialSubjectId,
                Id = Guid.NewGuid(),
                ExerciseParametersJson = json,
                StudentId = studentId,
                StudentName = studentName
            };
            queue.Time = DateTime.Now;
            queue.OnPrintError += ExerciseQueue_OnPrintError;
            queue.OnPrinted += ExerciseQueue_OnPrinted;
            queue.OnMakeError += ExerciseQueue_OnMakeError;
            ExerciseQueue.EnQueue(queue);
            _logger.Info("加入专项学案生成队列:{queueItem}", queue);
            return "success";
        }

        private void ExerciseQueue_OnMakeError(Exception ex)
        {

        }

        private void ExerciseQueue_OnPrintError(Exception ex)
        {

        }
        /// <summary>
        /// Runs after a queue item finishes printing and posts the exercise id, this computer's
        /// name, the page count and the current time. Being async void, it returns to the queue
        /// before the post completes.
        /// </summary>
        private async void ExerciseQueue_OnPrinted(AbstractQueueItem queueItem)
        {
            var callback = new ExerciseCallback(queueItem.ExerciseId);
            callback.ComputerName = SystemInformation.ComputerName;
            callback.PrintPage = queueItem.PageCount;
            callback.PrintTime = DateTimeOffset.Now;
            await callback.PostPrintInfoAsync();
        }

        public string OpenCustomWordListFile(string url)
        {
            // The file name is taken from the last segment of the URL and reused for the local
            // temp file.
            var fileName = System.IO.Path.GetFileName(url);
            // 只打开经 http(s) 下载的 Word 文档，其他文件交给外壳可能被直接运行
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                || !string.Equals(System.IO.Path.GetExtension(fileName), ".docx", StringComparison.OrdinalIgnoreCase))
            {
                return "";
            }
            // GetTempPath ends with a directory separator, so plain concatenation gives a file
            // directly inside the temp folder. A later download with the same name overwrites it.
            var tempFile = System.IO.Path.GetTempPath() + fileName;
            var flag = HttpHelper.HttpDownload(url, tempFile);
            if (flag)
            {
                // After a successful download the document is handed to Explorer, which opens it
                // with its associated program. A failed download returns an empty string, the same
                // as a rejected URL.
                System.Diagnostics.Process.Start("Explorer.exe", tempFile);
                return "success";
            }
            return "";
        }


        /// <summary>
        /// 扫描中或者阅卷中
        /// </summary>
        /// <returns></returns>
        public bool IsScaning()
        {
            // Counts as busy while a scan is running or while any analysis queue item is still
            // running, so script can avoid starting work that would overlap.
            return _scaning || AnalysisQueue.GetRuningQueue().Any();
        }

        /// <summary>
        /// 获取扫描仪列表
        /// </summary>
        /// <returns></returns>
        public string GetScanners()
        {
            var deviceMgr = new WIA.DeviceManagerClass();
            var wiaDevices = new List<WIA.DeviceInfo>();
            // Keeps only WIA devices whose type is scanner and drops cameras and other device
            // types.
            foreach (WIA.DeviceInfo dev in deviceMgr.DeviceInfos)
            {
                if (dev.Type == WIA.WiaDeviceType.ScannerDeviceType)
                    wiaDevices.Add(dev);
            }

            var result = new List<Object>();
            foreach (WIA.DeviceInfo dev in wiaDevices)
            {
                string name = "";
                // Reads the device's "Name" property. A scanner without one is listed with an
                // empty name, and a null value gives a null name.
                foreach (WIA.Property prop in dev.Properties)
                {
                    if (prop.Name == "Name")
                    {
                        name = prop.get_Value()?.ToString();
                        break;
                    }
                }
                string id = dev.DeviceID;
                result.Add(new { name, id });
            }
            return System.Text.Json.JsonSerializer.Serialize(result, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));
        }
        /// <summary>
        /// 获取扫描图片文件夹
        /// </summary>
        /// <returns></returns>
        public string GetScanImageDirectory()
        {
            return Folder.ScanImageFolder;
        }

        public string GetPhoneImageDirectory()
        {
            return Folder.PhoneImageFolder;
        }

        /// <summary>
        /// 获取正在批阅的队列数量
        /// </summary>
        /// <returns></returns>
        public int GetProcessingQueueCount()
        {
            // Counts only the running items that AnalysisQueue reports, not waiting or finished
            // ones.
            return AnalysisQueue.GetRuningQueue().Count();
        }
        /// <summary>
        /// 获取扫描和阅卷队列
        /// </summary>
        /// <returns></returns>
        public string GetScanQueue()
        {
            var items=AnalysisQueue.GetAnalysisQueueItems();
            return System.Text.Json.JsonSerializer.Serialize(items, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));
        }

        public string UpdateScanQueue(string guid, string ocrReadingTime, string ocrCorrectCount, string ocrQuestionCount, string ocrStrangeWordCount, bool disabled)
        {
            // Passes the OCR figures from script straight through as strings. The return value is
            // always an empty string.
            AnalysisQueue.UpdateProcessedList(guid, ocrReadingTime, ocrCorrectCount, ocrQuestionCount, ocrStrangeWordCount, disabled);

            return "";
        }

        /// <summary>
        /// 获取当前批阅图片
        /// </summary>
        /// <returns></returns>
        public string GetCurrentAnalysisImageBase64()
        {
            return AnalysisQueue.GetCurrentAnalysisImageBase64();
        }


        /// <summary>
        /// 开始扫描
        /// </summary>
        /// <param name="classId">0:快速扫描 不为0:指定班级扫描</param>
        /// <returns></returns>
        public string StartScan(int classId = 0)
        {
            // The flag is set before the scanner starts, so IsScaning already reports true while
            // BeginScan is running.
            _scaning = true;
            // Batch results are reset on each start, so StopScan summarises only pages analysed
            // since this call.
            BatchStatusList.Clear();
            if (classId > 0)
            {
                // Only class scans clear the analysis queue. A quick scan with classId 0 appends
                // to whatever is already queued.
                AnalysisQueue.Clear();//如果上一次扫描信息还存在，那么清空阅读队列。
            }
            // Every scan uses colour at 200 dpi. IsAuto is on only for the quick scan, when
            // classId is 0.
            ScanColor color = ScanColor.Color;
            int resolution = 200;
            var wiaScanner = new Core();
            wiaScanner.StartNewThread = true;
            wiaScanner.IsAuto = classId == 0;

            wiaScanner.Scanning += (object sender, WiaImageEventArgs e) =>
            {
                // Each page is saved as a JPEG under a new scan file path, then the in-memory
                // image is disposed, and the analysis item works from the file.
                var filePath = Folder.GetExerciseScanFilePath(".jpg");
                e.ScannedImage.Save(filePath, System.Drawing.Imaging.ImageFormat.Jpeg);
                e.ScannedImage.Dispose();
                var queueItem = new AnalysisQueueItem(filePath, "SCAN");
                queueItem.TargetClassId = classId;
                // Subscribing here is what fills BatchStatusList: each page's completion calls
                // QueueItem_OnAnalysisComplete.
                queueItem.OnAnalysisComplete += QueueItem_OnAnalysisComplete;

                AnalysisQueue.Enqueue(queueItem);
            };

            wiaScanner.ScanComplete += (object sender, EventArgs e) =>
            {
                _scaning = false;
            };
            wiaScanner.ScanError += (object sender, ErrorEventArgs e) =>
            {
                _scaning = false;
                _logger.Error(e.Error, "扫描出错");
            };
            // An empty result means no device was chosen and maps to "DEVICE_EMPTY_SELECT". A
            // result containing "HRESULT" (found past index 0) is passed back as the error text.
            // Any other value counts as a started scan.
            var result = wiaScanner.BeginScan(color, resolution);
            if (string.IsNullOrEmpty(result))
            {
                _scaning = false;
                return "DEVICE_EMPTY_SELECT";
            }
            else if (result.IndexOf("HRESULT") > 0)
            {
                _scaning = false;
                return result;
            }
            return "success";
        }

        /// <summary>
        /// 停止扫描
        /// </summary>
        /// <returns></returns>
        public string StopScan(int classId = 0)
        {
            _scaning = false;
            // Cancels the scanner, then summarises the batch list as it stands. Pages whose
            // analysis has not completed yet are not counted.
            Core.ScanCancel();
            var batchItems = BatchStatusList.GetItems();
            // For a class scan, unidentified counts entries whose student class differs from the
            // scanned class. For example, classId 5 with entries of classes 5, 5 and 7 gives total
            // 3 and unidentified 1. A quick scan always reports 0.
            var result = new
            {
                total = batchItems.Count,
                students = batchItems.Select(t => t.StudentId).Distinct(),
                succeed = batchItems.Where(t => t.Successed),
                fail = batchItems.Where(t => !t.Successed),
                unidentified = classId > 0 ? batchItems.Count(t => t.StudentClassId != classId) : 0
            };
            return System.Text.Json.JsonSerializer.Serialize(result, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));
        }

        /// <summary>
        /// 批阅完成后记录批次状态
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void QueueItem_OnAnalysisComplete(object sender, EventArgs args)
        {
            // The sender is expected to be the AnalysisQueueItem whose event fired. Its result
            // decides whether the page is recorded as success or failure.
            var queueItem = (sender as AnalysisQueueItem);
            if (queueItem.Successed)
            {
                BatchStatusList.AddSuccess(queueItem.PageId, queueItem.StudentId, queueItem.StudentName, queueItem.StudentClassId);
            }
            else
            {
                BatchStatusList.AddFail(queueItem.PageId, queueItem.StudentId, queueItem.StudentName, queueItem.StudentClassId);
            }
        }


        /// <summary>
        /// 打印扫描页完成报告
        /// </summary>
        /// <param name="scanReportModeljson"></param>
        /// <returns></returns>
        public string PrintScanReport(string scanReportModeljson)
        {
            _logger.Info("打印扫描页报告：{0}", scanReportModeljson);
            try
            {
                // Deserialises with web defaults, so the JSON from script may use camelCase names
                // for ScanReportModel.
                var model = System.Text.Json.JsonSerializer.Deserialize<ScanReportModel>(scanReportModeljson, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));
                var filePath = model.BuildDocx();
                // Printing runs on a separate thread, so "success" is returned as soon as the
                // document has been built. Errors raised while printing are not caught by this
                // method's handler.
                var printThread = new Thread(new ParameterizedThreadStart((param) =>
                {
                    var wordPrint = new PrintFile(param.ToString());
                    wordPrint.Print();
                }));
                printThread.Start(filePath);
                return "success";
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "打印扫描页报告出错");
                return ex.Message;
            }
        }

        public string DownloadDocx(string blob, string reportName)
        {
            string localFilePath = "";
            SaveFileDialog saveFile = new SaveFileDialog()
            {
                Title = "选择保存路径",
                FileName = reportName,
                Filter = "(*.docx)|*.docx"
            };
            // Cancelling the save dialog leaves the path empty, and the method returns an empty
            // string without downloading.
            if (saveFile.ShowDialog() == DialogResult.OK)
            {
                localFilePath = saveFile.FileName;
            }
            if (string.IsNullOrEmpty(localFilePath))
            {
                return "";
            }
            try
            {
                // The blob argument is used as the download URL, and the file is written to the
                // path the user chose.
                var flag = HttpHelper.HttpDownload(blob, localFilePath);
                if (!flag)
                {
                    return "文件下载失败，请稍后再试。";
                }

                return "success";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public string DownlodBase64File(string base64, string title)
        {
            try
            {
                string localFilePath = "";
                SaveFileDialog saveFile = new SaveFileDialog()
                {
                    Title = "选择保存路径",
                    FileName = title + DateTime.Now.ToString("-yyyyMMdd"),
                    Filter = "(*.jpg)|*.jpeg"
                };
                if (saveFile.ShowDialog() == DialogResult.OK)
                {
                    localFilePath = saveFile.FileName;
                }
                if (string.IsNullOrEmpty(localFilePath))
                {
                    return "";
                }

                // Strips the listed data-URL prefixes so that only the raw base64 payload reaches
                // Convert.FromBase64String.
                base64 = base64.Replace("data:image/png;base64,", "").Replace("data:image/jgp;base64,", "").Replace("data:image/jpg;base64,", "");
                base64 = base64.Replace("data:image/jpeg;base64,", "").Replace("data:image/jpng;base64,", "");

                using (System.Drawing.Image image = System.Drawing.Image.FromStream(new System.IO.MemoryStream(Convert.FromBase64String(base64))))
                {
                    // Copies the decoded image into a new Bitmap and saves that as JPEG, so the
                    // file is JPEG whatever format the source data was in.
                    using (System.Drawing.Image target = new System.Drawing.Bitmap(image))
                    {
                        target.Save(localFilePath, System.Drawing.Imaging.ImageFormat.Jpeg);
                    }
                }
            }
            catch (Exception ex)
            {
                // Invalid base64, undecodable image data and save failures all come back as the
                // exception message.
                return ex.Message;
            }
            return "success";

        }

        public string PrintDocxBlob(string blob)
        {
            // Builds a unique temp-based path with a .docx extension for the downloaded document.
            var filePath = System.IO.Path.ChangeExtension(System.IO.Path.GetTempFileName(), ".docx");
            var flag = HttpHelper.HttpDownload(blob, filePath);
            if (flag)
            {
                try
                {
                    var wordPrint = new PrintFile(filePath);
                    // Printing runs on the calling thread, so script waits until the print call
                    // returns. A download failure and a print failure return different messages.
                    wordPrint.Print();
                }
                catch (Exception ex)
                {
                    return $"文件已下载，但是打印出现错误：{ex.Message}";
                }
            }
            else
            {
                return "文件下载失败，请稍后再试。";
            }
            return "success";
        }

        public string DownloadBlobAndPrint(string listJson, string type = "REPORT")
        {
            // The list is deserialised on the calling thread, so malformed JSON throws here,
            // before any work starts.
            var datalist = System.Text.Json.JsonSerializer.Deserialize<IEnumerable<BlobAndFileName>>(listJson, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));
            var thread = new Thread(new ThreadStart(() =>
            {
                // Each entry is downloaded and printed in turn. A failure on one entry is logged
                // and the loop moves on to the next.
                foreach (var item in datalist)
                {
                    var blob = item.BlobUrl;
                    var fileName = item.FileName;
                    var baseFolder = Settings.Folder.TempFolder;
                    // Report files go to the evaluation folder. Any other type goes to the temp
                    // folder.
                    if (type == "REPORT")
                    {
                        baseFolder = Settings.Folder.EvaluationFolder;
                    }
                    var filePath = System.IO.Path.Combine(baseFolder, fileName);
                    // Rejects names that resolve outside the base folder, such as "..\x.docx" or a
                    // rooted name like "C:\other\a.docx", because Path.Combine returns a rooted
                    // second argument unchanged.
                    if (!IsPathInsideFolder(baseFolder, filePath))
                    {
                        _logger.Warn("文件名无效：{fileName}", fileName);
                        continue;
                    }

                    var flag = HttpHelper.HttpDownload(blob, filePath);
                    if (flag)
                    {
                        try
                        {
                            var printFile = new PrintFile(filePath);
                            printFile.Print();
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex, "文件已下载，但是打印出现错误。");
                        }
                    }
                    else
                    {
                        _logger.Warn("文件下载失败,请稍后再试。");
                    }
                }
            }))
            {
                // As a background thread it does not keep the process alive, and the method
                // returns "success" before any file is downloaded.
                IsBackground = true
            };
            thread.Start();
            return "success";
        }

        /// <summary>
        /// Tells whether path resolves to a location strictly below folder. Both are made absolute,
        /// and an empty folder means the current directory.
        /// </summary>
        private static bool IsPathInsideFolder(string folder, string path)
        {
            var baseDir = System.IO.Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            // The trailing separator stops sibling folders from matching by prefix. For example,
            // base "C:\data" becomes "C:\data\", so "C:\data2\x" no longer matches.
            if (!baseDir.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            {
                baseDir += System.IO.Path.DirectorySeparatorChar;
            }
            var fullPath = System.IO.Path.GetFullPath(path);
            // The comparison ignores case, and the path must be longer than the base. "C:\data"
            // itself resolves to something without the trailing separator and is rejected, while
            // "C:\data\a.docx" is accepted.
            return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)
                && fullPath.Length > baseDir.Length;
        }
    }
}
