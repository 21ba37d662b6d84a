using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using USBClassLibrary;

namespace SyreTra
{
    /// <summary>
    /// Interaction logic for DummyUSB.xaml
    /// </summary>
    public partial class DummyUSB : Window
    {
        USBClass _USBPort;
        private UInt32 _VID = 6566;
        private UInt32 _PID = 4;
        bool _isUSBDeviceConnected = false;
        private List<USBClass.DeviceProperties> _USBDeviceProperties;

        /// <summary>
        /// The window exists only to provide a window handle for device-change notifications.
        /// </summary>
        public DummyUSB()
        {
            InitializeComponent();

            _USBPort = new USBClass();

            // Zero size keeps this helper window from taking up screen space.
            Height = 0;
            Width = 0;
            _USBDeviceProperties = new List<USBClass.DeviceProperties>();
            _USBPort.USBDeviceAttached += new USBClass.USBDeviceEventHandler(USBPort_USBDeviceAttached);
            _USBPort.USBDeviceRemoved += new USBClass.USBDeviceEventHandler(USBPort_USBDeviceRemoved);
        }

        #region Window sourceinitialized event handler
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            // Add WndProc as a Hook function
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            // The hook passes every window message to _USBPort, which raises the Attached and
            // Removed events.
            source.AddHook(new HwndSourceHook(WndProc));

            //Register for USB device changes
            //Start listening for Messages 
            _USBPort.RegisterForDeviceChange(true, source.Handle);
            // Only an attach event that matches the VID/PID sets this flag to true.
            _isUSBDeviceConnected = false;
        }

        /// <summary>
        /// Add a Hook to get Window messages
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            _USBPort.ProcessWindowsMessage(msg, wParam, lParam, ref handled);
            // Zero is returned for every message. The handled flag is whatever
            // ProcessWindowsMessage left.
            return IntPtr.Zero;
        }
        #endregion

        #region USB Events
        private void USBPort_USBDeviceAttached(object sender, USBClass.USBDeviceEventArgs e)
        {
            // COM-Port of USB Device may change on after a reattach, therefore we have to check if
            // the VID/PID matches again..
            if (!_isUSBDeviceConnected)
            {
                // Attach events fire for any USB device, so the stick is identified by VID/PID.
                if (USBClass.GetUSBDevice(_VID, _PID, ref _USBDeviceProperties, false, null))
                {
                    _isUSBDeviceConnected = true;
                }
            }
        }

        private void USBPort_USBDeviceRemoved(object sender, USBClass.USBDeviceEventArgs e)
        {
            // The flag is cleared only when no matching device remains, so removing another device
            // leaves it set.
            if (!USBClass.GetUSBDevice(_VID, _PID, ref _USBDeviceProperties, false, null))
            {
                _isUSBDeviceConnected = false;
            }
        }
        #endregion
    }
}
