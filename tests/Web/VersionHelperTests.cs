/*
 * Checks that VersionHelper reads an update file, a version line followed by a setup path, from
 * the configured UpdateUrl and reports an update only when that version is above the running
 * assembly's. One helper sees the running version and another sees 99.1.2.
 */
using System;
using Xunit;

namespace SyreTra.Tests.Web
{
    [Collection("settings.ini")]
    public class VersionHelperTests
    {
        [Fact]
        public void OnlyAVersionAboveTheRunningOneIsAnnounced()
        {
            string running = typeof(VersionHelper).Assembly.GetName().Version.ToString();
            using (SettingsIni ini = new SettingsIni())
            using (LoopbackHttpPeer peer = new LoopbackHttpPeer(path =>
                path == "/same.txt" ? running + "\r\nsetup/SyreTraSetup.msi" :
                path == "/new.txt" ? "99.1.2\nsetup/SyreTraSetup.msi" : null))
            {
                ini.Write("SyreTra", "UpdateUrl", peer.BaseUrl + "same.txt");
                VersionHelper same = new VersionHelper(true);
                // Waiting for the request makes sure the first helper has fetched its file before
                // the URL is changed for the second.
                Assert.True(Poll.Until(() => peer.Requests.Count == 1, 20000));

                ini.Write("SyreTra", "UpdateUrl", peer.BaseUrl + "new.txt");
                VersionHelper newer = new VersionHelper(true);
                Assert.True(Poll.Until(() => newer.isNewVersionAvailable, 20000));
                Assert.Equal(new Version(99, 1, 2), newer.NewVersion);
                // Checked last, after the newer helper has finished, so the first helper has had
                // time to evaluate a version equal to the running one.
                Assert.False(same.isNewVersionAvailable);
            }
        }
    }
}
