using System;
using System.IO;
using System.Runtime.InteropServices;
using BelvaBex;
using USBClassLibrary;

namespace SyreTra.Tests.Zigbee
{
    /// <summary>
    /// Opens the simulated Zigbee stick (stubs/native/7bfx.c) the way the program does and reads
    /// the simulated lamps through the stand-in's test hooks. Tests using it belong to the xunit
    /// collection "7bfx": the stick and its lamps exist once per process.
    /// </summary>
    internal sealed class ZigbeeStick : IDisposable
    {
        [DllImport("7bfx.dll", EntryPoint = "sim_reset")]
        public static extern void Reset(int inNetwork, int pairing);

        [DllImport("7bfx.dll", EntryPoint = "sim_get")]
        public static extern long Get(int lamp, string key);

        public const int Stick = -1;

        public ZenriRa Z { get; private set; }
        private readonly string _folder;

        private ZigbeeStick(ZenriRa z)
        {
            Z = z;
            // Connect keeps the network's devices and groups in CommonApplicationData\<exe>\<PANID>.
            _folder = Path.Combine(SettingsIni.DataFolder, string.Format("{0:X}", z.PANID));
        }

        /// <summary>Short address of a simulated lamp (0..3).</summary>
        public static ushort Lamp(int lamp) { return (ushort)Get(lamp, "short"); }

        /// <summary>Resets the simulated world (lamps already in the stick's network, lamps waiting to join) and opens the stick.</summary>
        public static ZigbeeStick Connect(int inNetwork, int pairing)
        {
            Reset(inNetwork, pairing);
            return Open();
        }

        /// <summary>
        /// Lets USBClass report the stick, creates ZenriRa through ColorControlDevicesCollection
        /// and runs Discover, Initialize and Connect(0) as the program does.
        /// </summary>
        public static ZigbeeStick Open()
        {
            string saved = Environment.GetEnvironmentVariable(USBClass.DevicesVariable);
            Environment.SetEnvironmentVariable(USBClass.DevicesVariable, "19A6:0004");
            ZenriRa z;
            try
            {
                z = (ZenriRa)ColorControlDevicesCollection.getColorControlDevice(DeviceType.PELRALIN_USB_STICK, "", "");
            }
            finally
            {
                Environment.SetEnvironmentVariable(USBClass.DevicesVariable, saved);
            }
            if (z.Discover() != DeviceDiscoverResult.FOUND) throw new InvalidOperationException("stick not found");
            if (z.Initialize(z.ConnectParameter) != 1) throw new InvalidOperationException("no stick");
            if (z.Connect(0) < 0) throw new InvalidOperationException("network did not start");
            return new ZigbeeStick(z);
        }

        /// <summary>Devices found by ScanAllNeighbours, once all of them answered.</summary>
        public void Scan(int count)
        {
            Z.ScanAllNeighbours();
            if (!Poll.Until(() => Z.Devices.Count == count, 8000)) throw new TimeoutException("scan");
        }

        /// <summary>Disconnects and removes the network's folder.</summary>
        public void Dispose()
        {
            Z.Disconnect();
            if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
        }
    }
}
