/*
 * Drives the program's NeoLinkBoxServer over UDP on loopback as a NeoLink client would, with the
 * ZigbeeStick test device behind it. The test finds a free port, writes a one-sequence show into a
 * fresh temp folder and scans two lamps. It then starts the server, adds the stick's ZenriRa
 * object as observer and attaches a SequencePlayer. Frames built by Frame go out through exchange
 * when a reply is expected, or as bare sends whose effect is read back from the lamps with Get.
 * Last, the server is stopped and started again and must answer discovery once more.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using BelvaBex;
using NeoLinkBox;
using SyreTra.Tests.Zigbee;
using Xunit;
using static SyreTra.Tests.Zigbee.ZigbeeStick;

namespace SyreTra.Tests.NeoLink
{
    /// <summary>The program's own NeoLink box, forwarding to the Zigbee stick of stubs/native/7bfx.c.</summary>
    [Collection("7bfx")]
    public class NeoLinkBoxServerTests
    {
        /// <summary>
        /// Sequence 0 is Loop, endless, on groups 3; the mode 14 frame further down starts it by
        /// its index 0.
        /// </summary>
        private const string Show =
            "<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>\n<Evvarix><Sequences>" +
            "<Sequence name=\"Loop\" repeat=\"-1\"><Scenes groups=\"3\"><Scene name=\"One\"><Setting brightness=\"10\"/></Scene></Scenes></Sequence>" +
            "</Sequences><Scenes groups=\"3\"><Scene name=\"Warm\"><Setting cct=\"3000\"/></Scene></Scenes></Evvarix>";

        /// <summary>
        /// Data bytes go to the front of f.data and the rest keep what NewFrame put there; passing
        /// more bytes than f.data holds makes Array.Copy throw.
        /// </summary>
        private static NeoLinkData Frame(byte mode, byte address, params byte[] data)
        {
            NeoLinkData f = NeoLinkData.NewFrame();
            f.byMode = mode;
            f.byAddress = address;
            Array.Copy(data, f.data, data.Length);
            return f;
        }

        [Fact]
        public void BoxAnswersAndForwardsClientFramesToTheZigbeeLamps()
        {
            // The port is the call's ([NeoLinkBox]UdpPort in the program): a free one on this host.
            int port;
            // Binding to port 0 lets the OS pick a free port; the probe is disposed at once so the
            // server can take that number.
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            string dir = Path.Combine(Path.GetTempPath(), "neolinkbox_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "show.xml"), Show);

            // The NeoLink client: 127.0.0.2:<port>; the box answers to <sender>:<port>.
            var client = new UdpClient();
            // Replies go back to the sender's address on the same port, so the client must sit on
            // that port number; a second loopback address plus ReuseAddress let it share the
            // number with the server.
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            client.Client.Bind(new IPEndPoint(IPAddress.Parse("127.0.0.2"), port));
            // Each Receive waits at most 300 ms, so an exchange with n tries gives up after about
            // n × 300 ms.
            client.Client.ReceiveTimeout = 300;
            var box = new IPEndPoint(IPAddress.Loopback, port);
            // Sends one frame and reads up to tries datagrams, dropping any that fail isOK or
            // carry another mode, such as late answers to earlier frames; a timeout's
            // SocketException uses up one try, and null means no matching reply came.
            Func<NeoLinkData, int, NeoLinkData?> exchange = (f, tries) =>
            {
                client.Send(f.ToByteArray(), 30, box);
                for (int i = 0; i < tries; i++)
                {
                    IPEndPoint from = null;
                    try
                    {
                        NeoLinkData r = new NeoLinkData(client.Receive(ref from));
                        if (r.isOK && r.byMode == f.byMode) return r;
                    }
                    catch (SocketException) { }
                }
                return null;
            };

            NeoLinkBoxServer server = null;
            SequencePlayer player = null;
            using (ZigbeeStick s = Connect(2, 0))
            {
                try
                {
                    ZenriRa z = s.Z;
                    s.Scan(2);
                    // The stick's device numbers for the two lamps, used as frame addresses below.
                    byte nr0 = (byte)z.Devices[Lamp(0)].Nr, nr1 = (byte)z.Devices[Lamp(1)].Nr;
                    // As App.CreateNeoLinkBox: start, then the connected device, the player.
                    server = new NeoLinkBoxServer(port);
                    server.Start();
                    server.AddObserver(z);
                    player = new SequencePlayer(z);
                    Assert.True(player.Load(Path.Combine(dir, "show.xml")));
                    server.Player = player;

                    // Discovery: every third frame is answered (the first ones may come before the box listens).
                    NeoLinkData? found = null;
                    // At most 20 rounds of two tries, roughly 12 s in all.
                    for (int i = 0; i < 20 && found == null; i++)
                        found = exchange(Frame(1, 0), 2);
                    Assert.NotNull(found);
                    Assert.Equal(new byte[] { 100, 10, 1 }, new[] { found.Value.data[0], found.Value.data[1], found.Value.data[2] });

                    NeoLinkData? status = exchange(Frame(2, 0, 0), 10);
                    Assert.NotNull(status);
                    Assert.Equal(0, status.Value.data[0]);
                    Assert.Equal(2, status.Value.data[1]);

                    // Lamp 1 (Nr) joins group 3 ("Desk"); the box answers with mode 5.
                    Assert.NotNull(exchange(Frame(5, nr1, 3, 0, 4, (byte)'D', (byte)'e', (byte)'s', (byte)'k'), 10));
                    Assert.True(Poll.Until(() => Get(1, "group:3") == 1, 8000));

                    // Light frames are sent without waiting for a reply and checked on the lamps.
                    // Group 203 reaches only lamp 1, which alone joined group 3, so lamp 0 keeps
                    // level 100 and 400 mired while lamp 1 gets 50 and 250.
                    client.Send(Frame(10, nr0, 100, 0, 0).ToByteArray(), 30, box);
                    // 0x90 + 0x01 × 256 = 400, low byte first.
                    client.Send(Frame(11, nr0, 0x90, 0x01, 0, 0).ToByteArray(), 30, box);   // 400 mired
                    client.Send(Frame(10, 203, 50, 0, 0).ToByteArray(), 30, box);
                    client.Send(Frame(11, 203, 250, 0, 0, 0).ToByteArray(), 30, box);
                    client.Send(Frame(4, 203, 7).ToByteArray(), 30, box);
                    Assert.True(Poll.Until(() => Get(1, "identify") == 7, 8000));
                    Assert.True(Poll.Until(() => Get(1, "mired") == 250 && Get(0, "mired") == 400, 8000));
                    Assert.Equal(new long[] { 100, 50 }, new[] { Get(0, "level"), Get(1, "level") });

                    // Call sequence 0 at the current time.
                    DateTime now = DateTime.Now;
                    // Data: sequence 0, hour, minute, 100, day, month.
                    client.Send(Frame(14, 0, 0, (byte)now.Hour, (byte)now.Minute, 100, (byte)now.Day, (byte)now.Month).ToByteArray(), 30, box);
                    Assert.True(Poll.Until(() => player.Sequences[0].isRunning, 8000));

                    // Stopped and started again, the box answers again.
                    server.Stop();
                    // After a 500 ms pause, Start and AddObserver repeat the order of the first
                    // start.
                    System.Threading.Thread.Sleep(500);
                    server.Start();
                    server.AddObserver(z);
                    found = null;
                    for (int i = 0; i < 20 && found == null; i++)
                        found = exchange(Frame(1, 0), 2);
                    Assert.NotNull(found);
                }
                finally
                {
                    // Server and player are released first, then the client socket and temp
                    // folder; the stick goes last with its using block.
                    if (server != null) server.Dispose();
                    if (player != null) { player.StopAll(); player.Dispose(); }
                    client.Close();
                    Directory.Delete(dir, true);
                }
            }
        }
    }
}
