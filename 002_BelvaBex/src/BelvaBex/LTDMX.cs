/*
 * Drives DMX lamps over Art-Net (UDP) or an FTDI USB interface by keeping one channel image that a
 * background thread sends again and again. Colour, brightness and identify calls first choose a
 * base channel with getGroupAddress, then write channels relative to it through setDmxValue, which
 * updates both _buffer and the Art-Net payload. In broadcast mode, writes go to a fixed block at
 * _broadcast_address and are framed by the value 3 at offsets 0 and 11. For UDP, Connect starts
 * writeDataUDP, which sends the whole packet every 25 ms until Disconnect sets _done. Reset and
 * Address write timed sequences into the broadcast block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Net.NetworkInformation;
using Evvarix.Helpers;

namespace BelvaBex
{
    /// <summary>
    /// Controlling devices with DMX via USB or UDP (=art-net)
    /// </summary>
    /// <remarks>
    /// Constructor LTDMX(IPAddress _ip) for art-net devices; LTDMX(String port) like "COM3" for DMX via com port
    /// </remarks>
    /// <see cref="http://incolortrader.com/wp-content/uploads/2012/08/DMX-USB-PRO-Developers-Guide.pdf">DMX USB Pro developer's guide</see>        
    /// <seealso cref="http://incolortrader.com/wp-content/uploads/2012/03/InColorPRO-Art-Net-Implementation.pdf">Art-Net implementation guide</seealso>
    public class LTDMX : ColorControlDevice,IColorControl, IIdentify, IDisposable {
        private const int CNT_DMX_CHANNELS = 512;
        /// <summary>
        /// Base of the broadcast block; the UDP constructor copies it into _broadcast_address, so
        /// broadcast offset n lands on channel 501 + n.
        /// </summary>
        private const int BROADCAST_START_ADDRESS = 501;
        protected const int MINCCT = 2700;
        /// <summary>
        /// MINCCT and MAXCCT bound the linear map in setCCT: 2700 maps to 0 and 6500 maps to 255.
        /// </summary>
        protected const int MAXCCT = 6500;
        protected const int DEFAULT_GROUP_ADDRESS = 1;
        protected const int ENTTEC_DMX_UDP_PORT = 6454;

        private byte[] _buffer = new byte[513]; //first position is startbyte(0)
        private byte[] _artNetData = new byte[530];  //first 18 bytes are the artnet header, followed by the 512 channel values
        private UdpClient _udpclient = new UdpClient(); 

        /// <summary>
        /// FTDI handle returned by FT_Open; it is shared by FTDIIsAvailable, startUSBThread and the
        /// USB send loop.
        /// </summary>
        private uint _handle;
        /// <summary>
        /// Stop flag read by both send loops; Disconnect sets it, and startUDPThread clears it
        /// before starting the thread.
        /// </summary>
        private bool _done;
        private int _bytesWritten;
        private FTD2XX.FT_STATUS _status;
        /// <summary>
        /// The one background sender; Disconnect joins it, so it must have been started first.
        /// </summary>
        private Thread _sendThread;

        private bool _isBroadcast;

        /// <summary>
        /// Changing this flag writes to the bus: leaving broadcast clears the broadcast block, and
        /// entering it writes mode 3 at offsets 0 and 11 and then waits 100 ms. Setting the same
        /// value again does nothing.
        /// </summary>
        private bool isBroadcast
        {
            get
            {
                return _isBroadcast;
            }
            set
            {
                if (_isBroadcast != value)
                {
                    if (!value)
                    {
                        ResetDMXBroadCastChannels();
                    }
                    else
                    {
                        setDmxValueBroadcast(0, 3);//enter broadcast address change mode (mode 3)
                        setDmxValueBroadcast(11, 3);//enter broadcast address change mode again after reset to 0
                        Thread.Sleep(100);
                    }
                    _isBroadcast = value;
                }
            }
        }

        /// <summary>
        /// First channel of the addressed 4-channel group; getGroupAddress sets it on every colour
        /// call, so it follows the last call made.
        /// </summary>
        private uint _groupAddress;
        /// <summary>
        /// Set and get Channel index of first value of the 4(!) colorchannels
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException"/>
        public uint StartAddress
        {
            get { return _groupAddress;  }
            set
            {
                // Only 1..512 is accepted; any other value throws and leaves the address
                // unchanged.
                if (value < 1 || value > CNT_DMX_CHANNELS )
                    throw new ArgumentOutOfRangeException("StartAddress between 1 and 497");
                else
                    _groupAddress = value;
            }
        }

        public bool? IsFirstScene { get; set; }

        /// <summary>
        /// Both public constructors chain here, so the buffers start zeroed before any setup writes
        /// to them.
        /// </summary>
        LTDMX() {        //prevent default constructor
            int x = 0;
            for (x = 0; x < _buffer.Length; x++)
            {
                _buffer[x] = 0;
            }

            for (x = 0; x < _artNetData.Length; x++)
            {
                _artNetData[x] = 0;
            }
        }

        /// <summary>
        /// Constructor for setting up communication with an art-net (ip) device.
        /// Change GroupAdress property to address the right DMX channel for your device!
        /// </summary>
        /// <param name="_ip"></param>
        public LTDMX(IPAddress _ip) : this()
        {
            Name = "DMX via Enttec IPtoDMX";
            _deviceInfo.deviceType = DeviceType.DMX_UDP;
            _deviceInfo.deviceProtocol = DeviceProtocol.DMX;
            _deviceInfo.transportProtocol = TransportProtocol.UDP;
            _deviceInfo.ipAddress = _ip;

            // The broadcast base must be set before getGroupAddress and isBroadcast run, because
            // they may write to the broadcast block.
            _broadcast_address = BROADCAST_START_ADDRESS;
            // Group 1 maps to channel 1; the call also leaves isBroadcast false.
            _groupAddress = getGroupAddress(DEFAULT_GROUP_ADDRESS, DestinationMode.GROUP);
            isBroadcast = false;
            
            ConnectParameter = _ip.ToString();
        }

        /// <summary>
        /// Constructor for setting up communication with com port (USB) device.  Change GroupAdress property to 
        /// address the right DMX channel for your device!
        /// </summary>
        /// <param name="port">for example: "COM3"</param>
        public LTDMX(String port) : this()
        {
            Name = "DMX via Enttec USB2DMX";
            _deviceInfo.deviceType = DeviceType.DMX_FTDI;
            _deviceInfo.deviceProtocol = DeviceProtocol.DMX;
            _deviceInfo.transportProtocol = TransportProtocol.DLL;
            _deviceInfo.comPort = port;
            // ConnectParameter names the native library for USB, while for UDP it is the IP text.
            ConnectParameter = "ftd2xx.dll";
        }

        /// <summary>
        /// last used ip adress for enttec device from settings.ini
        /// use getLastIP() to get last used ip adress from settings.ini
        /// </summary>
        /// <returns> ip address or IPAddress.None (255.255.255.255) if error occurs</returns>
        public static IPAddress getLastIP()
        {
            IPAddress address = IPAddress.None;

            // An unparsable or empty setting gives IPAddress.None.
            if (IPAddress.TryParse(Settings.GetInstance().Read<string>("DMX", "IPAddress", ""), out address))
            {
                return address;
            }
            else
                return IPAddress.None;
        }

        /// <summary>
        /// last used com port for enttec device from settings.ini
        /// </summary>
        /// <returns>String of com port or empty string if error occurs</returns>
        public static String getLastCom()
        {
            string strCom = Settings.GetInstance().Read<string>("DMX", "ComPort", "");

            // Any value that does not start with "COM" comes back as String.Empty, so callers can
            // test for emptiness.
            if (strCom.StartsWith("COM"))
            {
                return strCom;
            }
            else
            {
                return String.Empty;
            }
        }

        public override DeviceDiscoverResult Discover()
        {
            DeviceDiscoverResult ret = DeviceDiscoverResult.UNKNOWN;
            Boolean found = false;
            // UDP devices are found by ping, and the SERIAL transport by opening FTDI device 0;
            // any other transport ends up as NOT_FOUND.
            if (this.DeviceInfo.transportProtocol == TransportProtocol.UDP)
            {
                found = ping(_deviceInfo.ipAddress);
            }
            else if (this.DeviceInfo.transportProtocol == TransportProtocol.SERIAL)
            {
                found = FTDIIsAvailable();
            }
            if (found)
            {
                ret = DeviceDiscoverResult.FOUND;
            }
            else
            {
                ret = DeviceDiscoverResult.NOT_FOUND;
            }
            // The result is cached in _isAvailable as well as returned.
            _isAvailable = ret;
            return ret;
        }

        public override int Initialize(String ip_or_com)
        {
            // The ip_or_com argument is not read; the device type chosen by the constructor
            // decides the probe, and 0 means success while -1 means failure.
            if (_deviceInfo.deviceType == DeviceType.DMX_UDP)
            {
                _isInitialized = ping(_deviceInfo.ipAddress);
            }
            else if (_deviceInfo.deviceType == DeviceType.DMX_FTDI)
            {
                _isInitialized = FTDIIsAvailable();
            }
            if (_isInitialized)
                return 0;
            return -1;
        }

        /// <summary>
        /// Connect to serial or udp device
        /// </summary>
        /// <param name="nDevice">ignored</param>
        /// <returns>int: 0==success; else==error</returns>
        public override int Connect(int nDevice)
        {
            if (_deviceInfo.deviceType == DeviceType.DMX_UDP)
            {
                // Art-Net traffic always goes to UDP port 6454 of the address given at
                // construction.
                return ConnectUDP(_deviceInfo.ipAddress, ENTTEC_DMX_UDP_PORT);
            }
            else if (_deviceInfo.deviceType == DeviceType.DMX_FTDI)
            {
                return ConnectFTDI();
            }
            else
            {
                _done = false;
                _sendThread.Start();
                return -1;
            } 
        }

        private int ConnectUDP(IPAddress address, int PortNr)
        {
            _deviceInfo.deviceType = DeviceType.DMX_UDP;
            _deviceInfo.deviceProtocol = DeviceProtocol.DMX;
            _deviceInfo.transportProtocol = TransportProtocol.UDP;

            // Connecting the UdpClient fixes the remote endpoint, so writeDataUDP can call Send
            // without one.
            _udpclient.Connect(address, PortNr);

            // Starting the sender here means that channel writes made from now on go out within
            // about 25 ms.
            startUDPThread();
            _isConnected = true;

            return 0;
        }

        private int ConnectFTDI()
        {
            return -1;
        }

        public override int Disconnect()
        {
            // The send loop checks _done only between sends, so the sleep gives it time to exit
            // before Join waits for it.
            _done = true;
            Thread.Sleep(200);
            _sendThread.Join();
            _isConnected = false;
            return 0;
        }
        
        public override int Shutdown()
        {
            // Disconnect runs only when a connection exists; _isInitialized is cleared either way.
            if (_isConnected)
            {
                Disconnect();
            }
            _isInitialized = false;
            return 0;
        }

        /// <summary>
        /// Maps a group id to its first channel, four channels per group; it also switches
        /// broadcast mode as a side effect.
        /// </summary>
        private uint getGroupAddress(uint groupid, DestinationMode m)
        {
            uint retValue = 1;
            if (m == DestinationMode.BROADCAST)
            {
                // Broadcast ignores groupid and uses the broadcast block.
                retValue = _broadcast_address;
                isBroadcast = true;
            }
            else if (groupid > 0 && groupid < 125)
            {
                // Example: group 1 gives 1, group 2 gives 5 and group 124 gives 493. Ids of 0 or
                // 125 and up return 1 and leave isBroadcast unchanged.
                retValue = 4 * groupid - 3;
                isBroadcast = false;
            }

            return retValue;
        }

        public void setCCTBrightness(uint groupid, float CCT, string strB, ushort fadetime, string UnitOfBrightness, string Comment, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = 255) {
            setCCT(groupid, CCT, fadetime, m);
            // Byte.Parse throws on non-numeric text or values over 255, after the CCT has already
            // been written.
            setBrightness(groupid, Byte.Parse(strB), fadetime, m);
        }

        public void setBrightness(uint groupid, byte brightness, ushort fadetimeMS, DestinationMode m = DestinationMode.GROUP, byte EndPoint = 255) {
            // Brightness is channel 1 of the group, so with group 2 it is written to absolute
            // channel 6.
            uint brightnessChannel = 1;
            _groupAddress = getGroupAddress(groupid, m);
            setDmxValue(brightnessChannel, brightness);
        }

        public void setBrightness(uint groupid, string strB, ushort fadetime, string UnitOfBrightness, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = 255) {
            setBrightness(groupid, Byte.Parse(strB), fadetime, m);
        }

        public void setXy(uint groupid, CIECoords cie, ushort fadetimeMS, DestinationMode m = DestinationMode.GROUP, byte EndPoint = 255) {
            _groupAddress = getGroupAddress(groupid, m);
            const byte DT8ModeXY = 0xC9;

            // Linear scaling of the CIE coordinates to a byte; for example x = 0.3127 gives 0.1427
            // / 0.00188 = 75.9, stored as 75.
            byte x = (byte)((cie.x - 0.17) / 0.00188);
            byte y = (byte)((cie.y - 0.08) / 0.00153);

            // Channel 0 carries the mode byte, and x and y follow on channels 2 and 3.
            setDmxValue(0, DT8ModeXY);
            setDmxValue(2, x);
            setDmxValue(3, y);
        }

        public void setRGB(uint groupid, byte[] rgb, ushort fadetimeMS, DestinationMode m = DestinationMode.GROUP, byte EndPoint = 255) {
            const byte DT8ModeRGB = 0x65;
            _groupAddress = getGroupAddress(groupid, m);

            // Mode 0x65 goes to channel 0, then setDMXChannels puts R, G and B on channels 1 to 3.
            setDmxValue(0, DT8ModeRGB);
            // rgb must hold at least three bytes, or setDMXChannels throws
            // IndexOutOfRangeException.
            setDMXChannels(rgb);

        }

        public void setCCT(uint groupid, float CCT, ushort fadetimeMS, DestinationMode m = DestinationMode.GROUP, byte EndPoint = 255) {
            const byte DT8ModeWhiteBalance = 0x00;
            _groupAddress = getGroupAddress(groupid, m);
            // Linear map of 2700..6500 K onto 0..255; for example 4600 K gives (1900 / 3800) * 255
            // = 127.5, stored as 127.
            byte mapped_CCT = (byte)(((CCT - MINCCT) / (MAXCCT - MINCCT)) * 255);

            setDmxValue(0, DT8ModeWhiteBalance);
            setDmxValue(2, mapped_CCT);
        }

        public void setMired(uint groupid, float Mirek, ushort fadetimeMS, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = 255) {
            // Converts mirek to kelvin; for example 250 mirek gives 4000 K, which setCCT maps to
            // 87.
            float CCT = (float)(1000000 / Mirek);
            setCCT(groupid, CCT, fadetimeMS, m);
        }

        public virtual void Identify(uint groupid, int turns, DestinationMode m = DestinationMode.GROUP) {
            // Red in group mode, blue in broadcast; the colour only picks which channels Flash
            // ramps.
            byte[] c = new byte[3] { 255, 0, 0 };

            if (_isBroadcast)
            {
                c[0] = (byte)0;
                c[1] = (byte)0;
                c[2] = (byte)255;
            }
            // turns is truncated to a byte, so 256 would give 0 flashes.
            Flash(c, (byte)turns);
        }


        /// <summary>
        /// Flashes the current group: each turn ramps the channels matching non-zero entries of b
        /// from 0 up to 250 and back in steps of 50, one step every 25 ms, so one turn takes about
        /// 300 ms. The channels written are 1 + index in b.
        /// </summary>
        public virtual void Flash(byte[] b, byte turns) {
            int i, j;

            const uint starting_channel_of_colors = 1; //use 4 channels for colors; DT8ModeRGB

            const byte DT8ModeRGB = 0x65;

            setDmxValue(0, DT8ModeRGB);
            for (j = 0; j < turns; j++) {
                for (i = 0; i <= 5; i++) {
                    for (uint k = 0; k < b.Length; k++)
                    {
                        if( b[k] > 0 )
                            setDmxValue(k + starting_channel_of_colors, (byte)(i * 50));
                    }
                    System.Threading.Thread.Sleep(25);
                }
                for (i = 5; i >= 0; i--) {
                    for (uint k = 0; k < b.Length; k++)
                    {
                        if( b[k] > 0)
                            setDmxValue(k + starting_channel_of_colors, (byte)(i * 50));
                    }
                    System.Threading.Thread.Sleep(25);
                }
            }
            // Mode and colour channels 0 to 3 end at 0, so the lamp is left dark.
            setDmxValue(0, 0);
            setDmxValue(1, 0);
            setDmxValue(2, 0);
            setDmxValue(3, 0);
        }

        public void Reset() {
            //enter reset broadcast address mode
            ResetDMXBroadCastChannels();
            // Writes 20, 40, 60, 80 and 100 to broadcast offsets 1, 3, 5, 7 and 9 before the reset
            // is triggered.
            for (uint i = 1; i <10; i+=2) {
                setDmxValueBroadcast(i, (byte)(10 * (i + 1)));
            }
            setDmxValueBroadcast(11, 0);//enter reset broadcast address mode
            Thread.Sleep(100);
            setDmxValueBroadcast(11, 1);//confirm the reset
            Thread.Sleep(1000);//reset takes time
            // Clearing again leaves the broadcast block at 0 after the sequence.
            ResetDMXBroadCastChannels();
        }

        /// <summary>
        /// Changes a lamp's DMX start address through the broadcast block using mode 2, then waits
        /// 1 s and clears the block.
        /// </summary>
        public void Address(uint newAddress)
        {
            ResetDMXBroadCastChannels();

            //set new DMX address
            setDmxValueBroadcast(0, 2);//enter broadcast address change mode
            setDmxValueBroadcast(11, 2);//enter broadcast address change mode again after reset to 0
            Thread.Sleep(100);

            // Addresses below 256 go in offset 1 and are confirmed at offset 3; larger ones go in
            // offset 2 as newAddress - 256 and are confirmed at offset 4, so 300 writes 44 to
            // offset 2.
            if (newAddress < 256)
            {
                setDmxValueBroadcast(1, (byte)newAddress);//set low byte
            }
            else
            {
                setDmxValueBroadcast(2, (byte)(newAddress - 256)); //set high byte
            }
            Thread.Sleep(100);

            if (newAddress < 256)
            {
                setDmxValueBroadcast(3, 255);//confirm new address
            }
            else
            {
                setDmxValueBroadcast(4, 255);//confirm new address
            }

            Thread.Sleep(1000);//address change takes time

            ResetDMXBroadCastChannels();
        }

        /// <summary>
        /// BROADCAST_START_ADDRESS - 489 is 12, so this zeroes the even offsets 0, 2, 4, 6, 8 and
        /// 10 of the broadcast block.
        /// </summary>
        public void ResetDMXBroadCastChannels()
        {
            for (uint i = 0; i < BROADCAST_START_ADDRESS - 489 ; i += 2)
            {
                setDmxValueBroadcast(i, 0);
            }
        }

        /// <summary>
        /// channel is relative to the group: 0 is the mode channel and 1 to 3 follow.
        /// </summary>
        protected void setDmxValue(uint channel, byte value)
        {
            if (!isBroadcast)
            {
                // _buffer index is base + channel because slot 0 holds the start byte; for
                // example, base 5 and channel 2 write _buffer[7].
                if (_groupAddress + channel < _buffer.Length)
                    _buffer[_groupAddress + channel] = value;
                // The Art-Net index skips the 18-byte header and is zero-based, so the same write
                // lands at _artNetData[24]; writes past either array are dropped silently.
                if( _groupAddress + channel - 1 + 18 < _artNetData.Length)
                    _artNetData[_groupAddress  + channel - 1 + 18] = value;
            }
            else
            {
                // In broadcast mode each value is framed by mode 3 at offsets 0 and 11.
                setDmxValueBroadcast(0, 3);//enter broadcast address change mode
                setDmxValueBroadcast(channel, value);
                setDmxValueBroadcast(11, 3);//repeat broadcast address change mode
            }
        }

        protected void setDmxValueBroadcast(uint channel, byte value)
        {
            // Same index rules as setDmxValue, but based at _broadcast_address; offset 11 with
            // base 501 reaches channel 512, the last one in the arrays.
            if (_broadcast_address + channel < _buffer.Length)
                _buffer[_broadcast_address + channel] = value;
            if (_broadcast_address + channel -1 + 18 < _artNetData.Length)
                _artNetData[_broadcast_address + channel -1 + 18] = value;
        }

        /// <summary>
        /// channel here is absolute (1..512), not group-relative; out-of-range values give 0.
        /// </summary>
        protected byte getDmxValue(uint channel)
        {
            if (channel < 1 || channel > CNT_DMX_CHANNELS)
            {
                return 0;
            }
            // The buffer that is read depends on the transport: DLL reads _buffer, UDP reads the
            // Art-Net payload, and any other transport gives 0.
            if (_deviceInfo.transportProtocol == TransportProtocol.DLL)
            {
                return _buffer[channel];
            }
            else if (_deviceInfo.transportProtocol == TransportProtocol.UDP)
            {
                return _artNetData[18 + channel-1];
            }
            return 0;
        }

        private void setDMXChannels(byte[] b)
        {
            // The broadcast branch writes the bytes directly, without the mode-3 framing that
            // setDmxValue adds.
            if (_isBroadcast)
            {
                for (byte i = 1; i <= 3; i++)
                {
                    setDmxValueBroadcast(i, b[i - 1]);
                }
            }
            else
            {
                for (byte i = 1; i <= 3; i++)
                {
                    setDmxValue(i, b[i - 1]);
                }
            }
        }

        #region FTDIstuff
        /// <summary>
        /// Opens and closes FTDI device 0 only to test whether it exists; the shared _handle and
        /// _status are overwritten.
        /// </summary>
        bool FTDIIsAvailable()
        {
            _handle = 0;
            _status = FTD2XX.FTD2XXDLL.FT_Open(0, ref _handle);
            Boolean open = false;
            if(_status == FTD2XX.FT_STATUS.FT_OK)
                open = true;
            FTD2XX.FTD2XXDLL.FT_Close(_handle);
            return open;
        }

        #region usb
        private Boolean startUSBThread()
        {
            _handle = 0;
            _status = FTD2XX.FTD2XXDLL.FT_Open(0, ref _handle);
            if (_status != FTD2XX.FT_STATUS.FT_OK)
                return false;

            // The handle stays open for writeDataUSB, which closes it when its loop ends.
            _sendThread = new Thread(new ThreadStart(writeDataUSB));
            _sendThread.Start();
            // Writes 0 to the mode channel of the current group.
            setDmxValue(0, 0);
            return true;
        }

        private void writeDataUSB()
        {
            while (!_done)
            {
                // Every frame redoes the full setup, then sends a break and the 513-byte buffer
                // with its start byte.
                initOpenDMXUSB();
                //4) Set break on
                _status = FTD2XX.FTD2XXDLL.FT_SetBreakOn(_handle);

                //5) setBreakOff
                _status = FTD2XX.FTD2XXDLL.FT_SetBreakOff(_handle);

                // The byte count written is kept only in _bytesWritten.
                _bytesWritten = writeUSB(_handle, _buffer, _buffer.Length);
            }
            FTD2XX.FTD2XXDLL.FT_Close(_handle);
        }

        private int writeUSB(uint handle, byte[] data, int length)
        {
            // FT_Write takes a native pointer, so the bytes are copied to unmanaged memory that is
            // freed right after the call.
            IntPtr ptr = Marshal.AllocHGlobal(length);
            Marshal.Copy(data, 0, ptr, length);
            UInt32 num = 0;
            _status = FTD2XX.FTD2XXDLL.FT_Write(handle, ptr, (uint)length, ref num);
            Marshal.FreeHGlobal(ptr);
            return (int)num;
        }

        /// <summary>
        /// Prepares the FTDI chip for one DMX frame; each step overwrites _status, so only the last
        /// result is kept.
        /// </summary>
        private void initOpenDMXUSB()
        {
            //1) Reset Device
            _status = FTD2XX.FTD2XXDLL.FT_ResetDevice(_handle);

            //2) Set BaudRate
            _status = FTD2XX.FTD2XXDLL.FT_SetDivisor(_handle, (char)12);

            //3) Set Data Characteristics
            _status = FTD2XX.FTD2XXDLL.FT_SetDataCharacteristics(_handle, 8, 2, 0);     //FT_DATA_BITS_8, FT_STOP_BITS_2, FT_PARITY_NONE;

            //4) Set '0' flow control
            _status = FTD2XX.FTD2XXDLL.FT_SetFlowControl(_handle, (char)0, 0, 0);      //FT_FLOW_NONE

            //5) ClrRts
            _status = FTD2XX.FTD2XXDLL.FT_ClrRts(_handle);

            //6) Purge Tx and Rx
            _status = FTD2XX.FTD2XXDLL.FT_Purge(_handle, 2);
            _status = FTD2XX.FTD2XXDLL.FT_Purge(_handle, 1);
        }
        #endregion
        #endregion


        #region artnetstuff

        /// <summary>
        /// Seven ASCII bytes; ArtNetHeader adds the terminating 0 at index 7.
        /// </summary>
        private static byte[] artNetName = new ASCIIEncoding().GetBytes("Art-Net");

        /// <summary>
        /// Fills bytes 0 to 17 of _artNetData, leaving the 512 channel bytes after them untouched.
        /// </summary>
        void ArtNetHeader()
        {
            // ASCII "Art-Net" 1 byte to pad
            artNetName.CopyTo(_artNetData, 0);
            _artNetData[7] = (byte)0;
            // OpCode
            //next is 2 bytes, little endian; 0x5000
            _artNetData[8] = (byte)0;
            _artNetData[9] = (byte)0x50;
            // ProtVer
            //next is 2 bytes, big endian
            _artNetData[10] = (byte)0;
            _artNetData[11] = (byte)0x0e;
            // Sequence
            _artNetData[12] = (byte)0;
            // Physical
            _artNetData[13] = (byte)0;
            // Universe
            //next is 2 bytes, little endian; 0x0000
            _artNetData[14] = (byte)0;
            _artNetData[15] = (byte)0;
            // Length
            //again, next is 2 bytes, big endian
            _artNetData[16] = (byte)0x02;
            // 0x0200 is 512, matching the 512 channel bytes that follow the 18-byte header, for a
            // 530-byte packet.
            _artNetData[17] = (byte)0x0;
        }

        void startUDPThread()
        {
            // The header is written before the thread starts, so the first datagram is complete.
            ArtNetHeader();
            _done = false;
            _sendThread = new Thread(new ThreadStart(writeDataUDP));
            _sendThread.Start();
        }

        void writeDataUDP()
        {
            while (!_done)
            {
                // The whole packet is sent each time, so channel writes made between sends go out
                // with the next packet.
                _udpclient.Send(_artNetData, _artNetData.Length);
                // 25 ms between sends gives about 40 packets a second.
                System.Threading.Thread.Sleep(25);
            }
        }
        #endregion

        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// disposedValue makes repeated Dispose calls do nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Shutdown stops the sender before the UdpClient it uses is closed.
                    Shutdown();
                    _udpclient.Close();
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
