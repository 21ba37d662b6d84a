/*
 * Drives a calibration interface over the serial link. Colour settings (xy, CCT, mired, RGB,
 * brightness) become frames queued for the background sender. Queries for temperature, gains,
 * coordinates and memory-map contents send directly through Send, which writes a frame and fills
 * _receivedDataArray from the reply. Callers that parse that array hold _lockObject around Send so
 * no other exchange overwrites it first; this works because C# locks are re-entrant. The last
 * colour, brightness and temperature are kept for resending and for getSimulationData. Memory-map
 * work runs Load, then edits to data, then Save, which writes, reads back and compares.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using DynamicExpresso;
using Evvarix.Helpers;
using Evvarix.MemoryMap;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pelralin;

namespace BelvaBex
{
    class RALTETRACalibration : ColorControlDeviceSerial<ZBCalibrationData>, IColorControl, IGetDeviceTemperature, IMemoryMap
    {
        #region privates

        int _fadetime;
        byte[] _byFadetime = new byte[2];
        byte[] _receivedDataArray = new byte[SERIAL_BUFFER_SIZE];
        byte[] _internalDataArray = new byte[SERIAL_BUFFER_SIZE];
        byte _lastBrightness;
        ZBCommand _lastCommand;
        byte[] _lastRGB;
        float _lastTemperature;
        CIECoords _lastCie;

        MMPILEDData _data4Compare;
        MMPILEDData _data;
        bool _isLoaded;
        /// <summary>
        /// Being static, this lock serializes serial exchanges across every instance of this class,
        /// not just one port.
        /// </summary>
        private static readonly object _lockObject = new object();

        #endregion

        #region new stuff

        public int FadingTime
        {
            get
            {
                return _fadetime;
            }
            set
            {
                _fadetime = value;
            }
        }

        public int MemoryMap { get; set; }

        public bool? IsFirstScene { get; set; }
        #endregion


        /// <summary>
        /// Starts with brightness 255, temperature 25.0 and SetCIECoords as the last command, so
        /// setBrightness and getSimulationData take the xy path until setRGB is called.
        /// </summary>
        public RALTETRACalibration(string port) : base("RALTETRA Calibration Interface via Serial2USB", port)
        {
            _deviceInfo.deviceType = DeviceType.PILEDCALIBRATION_SERIAL;
            _deviceInfo.deviceProtocol = DeviceProtocol.PILEDCALIBRATION;
            _deviceInfo.transportProtocol = TransportProtocol.SERIAL;

            _broadcast_address = 0x00;
            _fadetime = 0;
            _sendDelay = 200;
            _lastCommand = ZBCommand.SetCIECoords;
            _lastBrightness = 255;
            _lastTemperature = 25.0f;
        }

        /// <summary>
        /// byte.Parse accepts only decimal 0 to 255 and throws otherwise. The brightness is stored
        /// first, so the xy frame built by setCCT carries it.
        /// </summary>
        public void setCCTBrightness(uint groupid, float CCT, string strB, ushort fadetime, string UnitOfBrightness, string Comment, DestinationMode m = DestinationMode.BROADCAST,
            byte EndPoint = 0xFF)
        {
            _lastBrightness = byte.Parse(strB);
            setCCT(groupid, CCT, fadetime, m);
        }
        /// <summary>
        /// Resends the last colour with the new brightness. After setRGB the stored RGB frame goes
        /// out again; after setXy, setCCT or setMired the stored xy coordinates are sent with this
        /// brightness in byte 8.
        /// </summary>
        public void setBrightness(uint groupid, byte brightness, ushort fadetimeMS, DestinationMode m = DestinationMode.BROADCAST,
            byte EndPoint = 0xFF)
        {
            if (_lastCommand == ZBCommand.SetLedChannels)
            {
                _lastBrightness = brightness;
                setRGB(groupid, _lastRGB, fadetimeMS, m);
            }
            else
            {
                if (_lastCommand == ZBCommand.SetCIECoords)
                {
                    _lastBrightness = brightness;
                    setXy(groupid, _lastCie, fadetimeMS, m);
                }
            }
        }
        public void setBrightness(uint groupid, string strB, ushort fadetime, string UnitOfBrightness, DestinationMode m = DestinationMode.BROADCAST,
            byte EndPoint = 0xFF)
        {
            _lastBrightness = byte.Parse(strB);
            setBrightness(groupid, _lastBrightness, fadetime, m);
        }
        /// <summary>
        /// Converts the colour temperature to CIE xy for the 2° observer and sends it through
        /// setXy, so the last command becomes SetCIECoords.
        /// </summary>
        public void setCCT(uint groupid, float CCT, ushort fadetimeMS, DestinationMode m = DestinationMode.BROADCAST,
            byte EndPoint = 0xFF)
        {
            CIECoords cie = Photometric.CCT2xy((double)CCT, Observer.O2deg);
            setXy(groupid, cie, fadetimeMS, m);
        }
        public void setMired(uint groupid, float Mirek, ushort fadetimeMS, DestinationMode m = DestinationMode.BROADCAST,
            byte EndPoint = 0xFF)
        {
            // CCT2Mired's 1,000,000 / value also turns mired into kelvin: 250 mired gives 4000 K.
            float _cct = CCT2Mired(Mirek);
            setCCT(groupid, _cct, fadetimeMS, m);
        }
        public void setXy(uint groupid, CIECoords cie, ushort fadetimeMS, DestinationMode m = DestinationMode.BROADCAST,
            byte EndPoint = 0xFF)
        {
            // Payload layout: bytes 0 to 3 hold x and bytes 4 to 7 hold y, as 32-bit floats in
            // BitConverter's machine byte order. Byte 8 is brightness and byte 9 stays zero.
            byte[] _Params = new byte[10];
            byte[] _byArr = new byte[4];
            _byArr = BitConverter.GetBytes((float)cie.x);

            for (int i = 0; i < 4; i++)
                _Params[i] = _byArr[i];

            _byArr = BitConverter.GetBytes((float)cie.y);

            for (int i = 0; i < 4; i++)
                _Params[i + 4] = _byArr[i];

            _Params[8] = _lastBrightness;

            var f = ZBCalibrationData.NewFrame(ZBCommand.SetCIECoords, _Params);
            _lastCommand = ZBCommand.SetCIECoords;
            _lastCie = cie;
            // Needs the queue created by Connect. Add blocks while ten frames wait and throws once
            // Disconnect has completed the queue.
            _bc.Add(f);
        }
        public void setRGB(uint groupid, byte[] rgb, ushort fadetimeMS, DestinationMode m = DestinationMode.BROADCAST,
            byte EndPoint = 0xFF)
        {
            // Reorders the entries: input {a, b, c} goes out as {b, c, a, 0}, so {10, 20, 30} is
            // sent as {20, 30, 10, 0}. rgb must have at least three entries.
            byte[] _Params = new byte[4];
            ZBCalibrationData f;
            _Params[0] = rgb[1];
            _Params[1] = rgb[2];
            _Params[2] = rgb[0];
            f = ZBCalibrationData.NewFrame(ZBCommand.SetLedChannels, _Params);
            _lastCommand = ZBCommand.SetLedChannels;
            // Stores the caller's array itself, not a copy, so later changes to that array also
            // change what setBrightness resends.
            _lastRGB = rgb;
            _bc.Add(f);
        }

        /// <summary>
        /// Runs until the queue is completed and empty; Take throws InvalidOperationException once
        /// the queue is completed, which ends the loop quietly. A bad or missing reply is logged and
        /// the next frame sent; any other error ends the task, so later frames stay queued.
        /// </summary>
        protected override void DoSendFrames()
        {
            try
            {
                while (!_bc.IsCompleted)
                {
                    ZBCalibrationData frame = _bc.Take();
                    try
                    {
                        Send(frame);
                    }
                    catch (System.Exception ex) when (ex is ArgumentException || ex is TimeoutException)
                    {
                        _log.Error(ex.Message);
                    }
                }
            }
            catch (System.InvalidOperationException)
            {
                return;
            }
            catch (System.Exception ex)
            {
                _log.Error(ex.Message);
                return;
            }
        }

        /// <summary>
        /// Holds the lock across write and read so the background sender and direct queries never
        /// interleave on the port. Discarding both buffers drops stray bytes, so the read sees only
        /// the reply to this frame. After the 100 ms pause, each byte can still wait up to the 2000
        /// ms read timeout.
        /// </summary>
        private void Send(ZBCalibrationData frame)
        {
            lock (_lockObject)
            {
                frame.ToByteArray();
                _serial.DiscardOutBuffer();
                _serial.DiscardInBuffer();
                _serial.Write(frame.byArrBuffer, 0, frame.byArrBuffer.Length);
                Thread.Sleep(100);
                Receive(frame);
            }
        }

        /// <summary>
        /// Reads a fixed 30-byte frame: 0x02 at byte 0, command echo or 0xFF at byte 1, 0x03 at
        /// byte 29. Payload from byte 3 onward is copied to _receivedDataArray. A read timeout is
        /// passed on, so callers never parse stale data.
        /// </summary>
        private bool Receive(ZBCalibrationData frame)
        {
            try
            {
                
                for (int i = 0; i < SERIAL_BUFFER_SIZE; i++)
                { 
                    _internalDataArray[i] = Convert.ToByte(_serial.ReadByte());
                    // Wire byte i lands at _receivedDataArray[i - 3], so wire bytes 3 to 29 fill
                    // indices 0 to 26. Byte 2 is not kept.
                    if (i >= 0x03)
                    { 
                        _receivedDataArray[i - 0x03] = _internalDataArray[i];
                    }
                }
                if (_internalDataArray[0] != 0x02 || _internalDataArray[0x1D] != 0x03)
                {
                    // Drains what is left so a misaligned reply does not spill into the next
                    // exchange.
                    while (_serial.BytesToRead > 0)
                        _serial.ReadByte();
                    throw new ArgumentException("Receive Error 1 !");
                }
                if (_internalDataArray[0x01] != 0xFF && _internalDataArray[0x01] != (byte)frame.byCmd)
                {
                    throw new ArgumentException("Receive Error 2 !");
                }
                // Throws away any bytes after the 30-byte frame. The method returns true or
                // throws, never false.
                while (_serial.BytesToRead > 0)
                    _serial.ReadByte();
                return true;
            }
            catch (TimeoutException)
            {
                throw;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// On first use this loads the memory map, which talks to the device, to learn the version.
        /// Version 2 asks for the AD value and converts it with the coefficients for data.SensorID.
        /// Other versions ask for hundredths of a degree, so 2534 gives 25.34. The first two reply
        /// bytes are read as a UInt16 inside the lock, and the result is kept for
        /// getSimulationData.
        /// </summary>
        public float getTemperature(UInt32 address, int SensorId = -1)
        {
            float retVal = float.MinValue;
            if (!_isLoaded) Load(0x00);
            ZBCalibrationData f;
            if (_data.Version == 0x02)
                f = ZBCalibrationData.NewFrame(ZBCommand.GetADValue, null);
            else
                f = ZBCalibrationData.NewFrame(ZBCommand.GetTemperature, null);

            UInt16 tempInCent;
            lock (_lockObject)
            {
                Send(f);
                tempInCent = BitConverter.ToUInt16(_receivedDataArray, 0);
            }
            if (_data.Version == 0x02)
                retVal = getTemperatureFromADValue(tempInCent, _data.SensorID);
            else
                retVal = (float)(tempInCent / 100.0); // Absolutwert in Grad Celsius, Formel für MM3 ;

            _lastTemperature = retVal;
            return retVal;
        }

        /// <summary>
        /// Unknown sensor ids give NaN. NTC uses a cubic in x = value / 1000: sensor 1 at 1000
        /// gives 173.55 − 375.32 + 457.67 − 263.05 = −7.15. TEMP_SENSOR is linear: sensor 2 at 500
        /// gives −50 + 0.3223 × 500 = 111.15. NTC_LOG uses the natural log: sensor 4 at 1000 gives
        /// about 62.13, and a value of 0 gives positive infinity.
        /// </summary>
        private float getTemperatureFromADValue(UInt16 AdValue, int SensorId)
        {
            float retVal = float.NaN;
            SensorData s = default(SensorData);
            if (this.SensorCoeffs.TryGetValue(SensorId, out s))
            {
                switch (this.SensorCoeffs[SensorId].sensorType)
                {
                    case SensorComponent.NTC:
                        float f1 = (float)(AdValue / 1000.0);
                        retVal = (float)(this.SensorCoeffs[SensorId].C0 + this.SensorCoeffs[SensorId].C1 * f1 + this.SensorCoeffs[SensorId].C2 * Math.Pow(f1, 2) + this.SensorCoeffs[SensorId].C3 * Math.Pow(f1, 3));
                        break;
                    case SensorComponent.TEMP_SENSOR:
                        retVal = (float)(this.SensorCoeffs[SensorId].C0 + this.SensorCoeffs[SensorId].C1 * AdValue);
                        break;
                    case SensorComponent.NTC_LOG:
                        retVal = (float)(this.SensorCoeffs[SensorId].C0 + this.SensorCoeffs[SensorId].C1 * Math.Log(AdValue));
                        break;
                    default:
                        break;
                }
            }

            return retVal;
        }


        // Memory Map funktions
        public MMPILEDData data
        {
            get
            {
                return _data;
            }
            // Assigning also replaces data4Compare through SetCompareBuffer, picking the map type
            // by the current Version.
            set
            {
                _data = value;
                SetCompareBuffer();
            }
        }

        public MMPILEDData data4Compare
        {
            get
            {
                return _data4Compare;
            }
            set
            {
                _data4Compare = value;
            }
        }

        public bool isLoaded
        {
            get
            {
                return _isLoaded;
            }
        }

        /// <summary>
        /// Order matters: the version read picks the map type, then the raw bytes are read into it,
        /// parsed, and its checksum computed. _isLoaded is cleared first, so an exception at any
        /// step leaves it false.
        /// </summary>
        public void Load(byte ModuleNr)
        {
            this._isLoaded = false;
            createMMData(ModuleNr);
            LoadMMbin(ModuleNr, _data);
            _data.FromByteArray(ref _data._buffer);
            _data.CalcChecksum();
            this._isLoaded = true;
        }

        private void createMMData(byte ModuleNr) 
        {
            // Uses the same {offset, count} parameters as LoadMMbin, so this reads one byte at
            // offset 2 and takes it as the map version. Only 2 and 3 are accepted; anything else
            // throws.
            ZBCalibrationData f = ZBCalibrationData.NewFrame(ZBCommand.GetEEPROMData, new byte[] { 0x02, 0x01 });
            f.ModuleNr = ModuleNr;
            byte version;
            lock (_lockObject)
            {
                Send(f);
                // RALTETRA Memory Map 1 soll zurzeit nicht mehr unterstützt werden ...
                version = _receivedDataArray[0];
            }
            if (version == 0x02)
            {
                data = new MM2Data();
            }
            else if (version == 0x03)
            {
                data = new MM3Data();
            }
            else
                throw new ArgumentOutOfRangeException("MemoryMap Version nicht erkannt!");

            this._data.Version = version;
        }

        /// <summary>
        /// A version other than 2 or 3 keeps the compare buffer that was there before.
        /// </summary>
        private void SetCompareBuffer()
        {
            if (_data == null)
                return;
            if (data.Version == 0x02)
                _data4Compare = new MM2Data();
            if (data.Version == 0x03)
                _data4Compare = new MM3Data();
        }

        /// <summary>
        /// Reads m.Size bytes in chunks of 25 at offset 25 × chunk index, shortening only the last
        /// chunk: a 60-byte map is read as 25 at 0, 25 at 25 and 10 at 50. The offset travels as
        /// one byte, so offsets above 255 are taken mod 256. The buffer fills completely before the
        /// all-zero, all-0xFF or 200-or-more-0xFF checks throw.
        /// </summary>
        private void LoadMMbin(byte ModuleNr, MMData m)
        {
            int cnt_zero = 0;
            int cnt_ff = 0;

            m.ClearBuffer();
            ZBCalibrationData f;
            UInt32 reamainingSize = (UInt32)m.Size;
            UInt32 useSize = 0;
            UInt32 startAddr = 0;
            byte toRead = 0x19;

            while (reamainingSize > 0)
            {
                useSize = toRead * startAddr;
                if (reamainingSize < toRead)
                    toRead = (byte)reamainingSize;
                f = ZBCalibrationData.NewFrame(ZBCommand.GetEEPROMData, new byte[] { (byte)useSize, toRead });
                f.ModuleNr = ModuleNr;
                lock (_lockObject)
                {
                    Send(f);
                    for (int i = 0; i < toRead; i++)
                    {
                        m._buffer[useSize + i] = _receivedDataArray[i];
                        if (m._buffer[useSize + i] == 0x00) cnt_zero++;
                        if (m._buffer[useSize + i] == 0xFF) cnt_ff++;
                    }
                }
                reamainingSize -= toRead;
                startAddr++;
            }

            // nichts gelesen (leer)
            if (cnt_zero == m.Size)
                throw new ArgumentOutOfRangeException("Buffer == 0x00 !");
            if (cnt_ff == m.Size)
                throw new ArgumentOutOfRangeException("Buffer == 0xFF !");

            if (cnt_ff >= 200)
                throw new ArgumentOutOfRangeException("Cnt 0xFF >=200!");
        }

        /// <summary>
        /// Needs a prior Load. It serializes data into its buffer and writes it. It then fills the
        /// compare buffer with 0xDD so unread bytes cannot match by chance, reads the map back, and
        /// returns true only when CompareTo reports equality. A read-back that trips the empty
        /// checks in LoadMMbin throws instead of returning false.
        /// </summary>
        public bool Save(byte ModuleNr)
        {
            bool retVal = false;
            if (!_isLoaded)
                throw new ArgumentOutOfRangeException("Keine Memory Map geladen!");

            _data.ToByteArray();

            SaveMMbin(ModuleNr);

            for (int i = 0; i < _data4Compare._buffer.Length; i++)
                _data4Compare._buffer[i] = 0xDD;
            LoadMMbin(ModuleNr, _data4Compare);

            if (_data.CompareTo(_data4Compare) == 0)
                retVal = true;

            return retVal;
        }

        /// <summary>
        /// Writes 23 data bytes per frame behind a two-byte {offset, count} header in a 25-byte
        /// array. A 60-byte map goes out as 23 at 0, 23 at 23 and 14 at 46. Send takes the lock
        /// itself.
        /// </summary>
        private void SaveMMbin(byte ModuleNr)
        {
            byte[] arr = new byte[0x19];
            byte toWrite = 23;
            UInt32 reamainingSize = (UInt32)_data.Size;
            UInt32 useSize = 0;
            UInt32 startAddr = 0;

            while (reamainingSize > 0)
            {
                useSize = toWrite * startAddr;
                if (reamainingSize < toWrite)
                    toWrite = (byte)reamainingSize;

                arr[0] = (byte)useSize;
                arr[1] = toWrite;
                for (int i = 0; i < toWrite; i++)
                {
                    arr[i + 2] = _data._buffer[useSize + i];
                }
                ZBCalibrationData f = ZBCalibrationData.NewFrame(ZBCommand.SetEEPROMData, arr);
                f.ModuleNr = ModuleNr;
                Send(f);

                reamainingSize -= toWrite;
                startAddr++;
            }
        }

        /// <summary>
        /// Always targets module 0 and needs data already set, for example by Load. An erased map
        /// reads back as all 0xFF, which makes LoadMMbin throw, but only after the compare buffer
        /// is filled. The swallowed exception therefore still leaves the read bytes for the
        /// comparison.
        /// </summary>
        public bool Delete()
        {
            bool retVal = false;

            for (int i = 0; i < _data._buffer.Length; i++)
                _data._buffer[i] = 0xFF;

            SaveMMbin(0x00);

            // sometimes an empty MM causes exceptions
            try
            {
                for (int i = 0; i < _data4Compare._buffer.Length; i++)
                    _data4Compare._buffer[i] = 0xDD;
                LoadMMbin(0x00, _data4Compare);
            }
            catch { }

            if (_data.CompareTo(_data4Compare) == 0)
                retVal = true;

            return retVal;
        }

        public float[] getCurrGains()
        {
            float[] retVal = new float[3];
            ZBCalibrationData f = ZBCalibrationData.NewFrame(ZBCommand.GetCurrGains, null);
            lock (_lockObject)
            {
                Send(f);
                for (int i = 0; i < 3; i++)
                {
                    // Scales each UInt16 gain by 1/1024: 1024 reads as 1.0 and 512 as 0.5.
                    retVal[i] = BitConverter.ToUInt16(_receivedDataArray, i * 2) / 1024.0f;
                }
            }
            return retVal;
        }

        public RALTETRAOutputData getSimulationData(RALTETRAInputData _in, bool takeActualData)
        {
            RALTETRAOutputData retVal = new RALTETRAOutputData();
            // Replaces the caller's input with one built from the last sent state: brightness, the
            // map's LumenLimit, power limit 0, last temperature, and xy or RGB by the last colour
            // command. This path needs data set.
            if (takeActualData)
            {
                _in = new RALTETRAInputData();
                _in.Brightness = _lastBrightness;
                _in.LumenLimit = data.LumenLimit;
                _in.PowerLimit = 0.0;
                _in.Temperature = _lastTemperature;
                if (_lastCommand == ZBCommand.SetCIECoords)
                {
                    _in.cie = _lastCie;
                    _in.mode = ComputingMode.XY;
                }
                else if (_lastCommand == ZBCommand.SetLedChannels)
                {
                    _in.mode = ComputingMode.RGB;
                    _in.RGB = _lastRGB;
                }
            }
            RALTETRASimulatorCalculation.Calculate(_in, out retVal, data);
            return retVal;
        }

        public float[,] getEckCoords()
        {
            float[,] retVal = new float[3, 2];
            ZBCalibrationData f = ZBCalibrationData.NewFrame(ZBCommand.GetCurrCoords, null);
            lock (_lockObject)
            {
                Send(f);
                for (int i = 0; i < 3; i++)
                {
                    for (int j = 0; j < 2; j++)
                    {
                        // Offset 4i + 12j puts the three x values at payload bytes 0, 4 and 8 and
                        // the three y values at 12, 16 and 20, so row i is point i.
                        retVal[i, j] = BitConverter.ToSingle(_receivedDataArray, 4 * i + j * 12);
                    }
                }
            }
            return retVal;
        }

    }
}
