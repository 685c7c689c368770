/*
 * Builds one shared environment for the test classes in the "app" collection. It copies the
 * students file into a fresh temporary work folder and starts a local HTTP server under mono on a
 * free loopback port. It then points the program's environment variables at that server and at the
 * log and spool paths, waits until the server answers, runs the program's start and signs a
 * teacher in. xUnit creates the fixture once through AppCollection and disposes it after the
 * collection, shutting the scheduler down and killing the server. Wait is the polling helper every
 * test class uses for asynchronous results.
 */
using privizo.WinApp;
using Quartz;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace privizo.WinApp.Tests
{
    /// <summary>
    /// Starts the back end's stand-in and the program's own start (Program.Initialization), with
    /// the shell's stand-ins first on PATH, and signs a teacher in, once for all tests.
    /// </summary>
    public sealed class AppFixture : IDisposable
    {
        public static readonly string Root = FindRoot();
        /// <summary>
        /// A new GUID per fixture gives each run its own work folder, so files from earlier runs do
        /// not collide with this one.
        /// </summary>
        public readonly string Work = Path.Combine(Path.GetTempPath(), "privizo-tests-" + Guid.NewGuid().ToString("N"));
        public readonly Guid BusinessId = Guid.NewGuid();
        public string ServerData => Path.Combine(Work, "server");
        public string ShellLog => Path.Combine(Work, "shell.log");
        public string Spool => Path.Combine(Work, "spool");
        public string ApiUrl { get; }
        public IScheduler Scheduler { get; }
        private readonly Process _server;

        public AppFixture()
        {
            Directory.CreateDirectory(ServerData);
            File.Copy(Path.Combine(Root, "stubs", "server", "data", "students.csv"), Path.Combine(ServerData, "students.csv"));
            // Port 0 lets the OS pick a free port; the listener is stopped again so the server
            // process can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _server = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(Root, "stubs", "server", "bin", "Debug", "net48", "StubServer.exe")}\" {port} \"{ServerData}\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // The output is read and thrown away; draining it keeps the redirected pipe from
            // filling up and blocking the server.
            _server.OutputDataReceived += (s, e) => { };
            _server.BeginOutputReadLine();
            ApiUrl = $"http://127.0.0.1:{port}/api/";
            // These variables must be set before Program.Initialization runs. The PATH entry is
            // prepended so executables in stubs/bin are found before same-named ones elsewhere on
            // PATH.
            Environment.SetEnvironmentVariable("API_URL", ApiUrl);
            Environment.SetEnvironmentVariable("FUNC_URL", $"http://127.0.0.1:{port}/func/");
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("SHELL_STANDIN_LOG", ShellLog);
            Environment.SetEnvironmentVariable("PRINT_SPOOL", Spool);
            // Polls until the server serves students.csv, so the program does not start before the
            // server listens.
            Wait(() => { try { new WebClient().DownloadString(ApiUrl + "files/students.csv"); return true; } catch (WebException) { return false; } });

            Scheduler = Program.Initialization();
            JSBridge.GetInstance().SetSignIn(BusinessId.ToString(), "teacher", "token");
        }

        public string ShellLines() => File.Exists(ShellLog) ? File.ReadAllText(ShellLog) : "";

        public static void Wait(Func<bool> done, int seconds = 60)
        {
            // Checks done every 200 ms and fails the test through Assert once the deadline passes;
            // the default 60 s allows about 300 checks.
            var until = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                Assert.True(DateTime.Now < until, "timed out");
                Thread.Sleep(200);
            }
        }

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the test binaries until a folder holds privizo.WinApp.sln. Past the
            // drive root dir becomes null and the loop throws a NullReferenceException.
            while (!File.Exists(Path.Combine(dir.FullName, "privizo.WinApp.sln")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }

        public void Dispose()
        {
            // Shutdown(false) does not wait for running jobs to finish; the server is killed only
            // after it returns.
            Scheduler.Shutdown(false).GetAwaiter().GetResult();
            _server.Kill();
        }
    }

    /// <summary>
    /// Binds the fixture to every class marked [Collection("app")]. Those classes share one
    /// instance, and xUnit runs them one after another rather than in parallel.
    /// </summary>
    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<AppFixture>
    {
    }
}
