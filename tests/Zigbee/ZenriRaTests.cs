using System;
using System.IO;
using System.Linq;
using BelvaBex;
using Xunit;

namespace SyreTra.Tests.Zigbee
{
    [Collection("7bfx")]
    public class ZenriRaTests
    {
        [Fact]
        public void StickIsFoundAndStartsItsNetwork()
        {
            ZenriRa z = ZigbeeStick.Connect(0, 0);
            try
            {
                Assert.True(z.isConnected);
                Assert.True(z.IsNetworkCoordinator);
                Assert.Equal(1, ZigbeeStick.Get(ZigbeeStick.Stick, "open"));
                Assert.Equal(1, ZigbeeStick.Get(ZigbeeStick.Stick, "endpoint"));
                Assert.Equal(z.ExtendedPANID, (ulong)ZigbeeStick.Get(ZigbeeStick.Stick, "extpan"));
                Assert.True(z.Groups.ContainsKey(ZenriRa.BroadcastAddress));
            }
            finally { ZigbeeStick.Close(z); }
        }
    }
}
