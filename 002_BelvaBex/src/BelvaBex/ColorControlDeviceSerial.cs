/*
 * Runs a colour-control device over a serial port, with T as the frame type that subclasses queue.
 * Initialize checks that the port name exists. Connect opens the port at 19200 baud 8N1, creates a
 * queue holding at most 10 frames, and starts DoSendFrames on a background task to drain it.
 * Disconnect completes the queue and closes the port; Shutdown and Dispose call Disconnect when
 * connected. The queue and port exist only after Connect, so Disconnect and anything that enqueues
 * frames need Connect first.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Evvarix.Helpers;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Evvarix.MemoryMap;
using System.Runtime.CompilerServices;
using Pelralin;

namespace BelvaBex
{
    internal class ColorControlDeviceSerial<T> : ColorControlDevice, IDisposable
    {
        #region privates

        protected BlockingCollection<T> _bc;
        protected const int SERIAL_BUFFER_SIZE = 30;
        protected Task sendTask;
        protected SerialPort _serial;
        protected const int BAUDRATE = 19200;
        protected const int DATABITS = 8;
        protected const int SERIAL_TIMEOUT = 2000;
        protected int _sendDelay;
        protected Dictionary<int, SensorData> SensorCoeffs;
        #endregion

        /// <summary>
        /// Does nothing here. A subclass overrides it with the loop that takes frames from _bc and
        /// writes them, and Connect runs it on its own task.
        /// </summary>
        protected virtual void DoSendFrames()
        {
            return;
        }
        public ColorControlDeviceSerial()
        {
            _deviceInfo.deviceType = DeviceType.NONE;
            _deviceInfo.deviceProtocol = DeviceProtocol.NONE;
            _deviceInfo.transportProtocol = TransportProtocol.SERIAL;
            _sendDelay = 200;
            // Sensor ids 1 to 4 each map to four coefficients and a formula kind (NTC, TEMP_SENSOR
            // or NTC_LOG). A subclass applies that formula to a raw reading.
            SensorCoeffs = new Dictionary<int, SensorData>(4);
            SensorCoeffs.Add(1, new SensorData(1, 173.55, -375.32, 457.67, -263.05, SensorComponent.NTC));
            SensorCoeffs.Add(2, new SensorData(2, -50.0, 0.3223, 0.0, 0.0, SensorComponent.TEMP_SENSOR));
            SensorCoeffs.Add(3, new SensorData(3, -50.0, 0.0504, 0.0, 0.0, SensorComponent.TEMP_SENSOR));
            SensorCoeffs.Add(4, new SensorData(4, 320.48, -37.4, 0.0, 0.0, SensorComponent.NTC_LOG));
        }
        public ColorControlDeviceSerial(string DeviceName, string port) :this()
        {
            Name = DeviceName;
            _deviceInfo.comPort = port;
            ConnectParameter = port;
        }
        #region Helpers

        /// <summary>
        /// Returns the ComPort value stored in the given settings section only when it starts with
        /// "COM". A missing value (default "") or any other text gives string.Empty.
        /// </summary>
        public static string getLastCom(string section)
        {
            var last = Settings.GetInstance().Read<string>(section, "ComPort", "");
            if (last.StartsWith("COM"))
                return last;
            return string.Empty;
        }
        #endregion

        /// <summary>
        /// Reports FOUND whenever the transport is SERIAL, without touching hardware. The
        /// constructor sets SERIAL, so the result is FOUND unless a subclass changes it.
        /// </summary>
        public override DeviceDiscoverResult Discover()
        {
            DeviceDiscoverResult _res = DeviceDiscoverResult.UNKNOWN;
            bool found = false;

            if (this.DeviceInfo.transportProtocol == TransportProtocol.SERIAL)
                found = true;
            if (found)
                _res = DeviceDiscoverResult.FOUND;
            else
                _res = DeviceDiscoverResult.NOT_FOUND;
            _isAvailable = _res;
            return _res;
        }

        /// <summary>
        /// The name must equal an entry from SerialPort.GetPortNames exactly, case included.
        /// _isInitialized is never cleared here, so after one success a call with an unknown name
        /// still returns 0 and keeps the earlier port; only Shutdown resets it.
        /// </summary>
        public override int Initialize(string portname)
        {
            if (Array.IndexOf(SerialPort.GetPortNames(), portname) >= 0)
            {
                _deviceInfo.comPort = portname;
                _isInitialized = true;
            } 
            if (_isInitialized)
                return 0;
            return -1;
        }
        public override int Connect(int nDevice)
        {
            int res = ConnectSerial(_deviceInfo.comPort);
            // The queue is created only if the port opened without throwing. With capacity 10, Add
            // blocks while ten frames wait until the send task takes one.
            _bc = new BlockingCollection<T>(new ConcurrentQueue<T>(), 10);
            sendTask = Task.Run(() => DoSendFrames());
            return res;
        }
        private int ConnectSerial(string portname)
        {
            const Parity PARITY = Parity.None;
            const StopBits STOPBITS = StopBits.One;
            _serial = new SerialPort();
            _serial.PortName = portname;
            _serial.BaudRate = BAUDRATE;
            _serial.Parity = PARITY;
            _serial.DataBits = DATABITS;
            _serial.StopBits = STOPBITS;
            // SerialPort.Open throws if the port is missing or in use, so Connect fails before any
            // queue or send task exists.
            _serial.Open();
            _serial.WriteTimeout = SERIAL_TIMEOUT;
            _serial.ReadTimeout = SERIAL_TIMEOUT;

            if (_serial.IsOpen)
            {
                _isConnected = true;
                return 0;
            }
            return -1;
        }
        public override int Disconnect()
        {
            // Completing the queue lets the send loop end once the queued frames are taken. Any
            // Add after this throws.
            _bc.CompleteAdding();
            _serial.Close();
            if (!_serial.IsOpen)
            {
                _isConnected = false;
                return 0;
            }
            return -1;
        }
        public override int Shutdown()
        {
            if (_isConnected)
                Disconnect();
            _isInitialized = false;
            return 0;
        }

        #region IDisposable Support
        bool disposedValue = false; // Dient zur Erkennung redundanter Aufrufe.

        /// <summary>
        /// disposedValue makes repeated Dispose calls run Shutdown only once.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Shutdown();
                }

                disposedValue = true;
            }
        }

        // Dieser Code wird hinzugefügt, um das Dispose-Muster richtig zu implementieren.
        public void Dispose()
        {
            // Ändern Sie diesen Code nicht. Fügen Sie Bereinigungscode in Dispose(bool disposing) weiter oben ein.
            Dispose(true);
        }
        #endregion
    }
}
