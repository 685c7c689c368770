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
            Assert.Equal(4, (await _app.Scheduler.GetJobKeys(Quartz.Impl.Matchers.GroupMatcher<Quartz.JobKey>.AnyGroup())).Count);
            Assert.All(new[] { Folder.ExerciseFolder, Folder.EvaluationFolder, Folder.ScanImageTempFolder, Folder.PhoneImageFolder }, dir => Assert.True(Directory.Exists(dir)));
        }

        [Fact]
        public void SignInTagsLogLinesWithTheBusinessIdAndIgnoresAnIdThatIsNoGuid()
        {
            Assert.Equal("success", _bridge.SetSignIn("not-a-guid", "someone", "other"));
            Assert.Equal(_app.BusinessId, ApplicationUser.Id);
            var layout = ((TargetWithLayout)LogManager.Configuration.FindTargetByName("file")).Layout;
            Assert.Contains($"[{_app.BusinessId}]", layout.Render(LogEventInfo.Create(LogLevel.Info, "test", "line")));
        }

        [Fact]
        public void OpenMainFormClosesTheSignInWindowAndClosingItEndsTheProgram()
        {
            string forms = null;
            var ui = new Thread(() =>
            {
                var signIn = new FrmSignIn();
                signIn.Show();
                signIn.BeginInvoke((Action)(() =>
                {
                    _bridge.OpenMainForm();
                    forms = string.Join(",", System.Windows.Forms.Application.OpenForms.Cast<Form>().Select(f => f.GetType().Name));
                    System.Windows.Forms.Application.OpenForms[0].Close();
                }));
                System.Windows.Forms.Application.Run();
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(ui.Join(30000));
            Assert.Equal("FrmMain", forms);
        }

        [Fact]
        public void ClientFacts()
        {
            Assert.False(string.IsNullOrEmpty(_bridge.GetVersion()));
            Assert.Equal(File.ReadAllLines("release.txt"), JsonSerializer.Deserialize<string[]>(_bridge.GetReleaseInfo()));
        }

        [Fact]
        public void GetFontsFindsABundledFontInstalledForTheUser()
        {
            var fontFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts", "YunFan-junior.ttf");
            bool YunFanExists() => JsonDocument.Parse(_bridge.GetFonts()).RootElement.EnumerateArray().Single(f => f.GetProperty("name").GetString() == "YunFan").GetProperty("exist").GetBoolean();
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
            var existing = Folder.GetExerciseFilePath(71, "explorer", "x.pdf");
            _bridge.OpenExplorer(Folder.ScanImageFolder);
            _bridge.OpenExerciseExplorer(71, "explorer");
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
            AppFixture.Wait(() => _app.ShellLines().Split('\n').Length > 7);
            var lines = _app.ShellLines().Split('\n');
            Assert.All(expected, line => Assert.Contains(line, lines));
            Assert.Equal(2, lines.Count(l => l == "Explorer.exe " + Folder.ExerciseFolder));
        }
    }
}
