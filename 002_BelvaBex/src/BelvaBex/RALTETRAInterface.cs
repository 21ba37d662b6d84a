/*
 * Drives a lighting interface over a serial port. The color setters pack brightness, fade time,
 * CIE xy, mired or RGB values into frames and queue them, and DoSendFrames takes frames off the
 * queue one by one. Each frame is written, the code waits 100 ms, then a fixed-size reply is read
 * and checked for its start byte, end byte and echoed command. getTemperature bypasses the queue
 * and sends a calibration frame directly, then reads its value from the shared reply buffer.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Windows;
using Evvarix.Helpers;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Text;

namespace BelvaBex
{
    class RALTETRAInterface : ColorControlDeviceSerial<ZBInterfaceData>, IColorControl,IGetDeviceTemperature
    {
        /// <summary>
        /// Static, so every instance shares one lock; it keeps each write together with the reading
        /// of its reply.
        /// </summary>
        private static readonly object _lockObject = new object();

        public bool? IsFirstScene { get; set; }

        private int _fadetime = 0;
        public int FadingTime
        {
            get { return _fadetime; }
            set
            {
                _fadetime = value;
                // Stored in 100 ms units and truncated: 1500 ms gives 15 and 150 ms gives 1, so on
                // a little-endian host the bytes are 15 and 0. Values above 6553500 ms wrap when
                // cast to ushort.
                _byFadetime = BitConverter.GetBytes((ushort)(_fadetime / 100));
            }
        }

        /// <summary>
        /// A value of 2 makes getTemperature send GetADValue; any other value sends GetTemperature.
        /// </summary>
        public int MemoryMap { get; set; }


        private byte[] _byFadetime = new byte[2];
        /// <summary>
        /// Holds the reply with its header bytes stripped, so getTemperature reads its value from
        /// offset 0.
        /// </summary>
        private byte[] _receivedDataArray = new byte[SERIAL_BUFFER_SIZE];
        /// <summary>
        /// Raw reply, one byte per read. It is checked for 0x02 at index 0, the command at index 1
        /// and 0x03 at index 29.
        /// </summary>
        private byte[] _internalDataArray = new byte[SERIAL_BUFFER_SIZE];

        /// <summary>
        /// MemoryMap 3 makes getTemperature use GetTemperature by default.
        /// </summary>
        public RALTETRAInterface(string port)
            : base("RALTETRA Interface via Serial2USB", port)
        {
            _deviceInfo.deviceType = DeviceType.PIF_SERIAL;
            _deviceInfo.deviceProtocol = DeviceProtocol.PILEDINTERFACE;
            _deviceInfo.transportProtocol = TransportProtocol.SERIAL;
            _broadcast_address = 0;
            _fadetime = 0;
            _sendDelay = 200;
            _data = new byte[12];
            MemoryMap = 3;
        }
        /// <summary>
        /// Payload shared by the setters: byte 0 is brightness, 1-2 fade time, 3-6 x and y, 7-8
        /// mired and 9-11 RGB. Each setter writes only its own slots, so the other slots keep
        /// values left by earlier calls.
        /// </summary>
        private byte[] _data;
        public void setBrightness(uint groupid, byte brightness, ushort fadetimeMS, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = 0xff)
        {
            FadingTime = fadetimeMS;
            // 0xff is clamped to 0xfe, so the highest brightness sent is 254.
            if (brightness == 0xff) brightness = 0xfe;

            _data[0] = brightness;
            _data[1] = _byFadetime[0];
            _data[2] = _byFadetime[1];
            // NewFrame copies the shared array, so later calls do not change this frame.
            var frame = ZBInterfaceData.NewFrame(ZBInterfaceCommand.SetBrightness, _data);
            _bc.Add(frame);
        }

        public void setCCTBrightness(uint groupid, float CCT, string strB, ushort fadetime, string UnitOfBrightness, string Comment, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = 0xff)
        {
            // Brightness is queued before color temperature. If strB does not parse as 0-255,
            // byte.Parse throws before anything is queued.
            setBrightness(groupid, byte.Parse(strB), fadetime, m);
            setCCT(groupid, CCT, fadetime, m);
        }

        public void setBrightness(uint groupid, string strB, ushort fadetime, string UnitOfBrightness, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = 0xff)
        {
            setBrightness(groupid, byte.Parse(strB), fadetime, m);
        }

        public void setCCT(uint groupid, float CCT, ushort fadetimeMS, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = 0xff)
        {
            setMired(groupid, ColorControlDevice.CCT2Mired(CCT), fadetimeMS, m);
        }
        public void setMired(uint groupid, float Mirek, ushort fadetimeMS, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = 0xff)
        {
            FadingTime = fadetimeMS;
            // The cast drops the fraction, so 250.7 becomes 250.
            var miredLH = BitConverter.GetBytes((ushort)Mirek);
            _data[1] = _byFadetime[0];
            _data[2] = _byFadetime[1];
            _data[7] = miredLH[0];
            _data[8] = miredLH[1];
            var frame = ZBInterfaceData.NewFrame(ZBInterfaceCommand.SetCCT, _data);
            _bc.Add(frame);
        }

        public void setXy(uint groupid, CIECoords cie, ushort fadetimeMS, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = 0xff)
        {
            FadingTime = fadetimeMS;

            // Each coordinate is scaled to 0-65535 and truncated, so x = 0.3127 gives 20492.
            ushort x = (ushort)(cie.x * 65535);
            ushort y = (ushort)(cie.y * 65535);
            var xpayload = BitConverter.GetBytes(x);
            var ypayload = BitConverter.GetBytes(y);
            _data[1] = _byFadetime[0];
            _data[2] = _byFadetime[1];
            _data[3] = xpayload[0];
            _data[4] = xpayload[1];
            _data[5] = ypayload[0];
            _data[6] = ypayload[1];

            // The SetCIE frame is built from this seven-byte array, which starts with 0x00, rather
            // than from _data.
            byte[] _xyData = new byte[] { 0x00, _byFadetime[0], _byFadetime[1], xpayload[0], xpayload[1], ypayload[0], ypayload[1] };
            var frame = ZBInterfaceData.NewFrame(ZBInterfaceCommand.SetCIE, _xyData);
            _bc.Add(frame);
        }

        public void setRGB(uint groupid, byte[] rgb, ushort fadetimeMS, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = 0xff)
        {
            FadingTime = fadetimeMS;
            // Clamping writes into the caller's array, so a 0xff the caller passed in is 0xfe
            // afterwards.
            if (rgb[0] == 0xff) rgb[0] = 0xfe;
            if (rgb[1] == 0xff) rgb[1] = 0xfe;
            if (rgb[2] == 0xff) rgb[2] = 0xfe;

            _data[1] = _byFadetime[0];
            _data[2] = _byFadetime[1];
            _data[9] = rgb[0];
            _data[10] = rgb[1];
            _data[11] = rgb[2];
            var frame = ZBInterfaceData.NewFrame(ZBInterfaceCommand.SetRGB, _data);
            _bc.Add(frame);
        }

        protected override void DoSendFrames()
        {
            try
            {
                // Frames are sent one at a time, in the order Take returns them.
                while (!_bc.IsCompleted)
                {
                    var frame = _bc.Take();
                    try
                    {
                        Send(frame);
                    }
                    catch (ArgumentException ex)
                    {
                        // A bad reply is only logged; the next frame is sent all the same.
                        _log.Error(ex.Message);
                    }
                }
            }
            catch (InvalidOperationException)
            {
                // do nothing
            }
            catch (Exception ex)
            {
                // Other errors are only logged, and the sender stops after the first one.
                _log.Error(ex.Message);
            }
        }
        private void Send(ZBInterfaceData frame)
        {
            lock (_lockObject)
            {
                frame.ToByteArray();

                // Stale input and output are dropped first, so the reply read next belongs to this
                // frame.
                _serial.DiscardOutBuffer();
                _serial.DiscardInBuffer();
                _serial.Write(frame.byArrBuffer, 0, frame.byArrBuffer.Length);
                // Gives the device 100 ms to answer before the reply is read.
                Thread.Sleep(100);
                // Runs inside the lock, so no other frame is written until this reply has been
                // read and checked.
                Receive(frame);
            }
        }

        private bool Receive(ZBInterfaceData frame)
        {
            try
            {
                // Reads exactly SERIAL_BUFFER_SIZE bytes one at a time. From index 4 on, each byte
                // is also copied down by four, so reply byte 4 lands at _receivedDataArray[0].
                for (int i = 0; i < SERIAL_BUFFER_SIZE; i++)
                {
                    _internalDataArray[i] = Convert.ToByte(_serial.ReadByte());

                    if (i >= 0x04)
                    {
                        _receivedDataArray[i - 0x04] = _internalDataArray[i];
                    }
                }
                if (_internalDataArray[0] != 0x02 || _internalDataArray[29] != 0x03)
                {
                    // The remaining input is drained before throwing, so a bad reply does not
                    // spill into the next read.
                    while (_serial.BytesToRead > 0)
                        _serial.ReadByte();
                    throw new ArgumentException("Receive Error 1 !");
                }
                else
                {
                    // Byte 1 must echo the command of the frame just sent.
                    if (_internalDataArray[1] != (byte)frame.byCmd)
                    {
                        while (_serial.BytesToRead > 0)
                            _serial.ReadByte();
                        throw new ArgumentException("Receive Error 2 !");
                    }
                }

                while (_serial.BytesToRead > 0)
                {
                    _serial.ReadByte();
                }
                return true;
            }
            catch (System.TimeoutException)
            {
                // No reply before the timeout counts as success, so DoSendFrames carries on with
                // the next frame.
                return true;
            }
            catch (Exception)
            {
                throw;
            }
        }

        //temperature sensor
        public float getTemperature(uint address, int SensorId = -1)
        {
            // Both branches below overwrite this value, so float.MinValue is never returned.
            float temperature = float.MinValue;
            ZBCalibrationData frame;
            if (MemoryMap == 2)
            {
                frame = ZBCalibrationData.NewFrame(ZBCommand.GetADValue, null);
            }
            else
            {
                frame = ZBCalibrationData.NewFrame(ZBCommand.GetTemperature, null);
            }
            float currenttemp;
            // The reply is read under the lock, before the sending thread can overwrite it.
            lock (_lockObject)
            {
                // The calibration Send takes no lock of its own; this lock is what keeps it apart
                // from DoSendFrames.
                Send(frame);

                // Reads the first two payload bytes little-endian; a timeout throws.
                currenttemp = BitConverter.ToUInt16(_receivedDataArray, 0);
            }

            SensorData s = new SensorData();
            if (SensorCoeffs.TryGetValue(SensorId, out s))
            {
                // For sensor 1, the raw value is divided by 1000 before the polynomial is applied.
                if (SensorId == 1)
                    currenttemp /= 1000;

                // Third-order polynomial in the raw value: with C0 = 1, C1 = 0.5 and C2 = C3 = 0,
                // a raw 40 gives 21.
                temperature = (float)(SensorCoeffs[SensorId].C0 + SensorCoeffs[SensorId].C1 * currenttemp +
                                      SensorCoeffs[SensorId].C2 * Math.Pow(currenttemp, 2) +
                                      SensorCoeffs[SensorId].C3 * Math.Pow(currenttemp, 3)
                    );
            }
            else
            {
                // With no coefficients for SensorId, which includes the default -1 unless that key
                // exists, the raw value is divided by 100, so 2345 gives 23.45.
                temperature = currenttemp / 100;
            }

            return temperature;
        }

        /// <summary>
        /// Same exchange as the interface-frame Send, but it takes no lock, so the caller must hold
        /// _lockObject.
        /// </summary>
        private void Send(ZBCalibrationData frame)
        {
            frame.ToByteArray();

            _serial.DiscardOutBuffer();
            _serial.DiscardInBuffer();
            _serial.Write(frame.byArrBuffer, 0, frame.byArrBuffer.Length);
            Thread.Sleep(100);
            Receive(frame);
        }

        private bool Receive(ZBCalibrationData frame)
        {
            try
            {
                // Same read as for interface frames, but the header here is three bytes, so reply
                // byte 3 lands at _receivedDataArray[0].
                for (int i = 0; i < SERIAL_BUFFER_SIZE; i++)
                {
                    _internalDataArray[i] = Convert.ToByte(_serial.ReadByte());

                    if (i >= 0x03)
                    {
                        _receivedDataArray[i - 0x03] = _internalDataArray[i];
                    }
                }
                if (_internalDataArray[0] != 0x02 || _internalDataArray[29] != 0x03)
                {
                    while (_serial.BytesToRead > 0)
                        _serial.ReadByte();
                    throw new ArgumentException("Receive Error 1 !");
                }
                else
                {
                    // Byte 1 may be 0xff as well as the echoed command.
                    if (_internalDataArray[1] != 0xff && _internalDataArray[1] != (byte)frame.byCmd)
                    {
                        while (_serial.BytesToRead > 0)
                            _serial.ReadByte();
                        throw new ArgumentException("Receive Error 2 !");
                    }
                }

                while (_serial.BytesToRead > 0)
                {
                    _serial.ReadByte();
                }
                return true;
            }
            catch (System.TimeoutException)
            {
                // No answer: there is no temperature to read.
                throw;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
