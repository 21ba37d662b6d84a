/*
 * Drives the serial lamp and calibration devices against a RaltetraModule that is attached to the
 * device, records every frame the device sends and answers with its configured temperature, gains
 * and EEPROM contents. Byte 1 of each frame holds the command, so the tests filter by it: 1 to 4
 * are the lamp's brightness, CIE, CCT and RGB frames, 0x75 and 0x77 are memory-map reads and
 * writes, and 0x2C and 0x2D are the calibration module's colour frames. Garbled and Unanswered
 * spoil replies, which shows that later frames still go out and that a failed query throws instead
 * of returning an old value.
 */
using System;
using System.Linq;
using BelvaBex;
using BelvaBex.Stubs;
using Evvarix.Helpers;
using Evvarix.MemoryMap;
using Xunit;

namespace SyreTra.Tests.Devices
{
    public class RaltetraTests
    {
        [Fact]
        public void LampInterfaceSendsOneFramePerColourCommand()
        {
            RaltetraModule module = new RaltetraModule { Temperature = 2534 };
            ColorControlDevice device = ColorControlDevicesCollection.getColorControlDevice(DeviceType.PIF_SERIAL, "/dev/ttyUSB0", "");
            module.Attach(device);
            try
            {
                IColorControl lamp = (IColorControl)device;
                lamp.setBrightness(0, 255, 1500);
                // 65535 * 0.5 = 32767.5 and 65535 * 0.25 = 16383.75 are cut to 0x7FFF and 0x3FFF
                // and sent low byte first.
                lamp.setXy(0, new CIECoords(0.5, 0.25), 0);
                // A 200 ms fade becomes 2; 4000 K is 1000000 / 4000 = 250 mired, sent low byte
                // first.
                lamp.setCCT(0, 4000f, 200);
                lamp.setRGB(0, new byte[] { 255, 0, 128 }, 0);

                // The frames come back in sending order, which the indexes below rely on.
                byte[][] f = module.WaitForFrames(4);
                Assert.Equal(0, module.BadFrames);
                Assert.Equal(new byte[] { 1, 2, 3, 4 }, f.Select(x => x[1]));   // brightness, CIE, CCT, RGB
                Assert.All(f, x => Assert.Equal(new byte[] { 0, 6 }, x.Skip(2).Take(2)));
                // level (0xFF goes out as 0xFE), fade in 100 ms units
                Assert.Equal(new byte[] { 0xFE, 15, 0 }, f[0].Skip(4).Take(3));
                // {0, fade, x, y}: 65535 * 0.5, 65535 * 0.25
                Assert.Equal(new byte[] { 0, 0, 0, 0xFF, 0x7F, 0xFF, 0x3F }, f[1].Skip(4).Take(7));
                // the shared payload: level, fade, x, y, 250 mired
                Assert.Equal(new byte[] { 0xFE, 2, 0, 0xFF, 0x7F, 0xFF, 0x3F, 250, 0 }, f[2].Skip(4).Take(9));
                // The RGB frame carries the same nine-byte shared payload first, so R, G and B
                // start at byte 13: 255 becomes 0xFE like the level, while 0 and 128 pass
                // unchanged.
                Assert.Equal(new byte[] { 0xFE, 0x00, 0x80 }, f[3].Skip(13).Take(3));

                // Temperature 2534 reads back as 25.34, so the module reports hundredths of a
                // degree; the query is the fifth frame, command 0x2B.
                Assert.Equal(25.34f, ((IGetDeviceTemperature)device).getTemperature(0), 3);
                Assert.Equal(0x2B, module.WaitForFrames(5)[4][1]);
            }
            finally
            {
                device.Shutdown();
            }
        }

        [Fact]
        public void LampInterfaceKeepsSendingAfterABadReplyAndReadsOnlyItsOwnAnswer()
        {
            RaltetraModule module = new RaltetraModule { Temperature = 2534, Garbled = 1 };
            ColorControlDevice device = ColorControlDevicesCollection.getColorControlDevice(DeviceType.PIF_SERIAL, "/dev/ttyUSB0", "");
            module.Attach(device);
            try
            {
                IColorControl lamp = (IColorControl)device;
                IGetDeviceTemperature sensor = (IGetDeviceTemperature)device;
                lamp.setBrightness(0, 10, 0);   // its answer comes without stop byte
                module.WaitForFrames(1);
                // These two queue behind the spoiled reply; the check below finds levels 10, 20
                // and 30 in that order, so none was lost.
                lamp.setBrightness(0, 20, 0);
                lamp.setBrightness(0, 30, 0);
                // asked while the queued frames go out
                Assert.Equal(25.34f, sensor.getTemperature(0), 3);
                Assert.Equal(new byte[] { 10, 20, 30 }, module.WaitForFrames(4).Where(x => x[1] == 1).Select(x => x[4]));

                // no answer is no temperature, not the one of the last reply
                module.Unanswered = 1;
                Assert.Throws<TimeoutException>(() => sensor.getTemperature(0));
            }
            finally
            {
                device.Shutdown();
            }
        }

