/*
 * Drives the program's printing through JSBridge against the shared fixture. Tests queue exercise,
 * survey and special-subject prints, poll the making, made and error queues that the bridge
 * returns as JSON arrays, and check the spool folder and the server's print.log for the printed
 * files and reports. Other tests cover a missing PDF tool, copying to a folder instead of
 * printing, downloading blobs for printing and printing a docx. Each test uses its own student
 * name, so Items can pick its entries out of queues that other tests also fill.
 */
using privizo.WinApp.Settings;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace privizo.WinApp.Tests
{
    /// <summary>
    /// Jobs 9 to 11: exercises made by the back end, printed and reported back; their queues; printing files.
    /// </summary>
    [Collection("app")]
    public class ExerciseTests
    {
        private readonly AppFixture _app;
        private readonly JSBridge _bridge = JSBridge.GetInstance();

        public ExerciseTests(AppFixture app)
        {
            _app = app;
        }

        /// <summary>
        /// Parses a queue's JSON array and keeps only the entries whose studentName matches. An
        /// empty queue gives an empty list.
        /// </summary>
        private static List<JsonElement> Items(string queueJson, string studentName) =>
            JsonDocument.Parse(queueJson).RootElement.EnumerateArray().Where(t => t.GetProperty("studentName").GetString() == studentName).ToList();

        [Fact]
        public void PrintJobsAreMadePrintedAndReportedBack()
        {
            _bridge.PrintExercise(1, "print-exercise", 1, "{\"pages\":3}", null);
            _bridge.PrintSurvey(2, "print-survey", "{}");
            _bridge.PrintSpecialSubject(3, "print-special", 7, "{\"pages\":2}");
            // Right after PrintSpecialSubject returns, the special job is expected to be waiting
            // in the making queue exactly once.
            Assert.Single(Items(_bridge.GetMakingExerciseQueues(), "print-special"));
            AppFixture.Wait(() => Items(_bridge.GetMakedExerciseQueues(), "print-special").Any());
            // A second print for the same student; the wait then expects two made entries, and the
            // check at the end expects both to carry the same exerciseId.
            _bridge.PrintLastExercise(1, "print-exercise");
            AppFixture.Wait(() => Items(_bridge.GetMakedExerciseQueues(), "print-exercise").Count == 2);

            var printLog = Path.Combine(_app.ServerData, "print.log");
            string[] PrintLog() => File.Exists(printLog) ? File.ReadAllLines(printLog) : new string[0];
            // Each row gives the name, the pages expected on each made item, and how many made
            // items there should be. For example, "print-exercise" expects 3 pages, taken from
            // "{\"pages\":3}", and 2 items, one from PrintExercise and one from PrintLastExercise.
            // The survey sent "{}" and expects 1 page.
            foreach (var (name, pages, count) in new[] { ("print-exercise", 3, 2), ("print-survey", 1, 1), ("print-special", 2, 1) })
            {
                var items = Items(_bridge.GetMakedExerciseQueues(), name);
                Assert.Equal(count, items.Count);
                Assert.Empty(Items(_bridge.GetMakingExerciseQueues(), name));
                foreach (var item in items)
                {
                    var file = item.GetProperty("file").GetString();
                    Assert.Equal(pages, item.GetProperty("pageCount").GetInt32());
                    // The made file must lie under the exercise folder that Folder derives from
                    // studentId and name, and a file with the same name must be in the spool
                    // folder.
                    Assert.StartsWith(Folder.GetExerciseDir(item.GetProperty("studentId").GetInt32(), name), file);
                    Assert.True(File.Exists(Path.Combine(_app.Spool, Path.GetFileName(file))));
                    // With exerciseId 5 and file abc.pdf the prefix is "exercise 5 abc printed
                    // pages=3 "; the trailing space keeps pages=3 from matching a line with
                    // pages=30.
                    var report = $"exercise {item.GetProperty("exerciseId").GetInt32()} {Path.GetFileNameWithoutExtension(file)} printed pages={pages} ";
                    // Waits for the expected number of report lines. Then no other line may exist
                    // for that exerciseId, so a second, different report fails the test. Both
                    // print-exercise items share an id, so each one expects 2 lines.
                    AppFixture.Wait(() => PrintLog().Count(line => line.StartsWith(report)) == count);
                    Assert.Equal(count, PrintLog().Count(line => line.StartsWith($"exercise {item.GetProperty("exerciseId").GetInt32()} ")));
                }
            }
            var last = Items(_bridge.GetMakedExerciseQueues(), "print-exercise");
            Assert.Equal(last[0].GetProperty("exerciseId").GetInt32(), last[1].GetProperty("exerciseId").GetInt32());
        }

        [Fact]
        public void AnUnknownStudentLandsInTheErrorQueueWithTheServersMessage()
        {
            // Student 99 is expected not to be in students.csv; the error entry's info must equal
            // the server's message word for word.
            _bridge.PrintExercise(99, "print-unknown", 1, "{}", null);
            AppFixture.Wait(() => Items(_bridge.GetErrorExerciseQueues(), "print-unknown").Any());
            Assert.Equal("学生不存在：99", Items(_bridge.GetErrorExerciseQueues(), "print-unknown")[0].GetProperty("info").GetString());
        }

        [Fact]
        public void WithoutThePdfToolAPrintFailsAndIsNotReportedAsPrinted()
        {
            // The test expects the program to run PDFtoPrinter.exe from the test binaries folder.
            // It is renamed only for the print attempt and put back in finally, so later tests can
            // print even if the wait times out.
            var tool = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "PDFtoPrinter.exe");
            File.Move(tool, tool + ".away");
            try
            {
                _bridge.PrintExercise(2, "print-no-tool", 1, "{}", null);
                AppFixture.Wait(() => Items(_bridge.GetErrorExerciseQueues(), "print-no-tool").Any());
            }
            finally
            {
                File.Move(tool + ".away", tool);
            }
            // The failed job must not also appear as made.
            Assert.Empty(Items(_bridge.GetMakedExerciseQueues(), "print-no-tool"));
        }

        [Fact]
        public void AnExerciseWithAFolderIsCopiedThereInsteadOfPrinted()
        {
            // BusinessId makes the folder name unique per run, so Single below sees only this
            // run's copy.
            var folder = "print-folder-" + _app.BusinessId;
            _bridge.PrintExercise(4, "print-folder", 1, "{}", folder);
            AppFixture.Wait(() => Items(_bridge.GetMakedExerciseQueues(), "print-folder").Any());
            // Single fails unless the folder holds exactly one file; that file must not also have
            // been sent to the spool.
            var copy = Directory.GetFiles(Folder.GetDocumentExerciseDir(folder)).Single();
            Assert.False(File.Exists(Path.Combine(_app.Spool, Path.GetFileName(copy))));
        }

        [Fact]
        public void DownloadBlobAndPrintKeepsReportsApartAndSkipsNamesThatLeaveTheFolder()
        {
            // A minimal PDF with one page object, which the server then serves under
            // files/report.pdf.
            File.WriteAllText(Path.Combine(_app.ServerData, "report.pdf"), "%PDF-1.4\n1 0 obj << /Type /Pages /Kids [2 0 R] >> endobj\n2 0 obj << /Type /Page >> endobj\n");
            var blob = _app.ApiUrl + "files/report.pdf";
            // Removes copies left by earlier runs, so the existence checks below reflect this run
            // only.
            File.Delete(Path.Combine(Folder.EvaluationFolder, "blob-report.pdf"));
            File.Delete(Path.Combine(Folder.TempFolder, "blob temp.pdf"));
            // Without a type, the file is expected in EvaluationFolder. "../blob-escape.pdf" must
            // be skipped rather than written above the folder. With "EXERCISE", the file is
            // expected in TempFolder.
            _bridge.DownloadBlobAndPrint($"[{{\"blobUrl\":\"{blob}\",\"fileName\":\"blob-report.pdf\"}},{{\"blobUrl\":\"{blob}\",\"fileName\":\"../blob-escape.pdf\"}}]");
            _bridge.DownloadBlobAndPrint($"[{{\"blobUrl\":\"{blob}\",\"fileName\":\"blob temp.pdf\"}}]", "EXERCISE");
            // Waiting on the spool covers both calls; the name with a space must come through
            // unchanged.
            AppFixture.Wait(() => File.Exists(Path.Combine(_app.Spool, "blob-report.pdf")) && File.Exists(Path.Combine(_app.Spool, "blob temp.pdf")));
            Assert.True(File.Exists(Path.Combine(Folder.EvaluationFolder, "blob-report.pdf")));
            Assert.True(File.Exists(Path.Combine(Folder.TempFolder, "blob temp.pdf")));
            Assert.False(File.Exists(Path.Combine(Folder.FolderPath, "blob-escape.pdf")));
            Assert.False(File.Exists(Path.Combine(_app.Spool, "blob-escape.pdf")));
        }

        [Fact]
        public void PrintDocxBlobDownloadsOrSaysTheDownloadFailed()
        {
            File.Copy(Path.Combine(AppFixture.Root, "src", "Resources", "ScanReport.docx"), Path.Combine(_app.ServerData, "print.docx"), true);
            // An existing file returns "success"; a file the server does not have returns the
            // download-failed message text instead of throwing.
            Assert.Equal("success", _bridge.PrintDocxBlob(_app.ApiUrl + "files/print.docx"));
            Assert.Equal("文件下载失败，请稍后再试。", _bridge.PrintDocxBlob(_app.ApiUrl + "files/missing.docx"));
        }
    }
}
