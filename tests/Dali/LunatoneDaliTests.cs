using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using BelvaBex;
using Evvarix.Helpers;
using Xunit;

namespace SyreTra.Tests.Dali
{
    /// <summary>
    /// The DALI line is the DALIBusAccess stand-in (stubs/native/DALIBusAccess.c), reached through
    /// LTLunatone and the kernel32 loader stand-in; the tests read the gear state it keeps.
    /// </summary>
    [Collection("USB devices")]
    public class LunatoneDaliTests
    {
        [DllImport("DALIBusAccess.dll")]
        private static extern void DALISimReset(int count, int addressed);

        [DllImport("DALIBusAccess.dll")]
        private static extern int DALISimGear(int index, [Out] int[] state);

        /// <summary>
        /// Positions in the state array that Gear returns.
        /// </summary>
        private const int RANDOM = 0, SHORT = 1, GROUPS = 2, LEVEL = 3, TC = 4, X = 5, Y = 6;

        private static int[] Gear(int index)
        {
            int[] state = new int[8];
            Assert.Equal(0, DALISimGear(index, state));
            return state;
        }

        private static LTLunatone Connect()
        {
            LTLunatone lt = new LTLunatone();
            // Both calls must return 0 before a test goes on.
            Assert.Equal(0, lt.Initialize(""));
            Assert.Equal(0, lt.Connect(0));
            return lt;
        }

        [Fact]
        public void PermitJoinGivesUnaddressedGearShortAddresses()
        {
            DALISimReset(3, 0);
            LTLunatone lt = Connect();
            // With no gear addressed yet, the network state is expected to be false.
            Assert.False(lt.GetNetworkState(-1));

            lt.PermitJoin(true);
            Stopwatch sw = Stopwatch.StartNew();
            // PermitJoin returns at once; the loop waits up to 30 s for AssociationPermit to drop.
            while (lt.AssociationPermit && sw.Elapsed < TimeSpan.FromSeconds(30))
                Thread.Sleep(50);
            Assert.False(lt.AssociationPermit);

            // the binary search finds the lowest random address first
            Assert.Equal(new[] { 0, 1, 2 }, Enumerable.Range(0, 3).Select(Gear).OrderBy(g => (uint)g[RANDOM]).Select(g => g[SHORT]));
            Assert.True(lt.GetNetworkState(-1));
            // The same three short addresses must also appear as device keys.
            Assert.Equal(new ushort[] { 0, 1, 2 }, lt.Devices.Keys.OrderBy(k => k));
        }

        [Fact]
        public void PermitJoinKeepsTheLinesAddressesAndDevicesAreKeptPerInterface()
        {
            // gear 0 and 1 keep short addresses 0 and 1, gear 2 is new; nothing is saved yet
            DALISimReset(3, 1);
            // The interface's folder is removed first, so no saved devices exist before the join.
            string folder = Path.Combine(SettingsIni.DataFolder, "470011");
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            LTLunatone lt = Connect();
            lt.ReleaseDevice(2);
            Assert.Empty(lt.Devices);

            lt.PermitJoin(true);
            // The same 30 s wait as above, through the Poll helper.
            Assert.True(Poll.Until(() => !lt.AssociationPermit, 30000));
            Assert.Equal(new[] { 0, 1, 2 }, Enumerable.Range(0, 3).Select(i => Gear(i)[SHORT]));
            Assert.Equal(new ushort[] { 0, 1, 2 }, lt.Devices.Keys.OrderBy(k => k));

            // Disconnect is expected to write one file per device, and a fresh LTLunatone reads
            // all three back.
            Assert.Equal(1, lt.Disconnect());
            Assert.Equal(3, Directory.GetFiles(Path.Combine(folder, "devices")).Length);
            Assert.Equal(new ushort[] { 0, 1, 2 }, Connect().Devices.Keys.OrderBy(k => k));
        }

        [Fact]
        public void BrightnessCctAndXyReachGearBroadcastGroupAndAddress()
        {
            DALISimReset(3, 1);
            LTLunatone lt = Connect();
            lt.GetNetworkState(-1);
            // Gear 2 joins group 5, so the group CCT call below reaches only that gear.
            Assert.True(lt.AddToGroup(2, 5, "Window"));

            lt.setBrightness(lt.Broadcast_Address, 200, 0, DestinationMode.BROADCAST);
            lt.setCCT(5, 4000f, 1000, DestinationMode.GROUP);
            lt.setXy(0, new CIECoords(0.3127, 0.329), 0, DestinationMode.ADDRESS);
            lt.setBrightness(1, 100, 0, DestinationMode.ADDRESS);

            // Broadcast 200 reaches all three gear, then address 1 is set to 100, giving 200, 100,
            // 200.
            Assert.Equal(new[] { 200, 100, 200 }, Enumerable.Range(0, 3).Select(i => Gear(i)[LEVEL]));
            // 4000 K is 1 000 000 / 4000 = 250 mirek, stored only for gear 2 in group 5.
            Assert.Equal(new[] { 0, 0, 250 }, Enumerable.Range(0, 3).Select(i => Gear(i)[TC]));
            // x and y are scaled by 65536: 0.3127 × 65536 ≈ 20493 and 0.329 × 65536 ≈ 21561.
            Assert.Equal(new[] { 20493, 21561 }, new[] { Gear(0)[X], Gear(0)[Y] });
            // The xy call went to address 0 only.
            Assert.Equal(new[] { 0, 0 }, new[] { Gear(1)[X], Gear(2)[Y] });
        }

        [Fact]
        public void GearIsAddedToAGroupAndRemoved()
        {
            DALISimReset(2, 1);
            LTLunatone lt = Connect();
            lt.GetNetworkState(-1);

            // group 3 is DALI group 2
            Assert.True(lt.AddToGroup(1, 3, "Desk"));
            // GROUPS is a bit mask, so DALI group 2 is bit 2, value 4.
            Assert.Equal(1 << 2, Gear(1)[GROUPS]);
            // LTLunatone updates both sides of the link, the device's group list and the group's
            // device list.
            Assert.Equal(new ushort[] { 3 }, lt.Devices[1].Groups);
            Assert.Equal(new ushort[] { 1 }, lt.Groups[3].Devices);

            Assert.True(lt.RemoveFromGroup(1, 3));
            Assert.Equal(0, Gear(1)[GROUPS]);
            Assert.Empty(lt.Devices[1].Groups);
            Assert.Empty(lt.Groups[3].Devices);
            // The other gear's groups stay untouched.
            Assert.Equal(0, Gear(0)[GROUPS]);
        }
    }
}
