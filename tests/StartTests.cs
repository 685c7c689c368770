/*
 * Checks the program's start and the smaller bridge calls. These cover the running scheduler and
 * the created folders, sign-in and log tagging, the switch from the sign-in window to the main
 * window, and version and release info. They also cover fonts, Office details from the registry,
 * commands passed to the shell, and downloads through a save dialog. Windows Forms work runs on
 * its own STA thread through OnUiThread, and WithDialog answers modal dialogs from a timer on that
 * thread. Shell commands are checked in the log file the fixture sets up, polled with
 * AppFixture.Wait because they arrive asynchronously.
 */
using Microsoft.Win32;
using NLog;
using NLog.Targets;
using privizo.WinApp.Settings;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace privizo.WinApp.Tests
{
    /// <summary>
    /// Jobs 1 to 8: the start, signing in, the windows, client facts, printer, folders, browser, downloads.
    /// </summary>
    [Collection("app")]
    public class StartTests
    {
        private readonly AppFixture _app;
        private readonly JSBridge _bridge = JSBridge.GetInstance();

        public StartTests(AppFixture app)
        {
            _app = app;
        }

        [Fact]
        public async System.Threading.Tasks.Task StartMakesTheFoldersAndRunsTheJobs()
        {
            Assert.True(_app.Scheduler.IsStarted);
            // The start is expected to schedule exactly four jobs across all groups.
            Assert.Equal(4, (await _app.Scheduler.GetJobKeys(Quartz.Impl.Matchers.GroupMatcher<Quartz.JobKey>.AnyGroup())).Count);
            Assert.All(new[] { Folder.ExerciseFolder, Folder.EvaluationFolder, Folder.ScanImageTempFolder, Folder.PhoneImageFolder }, dir => Assert.True(Directory.Exists(dir)));
        }

        [Fact]
        public void SignInTagsLogLinesWithTheBusinessIdAndIgnoresAnIdThatIsNoGuid()
        {
            // An id that is not a GUID still returns "success" but leaves the id from the
            // fixture's sign-in in place. The file target's layout renders that id in square
            // brackets on each line.
            Assert.Equal("success", _bridge.SetSignIn("not-a-guid", "someone", "other"));
            Assert.Equal(_app.BusinessId, ApplicationUser.Id);
            var layout = ((TargetWithLayout)LogManager.Configuration.FindTargetByName("file")).Layout;
            Assert.Contains($"[{_app.BusinessId}]", layout.Render(LogEventInfo.Create(LogLevel.Info, "test", "line")));
        }

        [Fact]
        public void OpenMainFormClosesTheSignInWindowAndClosingItEndsTheProgram()
        {
            string forms = null;
            // The sign-in form needs an STA thread with a message loop. BeginInvoke queues the
            // body, so it runs only once Application.Run starts pumping messages.
            OnUiThread(() =>
            {
                var signIn = new FrmSignIn();
                signIn.Show();
                signIn.BeginInvoke((Action)(() =>
                {
                    _bridge.OpenMainForm();
                    forms = string.Join(",", System.Windows.Forms.Application.OpenForms.Cast<Form>().Select(f => f.GetType().Name));
                    // Application.Run() was given no form, so closing FrmMain must itself end the
                    // loop. Otherwise the thread never finishes and OnUiThread's 30-second join
                    // fails.
                    System.Windows.Forms.Application.OpenForms[0].Close();
                }));
                System.Windows.Forms.Application.Run();
            });
            // OpenMainForm must have closed the sign-in form, leaving FrmMain as the only open
            // form.
            Assert.Equal("FrmMain", forms);
        }

        [Fact]
        public void ClientFacts()
        {
            Assert.False(string.IsNullOrEmpty(_bridge.GetVersion()));
            // release.txt is read relative to the current directory, and GetReleaseInfo must
            // return its lines as a JSON array in the same order.
            Assert.Equal(File.ReadAllLines("release.txt"), JsonSerializer.Deserialize<string[]>(_bridge.GetReleaseInfo()));
        }

        [Fact]
        public void GetFontsFindsABundledFontInstalledForTheUser()
        {
            // The per-user fonts folder under LocalApplicationData. An empty file there is enough
            // for GetFonts to report the font as present.
            var fontFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts", "YunFan-junior.ttf");
            bool YunFanExists() => JsonDocument.Parse(_bridge.GetFonts()).RootElement.EnumerateArray().Single(f => f.GetProperty("name").GetString() == "YunFan").GetProperty("exist").GetBoolean();
            // The font must be absent at first, so the file is deleted in finally to keep reruns
            // passing.
            Assert.False(YunFanExists());
            Directory.CreateDirectory(Path.GetDirectoryName(fontFile));
            File.WriteAllText(fontFile, "");
            try
            {
                Assert.True(YunFanExists());
            }
            finally
            {
                File.Delete(fontFile);
            }
        }

        [Fact]
        public void GetOfficeInfoReadsTheUninstallEntries()
        {
            const string key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\privizo-test-office";
            // Before the key exists GetOfficeInfo returns an empty string; afterwards it returns
            // Name and Version as JSON, taken from DisplayName and DisplayVersion.
            Assert.Equal("", _bridge.GetOfficeInfo());
            using (var entry = Registry.CurrentUser.CreateSubKey(key))
            {
                entry.SetValue("DisplayName", "Microsoft Office Standard 2016");
                entry.SetValue("DisplayVersion", "16.0.4266");
            }
            try
            {
                Assert.Equal("{\"Name\":\"Microsoft Office Standard 2016\",\"Version\":\"16.0.4266\"}", _bridge.GetOfficeInfo());
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(key);
            }
        }

        [Fact]
        public void ShellJobsReachTheShell()
        {
            // Taking the exercise file path for student 71 is expected to create its folder, which
            // OpenExerciseExplorer then opens.
            var existing = Folder.GetExerciseFilePath(71, "explorer", "x.pdf");
            // The work folder lies outside the program's folders, and no shell line may be logged
            // for it.
            _bridge.OpenExplorer(_app.Work);
            _bridge.OpenExplorer(Folder.ScanImageFolder);
            _bridge.OpenExerciseExplorer(71, "explorer");
            // An exercise or folder that does not exist is expected to fall back to
            // ExerciseFolder, which is why that line must appear exactly twice.
            _bridge.OpenExerciseExplorer(72, "missing");
            Directory.CreateDirectory(Folder.GetDocumentExerciseDir("explorer-folder"));
            _bridge.OpenExerciseFolderExplorer("explorer-folder");
            _bridge.OpenExerciseFolderExplorer("missing-folder");
            _bridge.OpenPrinterSetting();
            Assert.Equal("success", _bridge.OpenBrowser("http://127.0.0.1/help"));
            var expected = new[]
            {
                "Explorer.exe " + Folder.ScanImageFolder,
                "Explorer.exe " + Path.GetDirectoryName(existing),
                "Explorer.exe " + Folder.GetDocumentExerciseDir("explorer-folder"),
                "Explorer.exe " + Folder.ExerciseFolder,
                "rundll32.exe shell32.dll,SHHelpShortcuts_RunDLL PrintersFolder",
                "Explorer.exe http://127.0.0.1/help"
            };
            // Compares whole log lines rather than substrings, so a longer path that merely starts
            // with an expected one does not count.
            AppFixture.Wait(() => expected.All(_app.ShellLines().Split('\n').Contains));
            Assert.Equal(2, _app.ShellLines().Split('\n').Count(l => l == "Explorer.exe " + Folder.ExerciseFolder));
            Assert.DoesNotContain("Explorer.exe " + _app.Work, _app.ShellLines());
        }

        [Fact]
        public void DownloadsSaveWhereTheDialogSaysAndNothingWhenItIsCancelled()
        {
            File.Copy(Path.Combine(AppFixture.Root, "src", "Resources", "ScanReport.docx"), Path.Combine(_app.ServerData, "words.docx"), true);
            var url = _app.ApiUrl + "files/words.docx";
            var saved = Path.Combine(_app.Work, "saved.docx");
            var cancelled = Path.Combine(_app.Work, "cancelled.docx");
            // Save must write the served bytes unchanged; Cancel must return an empty string and
            // write nothing.
            Assert.Equal("success", WithDialog(true, () => _bridge.DownloadDocx(url, saved)));
            Assert.Equal(File.ReadAllBytes(Path.Combine(_app.ServerData, "words.docx")), File.ReadAllBytes(saved));
            Assert.Equal("", WithDialog(false, () => _bridge.DownloadDocx(url, cancelled)));
            Assert.False(File.Exists(cancelled));

            var png = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(AppFixture.Root, "src", "Resources", "loading.png")));
            // A PNG data URL saved under the base name "picture" is expected to become a single
            // picture-* file stored as JPEG.
            Assert.Equal("success", WithDialog(true, () => _bridge.DownlodBase64File("data:image/png;base64," + png, Path.Combine(_app.Work, "picture"))));
            using (var picture = System.Drawing.Image.FromFile(Directory.GetFiles(_app.Work, "picture-*").Single()))
            {
                Assert.Equal(System.Drawing.Imaging.ImageFormat.Jpeg, picture.RawFormat);
            }

            // The word list is downloaded into the temp folder under its own file name and then
            // opened through the shell. A file the server lacks returns an empty string, and so
            // does an .exe.
            Assert.Equal("success", _bridge.OpenCustomWordListFile(url));
            AppFixture.Wait(() => _app.ShellLines().Contains("Explorer.exe " + Path.GetTempPath() + "words.docx"));
            Assert.Equal("", _bridge.OpenCustomWordListFile(_app.ApiUrl + "files/missing.docx"));
            File.WriteAllText(Path.Combine(_app.ServerData, "tool.exe"), "tool");
            Assert.Equal("", _bridge.OpenCustomWordListFile(_app.ApiUrl + "files/tool.exe"));
        }

        /// <summary>
        /// Calls a job that asks for a file name, answering the save dialog with Save or Cancel.
        /// </summary>
        private static string WithDialog(bool save, Func<string> call)
        {
            string result = null;
            OnUiThread(() =>
            {
                // The Windows Forms timer ticks on this thread. Its messages still arrive while
                // call() blocks inside the modal loop, so it can answer a dialog that call()
                // opened. The dialog must be a modal Form in OpenForms with AcceptButton and
                // CancelButton set.
                var timer = new System.Windows.Forms.Timer { Interval = 500 };
                timer.Tick += (sender, e) =>
                {
                    var dialog = System.Windows.Forms.Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                    if (dialog != null)
                    {
                        // Stopping first means a dialog is answered only once.
                        timer.Stop();
                        (save ? dialog.AcceptButton : dialog.CancelButton).PerformClick();
                    }
                };
                timer.Start();
                result = call();
            });
            return result;
        }

        /// <summary>
        /// Runs a body on a thread of its own in a single-threaded apartment, as Windows Forms needs.
        /// </summary>
        private static void OnUiThread(ThreadStart body)
        {
            // The body runs on a new STA thread, and the test fails if the thread has not finished
            // within 30 seconds.
            var ui = new Thread(body);
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(ui.Join(30000));
        }
    }
}
