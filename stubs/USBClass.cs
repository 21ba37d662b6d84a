// Stand-in for USBClassLibrary.USBClass (USB device lookup through SetupAPI/WMI and the
// WM_DEVICECHANGE messages of a window). The devices present are read from the environment
// variable USBCLASS_DEVICES at each call: entries "VID:PID[:MI][=COMPORT]", VID, PID and MI in
// hex, separated by ';', e.g. "19A6:0004;17B5:0020=/dev/ttyUSB0". A simulated device lists itself
// there (Environment.SetEnvironmentVariable in the same process) and removes itself again.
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
            public uint? MI;
            public string COMPort;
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
        /// Fills the list with the present devices of that VID and PID (and interface MI, when
        /// given and listed); true when there is at least one. The COM port is filled only when asked.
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
                string[] idsAndPort = entry.Trim().Split(new[] { '=' }, 2);
                string[] ids = idsAndPort[0].Split(':');
                uint vid, pid, mi = 0;
                if (ids.Length < 2
                    || !uint.TryParse(ids[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out vid)
                    || !uint.TryParse(ids[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out pid)
                    || (ids.Length > 2 && !uint.TryParse(ids[2], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out mi)))
                {
                    continue;
                }
                if (vid != VID || pid != PID || (MI.HasValue && ids.Length > 2 && mi != MI.Value))
                {
                    continue;
                }
                ListOfDP.Add(new DeviceProperties
                {
                    VID = vid,
                    PID = pid,
                    MI = ids.Length > 2 ? mi : (uint?)null,
                    COMPort = GetCOMPort && idsAndPort.Length > 1 ? idsAndPort[1] : null
                });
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
