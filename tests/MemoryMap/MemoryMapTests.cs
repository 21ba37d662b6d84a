/*
 * Fills MM2Data and MM3Data memory maps with known values through Fill, then checks the byte array
 * round trip, the export and import of the .bin file, the mirek limits, and the simulation that
 * mixes three channels to a target CCT. AssertSame compares a chosen subset of fields, including
 * per-channel data, so each round trip is judged on those. The channel XYZ values are derived from
 * the chromaticities in Primaries.
 */
using System;
using System.IO;
using Evvarix.Helpers;
using Evvarix.MemoryMap;
using Xunit;

namespace SyreTra.Tests.MemoryMap
{
    public class MemoryMapTests
    {
        // Three channels with known chromaticities: phosphor white, blue, red (X/Y/Z at Y = 3000).
        private static readonly double[][] Primaries = { new[] { 0.40, 0.50 }, new[] { 0.15, 0.06 }, new[] { 0.68, 0.31 } };

        private static void Fill(MMPILEDData mm)
        {
            mm.SystemID = 7;
            mm.BatchNr = 123456;
            mm.SerialNr = 4321;
            mm.Date = new DateTime(2019, 5, 17);
            mm.SensorID = 2;
            mm.Observer = 0;
            mm.MirekMin = 154;
            mm.MirekMax = 370;
            mm.LumenLimit = 1500;
            mm.PowerLimit = 80;
            mm.Yb = 1000;
            mm.XNorm = 8;
            mm.ZNorm = 8;
            mm.TempCritical = 85;
            for (int i = 0; i < 3; i++)
            {
                mm.ChannelDriveParams[i].Current = 350;
                mm.ChannelDriveParams[i].Vf = 10.5f + i;
                mm.ChannelDriveParams[i].LEDCnt = (byte)(4 + i);
                mm.ChannelDriveParams[i].Power = 12.5;
                double x = Primaries[i][0], y = Primaries[i][1], Y = 3000;
                // X = x / y * Y and Z = (1 - x - y) / y * Y; white 0.40, 0.50 gives 2400 and 600,
                // and blue gives 7500 and 39500, all within the ushort range.
                mm.ChannelOpticalParams[i].dX = (ushort)Math.Round(x / y * Y);
                mm.ChannelOpticalParams[i].dY = (ushort)Y;
                mm.ChannelOpticalParams[i].dZ = (ushort)Math.Round((1 - x - y) / y * Y);
            }
        }

        /// <summary>
        /// Only these fields are compared; Date, Vf and Power show that date and non-integer fields
        /// survive as well.
        /// </summary>
        private static void AssertSame(MMPILEDData a, MMPILEDData b)
        {
            Assert.Equal(a.BatchNr, b.BatchNr);
            Assert.Equal(a.SerialNr, b.SerialNr);
            Assert.Equal(a.Date, b.Date);
            Assert.Equal(a.MirekMin, b.MirekMin);
            Assert.Equal(a.MirekMax, b.MirekMax);
            Assert.Equal(a.LumenLimit, b.LumenLimit);
            for (int i = 0; i < 3; i++)
            {
                Assert.Equal(a.ChannelDriveParams[i].Vf, b.ChannelDriveParams[i].Vf);
                Assert.Equal(a.ChannelDriveParams[i].Power, b.ChannelDriveParams[i].Power);
                Assert.Equal(a.ChannelOpticalParams[i].dZ, b.ChannelOpticalParams[i].dZ);
            }
        }

        [Fact]
        public void MM2AndMM3SurviveTheByteArrayRoundTrip()
        {
            MM2Data mm2 = new MM2Data();
            Fill(mm2);
            MM2Data back2 = new MM2Data(mm2.ToByteArray());
            AssertSame(mm2, back2);
            // CalcChecksum on the source must match the checksum stored in the bytes.
            Assert.Equal(mm2.CalcChecksum(), back2.Checksum);

            MM3Data mm3 = new MM3Data();
            Fill(mm3);
            MM3Data back3 = new MM3Data(mm3.ToByteArray());
            AssertSame(mm3, back3);
            Assert.Equal("MirekMin / CCTMax", back3.ToMMProperty()[12].Name);
            // 154 mired is 1000000 / 154 = 6493.5 K, shown cut to 6493.
            Assert.Equal(new[] { "154", "6493" }, back3.ToMMProperty()[12].Value);
        }

