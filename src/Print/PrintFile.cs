/*
 * Sends one file to a printer and picks the route by its extension: PDFs go to a PDFtoPrinter.exe
 * found beside the application, or to the shell "print" verb when it is absent; .docx files go
 * through Word automation over COM, falling back to the shell verb; any other type uses the shell
 * verb. Each route reports its outcome through the two events instead of throwing. Whether Word
 * automation works is kept in the process-wide MemoryCache under CACHE_OFFICE_INSTALLED, so later
 * .docx prints go straight to the shell verb once Word has failed or is missing.
 */
using System;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Runtime.Caching;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using privizo.WinApp.Settings;
using NLog;

namespace privizo.WinApp.Print {
    /// <summary>
    /// 打印文件总入口。
    /// </summary>
    public class PrintFile {
        /// <summary>
        /// Raised with the file path, a page count (0 where the route cannot count pages) and the
        /// route that was used.
        /// </summary>
        public event PrintSuccessHandler OnSendPrinterSuccess;
        /// <summary>
        /// Raised with the exception when sending fails; every print route catches its errors and
        /// reports them here.
        /// </summary>
        public event PrintFileErrorHandler OnSendPrinterFail;

        public string File { get; private set; }

        private PrintFile() {
        }

        public PrintFile(string file) : this() {
            File = file;
        }

        /// <summary>
        /// 根据文件后缀进行分别打印。
        /// </summary>
        public void Print() {
            // Lowercasing lets ".PDF" or ".Docx" take the same route; a file with no extension
            // falls through to PrintOtherFile.
            var ext = Path.GetExtension(File).ToLower();

            if (ext == ".pdf") {
                PrintPDF();
                return;
            }

            if (ext == ".docx") {
                PrintDocx();
                return;
            }

            PrintOtherFile();
        }

        /// <summary>
        /// 打印其他类型的文件。
        /// </summary>
        private void PrintOtherFile() {
            try {
                // The "print" verb hands the file to whichever application the shell has
                // registered to print its type; if none is registered, Start throws and the catch
                // reports it.
                var proc = new Process() {
                    StartInfo = new ProcessStartInfo {
                        UseShellExecute = true,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        FileName = File,
                        Verb = "print"
                    }
                };

                proc.Start();
                proc.WaitForExit();
                proc.Close();

                // This route cannot count pages, so 0 is passed.
                OnSendPrinterSuccess?.Invoke(File, 0, PrintType.PROCESS);
            }
            catch (Exception e) {
                OnSendPrinterFail?.Invoke(e);
            }
        }

        /// <summary>
        /// 使用通用型的打印（Process）方法，
        /// </summary>
        private void PrintPDF() {

            // Created outside the try so the finally block can wait on it and close it on every
            // path; when the helper is missing it is never started, and the
            // InvalidOperationException from WaitForExit is swallowed there.
            var proc = new Process();

            var app = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PDFtoPrinter.exe");
            try {

                // Without the helper executable next to the application, the PDF goes to the shell
                // print verb instead.
                if (!System.IO.File.Exists(app)) {
                    try {
                        _logger.Info("使用进程打印文件：{0}", File);
                        PrintByProcess();
                    }
                    catch (InvalidOperationException ex) {
                        _logger.Warn("调用进程打印出错", ex);
                        OnSendPrinterFail?.Invoke(ex);
                        return;
                    }
                    catch (Exception err) {
                        _logger.Error(err, "调用进程打印出错。");
                        OnSendPrinterFail?.Invoke(err);
                        return;
                    }
                }
                else {
                    // The path is wrapped in quotes so a path with spaces reaches the helper as
                    // one argument; the "runas" verb asks for the process to be started elevated.
                    proc.StartInfo = new ProcessStartInfo {
                        UseShellExecute = true,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        FileName = app,
                        Arguments = "\"" + File + "\"",
                        Verb = "runas"
                    };

                    proc.Start();
                }

                // Pages are counted from the file itself, and success is raised before the helper
                // has exited, because the wait happens only in the finally block.
                var pageSize = GetPDFofPageCount(File);
                OnSendPrinterSuccess?.Invoke(File, pageSize, PrintType.PROCESS);
            }
            catch (Exception e) {
                OnSendPrinterFail?.Invoke(e);
            }
            finally {
                try {
                    proc.WaitForExit();
                }
                catch (InvalidOperationException) {
                }
                proc.Close();
            }

        }

        /// <summary>
        /// 打印docx文件。
        /// </summary>
        private void PrintDocx() {
            // A missing entry means Word has not been tried yet, so it is attempted; a stored
            // false skips Word.
            var isCalled = MemoryCache.Default.Contains(Constant.CACHE_OFFICE_INSTALLED);
            var can_call_winofficeprint = true;
            if (isCalled) {
                can_call_winofficeprint = (bool)MemoryCache.Default.Get(Constant.CACHE_OFFICE_INSTALLED);
            }
            if (can_call_winofficeprint) {
                try {
                    (int pageSize, int wordCount) = PrintByWin32Com(File);
                    OnSendPrinterSuccess?.Invoke(File, pageSize, PrintType.WORD_APPLICATION);

                }
                catch (Exception e) {
                    _logger.Warn(e, "调用win32打印word失败，改用进程打印。");
                    // Stored with no expiry, so for the rest of the process every later .docx
                    // skips Word and goes straight to the shell print verb.
                    MemoryCache.Default.Set(Constant.CACHE_OFFICE_INSTALLED, false, DateTimeOffset.MaxValue);

                    can_call_winofficeprint = false;
                }
            }

            // Reached both when the cache already ruled Word out and when the Word attempt above
            // just threw.
            if (!can_call_winofficeprint) {
                try {
                    PrintByProcess();
                    OnSendPrinterSuccess?.Invoke(File, 0, PrintType.PROCESS);
                }
                catch (Exception e) {
                    _logger.Error(e, "使用进程打印word文件出错。");
                    OnSendPrinterFail?.Invoke(e);
                }
            }

        }

