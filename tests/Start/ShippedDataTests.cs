using System;
using System.IO;
using BelvaBex;
using Evvarix.Helpers;
using Xunit;

namespace SyreTra.Tests.Start
{
    /// <summary>
    /// The data shipped with the program (004_SyreTra/Data, copied beside the executable) read the
    /// way the start reads it: App.IsCompanyKnown, SyreTra.InitSequencePlayer, SyreTra.CallScene.
    /// </summary>
    [Collection("settings.ini")]
    public class ShippedDataTests
    {
        [Fact]
        public void ShippedSettingsPassTheCompanyGateAndTheirShowCallsAScene()
        {
            // Where Settings and the sequence player look: CommonApplicationData\<entry exe>.
            string dir = SettingsIni.DataFolder;
            string ini = Path.Combine(dir, "settings.ini"), show = Path.Combine(dir, "Show.xml");
            string shipped = Path.GetDirectoryName(typeof(ShippedDataTests).Assembly.Location);
            string log = Path.Combine(Path.GetTempPath(), "shipped_" + Guid.NewGuid().ToString("N") + ".txt");
            byte[] savedIni = File.Exists(ini) ? File.ReadAllBytes(ini) : null;
            byte[] savedShow = File.Exists(show) ? File.ReadAllBytes(show) : null;
            SequencePlayer player = null;
            try
            {
                Directory.CreateDirectory(dir);
                File.Copy(Path.Combine(shipped, "settings.ini"), ini, true);
                File.Copy(Path.Combine(shipped, "Show.xml"), show, true);
                Settings s = Settings.GetInstance(true);

                CompanyType company;
                Assert.True(Enum.TryParse(s.Read("SyreTra", "Company", "Unknown"), out company));
                Assert.NotEqual(CompanyType.Unknown, company);

                var lamp = new ColorLogger(log);
                lamp.Initialize("");
                player = new SequencePlayer(lamp);
                // A bare name is taken from the data folder (the player finds it by the entry
                // executable, which the test host does not have).
                Assert.True(player.Load(Path.Combine(dir, s.Read("SyreTra", "SequenceFile", ""))));
                Assert.Equal(1, player.Scenes.Count);
                Assert.Equal(1, player.Sequences.Count);

                player.Scenes[0].Call(player.Scenes.ccdList);
                Assert.Contains("\t3000\t", File.ReadAllText(log));
            }
            finally
            {
                if (player != null) player.Dispose();
                if (savedIni != null) File.WriteAllBytes(ini, savedIni); else File.Delete(ini);
                if (savedShow != null) File.WriteAllBytes(show, savedShow); else File.Delete(show);
                File.Delete(log);
                Settings.GetInstance(true);
            }
        }
    }
}