        [Fact]
        public void CalibrationModuleThatDoesNotAnswerGivesNoReadingAndTakesTheNextFrames()
        {
            RaltetraModule module = new RaltetraModule { Gains = new ushort[] { 1024, 512, 2048 } };
            ColorControlDevice device = ColorControlDevicesCollection.getColorControlDevice(DeviceType.PILEDCALIBRATION_SERIAL, "/dev/ttyUSB1", "");
            module.Attach(device);
            try
            {
                IMemoryMap mm = (IMemoryMap)device;
                // Raw gains use 1024 as 1.0, so 1024, 512 and 2048 read back as 1, 0.5 and 2.
                Assert.Equal(new[] { 1f, 0.5f, 2f }, mm.getCurrGains());
                module.Unanswered = 1;
                Assert.Throws<TimeoutException>(() => mm.getCurrGains());

                // The unanswered reply now falls on the first setRGB; byte 3 holds the first LED
                // channel, G, so finding 2 and 5 shows that both colour frames went out.
                module.Unanswered = 1;
                IColorControl lamp = (IColorControl)device;
                lamp.setRGB(0, new byte[] { 1, 2, 3 }, 0);
                lamp.setRGB(0, new byte[] { 4, 5, 6 }, 0);
                Assert.Equal(new byte[] { 2, 5 }, module.WaitForFrames(4).Where(x => x[1] == 0x2C).Select(x => x[3]));
            }
            finally
            {
                device.Shutdown();
            }
        }

        [Fact]
        public void CalibrationModuleMemoryMapIsReadChangedAndWrittenBack()
        {
            RaltetraModule module = new RaltetraModule { Gains = new ushort[] { 1024, 512, 2048 }, Temperature = 2534 };
            // map is the module's own array, so the edits here are what the device reads, and
            // Save's writes show up in it.
            byte[] map = module.Eeprom;
            map[2] = 3;                                       // memory map version 3, 190 bytes
            BitConverter.GetBytes((uint)4711).CopyTo(map, 9); // serial number
            BitConverter.GetBytes((ushort)45000).CopyTo(map, 13);
            map[15] = 2; map[16] = 2; map[17] = 3;            // sensor, observer, channels
            map[18] = 77; map[19] = 185;                      // mirek 154 .. 370
            // LumenLimit sits at offset 20 as a little-endian ushort; the mirek bytes are in steps
            // of 2, for example 77 * 2 = 154.
            BitConverter.GetBytes((ushort)800).CopyTo(map, 20);
            for (int i = 100; i < 184; i++) map[i] = (byte)i;

            ColorControlDevice device = ColorControlDevicesCollection.getColorControlDevice(DeviceType.PILEDCALIBRATION_SERIAL, "/dev/ttyUSB1", "");
            module.Attach(device);
            try
            {
                IMemoryMap mm = (IMemoryMap)device;
                mm.Load(0);
                Assert.True(mm.isLoaded);
                Assert.IsType<MM3Data>(mm.data);
                Assert.Equal(4711u, mm.data.SerialNr);
                Assert.Equal(800u, mm.data.LumenLimit);
                // the version byte, then 25-byte blocks {address, length}
                byte[][] reads = module.WaitForFrames(9).Where(x => x[1] == 0x75).ToArray();
                // A 190-byte map read in 25-byte blocks takes eight blocks, the last starting at
                // 175 with 190 - 175 = 15 bytes.
                Assert.Equal(new[] { 2, 0, 25, 50, 75, 100, 125, 150, 175 }, reads.Select(x => (int)x[3]));
                Assert.Equal(15, reads.Last()[4]);

                mm.data.LumenLimit = 1200;
                Assert.True(mm.Save(0));
                // written in 23-byte blocks {address, length, data}
                byte[][] writes = module.WaitForFrames(26).Where(x => x[1] == 0x77).ToArray();
                // Writes start at 0, so the checksum in bytes 0 and 1 is written too; nine 23-byte
                // blocks end with 184 + 6 = 190.
                Assert.Equal(new[] { 0, 23, 46, 69, 92, 115, 138, 161, 184 }, writes.Select(x => (int)x[3]));
                Assert.Equal(6, writes.Last()[4]);
                Assert.Equal(1200, BitConverter.ToUInt16(map, 20));
                // The stored checksum is the 16-bit sum of bytes 2 to 189.
                Assert.Equal((ushort)map.Skip(2).Take(188).Sum(b => (int)b), BitConverter.ToUInt16(map, 0));

                Assert.Equal(new[] { 1f, 0.5f, 2f }, mm.getCurrGains());
                Assert.Equal(module.Primaries, mm.getEckCoords());
                Assert.Equal(25.34f, ((IGetDeviceTemperature)device).getTemperature(0), 3);

                IColorControl lamp = (IColorControl)device;
                lamp.setXy(0, new CIECoords(0.3125, 0.5), 0);
                lamp.setRGB(0, new byte[] { 10, 20, 30 }, 0);
                // 29 is the 26 frames above plus one each for the gains, corner and temperature
                // queries, so the last two frames are the colour commands.
                byte[][] colour = module.WaitForFrames(31).Skip(29).ToArray();
                Assert.Equal(0, module.BadFrames);
                Assert.Equal(0x2D, colour[0][1]);   // x, y as float, brightness
                Assert.Equal(BitConverter.GetBytes(0.3125f).Concat(BitConverter.GetBytes(0.5f)).Concat(new byte[] { 255 }),
                             colour[0].Skip(3).Take(9));
                Assert.Equal(0x2C, colour[1][1]);   // LED channels G, B, R
                Assert.Equal(new byte[] { 20, 30, 10 }, colour[1].Skip(3).Take(3));
            }
            finally
            {
                device.Shutdown();
            }
        }
    }
}
