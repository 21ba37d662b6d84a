using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using BelvaBex;
using Evvarix.Helpers;
using USBClassLibrary;

namespace SyreTra.Tests.Zigbee
{
    /// <summary>
    /// Opens the simulated Zigbee stick (stubs/native/7bfx.c) the way the program does and reads
    /// the simulated lamps through the stand-in's test hooks. Tests using it belong to the xunit
    /// collection "7bfx": the stick and its lamps exist once per process.
    /// </summary>
    internal static class ZigbeeStick
    {
        [DllImport("7bfx.dll", EntryPoint = "sim_reset")]
        public static extern void Reset(int inNetwork, int pairing);

        [DllImport("7bfx.dll", EntryPoint = "sim_get")]
        public static extern long Get(int lamp, string key);

        public const int Stick = -1;

        public static ushort Short(int lamp) { return (ushort)Get(lamp, "short"); }

        /// <summary>Polls until the condition holds or 5 s have passed.</summary>
        public static bool WaitFor(Func<bool> condition, int timeoutMs = 5000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.ElapsedMilliseconds > timeoutMs) return false;
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>
        /// Resets the simulated world, lets USBClass report the stick, creates ZenriRa through
        /// ColorControlDevicesCollection and runs Discover, Initialize and Connect(0).
        /// </summary>
        public static ZenriRa Connect(int inNetwork, int pairing)
        {
            Reset(inNetwork, pairing);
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
            return z;
        }

        /// <summary>The folder Connect creates for the network: CommonApplicationData\&lt;exe&gt;\&lt;PANID&gt;.</summary>
        public static string NetworkFolder(ZenriRa z)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location), string.Format("{0:X}", z.PANID));
        }

        /// <summary>Disconnects and removes the network's folder.</summary>
        public static void Close(ZenriRa z)
        {
            if (z == null) return;
            string folder = NetworkFolder(z);
            z.Disconnect();
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }
}
