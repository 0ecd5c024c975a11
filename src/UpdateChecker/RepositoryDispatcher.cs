using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;

namespace Quadatec.RepositoryConnector.UpdateChecker
{
    /// <summary>
    /// Reads the repository JSON and exposes the version, links and message of the entry named
    /// JsonApplicationName.
    /// </summary>
    public class RepositoryDispatcher
    {
        #region PUBLIC EVENTS
        public delegate void UpdateCheckEventHandler(RepositoryDispatcher sender, UpdateCheckedEventArgs args);

        /// <summary>
        /// Triggered when repository checked on internet successfully
        /// </summary>
        public event UpdateCheckEventHandler UpdateCheckedSuccessfull;

        /// <summary>
        /// Triggered when repository checking to update was failed
        /// </summary>
        public event UpdateCheckEventHandler UpdateCheckedFailed;

        #endregion

        #region PUBLIC PROPERTIES

        /// <summary>
        /// Gets or sets the current version of application
        /// </summary>
        public string CurrentVersion { get; set; }
        /// <summary>
        /// Gets the new version of application if exists otherwise null
        /// </summary>
        public string NewRelease { get; private set; }
        /// <summary>
        /// Gets correspondent name for application in repository which defined in constructor of this class
        /// </summary>
        public string JsonApplicationName { get; }
        /// <summary>
        /// Gets the link of application
        /// </summary>
        public string AppLink { get; private set; }
        /// <summary>
        /// Gets the link for update zip file 'utilities.zip'
        /// </summary>
        public string UpdateLink { get; private set; }
        /// <summary>
        /// Gets or sets the link of the repository file 'repository.json'
        /// </summary>
        public string RepositoryLink { get; set; } = "https://updates.example/repository.json";

        #endregion

        #region CONSTRUCTOR

        /// <summary>
        /// Initializes a new instance of RepositoryDispatcher class
        /// </summary>
        /// <param name="jsonApplicationName">Correspondent name of application for instance utilities, sampro,arib, etc.</param>
        public RepositoryDispatcher(string jsonApplicationName)
        {
            JsonApplicationName = jsonApplicationName;
        }

        #endregion

        #region CHECK FOR UPDATE
        /// <summary>
        /// Asynchronously check repository for updating app and fires UpdateCheckedSuccessful if completed 
        /// otherwise fires UpdateCheckFailed
        /// Check the program on internet updates
        /// </summary>
        /// <param name="auto">True to check the updates automatically otherwise false</param>
        public async void CheckUpdate(bool auto, Action customFinishAction = null)
        {
            // This method is async void, so callers cannot await it. Results arrive only through
            // the events or the finish action.
            using (var client = new HttpClient(new HttpClientHandler()))
            {
                try
                {
                    HttpResponseMessage response = await client.GetAsync(this.RepositoryLink);
                    string json = await response.Content.ReadAsStringAsync();
                    JObject appTree = JObject.Parse(json);
                    // Each value is read from the path "<JsonApplicationName>.<field>", e.g.
                    // "utilities.version". A missing field makes SelectToken return null and
                    // ToString throw, which lands in the catch below.
                    this.NewRelease = appTree.SelectToken($"{this.JsonApplicationName}.version").ToString();
                    this.AppLink = appTree.SelectToken($"{this.JsonApplicationName}.link").ToString();
                    this.UpdateLink = appTree.SelectToken($"{this.JsonApplicationName}.update").ToString();

                    // NewRelease is true whenever the two version strings differ, with no
                    // ordering. StartUpdatePermission is false when a finish action is supplied.
                    OnUpdateCheckedSuccessfull(new UpdateCheckedEventArgs()
                    {
                        NewRelease = CurrentVersion != NewRelease,
                        StartUpdatePermission = customFinishAction == null,
                        UpdateMessage = appTree.SelectToken($"{this.JsonApplicationName}.message").ToString(),
                        Auto = auto

                    }, customFinishAction);
                }
                catch (Exception ex)
                {
                    // Failures of automatic checks raise no event. Only manual checks raise
                    // UpdateCheckedFailed, and the finish action never runs after a failure.
                    if(auto==false)OnUpdateCheckFailed(ex.Message);
                }

            }


        }

        #endregion

        #region UPDATE NOTIFICATIONS

        private void OnUpdateCheckFailed(string error)
        {
            // Failure args always carry NewRelease false and no links.
            UpdateCheckedFailed?.Invoke(this, new UpdateCheckedEventArgs() { Error = error, NewRelease = false });
        }

        /// <summary>
        /// General method to generate update event for specific event or other classes
        /// </summary>
        /// <param name="args">Result of the update check</param>
        /// <param name="customAction">Action to run after the event was raised</param>
        private void OnUpdateCheckedSuccessfull(UpdateCheckedEventArgs args, Action customAction = null)
        {
            // Subscribers are notified before the finish action runs, so a retry queued by
            // DownloadCenter starts only after the handlers return.
            UpdateCheckedSuccessfull?.Invoke(this, args);
            if (customAction != null) customAction();
        }

        #endregion

      
    }

    public class UpdateCheckedEventArgs : EventArgs
    {
        public bool NewRelease { get; set; }
        public bool StartUpdatePermission { get; set; }
        public bool Auto { get; set; }

        public string Error { get; set; }
        public string UpdateMessage { get; set; }

       
    }
}
