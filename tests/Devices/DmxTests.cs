/*
 * Plays an Art-Net node on a local UDP socket on port 6454, points the DMX_UDP device at that
 * address through settings.ini, and checks that group commands appear in ArtDmx frames at the
 * expected channels. Next reads frames until one matches, so the test waits for a state rather
 * than counting frames. The settings.ini collection keeps other tests from rewriting that file
 * meanwhile.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BelvaBex;
using Evvarix.Helpers;
using Xunit;

namespace SyreTra.Tests.Devices
{
    [Collection("settings.ini")]
    public class DmxTests
    {
        // The next ArtDmx frame that matches, within 10 s.
        private static byte[] Next(UdpClient node, Func<byte[], bool> match)
        {
            // Receive blocks at most for the caller's 500 ms ReceiveTimeout, so the deadline is
            // checked again at least that often; frames that fail the match are dropped.
            DateTime deadline = DateTime.UtcNow.AddSeconds(10);
            while (DateTime.UtcNow < deadline)
            {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                byte[] f;
                try { f = node.Receive(ref from); }
                catch (SocketException) { continue; }
                if (match(f)) return f;
            }
            throw new TimeoutException("no matching ArtDmx frame");
        }

        [Fact]
        public void ArtNetFramesCarryTheChannelValuesOfEachCommand()
        {
            SettingsIni ini = new SettingsIni();
            UdpClient node = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.3"), 6454));
            node.Client.ReceiveTimeout = 500;
            LTDMX dmx = null;
            try
            {
                ini.Write("DMX", "IPAddress", "127.0.0.3");
                dmx = (LTDMX)ColorControlDevicesCollection.getColorControlDevice(DeviceType.DMX_UDP, "", "127.0.0.3");
                Assert.Equal(0, dmx.Connect(0));
                IColorControl lamp = dmx;
                // group g drives channels 4g-3 (mode) .. 4g
                lamp.setBrightness(2, 200, 0, DestinationMode.GROUP);
                lamp.setXy(2, new CIECoords(0.35, 0.35), 0, DestinationMode.GROUP);
                lamp.setRGB(3, new byte[] { 10, 20, 30 }, 0, DestinationMode.GROUP);
                lamp.setCCT(4, 4600f, 0, DestinationMode.GROUP);

                // channel n is byte 17 + n
                byte[] f = Next(node, b => b.Length == 530 && b[17 + 15] == 127);
                Assert.Equal("Art-Net\0", System.Text.Encoding.ASCII.GetString(f, 0, 8));
                // Opcode 0x5000 little-endian, protocol version 14, sequence, physical and
                // universe zero, then the length 512 big-endian.
                Assert.Equal(new byte[] { 0x00, 0x50, 0, 14, 0, 0, 0, 0, 0x02, 0x00 }, f.Skip(8).Take(10));
                Assert.Equal(new byte[] { 0xC9, 200, 95, 176 }, f.Skip(17 + 5).Take(4));   // xy mode, level, x, y
                Assert.Equal(new byte[] { 0x65, 10, 20, 30 }, f.Skip(17 + 9).Take(4));     // RGB mode, R, G, B
                Assert.Equal(new byte[] { 0x00, 0, 127, 0 }, f.Skip(17 + 13).Take(4));     // white balance, CCT 4600 K

                // Identify flashes the block last addressed red, then clears it.
                Thread identify = new Thread(() => ((IIdentify)dmx).Identify(4, 2, DestinationMode.GROUP));
                // Identify blocks until it has cleared the block, so it runs on its own thread
                // while this one watches for the red frame of group 4.
                identify.Start();
                Next(node, b => b[17 + 13] == 0x65 && b[17 + 14] > 0);
                Assert.True(identify.Join(10000));
                Next(node, b => b.Skip(17 + 13).Take(4).All(v => v == 0));

                // connected again after a disconnect, frames go out again
                Assert.Equal(0, dmx.Disconnect());
                Assert.Equal(0, dmx.Connect(0));
                // Group 5 covers channels 17 to 20, so its level sits in channel 18.
                lamp.setBrightness(5, 77, 0, DestinationMode.GROUP);
                Next(node, b => b[17 + 18] == 77);
            }
            finally
            {
                if (dmx != null) dmx.Dispose();
                node.Close();
                ini.Dispose();
            }
        }
    }
}
