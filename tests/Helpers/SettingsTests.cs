/*
 * Writes values of several types to the shared settings.ini through Settings, flushes them, reads
 * them back through a new instance, and checks case-insensitive lookup and the fallback to
 * defaults. SettingsIni is disposed in finally, and the collection keeps other settings.ini tests
 * from running at the same time.
 */
using System;
using System.IO;
using System.Net;
using Evvarix.Helpers;
using Xunit;

namespace SyreTra.Tests.Helpers
{
    /// <summary>
    /// Tests that touch the real settings.ini share this collection, so they never run at the same time.
    /// </summary>
    [CollectionDefinition("settings.ini")]
    public class SettingsIniCollection { }

    [Collection("settings.ini")]
    public class SettingsTests
    {
        [Fact]
        public void WrittenValuesSurviveAReloadFromDisk()
        {
            SettingsIni ini = new SettingsIni();
            // A new GUID section keeps these keys apart from anything already in the file.
            string section = "B2Test_" + Guid.NewGuid().ToString("N");
            try
            {
                Settings s = Settings.GetInstance();
                s.Write<string>(section, "Name", "lamp one");
                s.Write<double>(section, "Latitude", 47.25);
                s.Write<bool>(section, "Enable", true);
                s.Write<IPAddress>(section, "IPAddress", IPAddress.Parse("127.0.0.5"));
                s.Write<string>(section, "Port", "not a number");
                s.Flush();
                Assert.Contains("Latitude=47.25", File.ReadAllText(ini.FilePath));

                // s is replaced by GetInstance(true), and reads from it must find the flushed
                // values.
                s = Settings.GetInstance(true);
                Assert.Equal("lamp one", s.Read(section, "Name", ""));
                Assert.Equal(47.25, s.Read(section, "Latitude", 0.0));
                Assert.True(s.Read(section, "Enable", false));
                Assert.Equal(IPAddress.Parse("127.0.0.5"), s.Read(section, "IPAddress", IPAddress.None));
                // other case finds the key; missing or unparsable gives the default
                Assert.Equal("lamp one", s.Read(section.ToUpperInvariant(), "NAME", ""));
                // Port holds text, so reading it as int falls back to 1025 instead of throwing.
                Assert.Equal(1025, s.Read<int>(section, "Port", 1025));
                Assert.Equal((byte)120, s.Read<byte>(section, "Missing", 120));
            }
            finally
            {
                ini.Dispose();
            }
        }
    }
}