        /// <summary>
        /// 使用win32com组件调用word打印docx文件。 
        /// </summary>
        /// <param name="docxFile">docx文件路径。</param>
        /// <returns>返回打印的页数和字数。</returns>
        /// <exception cref="Exception">没有找打Word应用程序</exception>
        private (int pageSize, int wordCount) PrintByWin32Com(string docxFile) {
            _logger.Info("调用win32com组件进行word文件打印：{0}", File);

            var sw = new Stopwatch();
            sw.Start();

            // Passing false makes the lookup return null, instead of throwing, when no Word COM
            // class is registered.
            var WordType = Type.GetTypeFromProgID("Word.Application", false);
            if (WordType == null) {
                MemoryCache.Default.Set(Constant.CACHE_OFFICE_INSTALLED, false, DateTimeOffset.MaxValue);
                throw new Exception("未检测到相关连的应用程序，无法进行word文档打印。");
            }

            // May still be set to false by PrintDocx if the print then fails.
            MemoryCache.Default.Set(Constant.CACHE_OFFICE_INSTALLED, true, DateTimeOffset.MaxValue);

            // Placeholders so the finally block can always call Close and Quit; if the task never
            // assigned the COM objects, those calls throw and are caught there.
            dynamic wordApp = new ExpandoObject();
            dynamic document = new ExpandoObject();
            var pageSize = 0;
            var wordCount = 0;
            try {
                // Running the Word calls in a task lets the method give up after one minute. A
                // failure inside the task comes out of Wait wrapped in an AggregateException and
                // goes up to PrintDocx, like the timeout exception, which then switches to shell
                // printing.
                var t = new Task(() => {
                    wordApp = Activator.CreateInstance(WordType);
                    wordApp.Visible = false;

                    document = wordApp.Documents.Open(docxFile);  //打开文件

                    pageSize = document.ComputeStatistics(2);   // 计算页数
                    wordCount = document.Content.Characters.Count;

                    document.PrintOut(true); //打印
                });

                t.Start();
                var result = t.Wait(TimeSpan.FromMinutes(1));
                sw.Stop();
                if (!result) {
                    throw new Exception("Word.Application 调用超时。");
                }

            }
            catch (COMException e) {
                _logger.Warn(e, e.Message);
            }
            finally {
                try {
                    // The argument 0 closes the document without saving; it was only opened for
                    // printing.
                    document.Close(0);
                }
                catch (Exception e) {
                    Console.WriteLine("document close error {0}", e.Message);
                }
                finally {
                    try {

                        // After quitting Word, the COM references are released so the runtime
                        // stops holding the Word objects.
                        wordApp.Quit();
                        if (document != null) {
                            Marshal.ReleaseComObject(document);
                        }
                        if (wordApp != null) {
                            Marshal.ReleaseComObject(wordApp);
                        }
                    }
                    catch (Exception e) {
                        Console.WriteLine("退出word程序出错：{0}", e.Message);
                    }
                    finally {
                        _logger.Info("打印耗时：{0} 毫秒", sw.ElapsedMilliseconds);
                    }
                }
            }

            // Both counts stay 0 if the task never reached the statistics calls.
            return (pageSize, wordCount);
        }

        /// <summary>
        /// 使用进程打印方法。
        /// </summary>
        private void PrintByProcess() {
            _logger.Info("使用进程打印文件：{0}", File);
            var processStartInfo = new ProcessStartInfo {
                Verb = "print",
                FileName = File,
                CreateNoWindow = true,
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            // The wait lasts until the application that handles the print verb exits; any error
            // from the Kill afterwards is ignored.
            using (var process = new Process()) {
                process.StartInfo = processStartInfo;
                process.Start();
                process.WaitForExit();
                process.Close();
                try {
                    process.Kill();
                }
                catch (Exception) {
                }

            }

        }

        /// <summary>
        /// 获取PDF数量。
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private int GetPDFofPageCount(string filePath) {
            // In PrintPDF this exception is caught and reported through OnSendPrinterFail even
            // though printing has already been started.
            if (!System.IO.File.Exists(filePath)) {
                throw new FileNotFoundException("文件不存在", filePath);
            }
            using (FileStream fs_pdffile = new FileStream(filePath, FileMode.Open, FileAccess.Read)) {
                // Pages are counted by a regex over the raw file text: "/Type /Page" must be
                // followed by a character other than 's', so "/Pages" tree nodes are left out. For
                // example, three "/Type /Page" objects plus one "/Type /Pages" count as 3.
                string pdfcontext = new StreamReader(fs_pdffile).ReadToEnd();
                Regex mpdfrx = new Regex(@"/Type\s*/Page[^s]");
                return mpdfrx.Matches(pdfcontext).Count;
            }
        }

        /// <summary>
        /// One static logger is shared by every instance.
        /// </summary>
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
    }
}
