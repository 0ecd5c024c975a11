/*
 * Tests DownloadCenter against a RepositoryServer whose repository lists version 2.0.0, so the
 * 1.0.0 client always sees a new release. The download test and the error test call the center in
 * this process and await its event or error handler through a TaskCompletionSource. The update
 * tests instead run the example program under mono as a child process, pointing its TMPDIR at a
 * fresh folder so the files it leaves behind can be inspected. Every folder is a new GUID-named
 * temp folder, so tests never share files.
 */
using Quadatec.RepositoryConnector.DownloadManager;
using Quadatec.RepositoryConnector.UpdateChecker;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Quadatec.RepositoryConnector.Tests
{
    public class DownloadCenterTests
    {
        static DownloadCenter Center(RepositoryServer server, string app) =>
            new DownloadCenter(new RepositoryDispatcher(app) { CurrentVersion = "1.0.0", RepositoryLink = server.RepositoryLink });

        static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        /// <summary>Runs the example's update command, which ends its own process, with its temp folder in tmp</summary>
        static int RunExampleUpdate(RepositoryServer server, string app, string tmp, string appPath)
        {
            // The working directory is the test binaries' folder so that the relative Example.exe
            // resolves there, and the app path is quoted in case it holds spaces.
            var start = new ProcessStartInfo("mono", $"Example.exe update {app} 1.0.0 {server.RepositoryLink} \"{appPath}\"")
            {
                UseShellExecute = false,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            };
            // On Unix the child's temp path follows TMPDIR, so what it saves there lands in tmp,
            // where the no-link test reads it back.
            start.EnvironmentVariables["TMPDIR"] = tmp;
            using (var process = Process.Start(start))
            {
                Assert.True(process.WaitForExit(60000), "the example did not end");
                return process.ExitCode;
            }
        }

        /// <summary>Runs UpdateTheApp in this process; the error that it hands to its error handler</summary>
        static Task<Exception> UpdateError(RepositoryServer server)
        {
            // Continuations run asynchronously, so the awaiting test does not resume inside the
            // handler call.
            var error = new TaskCompletionSource<Exception>(TaskCreationOptions.RunContinuationsAsynchronously);
            Center(server, "editor").UpdateTheApp(NewFolder(), ex => error.TrySetResult(ex));
            return RepositoryServer.Within(error.Task, 60);
        }

        [Fact]
        public async Task DownloadTheAppChecksFirstAndSavesTheApp()
        {
            using (var server = new RepositoryServer("editor"))
            {
                var center = Center(server, "editor");
                var completed = new TaskCompletionSource<AsyncCompletedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
                center.FileDownloadCompleted += (sender, args) => completed.TrySetResult(args);
                var path = Path.Combine(NewFolder(), "app.msi");

                center.DownloadTheApp(path);

                Assert.Null((await RepositoryServer.Within(completed.Task, 20)).Error);
                Assert.Equal(server.Files["setup.msi"], File.ReadAllBytes(path));
            }
        }

        [Fact]
        public void UpdateTheAppExtractsUpdateZipAndStartsItsUpdater()
        {
            using (var server = new RepositoryServer("editor"))
            {
                var appPath = NewFolder();
                // None of the example's handlers sets exit code 1, so this code shows that the
                // process ended itself.
                Assert.Equal(1, RunExampleUpdate(server, "editor", NewFolder(), appPath));

                var copied = Path.Combine(appPath, "changes.txt");
                // The started updater may still be copying after the example exits, so this polls
                // up to 100 times at 100 ms each, ten seconds in all.
                for (var i = 0; i < 100 && !File.Exists(copied); i++) Thread.Sleep(100);
                Assert.True(File.Exists(copied), "update.exe copied no file into the app folder");
            }
        }

        [Fact]
        public void UpdateTheAppWithoutUpdateLinkDownloadsTheInstaller()
        {
            using (var server = new RepositoryServer("viewer", "nolink"))
            {
                var tmp = NewFolder();
                RunExampleUpdate(server, "viewer", tmp, NewFolder());
                Assert.Equal(server.Files["setup.msi"], File.ReadAllBytes(Path.Combine(tmp, "setup.msi")));
            }
        }

        [Fact]
        public async Task UpdateTheAppHandsDownloadAndExtractionErrorsToTheHandler()
        {
            using (var server = new RepositoryServer("editor", "missing.zip"))
                Assert.Contains("404", (await UpdateError(server)).Message);

            using (var server = new RepositoryServer("editor"))
            {
                // Serve reads Files on each request, so replacing the bytes here changes what the
                // update link returns.
                server.Files["update.zip"] = System.Text.Encoding.UTF8.GetBytes("not a zip");
                var error = await UpdateError(server);
                Assert.IsType<Exception>(error); // what PowerShell wrote to its error stream
                Assert.NotEmpty(error.Message);
            }
        }
    }
}
