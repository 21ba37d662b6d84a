// Stand-in for USBClassLibrary.USBClass (USB device lookup through SetupAPI/WMI and the
// WM_DEVICECHANGE messages of a window). The devices present are read from the environment
// variable USBCLASS_DEVICES at each call: entries "VID:PID" in hex, separated by ';', e.g.
// "19A6:0004;17B5:0020". Set it before the start to plug in the simulated stick
// (stubs/native/7bfx.c) or DALI interface (stubs/native/DALIBusAccess.c); a test plugs them in
// and out with Environment.SetEnvironmentVariable in its own process.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace USBClassLibrary
{
    public class USBClass
    {
        public const string DevicesVariable = "USBCLASS_DEVICES";

        public class DeviceProperties
        {
            public uint VID;
            public uint PID;
        }

        public class USBDeviceEventArgs : EventArgs
        {
        }

        public delegate void USBDeviceEventHandler(object sender, USBDeviceEventArgs e);

        public event USBDeviceEventHandler USBDeviceAttached;
        public event USBDeviceEventHandler USBDeviceRemoved;

        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;

        /// <summary>
        /// Fills the list with the present devices of that VID and PID; true when there is at
        /// least one. The callers ask for no COM port and no interface (MI), so both are not looked at.
        /// </summary>
        public static bool GetUSBDevice(uint VID, uint PID, ref List<DeviceProperties> ListOfDP, bool GetCOMPort, uint? MI = null)
        {
            if (ListOfDP == null)
            {
                ListOfDP = new List<DeviceProperties>();
            }
            ListOfDP.Clear();
            string present = Environment.GetEnvironmentVariable(DevicesVariable) ?? string.Empty;
            foreach (string entry in present.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] ids = entry.Trim().Split(':');
                uint vid, pid;
                if (ids.Length == 2
                    && uint.TryParse(ids[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out vid)
                    && uint.TryParse(ids[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out pid)
                    && vid == VID && pid == PID)
                {
                    ListOfDP.Add(new DeviceProperties { VID = vid, PID = pid });
                }
            }
            return ListOfDP.Count > 0;
        }

        /// <summary>There is no window message source here; registering only succeeds.</summary>
        public bool RegisterForDeviceChange(bool Register, IntPtr WindowsHandle)
        {
            return true;
        }

        /// <summary>Turns WM_DEVICECHANGE arrival/removal messages into the two events.</summary>
        public void ProcessWindowsMessage(int Msg, IntPtr WParam, IntPtr LParam, ref bool handled)
        {
            if (Msg != WM_DEVICECHANGE)
            {
                return;
            }
            USBDeviceEventHandler handler = null;
            switch (WParam.ToInt32())
            {
                case DBT_DEVICEARRIVAL:
                    handler = USBDeviceAttached;
                    break;
                case DBT_DEVICEREMOVECOMPLETE:
                    handler = USBDeviceRemoved;
                    break;
            }
            if (handler != null)
            {
                handler(this, new USBDeviceEventArgs());
            }
        }
    }
}
