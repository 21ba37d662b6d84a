/*
 * Configures a TCP/IP bridge device on top of the LTLunatone behaviour, setting its identity in
 * the constructor. Initialize fills the DALI fade time table. Disconnect closes the link and then
 * persists groups and devices to their folders. Shutdown disconnects first when still connected,
 * then clears the initialized flag.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using Evvarix.Helpers;
using System.Collections.Concurrent;

namespace BelvaBex
    {
 public class  LTDeeBridge: LTLunatone
        {
        public LTDeeBridge()
            {
            try
                {

                Name = "CyreMex DeeBridge";
                _deviceInfo.deviceType = DeviceType.ILUMTECH_DEEBRIDGE;
                _deviceInfo.deviceProtocol = DeviceProtocol.ILUMTECH_DEEBRIDGE_PROTOCOL;
                _deviceInfo.transportProtocol = TransportProtocol.TCP_IP;
                }
            catch (Exception)
                {
                }
            }

        #region device control

        public override DeviceDiscoverResult Discover()
            {
            return DeviceDiscoverResult.UNKNOWN;
            }

        public override int Initialize(string none)
            {
            int ix = 0;
            // Keys are the DALI fade time codes 0 to 15 and values are seconds; each step
            // multiplies by about the square root of two, so code 4 is 2.0 s, code 6 is 4.0 s, and
            // code 0 means no fade.
            _daliFadetimes = new Dictionary<int, double>(16);
            _daliFadetimes.Add(ix++, 0.0);
            _daliFadetimes.Add(ix++, 0.7);
            _daliFadetimes.Add(ix++, 1.0);
            _daliFadetimes.Add(ix++, 1.4);
            _daliFadetimes.Add(ix++, 2.0);
            _daliFadetimes.Add(ix++, 2.8);
            _daliFadetimes.Add(ix++, 4.0);
            _daliFadetimes.Add(ix++, 5.7);
            _daliFadetimes.Add(ix++, 8.0);
            _daliFadetimes.Add(ix++, 11.3);
            _daliFadetimes.Add(ix++, 16.0);
            _daliFadetimes.Add(ix++, 22.6);
            _daliFadetimes.Add(ix++, 32.0);
            _daliFadetimes.Add(ix++, 45.3);
            _daliFadetimes.Add(ix++, 64.0);
            _daliFadetimes.Add(ix++, 90.5);
            return 0;
            }
        public override int Disconnect()
            {

            int res = 0;
            // Saving happens only after Close succeeds, and only then is 1 returned; if either
            // save throws, the exception leaves here with the link closed but the connected flag
            // still set.
            if (Close())
                {
                res = 1;
                SaveGroups(); // save all groups on disconnect
                SaveDevices(); // save all devices on disconnect
                _isConnected = false;
                }

            return res;
            }

        public override int Shutdown()
            {
            if (isConnected) Disconnect();
            _isInitialized = false;
            return 1; 
            }

        public override int SendDALIData(UInt32 BusCommand, UInt32 BusData = 0, UInt32 flags = 0, UInt16 BusAddress = 0, UInt32 AdditionalData = 0)
            {
            return 0;
            }

        #endregion
        #region Dispose

        bool disposedValue = false;
        private void Dispose(bool disposing)
            {
            // This flag makes a second call do nothing, so Shutdown and the token disposal run at
            // most once.
            if (!disposedValue)
                {
                if (disposing)
                    {
                     Shutdown();
                    // managed code
                   
                    if (_cancelIdentify != null) _cancelIdentify.Dispose();
                   
                    }
                disposedValue = true;
                }
            }

        #endregion

        }
    }