        [Fact]
        public void MM3KeepsItsNtcCoefficients()
        {
            MM3Data mm3 = new MM3Data();
            Fill(mm3);
            // Negative and large values show that both sign and size survive the encoding; they
            // come back as floats.
            mm3.NTCCoeff3 = -12; mm3.NTCCoeff2 = 345; mm3.NTCCoeff1 = -6789; mm3.NTCCoeff0 = 1000;
            MM3Data back3 = new MM3Data(mm3.ToByteArray());
            Assert.Equal(new[] { -12f, 345f, -6789f, 1000f }, new[] { back3.NTCCoeff3, back3.NTCCoeff2, back3.NTCCoeff1, back3.NTCCoeff0 });
        }

        [Fact]
        public void ExportedBinImportsBackAndABadChecksumIsRefused()
        {
            string dir = Path.Combine(Path.GetTempPath(), "mm_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                MM2Data mm = new MM2Data();
                Fill(mm);
                mm.ToByteArray();
                // Export writes module.txt, module_1.txt and module.bin side by side, as they are
                // read below.
                mm.Export(Path.Combine(dir, "module.txt"));
                // a second export to the same path replaces the files
                mm.LumenLimit = 1600;
                mm.ToByteArray();
                mm.Export(Path.Combine(dir, "module.txt"));

                Assert.Contains("LumenLimit", File.ReadAllText(Path.Combine(dir, "module.txt")));
                Assert.Contains("0x", File.ReadAllText(Path.Combine(dir, "module_1.txt")));
                MM2Data imported = new MM2Data();
                imported.ImportFromFile(Path.Combine(dir, "module.bin"));
                AssertSame(mm, imported);
                // Import keeps the raw bytes in _buffer, and they must equal a new ToByteArray of
                // the source.
                Assert.Equal(mm.ToByteArray(), imported._buffer);

                byte[] bad = File.ReadAllBytes(Path.Combine(dir, "module.bin"));
                // Flipping every bit of the first byte spoils the file, and the import refuses it
                // with ArgumentOutOfRangeException instead of loading it.
                bad[0] ^= 0xFF;
                File.WriteAllBytes(Path.Combine(dir, "bad.bin"), bad);
                Assert.Throws<ArgumentOutOfRangeException>(() => new MM2Data().ImportFromFile(Path.Combine(dir, "bad.bin")));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void MirekOutsideItsRangeIsRefused()
        {
            MM2Data mm = new MM2Data();
            Assert.Throws<ArgumentOutOfRangeException>(() => mm.MirekMin = 50);
            Assert.Throws<ArgumentOutOfRangeException>(() => mm.MirekMax = 600);
        }

        [Fact]
        public void SimulationMixesTheChannelsToTheTargetAndClipsIntoTheTriangle()
        {
            MM2Data mm = new MM2Data();
            Fill(mm);
            // In CCT mode the target is 4000 K on the locus for the 2-degree observer, the same
            // point that is computed as target below.
            RALTETRAInputData input = new RALTETRAInputData { mode = ComputingMode.CCT, Temperature = 0 };
            input.CCT = 4000;

            RALTETRAOutputData output;
            Assert.True(RALTETRASimulatorCalculation.Calculate(input, out output, mm));

            Assert.True(output.valid);
            double sum = output.Tri.X + output.Tri.Y + output.Tri.Z;
            CIECoords target = Photometric.CCT2xy(4000, Observer.O2deg);
            // The mixed XYZ, divided by its sum, must land on that target to four places.
            Assert.Equal(target.x, output.Tri.X / sum, 4);
            Assert.Equal(target.y, output.Tri.Y / sum, 4);
            Assert.Equal(0.40, output.Eck[0].x, 3);
            // The largest channel gain is 1, so the strongest channel runs at full gain.
            Assert.Equal(1.0, Math.Max(output.channeldata[0].gain, Math.Max(output.channeldata[1].gain, output.channeldata[2].gain)), 6);

            CIECoords moved;
            // A point inside the triangle gives true and comes back unmoved.
            Assert.True(RALTETRASimulatorCalculation.CheckInTriangle(target, output.Eck, out moved));
            Assert.Equal(target.x, moved.x);

            // saturated green lies outside: it moves onto the white-blue edge, towards (1/3, 1/3)
            Assert.False(RALTETRASimulatorCalculation.CheckInTriangle(new CIECoords(0.2, 0.7), output.Eck, out moved));
            // The 2D cross product of the edge from Eck[0] to Eck[1] and the vector from Eck[0] to
            // moved is zero only when moved lies on that line.
            double cross = (output.Eck[1].x - output.Eck[0].x) * (moved.y - output.Eck[0].y) - (output.Eck[1].y - output.Eck[0].y) * (moved.x - output.Eck[0].x);
            Assert.Equal(0, cross, 6);
        }
    }
}
