/*
 * Runs one command (check, download or update) against a repository. It builds a
 * RepositoryDispatcher from the app name, current version and repository link, wraps it in a
 * DownloadCenter and hooks console handlers onto both. After starting the command, Main blocks on
 * a ManualResetEventSlim that the handlers set when the command ends. It then returns the exit
 * code they left: 2 for bad usage, 3 for a failed check, 4 for a failed download, 5 for a failed
 * update, else 0.
 */
using Quadatec.RepositoryConnector.DownloadManager;
using Quadatec.RepositoryConnector.UpdateChecker;
using System;
using System.Threading;

namespace Quadatec.RepositoryConnector.Example
{
    /// <summary>
    /// Does a desktop program's part for one command and prints what the library's events report
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            var command = args.Length > 0 ? args[0] : "";
            // The check command takes exactly four arguments, and download and update take five;
            // any other count or command prints the usage and exits with 2.
            if (!(command == "check" && args.Length == 4 || (command == "download" || command == "update") && args.Length == 5))
            {
                Console.Error.WriteLine("usage: check <app> <current version> <repository url>\n" +
                    "       download <app> <current version> <repository url> <path>\n" +
                    "       update <app> <current version> <repository url> <app path>");
                return 2;
            }

            var finished = new ManualResetEventSlim();
            var exitCode = 0;
            var dispatcher = new RepositoryDispatcher(args[1]) { CurrentVersion = args[2], RepositoryLink = args[3] };
            var downloadCenter = new DownloadCenter(dispatcher);

            dispatcher.UpdateCheckedSuccessfull += (sender, e) =>
            {
                Console.WriteLine($"version {sender.NewRelease}, new release: {e.NewRelease}, message: {e.UpdateMessage}");
                // Only the check command ends on a successful check; download and update wait for
                // a later event or for the error handler.
                if (command == "check") finished.Set();
            };
            dispatcher.UpdateCheckedFailed += (sender, e) =>
            {
                Console.WriteLine($"check failed: {e.Error}");
                exitCode = 3;
                finished.Set();
            };
            downloadCenter.FileDownloadProgressChanged += (sender, e) => Console.WriteLine($"downloaded {e.BytesReceived} bytes");
            downloadCenter.FileDownloadCompleted += (sender, e) =>
            {
                Console.WriteLine(e.Error == null ? "download completed" : $"download failed: {e.Error.Message}");
                if (e.Error != null) exitCode = 4;
                finished.Set();
            };
            downloadCenter.UpdateProgressChanged += (sender, e) => Console.WriteLine($"update {e.Progress}%: {e.Status}");

            if (command == "check")
                dispatcher.CheckUpdate(false);
            else if (command == "download")
                downloadCenter.DownloadTheApp(args[4]);
            else
                downloadCenter.UpdateTheApp(args[4], ex =>
                {
                    Console.WriteLine($"update failed: {ex.Message}");
                    exitCode = 5;
                    finished.Set();
                });

            // Blocks until a handler sets the event, and exitCode is read only after that.
            finished.Wait();
            return exitCode;
        }
    }
}
