using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BelvaBex;
using Evvarix.Helpers;
using Xunit;

namespace SyreTra.Tests.NeoLink
{
    [Collection("settings.ini")]
    public class NeoLinkClientTests
    {
        /// <summary>
        /// Echoes the request's mode and address; the data bytes go to the front of the data area.
        /// </summary>
        private static NeoLinkData Reply(NeoLinkData request, params byte[] data)
        {
            NeoLinkData r = NeoLinkData.NewFrame();
            r.byMode = request.byMode;
            r.byAddress = request.byAddress;
            Array.Copy(data, r.data, data.Length);
            return r;
        }

        // The box: lamps 1 and 2 (lamp 1 in group 3 "Hall", lamp 2 in group 4), answers status (2),
        // commissioning (3, one new lamp) and groups (5, 6, 7) as the frame table gives; light
        // commands get no answer.
        private static NeoLinkData? BoxAnswer(NeoLinkData f, Dictionary<byte, List<byte>> groups)
        {
            switch (f.byMode)
            {
                case 2: return Reply(f, 0, 2, 0, 2);
                // Echoes the request's second data byte between two fixed bytes.
                case 3: return Reply(f, 2, f.data[1], 3);
                // data[0] is the group number and data[1] the operation, 0 adding and 1 removing;
                // AddToGroup(1, 205, …) turns lamp 1's list [3] into [3, 5], and
                // RemoveFromGroup(1, 203) leaves [5].
                case 5:
                    if (f.data[1] == 0) groups[f.byAddress].Add(f.data[0]);
                    if (f.data[1] == 1) groups[f.byAddress].Remove(f.data[0]);
                    return Reply(f, 0, 0, 0);
                // Count first, then the numbers: {1, 5} for lamp 1 after the add and removal,
                // which the client reports as group 205.
                case 6:
                    List<byte> g = groups[f.byAddress];
                    return Reply(f, new[] { (byte)g.Count }.Concat(g).ToArray());
                case 7:
                    // Every group asked for gets the name Hall, preceded by its length 4.
                    return Reply(f, f.data[0], 0, 4, (byte)'H', (byte)'a', (byte)'l', (byte)'l');
            }
            return null;
        }

