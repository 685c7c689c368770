/*
 * Tests scanning and page analysis through JSBridge and the analysis classes. MakeExercise creates
 * exercises on the server, and Page draws PNG pages that carry an exercise number as a QR code
 * plus black boxes. Pages go into the folder named by WIA_FEEDER for a scan or into the phone
 * image folder, where the program picks them up on its own. Tests poll the scan queue,
 * BatchStatusList and IsScaning, then check where images were moved, what the scan report counts,
 * and what the bridge shows while a page is analysed. The last test reads the figures out of a
 * generated scan report document.
 */
using privizo.WinApp.Analysis;
using privizo.WinApp.Settings;
using privizo.WinApp.Util;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace privizo.WinApp.Tests
{
    /// <summary>
    /// Jobs 12 to 16: scanners, scanning and analysis, phone photos, the analysis queue, the scan report.
    /// </summary>
    [Collection("app")]
    public class ScanTests
    {
        private readonly AppFixture _app;
        private readonly JSBridge _bridge = JSBridge.GetInstance();

        public ScanTests(AppFixture app)
        {
            _app = app;
        }

        /// <summary>
        /// A marked page: the QR code of an exercise's number and a filled box for each tick.
        /// </summary>
        private static void Page(string file, string number, int ticks)
        {
            // The canvas is 1000 by 1400 white pixels. The QR code is 240 pixels square at (40,
            // 40), and boxes are 50 pixels square at y 700 and x 100 + 150·i. Three ticks fill x
            // 100–150, 250–300 and 400–450, and four, the most used here, end at x 600. A null
            // number draws no QR code, which gives a page with nothing to identify.
            using (var page = new Bitmap(1000, 1400))
            {
                using (var graphics = Graphics.FromImage(page))
                {
                    graphics.Clear(Color.White);
                    if (number != null)
                    {
                        var writer = new ZXing.BarcodeWriter { Format = ZXing.BarcodeFormat.QR_CODE, Options = new ZXing.Common.EncodingOptions { Width = 240, Height = 240 } };
                        using (var code = writer.Write(number))
                        {
                            graphics.DrawImage(code, 40, 40);
                        }
                    }
                    for (int i = 0; i < ticks; i++)
                    {
                        graphics.FillRectangle(Brushes.Black, 100 + i * 150, 700, 50, 50);
                    }
                }
                page.Save(file, ImageFormat.Png);
            }
        }

        private string MakeExercise(int studentId, int exerciseType)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                // Posts straight to the server's exercise endpoint and returns
                // Data.ExerciseNumber, the value the QR code on the page will carry.
                var answer = client.UploadString(_app.ApiUrl + "exercise", $"{{\"StudentId\":{studentId},\"ExerciseType\":{exerciseType}}}");
                return JsonDocument.Parse(answer).RootElement.GetProperty("Data").GetProperty("ExerciseNumber").GetString();
            }
        }

        /// <summary>
        /// Each call reads the bridge's current queue afresh, so earlier tests' pages are in it
        /// too.
        /// </summary>
        private JsonElement[] ScanQueue() => JsonDocument.Parse(_bridge.GetScanQueue()).RootElement.EnumerateArray().ToArray();

        [Fact]
        public void WithoutAFeederThereIsNoScannerAndAMissingOneIsOffline()
        {
            // With WIA_FEEDER unset, no scanner is listed and StartScan returns
            // DEVICE_EMPTY_SELECT. Pointing it at a folder that does not exist yields one scanner
            // whose scan fails with the HRESULT in its message, and scanning must not be left
            // flagged as running.
            Environment.SetEnvironmentVariable("WIA_FEEDER", null);
            Assert.Equal("[]", _bridge.GetScanners());
            Assert.Equal("DEVICE_EMPTY_SELECT", _bridge.StartScan(1));
            Environment.SetEnvironmentVariable("WIA_FEEDER", Path.Combine(_app.Work, "no-feeder"));
            Assert.Single(JsonDocument.Parse(_bridge.GetScanners()).RootElement.EnumerateArray());
            Assert.Contains("HRESULT: 0x80210005", _bridge.StartScan(1));
            Assert.False(_bridge.IsScaning());
        }

        [Fact]
        public void AScanOfAClassIsAnalysedSavedMovedAndCounted()
        {
            var feeder = Directory.CreateDirectory(Path.Combine(_app.Work, "feeder")).FullName;
            Environment.SetEnvironmentVariable("WIA_FEEDER", feeder);
            // Students 1 and 3 are expected to belong to different classes; exercise type 3 gives
            // the page that the end of the test finds as pageType 3.
            var ownClass = MakeExercise(1, 1);
            var otherClass = MakeExercise(3, 1);
            var feedback = MakeExercise(2, 3);
            Page(Path.Combine(feeder, "1.png"), ownClass, 3);
            Page(Path.Combine(feeder, "2.png"), otherClass, 2);
            // A well-formed number that the server does not know, so its page fails with a
            // message.
            Page(Path.Combine(feeder, "3.png"), "EX999999", 1);
            Page(Path.Combine(feeder, "4.png"), null, 0);
            Page(Path.Combine(feeder, "5.png"), feedback, 4);

            // StartScan returns before the pages are processed, so IsScaning is still true
            // straight after.
            Assert.Equal("success", _bridge.StartScan(1));
            Assert.True(_bridge.IsScaning());
            // Waits for five batch entries and for scanning to end; the feeder must then be empty
            // because every page was taken out of it.
            AppFixture.Wait(() => BatchStatusList.GetItems().Count == 5 && !_bridge.IsScaning());
            Assert.Empty(Directory.GetFiles(feeder));

            // Five pages in total, three known numbers listed as succeeded, and the unknown and
            // blank pages listed as failed.
            var report = JsonDocument.Parse(_bridge.StopScan(1)).RootElement;
            Assert.Equal(5, report.GetProperty("total").GetInt32());
            Assert.Equal(new[] { 0, 1, 3 }, report.GetProperty("students").EnumerateArray().Select(t => t.GetInt32()).OrderBy(t => t));
            Assert.Equal(new[] { feedback, otherClass, ownClass }.OrderBy(t => t), report.GetProperty("succeed").EnumerateArray().Select(t => t.GetProperty("pageId").GetString()).OrderBy(t => t));
            Assert.Equal(2, report.GetProperty("fail").GetArrayLength());
            Assert.Equal(4, report.GetProperty("unidentified").GetInt32());

            var pages = ScanQueue();
            var own = pages.Single(t => t.GetProperty("pageId").GetString() == ownClass);
            Assert.Equal("S001", own.GetProperty("studentNumber").GetString());
            Assert.Equal(3, own.GetProperty("markedCount").GetInt32());
            Assert.Equal(1, own.GetProperty("studentClassId").GetInt32());
            var unknown = pages.Single(t => t.GetProperty("pageId").GetString() == "EX999999");
            Assert.Contains("未找到学案：EX999999", unknown.GetProperty("message").GetString());
            foreach (var page in pages)
            {
                // Succeeded pages are expected in one fixed subfolder. Failed pages go in a
                // subfolder named by today's date in yyyyMMdd form, and each keeps its original
                // file name.
                var folder = page.GetProperty("successed").GetBoolean() ? "处理成功" : Path.Combine("处理失败", DateTime.Now.ToString("yyyyMMdd"));
                Assert.True(File.Exists(Path.Combine(Folder.ScanImageFolder, folder, Path.GetFileName(page.GetProperty("file").GetString()))));
            }

            var form = pages.Single(t => t.GetProperty("pageType").GetInt16() == 3);
            // Updates the queue entry by guid; the first value is expected back as ocrReadingTime
            // and the last flag as disabled.
            _bridge.UpdateScanQueue(form.GetProperty("guid").GetString(), "35", "8", "10", "12", true);
            form = ScanQueue().Single(t => t.GetProperty("pageType").GetInt16() == 3);
            Assert.Equal("35", form.GetProperty("ocrReadingTime").GetString());
            Assert.True(form.GetProperty("disabled").GetBoolean());
        }

        [Fact]
        public void APhonePhotoIsAnalysedToo()
        {
            // No scan is started here: a file placed in PhoneImageFolder is expected to be picked
            // up by the running jobs.
            var number = MakeExercise(4, 1);
            var photo = Path.Combine(Folder.PhoneImageFolder, $"photo-{_app.BusinessId}.png");
            Page(photo, number, 2);
            var saved = Path.Combine(Folder.ScanImageFolder, "处理成功", Path.GetFileName(photo));
            AppFixture.Wait(() => File.Exists(saved) && !_bridge.IsScaning());
            // The queue entry keeps the original phone path in file, even though the image itself
            // has moved to the success folder.
            var page = ScanQueue().Single(t => t.GetProperty("file").GetString() == photo);
            Assert.Equal("PHONE", page.GetProperty("device").GetString());
            Assert.Equal(4, page.GetProperty("studentId").GetInt32());
        }

        [Fact]
        public void APageThatCannotBeUploadedIsMovedToTheFailedFolder()
        {
            var photo = Path.Combine(Folder.PhoneImageFolder, $"empty-{_app.BusinessId}.jpg");
            // A zero-byte image cannot be uploaded, so it is expected in the dated failed folder
            // and marked not successful.
            File.WriteAllBytes(photo, new byte[0]);
            var failed = Path.Combine(Folder.ScanImageFolder, "处理失败", DateTime.Now.ToString("yyyyMMdd"), Path.GetFileName(photo));
            AppFixture.Wait(() => File.Exists(failed) && !_bridge.IsScaning());
            Assert.False(ScanQueue().Single(t => t.GetProperty("file").GetString() == photo).GetProperty("successed").GetBoolean());

            // A file that does not exist is analysed directly. The call must finish within 30
            // seconds, since Wait returns false on timeout, and an exception would surface from
            // Wait as an AggregateException.
            var missing = new AnalysisQueueItem(Path.Combine(Folder.PhoneImageFolder, $"missing-{_app.BusinessId}.jpg"), "PHONE");
            missing.FileInfo = new FileInfo(missing.File);
            Assert.True(Task.Run(() => AnalysisJob.AnalysisAsync(missing)).Wait(TimeSpan.FromSeconds(30)));
        }

        /// <summary>
        /// With the scheduled jobs paused, the test takes AnalysisJob's first step itself, so the page
        /// stays the one being analysed for as long as the test looks at it.
        /// </summary>
        [Fact]
        public async Task ThePageBeingAnalysedIsCountedAndShown()
        {
            var photo = Path.Combine(Folder.PhoneImageFolder, $"shown-{_app.BusinessId}.png");
            string picture, shown;
            int counted;
            AnalysisQueueItem item;
            // Pausing the scheduler stops the jobs from taking the photo first, so the DeQueue
            // below gets it. finally resumes them even if a step fails, because the other tests
            // rely on them.
            await _app.Scheduler.PauseAll();
            try
            {
                // Lets any analysis still running from an earlier test finish before the new photo
                // is drawn.
                AppFixture.Wait(() => !_bridge.IsScaning());
                Page(photo, MakeExercise(4, 1), 2);
                // Builds the thumbnail the same way the bridge is expected to, 300 by 240 in
                // Base64, so the two strings can be compared exactly.
                using (var page = new Bitmap(photo))
                using (var thumb = ImageHelper.GetThumbnail(page, 300, 240))
                {
                    picture = ImageHelper.ToBase64(thumb);
                }
                AppFixture.Wait(() => ScanQueue().Any(t => t.GetProperty("file").GetString() == photo));
                // Between DeQueue and AnalysisAsync the page must count as the one being processed
                // and its thumbnail must be shown. Both values are read in that window.
                item = AnalysisQueue.DeQueue();
                counted = _bridge.GetProcessingQueueCount();
                shown = _bridge.GetCurrentAnalysisImageBase64();
                await AnalysisJob.AnalysisAsync(item);
            }
            finally
            {
                await _app.Scheduler.ResumeAll();
            }
            AppFixture.Wait(() => !_bridge.IsScaning());
            Assert.Equal(photo, item.File);
            Assert.Equal(1, counted);
            Assert.Equal(picture, shown);
            // Once analysis has finished, the shown image is cleared to an empty string.
            Assert.Equal("", _bridge.GetCurrentAnalysisImageBase64());
        }

        [Fact]
        public void PrintScanReportWritesTheFigures()
        {
            // Reports from earlier runs are noted first, so the set difference leaves exactly this
            // call's document, and Single fails on none or several.
            var before = Directory.GetFiles(Folder.TempFolder, "扫描报告*.docx");
            Assert.Equal("success", _bridge.PrintScanReport("{\"total\":7,\"students\":[1,3],\"succeed\":[{},{},{},{},{}],\"fail\":[{},{}],\"unidentified\":4}"));
            var report = Directory.GetFiles(Folder.TempFolder, "扫描报告*.docx").Except(before).Single();
            using (var docx = ZipFile.OpenRead(report))
            using (var reader = new StreamReader(docx.GetEntry("word/document.xml").Open()))
            {
                var text = reader.ReadToEnd();
                // The student count is the length of the students array, 2, and the succeeded and
                // failed counts are array lengths too, 5 and 2. Total and unidentified are written
                // as given.
                Assert.All(new[] { "扫描页数：7", "学生人数：2", "成功：5", "失败：2", "未识别：4" }, figure => Assert.Contains(figure, text));
            }
        }
    }
}
