/*
 * Drives the text-file logger device through Discover, Initialize, Connect and four colour calls,
 * then reads back the tab-separated log it wrote and checks the header and one row per call. A
 * GUID in the file name keeps this run's file apart from any other, and the finally block deletes
 * it even when an assertion fails.
 */
using System;
using System.IO;
using System.Linq;
using BelvaBex;
using Evvarix.Helpers;
using Xunit;

namespace SyreTra.Tests.BelvaBex
{
    /// <summary>
    /// xUnit runs the classes of one collection one after another, so tests that write settings.ini
    /// don't interleave.
    /// </summary>
    [Collection("settings.ini")]
    public class ColorLoggerTests
    {
        [Fact]
        public void EveryColourCommandIsWrittenToTheLogFile()
        {
            SettingsIni ini = new SettingsIni();
            // The logger keeps only the file name of [TEXTFILE_LOGGER]Logfile, adds a timestamp and
            // writes into the working directory.
            string name = "colorlogger_" + Guid.NewGuid().ToString("N");
            try
            {
                ini.Write("TEXTFILE_LOGGER", "Logfile", name + ".txt");

                ColorControlDevice device = ColorControlDevicesCollection.getColorControlDevice(DeviceType.TEXTFILE_LOGGER, "", "");
                Assert.Equal(DeviceDiscoverResult.FOUND, device.Discover());
                device.Initialize(device.ConnectParameter);
                device.Connect(0);
                IColorControl lamp = (IColorControl)device;
                lamp.setBrightness(3, "80", 20, "%", DestinationMode.GROUP);
                lamp.setCCT(3, 4000f, 10, DestinationMode.GROUP);
                lamp.setXy(0, new CIECoords(0.31, 0.33), 0);
                lamp.setRGB(5, new byte[] { 255, 0, 0 }, 0, DestinationMode.ADDRESS);

                // The "_*" pattern matches the name followed by the added timestamp, and
                // Assert.Single expects all four calls in one file.
                string[] files = Directory.GetFiles(Directory.GetCurrentDirectory(), name + "_*.txt");
                Assert.Single(files);
                string[][] rows = File.ReadAllLines(files[0]).Select(l => l.Split('\t')).ToArray();
                Assert.Equal("Time\tgroup\tbrightness\tcct\tfadetime\tmode\tcomment", string.Join("\t", rows[0]));
                // The header plus four data rows, one for each colour call.
                Assert.Equal(5, rows.Length);
                // group, brightness with unit, cct, fadetime, mode
                Assert.Equal(new[] { "3", "80 %", "0", "20", "B" }, rows[1].Skip(1).Take(5));
                // The CCT call gives no brightness, so that column is expected as "0 ", in the
                // same value-space-unit form as "80 %" but with an empty unit.
                Assert.Equal(new[] { "3", "0 ", "4000", "10", "CCT" }, rows[2].Skip(1).Take(5));
                // For the xy and RGB rows only the group and mode columns are checked.
                Assert.Equal(new[] { "0", "XY" }, new[] { rows[3][1], rows[3][5] });
                Assert.Equal(new[] { "5", "RGB" }, new[] { rows[4][1], rows[4][5] });
            }
            finally
            {
                // Cleanup uses the same pattern as the search, so a timestamped file is found
                // without knowing its time; the ini is disposed last.
                foreach (string f in Directory.GetFiles(Directory.GetCurrentDirectory(), name + "_*.txt")) File.Delete(f);
                ini.Dispose();
            }
        }
    }
}
