/*
 * Runs InstallHost.exe under mono with CustomInstallAction.dll and a temporary target folder, then
 * reads the install log from a redirected HOME to check the committed parameters and the shared
 * application folder. Everything the test makes lives under one temporary root, and folders
 * outside it are removed only if this run created them.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SyreTra.Tests.Installer
{
    public class InstallHostTests
    {
        [Fact]
        public void InstallJobLogsItsParametersAndCreatesTheApplicationFolder()
        {
            var root = Path.Combine(Path.GetTempPath(), "syretra-install-" + Guid.NewGuid().ToString("N"));
            var target = Path.Combine(root, "app");
            var home = Path.Combine(root, "home");
            Directory.CreateDirectory(target);
            Directory.CreateDirectory(home);
            File.WriteAllText(Path.Combine(target, "Scenes.xml"), "<Scenes />");
            var appFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SyreTra");
            var musicFolder = Path.Combine(appFolder, "music");
            // An existing application folder is not logged as created, so the create line is
            // expected only when this flag is false.
            bool appExisted = Directory.Exists(appFolder), musicExisted = Directory.Exists(musicFolder);
            try
            {
                // The installer runs under the host example as README shows it, with its own HOME:
                // under Mono the log goes to Personal = $HOME.
                var bin = Path.GetDirectoryName(typeof(InstallHostTests).Assembly.Location);
                // targetdir is passed with a trailing slash, yet the log must show the path
                // without it, followed by a space.
                var psi = new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\" \"/targetdir={2}/\" /startup=0",
                    Path.Combine(bin, "InstallHost.exe"), Path.Combine(bin, "CustomInstallAction.dll"), target)) { UseShellExecute = false };
                psi.EnvironmentVariables["HOME"] = home;
                using (var host = Process.Start(psi))
                {
                    Assert.True(host.WaitForExit(60000));
                    Assert.Equal(0, host.ExitCode);
                }

                var log = File.ReadAllText(Path.Combine(home, "SyreTra_Install.log"));
                Assert.Contains("Committed! ", log);
                Assert.Contains("targetdir:" + target + " ", log);
                Assert.Contains("startup:0 ", log);
                Assert.True(Directory.Exists(appFolder));
                if (!appExisted) Assert.Contains("Create Directory:" + appFolder + " ", log);
            }
            finally
            {
                // Only what this run created, and only while empty (other tests keep settings.ini there).
                try { if (!musicExisted && Directory.Exists(musicFolder)) Directory.Delete(musicFolder); } catch (IOException) { }
                // music is removed first, since its parent can only be deleted once it is empty.
                try { if (!appExisted && Directory.Exists(appFolder)) Directory.Delete(appFolder); } catch (IOException) { }
                Directory.Delete(root, true);
            }
        }
    }
}
