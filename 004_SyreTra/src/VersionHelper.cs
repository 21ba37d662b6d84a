using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Evvarix.Helpers;

namespace SyreTra
{
    /// <summary>
    /// Online update. The setting [SyreTra] UpdateUrl is the address of a version file: its first
    /// line names the newest version (e.g. 1.4.2), its second line the installer's address
    /// (absolute, or relative to the version file). Without an address nothing is checked.
    /// </summary>
    public class VersionHelper
    {
        public event OnNewVersionAvailableDelegate OnNewVersionAvailable;
        public event OnDownloadCompleteDelegate OnDownloadComplete;

        public bool isNewVersionAvailable { get; private set; }
        public Version NewVersion { get; private set; }

        private Uri _installerUri;
        private readonly Logger _log;

        /// <summary>
        /// Never throws and never waits: the check runs on a pool thread and raises
        /// OnNewVersionAvailable there when the named version is newer than the running one.
        /// </summary>
        public VersionHelper(bool checkNow)
        {
            try
            {
                _log = Logger.GetInstance();
                string updateUrl = Settings.GetInstance().Read<string>("SyreTra", "UpdateUrl", "");
                if (checkNow && updateUrl != "")
                    Task.Run(() => CheckForNewVersion(updateUrl));
            }
            catch (Exception ex)
            {
                if (_log != null)
                    _log.Error("VersionHelper: " + ex.Message);
            }
        }

        private void CheckForNewVersion(string updateUrl)
        {
            try
            {
                Uri versionUri = new Uri(updateUrl);
                string[] lines;
                using (WebClient client = new WebClient())
                    lines = client.DownloadString(versionUri).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                Version available = Version.Parse(lines[0].Trim());
                Version running = typeof(VersionHelper).Assembly.GetName().Version;
                _log.Debug(string.Format("Version check: running {0}, available {1}", running, available));
                if (available > running)
                {
                    _installerUri = new Uri(versionUri, lines[1].Trim());
                    NewVersion = available;
                    isNewVersionAvailable = true;
                    if (OnNewVersionAvailable != null)
                        OnNewVersionAvailable(this);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Version check: " + ex.Message);
            }
        }

        /// <summary>
        /// Downloads the new version's installer into the temp folder and starts it.
        /// </summary>
        public void DownloadNewVersion()
        {
            string file = Path.Combine(Path.GetTempPath(), Path.GetFileName(_installerUri.LocalPath));
            _log.Info("Downloading " + _installerUri + " to " + file);
            using (WebClient client = new WebClient())
                client.DownloadFile(_installerUri, file);
            if (OnDownloadComplete != null)
                OnDownloadComplete(this);
            Process.Start(file);
        }
    }
}
