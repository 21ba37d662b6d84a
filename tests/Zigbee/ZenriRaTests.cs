/*
 * Runs each Zigbee job of ZenriRa against the simulated stick and lamps: finding the stick and its
 * network, joining lamps, light commands, groups, scenes, attributes, bindings, other networks,
 * and shutting down. Each test resets the simulated world through Connect with a count of lamps
 * already in the network and a count waiting to join, then drives ZenriRa and reads the lamps'
 * state back through Get. Most commands are answered asynchronously, so results are awaited with
 * Poll.Until before they are asserted. The collection attribute keeps these tests serial, because
 * the stick and lamps exist once per process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelvaBex;
using Evvarix.Helpers;
using Pelralin;
using Xunit;
using static SyreTra.Tests.Zigbee.ZigbeeStick;

namespace SyreTra.Tests.Zigbee
{
    /// <summary>The Zigbee jobs through ZenriRa, with the simulated stick and lamps of stubs/native/7bfx.c.</summary>
    [Collection("7bfx")]
    public class ZenriRaTests
    {
        [Fact]
        public void StickIsFoundAndStartsItsNetworkWhichKeepsItsGroups()
        {
            // Declared outside the using block so it can be compared with the network found after
            // reopening.
            ulong network;
            using (ZigbeeStick s = Connect(0, 0))
            {
                ZenriRa z = s.Z;
                Assert.True(z.isConnected);
                Assert.True(z.IsNetworkCoordinator);
                // Stick (-1) addresses the stick itself instead of a lamp in the Get hook.
                Assert.Equal(1, Get(Stick, "open"));
                Assert.Equal(1, Get(Stick, "endpoint"));
                network = z.ExtendedPANID;
                Assert.Equal(network, (ulong)Get(Stick, "extpan"));
                // The broadcast address is listed as a group even on a network with no groups
                // created.
                Assert.True(z.Groups.ContainsKey(ZenriRa.BroadcastAddress));
                z.CreateGroup(5, "Kitchen");
                // Groups are saved before Disconnect; the reopened stick can only load what was
                // written here.
                z.SaveGroups();
                z.Disconnect();

                // The stick keeps its network; the next start finds it and loads the groups.
                using (ZigbeeStick again = Open())
                {
                    // Opened without Reset, so the simulated stick still holds the network that
                    // was just started.
                    Assert.Equal(network, again.Z.ExtendedPANID);
                    Assert.Equal("Kitchen", again.Z.Groups[5].Name);
                    // the network parameters saved at Disconnect are found in the network's folder
                    Assert.True(again.Z.LoadNetworkParams().ContainsKey(network));
                }
            }
        }

        [Fact]
        public void PermitJoinTakesInAnnouncedLampsAndReadsTheirModel()
        {
            // No lamps are in the network yet, and two are waiting to join once joining is
            // permitted.
            using (ZigbeeStick s = Connect(0, 2))
            {
                ZenriRa z = s.Z;
                var permits = new List<bool>();
                var announced = new List<ushort>();
                // The handlers lock their lists because the events may be raised on another thread
                // while the test reads them.
                z.OnPermitJoin += p => { lock (permits) permits.Add(p); };
                z.OnDeviceAnnounced += (a, d, n) => { lock (announced) announced.Add(a); };

                z.PermitJoin(true);
                // The model identifier is read after a lamp joins, so the poll waits for both
                // lamps and for both of their models.
                Assert.True(Poll.Until(() => z.Devices.Count == 2 && z.Devices.Values.All(d => d.ModelIdentifier != string.Empty), 8000));
                // Sorted on both sides because the two announcements may arrive in either order.
                lock (announced) Assert.Equal(new[] { Lamp(0), Lamp(1) }.OrderBy(a => a), announced.OrderBy(a => a));
                Assert.All(z.Devices.Values, d => Assert.Equal(ZigbeeDevice.LIGHT, d.type));
                Assert.Equal("PI-LED LTC 40", z.Devices[Lamp(0)].ModelIdentifier);
                Assert.True(z.AssociationPermit);
                // each new lamp is flashed green
                Assert.True(Poll.Until(() => Get(1, "mode") == 0 && Get(1, "sat") == 254, 8000));
                Assert.InRange(Get(1, "hue"), 21800, 21900);

                z.PermitJoin(false);
                Assert.True(Poll.Until(() => !z.AssociationPermit, 8000));
                Assert.Equal(0, Get(Stick, "permit"));
                // Distinct tolerates repeated events, but the first distinct value must be true
                // and the next false.
                lock (permits) Assert.Equal(new[] { true, false }, permits.Distinct());
            }
        }

        [Fact]
        public void LampsAlreadyInTheNetworkAreFoundAndKeptInTheDevicesFolder()
        {
            // Three lamps are already in the network and none are waiting, so nothing becomes
            // known without a scan.
            using (ZigbeeStick s = Connect(3, 0))
            {
                Assert.Empty(s.Z.Devices);
                s.Scan(3);
                Assert.Equal(new[] { Lamp(0), Lamp(1), Lamp(2) }.OrderBy(a => a), s.Z.Devices.Keys.OrderBy(a => a));
                // Saved before Disconnect so that the reopened stick loads all three lamps from
                // the devices folder.
                s.Z.SaveDevices();
                s.Z.Disconnect();
                using (ZigbeeStick again = Open())
                    Assert.Equal(3, again.Z.Devices.Count);
            }
        }

        [Fact]
        public void LightCommandsReachALampAGroupAndAll()
        {
            using (ZigbeeStick s = Connect(2, 0))
            {
                ZenriRa z = s.Z;
                ushort a = Lamp(0), b = Lamp(1);
                // Lamp 0 joins group 7 and lamp 1 does not, so the group command below reaches
                // only lamp 0.
                z.AddToGroup(a, 7, "Desk");
                // Waiting for membership first keeps the group command from reaching the lamp
                // before it is in the group.
                Assert.True(Poll.Until(() => Get(0, "group:7") == 1, 8000));

                z.setBrightness(a, (byte)100, 0, DestinationMode.ADDRESS);
                z.setCCT(7, 4000f, 0, DestinationMode.GROUP);
                z.setXy(0, new CIECoords(0.3, 0.4), 0, DestinationMode.BROADCAST);
                z.setRGB(b, new byte[] { 255, 0, 0 }, 0, DestinationMode.ADDRESS);
                z.OnOff(0, false, DestinationMode.BROADCAST);
                z.OnOff(a, true, DestinationMode.ADDRESS);
                z.Identify(b, 5, DestinationMode.ADDRESS);
                Assert.True(Poll.Until(() => Get(1, "identify") == 5, 8000));

                // Lamp 0: level 100, 4000 K sent to group 7 as 1000000 / 4000 = 250 mired, on from
                // the last OnOff, and x 0.3 and y 0.4 arriving as 19660 and 26214.
                Assert.Equal(new long[] { 100, 250, 1, 19660, 26214 }, new[] { "level", "mired", "on", "x", "y" }.Select(k => Get(0, k)));
                // Lamp 1 keeps its default level 254 and 370 mired, is off from the broadcast, and
                // red turned it to hue 0 with saturation 254.
                Assert.Equal(new long[] { 254, 370, 0, 0, 254 }, new[] { "level", "mired", "on", "hue", "sat" }.Select(k => Get(1, k)));

                // a colour temperature step goes out as Step Color Temperature
                z.StepCCT(a, COLOR_STEPMODE.DOWN, 50, 0, 153, 500, DestinationMode.ADDRESS);
                // Stepping down 50 from 250 mired gives 200, which lies within the 153 to 500
                // bounds given.
                Assert.True(Poll.Until(() => Get(0, "mired") == 200, 8000));
            }
        }

        [Fact]
        public void GroupsAreAddedListedWithTheirNamesAndRemoved()
        {
            using (ZigbeeStick s = Connect(2, 0))
            {
                ZenriRa z = s.Z;
                // The scan fills Devices; the z.Devices[a] lookups below depend on it.
                s.Scan(2);
                ushort a = Lamp(0), b = Lamp(1);
                z.CreateGroup(4, "Hall");
                z.AddToGroup(a, 4, "Hall");
                z.AddToGroup(b, 4, "Hall");
                // group 5 was never created here: get membership finds it and views its name
                z.AddToGroup(a, 5, "Kitchen");
                // The lamp's own group list gains 5 from the reply, yet Groups stays without 5
                // until membership is asked for.
                Assert.True(Poll.Until(() => z.Groups[4].Devices.Count == 2 && z.Devices[a].Groups.Contains(5), 8000));
                Assert.False(z.Groups.ContainsKey(5));
                z.GetGroups(a);
                Assert.True(Poll.Until(() => z.Groups.ContainsKey(5) && z.Groups[5].Devices.Contains(a), 8000));
                Assert.Equal("Kitchen", z.Groups[5].Name);

                // Lamp b is taken out of 4 on both sides: group 4's device list and the lamp's own
                // group list.
                z.RemoveFromGroup(b, 4);
                Assert.True(Poll.Until(() => !z.Groups[4].Devices.Contains(b) && !z.Devices[b].Groups.Contains(4), 8000));
                Assert.Equal(0, Get(1, "groups"));
                z.RemoveFromAllGroups(a);
                Assert.True(Poll.Until(() => Get(0, "groups") == 0, 8000));
                // RemoveFromAllGroups also clears the device's group list, not only the lamp's
                // memberships.
                Assert.Empty(z.Devices[a].Groups);
            }
        }

        [Fact]
        public void ScenesAreAddedViewedStoredRecalledAndRemoved()
        {
            using (ZigbeeStick s = Connect(2, 0))
            {
                ZenriRa z = s.Z;
                // The scene commands are called through the IScene interface that ZenriRa
                // implements.
                IScene scenes = z;
                ushort a = Lamp(0), b = Lamp(1);
                z.AddToGroup(a, 3, "Scenes");
                z.AddToGroup(b, 3, "Scenes");
                // Both lamps must be in group 3 before the scene is added to that group.
                Assert.True(Poll.Until(() => Get(0, "group:3") == 1 && Get(1, "group:3") == 1, 8000));

                var state = new DT8LampState(3) { state = ColorStatus.XY, Level = 200, x = 19660, y = 19660, fadetime = 1000 };
                scenes.AddScene(3, 3, 1, state, DestinationMode.GROUP);
                // ViewScene returns the scene directly, which is why no poll comes before this
                // assert.
                DT8LampState seen = scenes.ViewScene(a, 3, 1, DestinationMode.ADDRESS);
                Assert.Equal(new[] { 200, 19660, 19660, 1000 }, new[] { seen.Level, seen.x, seen.y, seen.fadetime });

                z.setXy(3, new CIECoords(0.5, 0.4), 0, DestinationMode.GROUP);
                z.setBrightness(3, (byte)120, 0, DestinationMode.GROUP);
                // Scene 2 captures the state just set: level 120 and x 0.5, y 0.4.
                scenes.StoreScene(3, 3, 2, DestinationMode.GROUP);
                scenes.RecallScene(3, 3, 1, DestinationMode.GROUP);
                // Recalling scene 1 must bring back level 200 and x 19660, replacing the state
                // just set.
                Assert.True(Poll.Until(() => Get(1, "level") == 200 && Get(1, "x") == 19660, 8000));
                seen = scenes.ViewScene(b, 3, 2, DestinationMode.ADDRESS);
                // Scene 2 views as level 120, with x 0.5 as 32767 and y 0.4 as 26214.
                Assert.Equal(new[] { 120, 32767, 26214 }, new[] { seen.Level, seen.x, seen.y });

                // a scene stored in colour-temperature mode views as that colour temperature and brings it back
                z.setMired(3, 250, 0, DestinationMode.GROUP);
                // The mode check makes sure the lamp switched to colour temperature before the
                // scene is stored.
                Assert.True(Poll.Until(() => Get(0, "mired") == 250 && Get(0, "mode") == 2, 8000));
                scenes.StoreScene(3, 3, 4, DestinationMode.GROUP);
                seen = scenes.ViewScene(a, 3, 4, DestinationMode.ADDRESS);
                Assert.Equal(ColorStatus.CCT, seen.state);
                // 250 mired is 1000000 / 250 = 4000 K; the range allows for rounding in the
                // conversion.
                Assert.InRange(seen.CCT, 3950, 4050);
                z.setMired(3, 400, 0, DestinationMode.GROUP);
                Assert.True(Poll.Until(() => Get(0, "mired") == 400, 8000));
                scenes.RecallScene(3, 3, 4, DestinationMode.GROUP);
                Assert.True(Poll.Until(() => Get(0, "mired") == 250 && Get(0, "mode") == 2, 8000));

                scenes.GetSceneMembership(a, 3, 1, DestinationMode.ADDRESS);
                // The lamp records the last scenes command it received and the group named in it.
                Assert.True(Poll.Until(() => Get(0, "last_cmd") == 6, 8000));
                Assert.Equal(3, Get(0, "last_group"));

                scenes.RemoveScene(3, 3, 1, DestinationMode.GROUP);
                // Only scene 1 is removed; scene 2 must stay on lamp 0.
                Assert.True(Poll.Until(() => Get(0, "scene:3:1") == 0 && Get(1, "scene:3:1") == 0, 8000));
                Assert.Equal(1, Get(0, "scene:3:2"));
                scenes.RemoveAllScenes(3, 3, DestinationMode.GROUP);
                Assert.True(Poll.Until(() => Get(0, "scenes") == 0 && Get(1, "scenes") == 0, 8000));
            }
        }

        [Fact]
        public void AttributesAreReadAndOneIsWritten()
        {
            using (ZigbeeStick s = Connect(1, 0))
            {
                ZenriRa z = s.Z;
                // Scanning makes lamp 0 known, so its attribute table can be taken from Devices.
                s.Scan(1);
                ushort a = Lamp(0);
                var errors = new List<byte>();
                // Only the status byte of each ZCL error is kept, for the check on the write that
                // fails below.
                z.OnZCLError += (cl, src, cmd, status, msg) => { lock (errors) errors.Add(status); };
                var attributes = z.Devices[a].Attributes;

                z.ReadAttributes(a);
                // The read is awaited on its last expected value, and the other values are checked
                // after it.
                Assert.True(Poll.Until(() => attributes[CLUSTER_ID.COLOR_CONTROL][7].UIntVal == 370, 8000));
                Assert.Equal("PI-LED LTC 40", attributes[CLUSTER_ID.BASIC][5].StringVal);
                Assert.Equal(254u, attributes[CLUSTER_ID.LEVEL_CONTROL][0].UIntVal);
                Assert.True(attributes[CLUSTER_ID.ON_OFF][0].BoolVal);
                Assert.Equal(0x86, attributes[CLUSTER_ID.COLOR_CONTROL][0x10].Status); // not supported by the lamp

                // The value is given as text and converted according to the attribute's type.
                z.WriteAttribute(a, attributes[CLUSTER_ID.LEVEL_CONTROL][3], "77");
                Assert.True(Poll.Until(() => Get(0, "onlevel") == 77, 8000));
                // Cleared first, so the poll can only succeed once a fresh read reply sets the
                // value again.
                attributes[CLUSTER_ID.LEVEL_CONTROL][3].UIntVal = 0;
                z.ReadAttributes(a, CLUSTER_ID.LEVEL_CONTROL, new List<int> { 3 });
                Assert.True(Poll.Until(() => attributes[CLUSTER_ID.LEVEL_CONTROL][3].UIntVal == 77, 8000));

                // a character string goes with its length byte
                z.WriteAttribute(a, attributes[CLUSTER_ID.BASIC][0x10], "Hall");
                // Emptied before the read so that "Hall" can only come from the lamp's reply.
                attributes[CLUSTER_ID.BASIC][0x10].StringVal = string.Empty;
                z.ReadAttributes(a, CLUSTER_ID.BASIC, new List<int> { 0x10 });
                Assert.True(Poll.Until(() => attributes[CLUSTER_ID.BASIC][0x10].StringVal == "Hall", 8000));
                // an empty one read alone: its length byte ends the reply
                z.WriteAttribute(a, attributes[CLUSTER_ID.BASIC][0x10], "");
                // Set to "Hall" so that only the reply can make the value empty again.
                attributes[CLUSTER_ID.BASIC][0x10].StringVal = "Hall";
                z.ReadAttributes(a, CLUSTER_ID.BASIC, new List<int> { 0x10 });
                Assert.True(Poll.Until(() => attributes[CLUSTER_ID.BASIC][0x10].StringVal == string.Empty, 8000));

                // a writable attribute of the table the lamp does not have
                z.WriteAttribute(a, attributes[CLUSTER_ID.LEVEL_CONTROL][2], "5");
                // The failure arrives as a ZCL error event with the same status as the unsupported
                // attribute above.
                Assert.True(Poll.Until(() => { lock (errors) return errors.Contains(0x86); }, 8000));

                // an array value displays its bytes, a cleared one nothing
                var inputs = new ZB_Attribute(CLUSTER_ID.PELRALIN_DEVICE_SETUP, 0, "InputConfigurations", ZB_DATA_TYPE.ARRAY);
                // DisplayValue shows the bytes as hyphen-separated hexadecimal pairs.
                inputs.ArrayVal = new List<byte> { 0x80, 0x00 };
                Assert.Equal("80-00", inputs.DisplayValue);
                inputs.ArrayVal = null;
                Assert.Equal(string.Empty, inputs.DisplayValue);
            }
        }

        [Fact]
        public void BindingsAreMadeListedAndUndone()
        {
            using (ZigbeeStick s = Connect(1, 0))
            {
                ZenriRa z = s.Z;
                s.Scan(1);
                ushort a = Lamp(0);
                // The lamp's 64-bit address is the binding's source address.
                ulong ieee = (ulong)Get(0, "ieee");
                var tables = new List<int>();
                z.OnNewBindingTable += (src, e) => { lock (tables) tables.Add(e.Count); };

                // A binding to group 9, given as a 16-bit address, with no endpoint.
                z.Bind(a, ieee, 11, CLUSTER_ID.ON_OFF, (ushort)9);
                // A binding to a 64-bit address with endpoint 1; this test uses the extended PAN
                // ID as that address.
                z.Bind(a, ieee, 11, CLUSTER_ID.LEVEL_CONTROL, z.ExtendedPANID, 1);
                // The lamp holds both bindings as soon as the calls return, with no poll before
                // the check.
                Assert.Equal(2, Get(0, "binds"));
                z.GetBindingTable(a);
                Assert.True(Poll.Until(() => { lock (tables) return tables.Count == 1; }, 8000));
                List<BindingTableEntry> table = z.BindingTable[a];
                // Entries read cluster:mode:address:endpoint; the group entry is 6:1:9:0, and the
                // 64-bit entry shows mode 3 with its short address 0 and endpoint 1.
                Assert.Equal(new[] { "6:1:9:0", "8:3:0:1" }, table.Select(e => string.Format("{0}:{1}:{2}:{3}", e.ClusterID, e.DstAddrMode, e.DstAddr, e.DstEp)));
                Assert.All(table, e => Assert.Equal(ieee, e.SrcAddress));
                Assert.Equal(z.ExtendedPANID, table[1].DstAddr64);

                z.Unbind(a, ieee, 11, CLUSTER_ID.ON_OFF, (ushort)9);
                z.GetBindingTable(a);
                // Each GetBindingTable raises the event once, so the second table is the second
                // event.
                Assert.True(Poll.Until(() => { lock (tables) return tables.Count == 2; }, 8000));
                Assert.Equal((ushort)8, z.BindingTable[a].Single().ClusterID);
            }
        }

        [Fact]
        public void OtherNetworksAreFoundJoinedAndLeftAndLampsReleased()
        {
            using (ZigbeeStick s = Connect(0, 0))
            {
                ZenriRa z = s.Z;
                ulong own = z.ExtendedPANID;
                // The result is not negative when discovery succeeds.
                Assert.True(z.RequestNetworkDiscovery() >= 0);
                Assert.Equal(3, z.NetworkList.Count);
                // The highest ID other than the stick's own is joined, so the choice does not
                // depend on list order.
                ulong chosen = z.NetworkList.Keys.Where(k => k != own).Max();
                z.JoinNetwork(chosen);
                Assert.Equal(chosen, z.ExtendedPANID);
                Assert.Equal(chosen, (ulong)Get(Stick, "extpan"));
                Assert.False(z.IsNetworkCoordinator);
                // Leaving clears the stick's extended PAN ID and all groups, including the
                // broadcast entry.
                z.LeaveNetwork();
                Assert.Equal(0, Get(Stick, "extpan"));
                Assert.Empty(z.Groups);
            }
            using (ZigbeeStick s = Connect(3, 0))
            {
                ZenriRa z = s.Z;
                s.Scan(3);
                var left = new List<ushort>();
                z.OnDeviceLeave += (addr, d, n) => { lock (left) left.Add(addr); };
                ushort a = Lamp(0);
                // A released lamp leaves the network: it is dropped from Devices and the leave
                // event is raised.
                z.ReleaseDevice(a);
                Assert.True(Poll.Until(() => !z.Devices.ContainsKey(a), 8000));
                lock (left) Assert.Equal(new[] { a }, left);
                Assert.Equal(0, Get(0, "joined"));
                z.ReleaseAllDevices();
                Assert.True(Poll.Until(() => z.Devices.Count == 0, 8000));
                // The sum is zero only when both remaining lamps have left.
                Assert.Equal(0, Get(1, "joined") + Get(2, "joined"));
            }
        }

        [Fact]
        public void DisconnectAndShutdownCloseTheStick()
        {
            using (ZigbeeStick s = Connect(0, 0))
            {
                ZenriRa z = s.Z;
                z.Disconnect();
                Assert.Equal(0, Get(Stick, "open"));
                Assert.Equal(0, Get(Stick, "endpoint"));
                Assert.False(z.isConnected);
                z.Shutdown();
                // No ZenriRa instance is left after Shutdown.
                Assert.Equal(0, Get(Stick, "instances"));

                // Shutdown alone disconnects too
                ZenriRa again = Open().Z;
                Assert.Equal(1, Get(Stick, "open"));
                again.Shutdown();
                Assert.Equal(0, Get(Stick, "open"));
                Assert.Equal(0, Get(Stick, "instances"));
            }
        }
    }
}
