using Quadatec.RepositoryConnector.UpdateChecker;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Quadatec.RepositoryConnector.DownloadManager
{
    /// <summary>
    /// Downloads the app or its update from links supplied by RepositoryDispatcher and reports
    /// progress and completion through its own events.
    /// </summary>
    public class DownloadCenter
    {
        readonly RepositoryDispatcher repDispatcher;


        /// <summary>
        /// Gets or sets the timeout value in second for downloader to cancel downloading
        /// </summary>
        public int DownloaderTimeout { get; set; } = 20;
        /// <summary>
        /// Initializes a new instance of DownloadCenter class
        /// </summary>
        /// <param name="repositoryDispatcher">Dispatcher that provides the repository links</param>
        public DownloadCenter(RepositoryDispatcher repositoryDispatcher)
        {
            this.repDispatcher = repositoryDispatcher;
        }

        #region DOWNLOADERS
        /// <summary>
        /// Asynchronously download the latest version of the app from the Repository
        /// </summary>
        /// <param name="path">Path to save file</param>
        public void DownloadTheApp(string path)
        {
            #region If AppLink not downloaded check Update

            // With no link fetched yet, a repository check runs first and this method is
            // re-entered from its finish action. If that check fails, the finish action never runs
            // and nothing is downloaded.
            if (string.IsNullOrEmpty(repDispatcher.AppLink))
            {
                repDispatcher.CheckUpdate(false, () =>
                {
                    DownloadTheApp(path);

                });
                return;
            }


            #endregion

            var client = new TimedWebClient();
            // DownloaderTimeout is in seconds. TimedWebClient multiplies it by 1000, so the
            // default 20 becomes a 20000 ms request timeout.
            client.Timeout = DownloaderTimeout;
            using (client)
            {
                // The current handler lists of this class's events are added here. Handlers
                // subscribed after this call do not receive this download's events, so attach them
                // before calling.
                client.DownloadFileCompleted += FileDownloadCompleted;
                client.DownloadProgressChanged += FileDownloadProgressChanged;
                client.DownloadFileAsync(new Uri(repDispatcher.AppLink), path);
            }

        }

      


        #endregion

        #region UPDATER
        /// <param name="appPath">The path that app was installed or launched before</param>
        private async Task LaunchUpdater(string appPath, string updatePath)
        {
            await Task.Run(() =>
            {
                // Extraction starts at progress 0. There is no intermediate value: the next report
                // is 100 once expand-archive returns.
                OnUpdateProgressChanged(0, "Download complete, extracting files...");
                // The archive is extracted into an "update" folder next to the downloaded file,
                // for example the temp folder plus "update".
                var dir = Path.Combine(Path.GetDirectoryName(updatePath), "update");

                var process = new Process()
                {
                    //Extract zip file
                    StartInfo = new ProcessStartInfo()
                    {
                        FileName = "powershell",
                        Arguments = $"expand-archive -Force \"{updatePath}\" \"{dir}\"",
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        UseShellExecute = false,
                        RedirectStandardError = true,
                        RedirectStandardOutput = true
                    }
                };
                process.Start();

                // Any text on either stream counts as failure and is thrown. UpdateTheApp catches
                // it and passes it to updateErrorHandler, so update.exe is not started.
                var errors = process.StandardError.ReadToEnd();
                var output = process.StandardOutput.ReadToEnd();
                if (!string.IsNullOrEmpty(errors))
                    throw new Exception(errors);
                if (!string.IsNullOrEmpty(output))
                    throw new Exception(output);

                OnUpdateProgressChanged(100, "Files extracted, starting update...");
                // This second report carries the full path of update.exe in Status rather than a
                // message.
                OnUpdateProgressChanged(100, Path.Combine(dir, "update.exe"));

                //Make process info for update.exe
                var info = new Process()
                {
                    StartInfo = new ProcessStartInfo()
                    {
                        FileName = Path.Combine(dir, "update.exe"),
                        Arguments = $"\"{appPath}\"",
                        Verb = "runas"
                    }
                };
                // appPath is passed quoted as the single argument, so a path with spaces stays one
                // argument.
                info.Start();
                // The current process ends with exit code 1 right after update.exe starts. On
                // success nothing after LaunchUpdater runs.
                Environment.Exit(1);
            });

        }
        private void OnUpdateProgressChanged(int progress, string status)
        {
            UpdateProgressChanged?.Invoke(this, new UpdateProgressChangedEventArgs()
            {
                Progress = progress,
                Status = status
            });

        }
        /// <summary>
        /// Downloads and executes update.exe in 'update' folder and update only the application updated files 
        /// This Downloads the "update.zip" or "setup.msi" file whatever is in the repository and you specify
        /// Then it launches c# custom worker that copies the contents of "update" folder into its running folder
        /// </summary>
        /// <param name="appPath">The path that app was installed or launched before</param>
        public void UpdateTheApp(string appPath, Action<Exception> updateErrorHandler)
        {

            #region If UpdateLink not downloaded
            // Whether the repository must be checked first depends on AppLink. CheckUpdate sets
            // AppLink and UpdateLink together.
            if (string.IsNullOrEmpty(repDispatcher.AppLink))
            {
                repDispatcher.CheckUpdate(false, () =>
                {
                    UpdateTheApp(appPath, updateErrorHandler);
                });
                return;
            }

            //Decide what update name is for

            var updatePath = Path.Combine(Path.GetTempPath(),
                repDispatcher.UpdateLink != "nolink" ? "update.zip" : "setup.msi");
            #endregion

            // An UpdateLink of "nolink" means the full installer from AppLink is saved as
            // setup.msi. Otherwise the update archive is saved as update.zip.
            using (var client = new WebClient())
            {
                client.DownloadFileCompleted += async (s, e) =>
                {
                    // A failed download only reaches the handler. No installer or extraction
                    // starts.
                    if (e.Error != null) { updateErrorHandler.Invoke(e.Error); return; }
                    if (repDispatcher.UpdateLink == "nolink")
                    {
                        // The installer is opened with Process.Start on its path, then this
                        // process exits with code 0.
                        Process.Start(Path.Combine(Path.GetTempPath(), "setup.msi"));
                        Environment.Exit(0);
                    }
                    else
                    {
                        try
                        {
                            // LaunchUpdater is awaited, so exceptions from extraction or from
                            // starting update.exe reach the catch below.
                            await LaunchUpdater(appPath, updatePath);
                        }
                        catch (Exception ex)
                        {
                            updateErrorHandler.Invoke(ex);
                        }
                    }

                };
                client.DownloadProgressChanged += FileDownloadProgressChanged;
                // The source URL follows the same "nolink" rule as the file name chosen above, so
                // the saved name matches what is downloaded.
                client.DownloadFileAsync(new Uri(repDispatcher.UpdateLink != "nolink" ? repDispatcher.UpdateLink : repDispatcher.AppLink), updatePath);
            }
        }
        #endregion


        #region Events
        /// <summary>
        /// Fires whenever file download finished
        /// </summary>
        public event AsyncCompletedEventHandler FileDownloadCompleted;
        /// <summary>
        /// Fires whenever data downloaded changes while downloading the save file
        /// </summary>
        public event DownloadProgressChangedEventHandler FileDownloadProgressChanged;
        /// <summary>
        /// Fires whenever update download or internal extraction progress changes
        /// </summary>
        public event EventHandler<UpdateProgressChangedEventArgs> UpdateProgressChanged;
        #endregion

    }
    /// <summary>
    /// The class of progress event args for DownloadCenter.UpdateProgressChanged event.
    /// Makes UpdateTheApp function easier
    /// </summary>
    public class UpdateProgressChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Progress of operation
        /// </summary>
        public int Progress { get; set; }
        /// <summary>
        /// Status of operation for displaying it
        /// </summary>
        public string Status { get; set; }
    }



    /// <summary>
    /// Extends webclient class to make a timeout based webclient
    /// </summary>
    public class TimedWebClient : WebClient
    {
        /// <summary>
        /// Gets or sets timeout property which downloader should stop when it lost connection
        /// </summary>
        public int Timeout { get; set; }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var result = base.GetWebRequest(address);
            // Seconds are converted to milliseconds for each request, e.g. 20 becomes 20000. A
            // Timeout of 0 gives 0 ms.
            result.Timeout = Timeout * 1000;
            return result;
        }
    }

}