        [Fact]
        public void ClientDrivesLampsAndGroupsThroughTheBox()
        {
            SettingsIni ini = new SettingsIni();
            string devFolder = Path.Combine(SettingsIni.DataFolder, "127_0_0_2");
            var frames = new ConcurrentQueue<NeoLinkData>();
            // Lamp 1 starts in group 3 and lamp 2 in group 4; the client shows them as 203 and
            // 204.
            var groups = new Dictionary<byte, List<byte>> { { 1, new List<byte> { 3 } }, { 2, new List<byte> { 4 } } };

            // The box listens on 127.0.0.2:9025 and answers to <sender>:9025, where the client listens.
            var box = new UdpClient();
            box.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            box.Client.Bind(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 9025));
            // The timeout lets the loop recheck stop at least every 500 ms, so Join in the finally
            // block returns.
            box.Client.ReceiveTimeout = 500;
            bool stop = false;
            var boxThread = new Thread(() =>
            {
                while (!stop)
                {
                    IPEndPoint from = null;
                    byte[] raw;
                    try { raw = box.Receive(ref from); } catch (SocketException) { continue; }
                    NeoLinkData f = new NeoLinkData(raw);
                    if (!f.isOK) continue;
                    frames.Enqueue(f);
                    NeoLinkData? answer = BoxAnswer(f, groups);
                    if (!answer.HasValue) continue;
                    byte[] bytes = answer.Value.ToByteArray();
                    // Data starts at index 3 in the Appendix C frame, so index 10 lies in the data
                    // area; only the add to group 6 is hit, so AddToGroup(2, 206, …) must return
                    // false.
                    if (f.byMode == 5 && f.data[0] == 6) bytes[10] ^= 0xFF; // spoilt on the way: the CRC no longer matches
                    box.Send(bytes, 30, new IPEndPoint(from.Address, 9025));
                }
            });
            boxThread.Start();
            global::BelvaBex.NeoLink client = null;
            try
            {
                // Cleared before and after the run so nothing kept under this address from an
                // earlier run is present.
                if (Directory.Exists(devFolder)) Directory.Delete(devFolder, true);
                ini.Write("NEOLINK_UDP", "IPAddress", "127.0.0.2");
                // Read after the address is written just above, so the client is built for the box
                // at 127.0.0.2.
                IPAddress boxIP = global::BelvaBex.NeoLink.getLastIP();
                client = new global::BelvaBex.NeoLink(boxIP);

                Assert.Equal(0, client.Initialize(boxIP.ToString()));
                Assert.Equal(0, client.Connect(0));
                // 4 s after Connect the client asks for the lamps; viewing lamp 2's group 204 ends it.
                Assert.True(Poll.Until(() => client.Groups.ContainsKey(204), 15000));
                Assert.Equal(new ushort[] { 1, 2 }, client.Devices.Keys.OrderBy(k => k));
                Assert.Equal(new ushort[] { 203 }, client.Devices[1].Groups);
                Assert.Equal("Hall", client.Groups[203].Name);

                // These get no answer from the box; their frames are checked at the end from the
                // queue.
                client.setBrightness(1, 200, 500);
                client.setCCT(2, 4000f, 300);
                client.setXy(0, new CIECoords(0.5, 0.25), 0);
                client.setRGB(203, new byte[] { 255, 128, 1 }, 1000);
                client.Identify(1, 5);

                // 205 goes out as mode 5 with data {5, 0, 4, 'Desk'}: group, add, name length,
                // name; 217 must be refused.
                Assert.True(client.CreateGroup(205, "Desk"));
                Assert.False(client.CreateGroup(217, "Too far"));
                Assert.True(client.AddToGroup(1, 205, "Desk"));
                Assert.True(client.RemoveFromGroup(1, 203));
                Assert.True(client.GetGroups(1));
                Assert.Equal(new ushort[] { 205 }, client.Devices[1].Groups);
                // a reply whose CRC does not match is not taken
                Assert.False(client.AddToGroup(2, 206, "Spoilt"));
                Assert.DoesNotContain((ushort)206, client.Devices[2].Groups);
                client.CallScene(7, false);
                client.CallScene(7, true);

                // Commissioning: the box reports three lamps, the new one becomes lamp 3.
                client.PermitJoin(true);
                client.PermitJoin(false);
                Assert.Equal(3, client.Devices[3].Nr);

                // Frames arrive on the box thread, so the test waits until both scene calls, the
                // last frames sent, are queued before taking a copy.
                Assert.True(Poll.Until(() => frames.Count(f => f.byMode == 14) == 2, 15000));
                NeoLinkData[] seen = frames.ToArray();
                Func<byte, byte, NeoLinkData> sent = (mode, addr) => seen.First(f => f.byMode == mode && f.byAddress == addr);
                // Frame of Appendix C: brightness lamp 1 level 200 fade 5.
                byte[] expected = new byte[30];
                expected[0] = 2; expected[1] = 10; expected[2] = 1; expected[3] = 200; expected[4] = 5;
                expected[28] = 0x93; expected[29] = 3;
                // A 500 ms fade becomes 5, so the fade byte counts 100 ms steps; 300 ms gives 3
                // and 1000 ms gives 10 below.
                Assert.Equal(expected, sent(10, 1).ToByteArray());
                // 4000 K goes out as 250, which is 1,000,000 / 4000.
                Assert.Equal(new byte[] { 250, 0, 3, 0 }, sent(11, 2).data.Take(4));
                // 0x7FFF and 0x3FFF, low byte first, match 0.5 and 0.25 of 65535 rounded down.
                Assert.Equal(new byte[] { 0xFF, 0x7F, 0xFF, 0x3F, 0, 0 }, sent(16, 0).data.Take(6));
                Assert.Equal(new byte[] { 255, 128, 1, 10, 0 }, sent(12, 203).data.Take(5));
                Assert.Equal(5, sent(4, 1).data[0]);
                Assert.Equal(new byte[] { 5, 0, 4, (byte)'D', (byte)'e', (byte)'s', (byte)'k' }, seen.First(f => f.byMode == 5 && f.data[1] == 0).data.Take(7));
                Assert.Equal(new byte[] { 3, 1 }, seen.First(f => f.byMode == 5 && f.data[1] == 1).data.Take(2));
                NeoLinkData[] calls = seen.Where(f => f.byMode == 14).ToArray();
                // With false the current hour and minute are sent, so only their ranges can be
                // checked; with true the test expects 24 and 60 in their place.
                Assert.True(calls[0].data[0] == 7 && calls[0].data[1] < 24 && calls[0].data[2] < 60 && calls[0].data[3] == 100);
                Assert.Equal(new byte[] { 7, 24, 60, 100 }, calls[1].data.Take(4));
                // The mode 3 frame from PermitJoin(true) starts with 2, 1.
                Assert.Equal(new byte[] { 2, 1 }, seen.First(f => f.byMode == 3).data.Take(2));
            }
            finally
            {
                // The loop sees stop within one receive timeout.
                stop = true;
                boxThread.Join();
                if (client != null) client.Dispose();
                box.Close();
                if (Directory.Exists(devFolder)) Directory.Delete(devFolder, true);
                ini.Dispose();
            }
        }
    }
}
