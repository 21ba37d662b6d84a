/*
 * Drives a lighting gateway over UDP with fixed 30-byte frames: NeoLinkData builds and checks each
 * frame, and NeoLink turns light, group, network and commissioning requests into frames. Light
 * commands that need no reply go into a bounded queue, which Connect creates and a background task
 * drains with 100 ms gaps. Group, network and release requests use SendAndReceive, which sends and
 * then blocks for one reply on port 9025. Both paths share a static lock, so one frame at a time
 * goes out across all instances. Discover or Initialize settle the box address, Connect must run
 * before any setter or query, and Disconnect completes the queue and saves groups and devices.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BelvaBex
{
    
    /// <summary>
    /// Carrier for a bus command, its data, flags, a 16-bit address and two extra values; the
    /// constructor copies each argument into the matching field, and the additional address
    /// defaults to 0 when omitted.
    /// </summary>
    internal struct DALIBusData
    {
        public uint BusCommand;
        public uint BusData;
        public uint flags;
        public UInt16 BusAddress;
        public uint AdditionalData;
        public uint dwAdditionalAddress;

        public DALIBusData(uint _BusCommand, uint _BusData, uint _flags, UInt16 _BusAddress, uint _AdditionalData, uint _dwAdditionalAddress = 0)
        {
            BusCommand = _BusCommand;
            BusData = _BusData;
            flags = _flags;
            BusAddress = _BusAddress;
            AdditionalData = _AdditionalData;
            dwAdditionalAddress = _dwAdditionalAddress;
        }
    };

    /// <summary>
    /// Keeps the base class's device and group records in step with the box: network queries
    /// rebuild them, group calls change them only after a confirmed reply, and Connect and
    /// Disconnect load and save them from per-address folders.
    /// </summary>
    public class NeoLink : ColorControlDeviceGroups,IColorControl,IIdentify,IDisposable { 

        /// <summary>
        /// Length of every NeoLink frame on the wire: start, mode, address, 24 data bytes,
        /// group-update byte, CRC and stop byte.
        /// </summary>
        protected const int BUFFER_SIZE = 30;
        /// <summary>
        /// Receive timeout in milliseconds for SendAndReceive; after this long without a reply the
        /// call returns a frame with isOK false.
        /// </summary>
        protected const int TIMEOUT_INTERVAL = 5000;
        protected const int DELAY_NETWORK_STATUS_REQUEST = 4000;
        /// <summary>
        /// Offset between local group ids and the group numbers in frames: local id 203 goes out as
        /// group 3, and a reported group 3 comes back as 203.
        /// </summary>
        protected const int NEOLINK_START_GROUP = 200;
        private const byte ZIGBEE_BROADCAST_ENDPOINT = 255;

        /// <summary>
        /// Outgoing queue for commands that need no reply. Connect creates it with room for 10
        /// frames, so Add blocks the caller while 10 frames wait. It is null until Connect runs, so
        /// setters called earlier throw.
        /// </summary>
        private System.Collections.Concurrent.BlockingCollection<NeoLinkData> _bc;
        private System.Threading.Tasks.Task sendTask;
        /// <summary>
        /// _sendtoEP is the box endpoint set in ConnectUDP; _receivedfromEP is filled by each
        /// Receive with the sender of the last reply, which FindBox reads as the box address.
        /// </summary>
        private IPEndPoint _sendtoEP;
        private IPEndPoint _receivedfromEP;
        private IPEndPoint _listenEP;
        private int _fadetime;
        private int _sendDelay;
        private bool disposedValue;

        public bool? IsFirstScene { get; set; }

        /// <summary>
        /// Stores the fade in milliseconds and precomputes the two frame bytes in 100 ms units, low
        /// byte first on little-endian hosts: 300 ms gives 3 and bytes {3, 0}, and 250 ms gives 2
        /// because the division truncates. Each setter assigns this just before copying
        /// _byFadetime, so the value belongs to the last command built.
        /// </summary>
        public int FadingTime
        {
            get
            {
                return _fadetime;
            }
            set
            {
                _fadetime = value;
                _byFadetime = BitConverter.GetBytes((UInt16)(_fadetime / 100));
            }
        }

        /// <summary>
        /// _udpclient sends every frame; _recvClient is bound separately to port 9025 on the first
        /// SendAndReceive and only receives replies.
        /// </summary>
        private UdpClient _udpclient = new UdpClient();
        private UdpClient _recvClient = new UdpClient();
        private int _sendToPort = 9025;
        private int _rcvFromPort = 9025;
        private byte[] _recvDataArray = new byte[BUFFER_SIZE];
        private byte[] _byFadetime = new byte[2];

        /// <summary>
        /// Sets a default fade of 300 ms and a 180 s permit-join window, and prepares the one-shot
        /// commissioning timer, whose handler re-sends the enable request. The timer only restarts
        /// when a commissioning reply enables it again. No socket is bound or connected here.
        /// </summary>
        public NeoLink(IPAddress _ip)
            : base() 
        {
            Name = "NeoLinkAir via NeoLink Box";
            _deviceInfo.deviceType = DeviceType.NEOLINK_UDP;
            _deviceInfo.deviceProtocol = DeviceProtocol.NEOLINK;
            _deviceInfo.transportProtocol = TransportProtocol.UDP;
            _deviceInfo.ipAddress = _ip;
            
            _fadetime = 300;
            _sendDelay = _fadetime + 20;
            _permitJoinTime = 180;   //permit join for 3min
            _timer = new System.Timers.Timer();
            _timer.AutoReset = false;
            _timer.Interval = 2000; //fire every 2secs
            _timer.Enabled = false;
            _timer.Elapsed += OnTimedEvent;

            
            ConnectParameter = _ip.ToString();

            // Makes Receive in SendAndReceive throw after 5 s instead of blocking forever; the
            // exception is caught there and turned into a failed frame.
            _recvClient.Client.ReceiveTimeout = TIMEOUT_INTERVAL;
            
            _listenEP = new IPEndPoint(IPAddress.Any, _rcvFromPort);
        }

        /// <summary>
        /// Reads the last saved box address from settings; a missing or unparsable entry yields
        /// IPAddress.None, which Discover treats as a request to search by broadcast.
        /// </summary>
        public static IPAddress getLastIP()
        {
            IPAddress address;

            if(IPAddress.TryParse(Evvarix.Helpers.Settings.GetInstance().Read<string>("NEOLINK_UDP","IPAddress",""), out address))
            {
                return address;
            }
            else
            {
                return IPAddress.None;
            }
        }

        /// <summary>
        /// None or Broadcast as the stored address means no box is known, so FindBox searches and
        /// its result is stored; any other address is only checked with ColorControlDevice.ping.
        /// The outcome is cached in _isAvailable as well as returned.
        /// </summary>
        public override DeviceDiscoverResult Discover()
        {
            DeviceDiscoverResult discoverResult = DeviceDiscoverResult.UNKNOWN;

            bool result = false;
            if (_deviceInfo.ipAddress.Equals(IPAddress.None) || _deviceInfo.ipAddress.Equals(IPAddress.Broadcast))
            {
                _deviceInfo.ipAddress = FindBox();
                result = (_deviceInfo.ipAddress != IPAddress.None);
            }
            else
            {
                result = ColorControlDevice.ping(_deviceInfo.ipAddress);
            }
            if (result)
            {
                discoverResult = DeviceDiscoverResult.FOUND;
            }
            else
            {
                discoverResult = DeviceDiscoverResult.NOT_FOUND;
            }
            _isAvailable = discoverResult;

            return discoverResult;
        }

        /// <summary>
        /// Runs on the task started in Connect. Take blocks until a frame is queued; once
        /// CompleteAdding has been called and the queue is empty, Take throws
        /// InvalidOperationException, which ends the loop quietly. The 100 ms sleep spaces frames,
        /// so at most about ten queued commands go out per second.
        /// </summary>
        void DoSendFrames()
        {
            try
            {
                while (!_bc.IsCompleted)
                {
                    NeoLinkData nextItem = _bc.Take();
                    
                    Send(nextItem);
                    System.Threading.Thread.Sleep(100);
                }
            }
            catch(InvalidOperationException )
            {
                
            }
            catch(Exception ex)
            {
                _log.Error(ex.Message);
            }
        }

        /// <summary>
        /// These two overloads target the box endpoint that ConnectUDP sets.
        /// </summary>
        void Send(NeoLinkData frame)
        {
            Send(frame, _sendtoEP);
        }

        NeoLinkData SendAndReceive(NeoLinkData sendframe)
        {
            return SendAndReceive(sendframe, _sendtoEP);
        }

        /// <summary>
        /// Static, so Send and SendAndReceive calls from every NeoLink instance and from the queue
        /// task take turns; a reply wait holds it for up to the receive timeout, and queued sends
        /// wait meanwhile.
        /// </summary>
        private static readonly object _lockObject = new object();

        /// <summary>
        /// Serializes the frame, which also writes its CRC into byArrBuffer, and sends that buffer.
        /// Once ConnectUDP has connected the client, the datagram goes to the connected endpoint
        /// and sendToEp is not used. Any socket error is swallowed and the frame is not sent.
        /// </summary>
        void Send(NeoLinkData sendframe, IPEndPoint sendToEp)
        {

            lock (_lockObject)
            {

                try
                {

                    // ToByteArray fills the frame's buffer array in place; the bytes sent below
                    // are that same array.
                    byte[] arrData = sendframe.ToByteArray();



                    if (!_udpclient.Client.Connected)
                    {
                        _udpclient.Send(sendframe.byArrBuffer, sendframe.byArrBuffer.Length, sendToEp);
                    }
                    else
                    {
                        _udpclient.Send(sendframe.byArrBuffer, sendframe.byArrBuffer.Length);
                    }

                    return;
                }
                catch (Exception )
                {
                    return;
                }

            }
        }

        /// <summary>
        /// Sends like Send, then takes the next datagram arriving on port 9025 as the reply and
        /// records its sender in _receivedfromEP. On timeout or any other error it logs and returns
        /// a default frame whose isOK is false and data is null, so callers test isOK before
        /// reading data.
        /// </summary>
        NeoLinkData SendAndReceive(NeoLinkData sendframe, IPEndPoint sendToEp)
        {
            lock(_lockObject)
            {

            try
            {
                // Binding is deferred to the first request and done once; it listens on every
                // local address at the receive port.
                if (!_recvClient.Client.IsBound) _recvClient.Client.Bind(_listenEP);
                byte[] arrData = sendframe.ToByteArray();
                

                if (!_udpclient.Client.Connected)
                {
                    _udpclient.Send(sendframe.byArrBuffer, sendframe.byArrBuffer.Length, sendToEp);
                }
                else
                {
                    _udpclient.Send(sendframe.byArrBuffer, sendframe.byArrBuffer.Length);
                }
                _recvDataArray = _recvClient.Receive(ref _receivedfromEP);
                    
                    NeoLinkData recvframe = new NeoLinkData(_recvDataArray );
                    
                    return recvframe;

            }
            catch (Exception e)
            {
                _log.Error(e.Message);
                    
                    return new NeoLinkData();
            }
            }
           
        }

        /// <summary>
        /// Sends a startup frame to the broadcast address on port 9025, twice with 500 ms pauses
        /// and then once more while waiting for a reply. A reply that passes the CRC and starts
        /// with the bytes 100, 10, 1 gives the box address from its sender. Without such a reply it
        /// gives up and returns IPAddress.None; the worst case is about four rounds of 1 s of
        /// pauses plus the 5 s receive timeout.
        /// </summary>
        IPAddress FindBox()
        {
            IPAddress ip = IPAddress.None;

            NeoLinkData sendData = NeoLinkData.NewFrame();
            
            sendData.byMode = (byte)NeoLinkMode.NL_STARTUP;
            sendData.byAddress = 0;

            IPEndPoint sendToEp= new IPEndPoint(IPAddress.Broadcast ,_sendToPort );

            bool found = false;
            int timeoutcount = 0;
            while (!found)
            {
                timeoutcount++;
                Send(sendData, sendToEp);
                System.Threading.Thread.Sleep(500);
                Send(sendData,sendToEp);
                System.Threading.Thread.Sleep(500);

                NeoLinkData recv = SendAndReceive(sendData, sendToEp);
                if (recv.isOK && recv.data[0] == 100 && recv.data[1] == 10 && recv.data[2] == 1)
                {
                    ip = _receivedfromEP.Address;
                    found = true;
                }
                // timeoutcount reaches 4 on the fourth round, so at most four rounds run.
                if (timeoutcount > 3)
                {
                    //Broadcast didnt find any NeoLink devices
                    found = true;
                }
            }
                
            return ip;
        }


        /// <summary>
        /// Parses the string as an IP address and pings it; the address is stored only when the
        /// ping succeeds. A string that is not an address throws inside the try and yields -1, as
        /// does a failed ping.
        /// </summary>
        public override int Initialize(string ip_or_com)
        {
            try
            {
                _isInitialized = ColorControlDevice.ping(IPAddress.Parse(ip_or_com));
                

                if (_isInitialized) _deviceInfo.ipAddress = IPAddress.Parse(ip_or_com);

                if (_isInitialized) return 0;
                else return -1;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Order matters: CreateDeviceDirectory sets the folders that LoadDevices and LoadGroups
        /// read, and the socket is connected before the queue task can send. The queue also exists
        /// before GetNetworkStatusAsync fires 4 s later and enqueues flash commands. The network
        /// query is not awaited, so Connect returns while it is still pending.
        /// </summary>
        public override int Connect(int nDevice)         //nDevice not used Yet
        {
            CreateDeviceDirectory();
            LoadDevices();
            LoadGroups();
            
            int ret = ConnectUDP(_deviceInfo.ipAddress, _sendToPort);
            
            _bc = new System.Collections.Concurrent.BlockingCollection<NeoLinkData>(
                new System.Collections.Concurrent.ConcurrentQueue<NeoLinkData>(), 10);
          
            sendTask = System.Threading.Tasks.Task.Run(() => DoSendFrames());

            GetNetworkStatusAsync(DELAY_NETWORK_STATUS_REQUEST);
            return ret;
        }

        /// <summary>
        /// Builds a folder under the common application data folder, named after the entry
        /// assembly, with one subfolder per box address whose dots become underscores, so each box
        /// keeps its own devices and groups folders. Only that parent folder is created here.
        /// </summary>
        private void CreateDeviceDirectory()
        {
            string path = System.IO.Path.Combine(
                System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                System.IO.Path.GetFileNameWithoutExtension(System.Reflection.Assembly.GetEntryAssembly().Location),
                _deviceInfo.ipAddress.ToString().Replace('.','_'));

            if (!System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
            }

            this.GROUPS_DIRECTORY = System.IO.Path.Combine(path, "groups");
            this.DEVICES_DIRECTORY = System.IO.Path.Combine(path, "devices");
        }

        
        /// <summary>
        /// Connects the send client to the box, so later sends use the connected endpoint, and
        /// resets _receivedfromEP for Receive. The protocol field is overwritten with a different
        /// value from the one the constructor set. Socket errors propagate to Connect; otherwise
        /// the result is 0.
        /// </summary>
        int ConnectUDP(IPAddress address, int PortNr)
        {
            
            _deviceInfo.deviceType = DeviceType.NEOLINK_UDP;
            _deviceInfo.deviceProtocol = DeviceProtocol.PILEDINTERFACE;
            _deviceInfo.transportProtocol = TransportProtocol.UDP;
            _sendtoEP = new IPEndPoint(address, PortNr);
            _receivedfromEP = new IPEndPoint(IPAddress.Any, 0);
           
            _udpclient.Connect(_sendtoEP);
            _isConnected = true;

            return 0;
        }

        public override int Disconnect()
        {
            // Completing the queue lets the send task end after the frames already queued. Setter
            // calls after this are ignored through the IsAddingCompleted check.
            _bc.CompleteAdding();

            SaveGroups();
            SaveDevices();

            _isConnected = false;
            
            return 0;
        }

        /// <summary>
        /// Disconnect runs only while connected, so a second Shutdown, such as the one Dispose
        /// makes, does not complete the queue or save a second time.
        /// </summary>
        public override int Shutdown()
        {
            if(_isConnected) Disconnect();
            
            _isInitialized = false;
            
            return 0;
        }



        /// <summary>
        /// Queues two frames with the same fade, brightness first and then color temperature; the
        /// brightness part is skipped when strB is not a whole number from 0 to 255.
        /// </summary>
        public void setCCTBrightness(uint groupid, float CCT, string strB, UInt16 fadetime, string UnitOfBrightness, string Comment, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = 255)
        {
            setBrightness(groupid, strB, fadetime, UnitOfBrightness, m, ZIGBEE_BROADCAST_ENDPOINT);
            setCCT(groupid, CCT, fadetime, m, ZIGBEE_BROADCAST_ENDPOINT);
        }
       
        /// <summary>
        /// Builds a brightness frame with the level in data[0] and the fade in 100 ms units in
        /// data[1..2]. The address field is one byte, so only the low 8 bits of groupid are sent.
        /// The frame is dropped once Disconnect has completed the queue.
        /// </summary>
        public void setBrightness(uint groupid, byte brightness, UInt16 fadetimeMS, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = 255)
        {
            NeoLinkData frame = NeoLinkData.NewFrame();

            frame.byMode = (byte)NeoLinkMode.NL_BRIGHTNESS;
            frame.byAddress = (byte)groupid;
            frame.data[0] = brightness;
            FadingTime = fadetimeMS;
            frame.data[1] = _byFadetime[0];
            frame.data[2] = _byFadetime[1];
            if(!_bc.IsAddingCompleted)
                _bc.Add(frame);
        }



       

        /// <summary>
        /// byte.TryParse turns "128" into level 128, while "300", "-1" or "50%" send nothing.
        /// </summary>
        public void setBrightness(uint groupid, string strB, UInt16 fadetime, string UnitOfBrightness, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = 255)
        {
            byte iB = 0;
            if (byte.TryParse(strB, out iB))
                setBrightness(groupid, iB, fadetime, m, ZIGBEE_BROADCAST_ENDPOINT);
        }

        /// <summary>
        /// Converts the color temperature to a mired value and forwards it; the destination mode
        /// passed on is always BROADCAST, whatever the caller gave.
        /// </summary>
        public void setCCT(uint groupid, float CCT, UInt16 fadetimeMS, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = 255)
        {
          
            setMired(groupid, ColorControlDevice.CCT2Mired(CCT), fadetimeMS, DestinationMode.BROADCAST, ZIGBEE_BROADCAST_ENDPOINT);
        }


        /// <summary>
        /// The mired value goes out as 16 bits in data[0..1], truncated toward zero by the cast, so
        /// 370.8 sends 370; the fade follows in data[2..3].
        /// </summary>
        public void setMired(uint groupid, float Mirek, UInt16 fadetimeMS, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = 255)
        {
            NeoLinkData frame = NeoLinkData.NewFrame();
            frame.byMode = (byte)NeoLinkMode.NL_CCT;
            frame.byAddress = (byte)groupid;
            byte[] b = BitConverter.GetBytes((UInt16)Mirek);
            frame.data[0] = b[0];
            frame.data[1] = b[1];
            FadingTime = fadetimeMS;
            frame.data[2] = _byFadetime[0];
            frame.data[3] = _byFadetime[1];
            if(!_bc.IsAddingCompleted)
                _bc.Add(frame);
        }

        


        /// <summary>
        /// Scales each chromaticity coordinate from 0..1 to 0..65535 and truncates, so x = 0.5
        /// gives 32767. x fills data[0..1], y data[2..3] and the fade data[4..5].
        /// </summary>
        public void setXy(uint groupid, Evvarix.Helpers.CIECoords cie, UInt16 fadetimeMS, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = 255)
        {
            NeoLinkData frame = NeoLinkData.NewFrame();
            frame.byMode = (byte)NeoLinkMode.NL_XY;
            frame.byAddress = (byte)groupid;
            byte[] x = BitConverter.GetBytes((UInt16)(65535d * cie.x));
            frame.data[0] = x[0];
            frame.data[1] = x[1];
            x = BitConverter.GetBytes((UInt16)(65535d * cie.y));
            frame.data[2] = x[0];
            frame.data[3] = x[1];
            FadingTime = fadetimeMS;
            frame.data[4] = _byFadetime[0];
            frame.data[5] = _byFadetime[1];
            if(!_bc.IsAddingCompleted)
                _bc.Add(frame);
        }

        /// <summary>
        /// Copies the first three bytes of rgb as red, green and blue into data[0..2], with the
        /// fade in data[3..4]; rgb needs at least three elements.
        /// </summary>
        public void setRGB(uint groupid, byte[] rgb, UInt16 fadetimeMS, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = 255)
        {
            NeoLinkData frame = NeoLinkData.NewFrame();
            
            frame.byMode = (byte)NeoLinkMode.NL_RGB;
            frame.byAddress = (byte)groupid;
            
            frame.data[0] = rgb[0];
            frame.data[1] = rgb[1];
            frame.data[2] = rgb[2];
            FadingTime = fadetimeMS;
            frame.data[3] = _byFadetime[0];
            frame.data[4] = _byFadetime[1];
            if(!_bc.IsAddingCompleted)
                _bc.Add(frame);
        }

        /// <summary>
        /// The duration is a single byte, so only the low 8 bits of timeInSecs reach the box. The
        /// frame is queued like the other light commands, and no reply is awaited.
        /// </summary>
        public void Identify(uint groupid, int timeInSecs, DestinationMode m = DestinationMode.NONE)
        {
            
            NeoLinkData frame = NeoLinkData.NewFrame();
            
            frame.byMode = (byte)NeoLinkMode.NL_IDENTIFY;
            frame.byAddress = (byte)groupid;
            frame.data[0] = (byte)timeInSecs;
            if(!_bc.IsAddingCompleted)
                _bc.Add(frame);
        }

        /// <summary>
        /// Adds a local group only; nothing is sent. Accepted ids are 0, or above 200 up to the
        /// value of NL_GROUP_16, so 200 itself is refused. An id that is already present or out of
        /// range returns false.
        /// </summary>
        public override bool CreateGroup(UInt16 id, string name)
        {
            bool bRet = false;
            if((id > NEOLINK_START_GROUP && id <= (byte)NeoLinkGroups.NL_GROUP_16) || id == 0)
            {
                
                if (!Groups.ContainsKey(id))
                    bRet = Groups.TryAdd(id, new Group(id,name));
            }
            return bRet;
        }


        /// <summary>
        /// Sends a group-add request and waits for the box: data[0] is the wire group number,
        /// data[1] the action, data[2] the name length and data[3..] the name in ASCII, cut to 16
        /// bytes. A reply with a valid CRC and data[2] equal to 0 counts as success. Only then is
        /// the group added to the local device record, if one exists for the address.
        /// </summary>
        public override bool AddToGroup(uint address, UInt16 groupid, string groupname)
        {
            bool bRet = false;
            NeoLinkData frame = NeoLinkData.NewFrame();
            frame.byMode = (byte)NeoLinkMode.NL_GROUPCONFIG;
            frame.byAddress = (byte)address;

            // Encoding.ASCII writes '?' for characters outside ASCII.
            byte[] _name = System.Text.Encoding.ASCII.GetBytes(groupname);
            int namelength = _name.Length <= 16?_name.Length:16;
            
            frame.data[0] = (byte)(groupid - NEOLINK_START_GROUP);
            frame.data[1] = (byte)neoGroupsActionMode.neoGroupsAdd;
            frame.data[2] = (byte)namelength;
            for (int i = 0; i < namelength; i++)
            {
                frame.data[i + 3] = _name[i];
            }

            NeoLinkData recvframe = SendAndReceive(frame);
            if (recvframe.isOK && recvframe.data[2] == 0)
            {
                DeviceData _device;
                if (_devices.TryGetValue((UInt16)address, out _device))
                {
                    _device.Groups.Add(groupid);
                }
                bRet = true;
            }

            return bRet;
        }

        /// <summary>
        /// Same request shape as AddToGroup, with the remove action and no name; the local record
        /// drops the group only after the box confirms with data[2] equal to 0.
        /// </summary>
        public override bool RemoveFromGroup(uint address, UInt16 groupid)
        {
            bool bRet = false;
            
            NeoLinkData frame = NeoLinkData.NewFrame();
            frame.byMode = (byte)NeoLinkMode.NL_GROUPCONFIG;

            frame.byAddress = (byte)address;

            frame.data[0] = (byte)(groupid - NEOLINK_START_GROUP);
            frame.data[1] = (byte)neoGroupsActionMode.neoGroupsRemove;
           
            NeoLinkData recvframe = SendAndReceive(frame);
            if (recvframe.isOK && recvframe.data[2] == 0)
            {
                DeviceData _device;
                if (_devices.TryGetValue((UInt16)address, out _device))
                {
                    _device.Groups.Remove(groupid);
                }
                bRet = true;
            }

            return bRet;
        }

        /// <summary>
        /// Uses group number 0 with the remove-all action; on confirmation the device's local group
        /// set is emptied.
        /// </summary>
        public override bool RemoveFromAllGroups(uint address)
        {
            bool bRet = false;
           
            NeoLinkData frame = NeoLinkData.NewFrame();
            frame.byMode = (byte)NeoLinkMode.NL_GROUPCONFIG;
            frame.byAddress = (byte)address;
            frame.data[0] = 0;
            frame.data[1] = (byte)neoGroupsActionMode.neoGroupsRemoveAll;
           
            NeoLinkData recvframe = SendAndReceive(frame);
            if (recvframe.isOK && recvframe.data[2] == 0)
            {
                DeviceData _device;
                if (_devices.TryGetValue((UInt16)address, out _device))
                {
                    _device.Groups.Clear();
                }
                bRet = true;
            }

            return bRet;
        }
      
        /// <summary>
        /// Asks the box for one device's groups. The reply holds a count in data[0] and group
        /// numbers after it, and the count is capped at 23 so the loop stays inside the 24-byte
        /// data array. Each number gets 200 added back and is recorded on the device, and any group
        /// not yet known locally is fetched by name through ViewGroup. The address must already be
        /// a key in _devices, because the indexer is used directly.
        /// </summary>
        public override bool GetGroups(uint address)
        {
            bool bRet = false;
            
            NeoLinkData frame = NeoLinkData.NewFrame();
            
            frame.byMode = (byte)NeoLinkMode.NL_GROUP_REFRESH_ADDRESS;
            frame.byAddress = (byte)address;
            NeoLinkData recvframe = SendAndReceive(frame);
            if (recvframe.isOK) 
            {
                _devices[(ushort)address].Groups.Clear();
                int groupcount = Math.Min(recvframe.data[0], recvframe.data.Length - 1);
                for (int i = 0; i < groupcount; i++ )
                {
                    UInt16 grpid = (UInt16)(recvframe.data[i + 1] + NEOLINK_START_GROUP);
                    _devices[(UInt16)address].Groups.Add(grpid);   

                    if(!Groups.ContainsKey(grpid))
                    {
                        // This is a 200 ms pause between requests.
                        System.Threading.Thread.Sleep(200);
                        ViewGroup(address,grpid);
                    }                    
                }
                
                bRet = true;
            }

            return bRet;
        }
      

        /// <summary>
        /// Fetches a group name. Success needs data[1] equal to 0, and the name length in data[2]
        /// is capped at 21 so reading from data[3] stays in range. An empty name becomes text such
        /// as "Group 203" built from the id. TryAdd keeps any name already stored, and the method
        /// still returns true.
        /// </summary>
        public override bool ViewGroup(uint address, UInt16 grpid)
        {
            bool bRet = false;
            NeoLinkData frame = NeoLinkData.NewFrame();
            frame.byMode = (byte)NeoLinkMode.NL_GROUP_REFRESH_NAME;
            frame.byAddress = (byte)address;

            frame.data[0] = (byte)(grpid - NEOLINK_START_GROUP);

            NeoLinkData recvframe = SendAndReceive(frame);
            if (recvframe.isOK && recvframe.data[1] == 0)
            {
                
                int numchars = Math.Min(recvframe.data[2], recvframe.data.Length - 3);
                string name = System.Text.Encoding.ASCII.GetString(recvframe.data, 3, numchars);
                if (name.Length == 0) name = String.Format("Group {0}", grpid.ToString());
                
                if (Groups.TryAdd(grpid,new Group(grpid,name)))
                {
                    _log.Debug(String.Format("Group {0}:{1} added!", grpid, name));
                }

                bRet = true;
            }

            return bRet;
      }

        //Get Network State
        public async void GetNetworkStatusAsync(int delay)
        {
            await Task.Delay(delay).ContinueWith(t => GetNetworkState());
        }

        /// <summary>
        /// Queries the box status. When the reply is valid and data[0] is 0, data[3] gives the
        /// device count, and the local device and group tables are rebuilt from scratch with keys 1
        /// to that count, so a count of 3 yields devices 1, 2 and 3. Each device gets a green flash
        /// through the queue, an announcement event, a 200 ms pause and a GetGroups round trip, so
        /// the call takes longer as the count grows.
        /// </summary>
        public bool GetNetworkState()
        {
            //Get number of devices on the network;
            bool bRet = false;
            
            NeoLinkData networkstatusquery = NeoLinkData.NewFrame();
            networkstatusquery.byMode = (byte)NeoLinkMode.NL_NETWORK_STATUS;
            networkstatusquery.byAddress = 0;
            networkstatusquery.data[0] = (byte)NeoLinkSubMode_Status.neoStatus_StatusInfo;

            NeoLinkData recvframe = SendAndReceive(networkstatusquery);
            if (recvframe.isOK)
            {

                if (recvframe.data[0] == 0)
                {

                    int discoveredDevices = recvframe.data[3];
                    _devices.Clear();
                    _groups.Clear();
                    for (int i = 1; i <= discoveredDevices; i++)
                    {
                        if (_devices.TryAdd((UInt16)i, new DeviceData(i, (UInt16)i, ZIGBEE_BROADCAST_ENDPOINT)))
                        {
                            UInt16 index = (UInt16)i;
                            setRGB(index, new byte[3] {0,254,0},0, DestinationMode.ADDRESS, ZIGBEE_BROADCAST_ENDPOINT);     //flash up online lamps
                            if (this.OnDeviceAnnounced != null) OnDeviceAnnounced(index, _devices[index], _devices.Count);
                            System.Threading.Thread.Sleep(200);
                            GetGroups(index);
                        }
                    }

                    
                }
               
                
            }

            return bRet;
        }
        
        /// <summary>
        /// true maps to commissioning command 1 and false to 2.
        /// </summary>
        public override void PermitJoin(bool permit)
        {
          

            if (permit) ClassicalCommisioning(1);
            else ClassicalCommisioning(2);
        }

        /// <summary>
        /// Sends the command and waits for the reply; enabling also records when the 180 s window
        /// ends. The timer calls this again while commissioning stays open.
        /// </summary>
        public void ClassicalCommisioning(byte command)
        {
            NeoLinkData frame = NeoLinkData.NewFrame();
            
            frame.byMode = (byte)NeoLinkMode.NL_NETWORK;
            frame.byAddress = 0;
            frame.data[0] = (byte)NeoLinkSubMode_NETWORK.NL_NETWORK_CLASSICAL;

            frame.data[1] = command;       //1 enable commissioning . 2 = disable commissioning

            if (command == 1) _permitJoinTimeEnds = DateTime.Now.AddSeconds(_permitJoinTime);

            NeoLinkData recvframe = SendAndReceive(frame);

            CommissioningResponseHandler(recvframe);

        }

        /// <summary>
        /// Reads data[1] as the box's commissioning state. State 1 keeps commissioning open and
        /// re-arms the one-shot timer, so another enable request follows about 2 s later; state 2
        /// or any other value stops that polling. A reply that fails the CRC changes nothing, and
        /// since the timer does not restart itself, polling ends there too.
        /// </summary>
        void CommissioningResponseHandler(NeoLinkData recvData)
        {
            
            if (recvData.isOK)
            {
                if (recvData.data[1] == 1)
                {
                    // Only one device is added per reply even when the count jumps: with 3 known
                    // and 5 reported, key 4 is added now and key 5 on the next poll.
                    byte discoveredDevices = recvData.data[2];
                    if (discoveredDevices > _devices.Count)
                    {
                        // A new lamp is keyed by its Nr, count + 1, as in GetNetworkState; key 0
                        // is the broadcast address.
                        UInt16 index = (UInt16)(_devices.Count + 1);
                        if (_devices.TryAdd(index, new DeviceData(_devices.Count + 1, index, ZIGBEE_BROADCAST_ENDPOINT)))
                        {
                            setRGB(index, new byte[3] {0, 254, 0}, 0, DestinationMode.ADDRESS, ZIGBEE_BROADCAST_ENDPOINT);
                            if (OnDeviceAnnounced != null) OnDeviceAnnounced(index, _devices[index], _devices.Count);
                        }
                    }
                    _AssociationPermit = true;
                    _timer.Enabled = true;
                }
                else if (recvData.data[1] == 2)  //Closing
                {
                    _AssociationPermit = false;
                    _timer.Enabled = false;
                }
                else
                {
                    _AssociationPermit = false;
                    _timer.Enabled = false;

                    _log.Info(String.Format("Unexpected Permit Join Response"));
                }
            }
        }

        

        /// <summary>
        /// Runs on a pool thread 2 s after the timer is enabled; it re-sends the enable command,
        /// whose reply decides whether the timer runs again.
        /// </summary>
        private void OnTimedEvent(Object source, System.Timers.ElapsedEventArgs e)
        {
            ClassicalCommisioning(1);
        }
        
        /// <summary>
        /// Asks the box to release one lamp. Local state changes only if the reply is valid,
        /// data[1] is 0 and the address was in _devices. In that case the leave event gets the
        /// count of devices not yet released, and the device's saved file, named by its hex
        /// address, is deleted.
        /// </summary>
        public override void ReleaseDevice(UInt16 address)
        {
            NeoLinkData frame = NeoLinkData.NewFrame();
            
            frame.byMode = (byte)NeoLinkMode.NL_NETWORK;
            frame.byAddress = (byte)address;
            frame.data[0] = (byte)NeoLinkSubMode_NETWORK.NL_NETWORK_RELEASELAMP;
            frame.data[1] = 0;

            NeoLinkData recvframe = SendAndReceive(frame);

            DeviceData removedDevice;
            if(recvframe.isOK && recvframe.data[1] == 0 && _devices.TryRemove(address, out removedDevice))
            { 
                 int remaining = _devices.Where(x => x.Value.cntReleased == 0).Count();
                 if (OnDeviceLeave != null)
                     OnDeviceLeave(removedDevice.Address, removedDevice, remaining);
                 string file = this.DEVICES_DIRECTORY + @"\" + removedDevice.AddressHex;
                 if (System.IO.File.Exists(file)) System.IO.File.Delete(file);
             }
        }

        
        /// <summary>
        /// orderby reads all entries into a sorted buffer before it yields the first one, so
        /// removals made by ReleaseDevice inside the loop do not disturb the iteration. Devices
        /// already released are skipped, and the rest go in ascending Nr with 200 ms between
        /// requests. The local tables are cleared at the end whether or not each release was
        /// confirmed.
        /// </summary>
        public override void ReleaseAllDevices()
        {
            IEnumerable<KeyValuePair<UInt16, DeviceData>> sortedDict = from entry in _devices orderby entry.Value.Nr ascending select entry;
            foreach (KeyValuePair<UInt16, DeviceData> kvp in sortedDict)
            {
                if (_devices[kvp.Key].cntReleased == 0)
                {
                    _log.Info(String.Format("1.Release Address:{0:X04} ({1})", kvp.Key, _devices[kvp.Key].Nr));
                    ReleaseDevice(kvp.Key);
                    System.Threading.Thread.Sleep(200);
                }
            }
            _devices.Clear();
            _groups.Clear();
        }
        
        /// <summary>
        /// Queues a scene frame: data[0] holds the scene, data[1..2] the current hour and minute,
        /// or the fixed 24 and 60 when stop is set, and data[3] the fixed 100, followed by the
        /// current day and month. It goes to address 0, and no reply is awaited.
        /// </summary>
        public void CallScene(byte sceneid, bool stop)
        {
            NeoLinkData frame = NeoLinkData.NewFrame();
            
            frame.byMode = (byte)NeoLinkMode.NL_SEQUENCES_CALL;
            frame.byAddress = 0;
            frame.data[0] = sceneid;
            if (stop)
            {
                frame.data[1] = 24;
                frame.data[2] = 60;
            }
            else
            {
                frame.data[1] = (byte)DateTime.Now.Hour;
                frame.data[2] = (byte)DateTime.Now.Minute;
            }
            frame.data[3] = 100;
            frame.data[4] = (byte)DateTime.Now.Day;
            frame.data[5] = (byte)DateTime.Now.Month;
            if(!_bc.IsAddingCompleted)
                _bc.Add(frame);
        }




        /// <summary>
        /// Runs once. Shutdown saves state and completes the queue before the sockets close, and
        /// the queue is disposed last.
        /// </summary>
        void Dispose(bool disposing)
        {
            if(!disposedValue)
            {
                if(disposing)
                {
                    Shutdown();
                    if(_udpclient != null)
                    {
                        _udpclient.Close();
                    }
                    if(_recvClient != null)
                    {
                        _recvClient.Close();
                    }
                    
                    if (_bc != null)
                    {
                        _bc.Dispose();
                    }
                }
                disposedValue = true;
            }
        }          

        public void Dispose()
        {
            Dispose(true);
        }
    }


   
    /// <summary>
    /// One 30-byte frame: byte 0 is start, 1 mode, 2 address, 3..26 data, 27 group-update flag, 28
    /// CRC and 29 stop. The data and byArrBuffer arrays are shared by every copy of the struct, so
    /// a copy passed to Send writes into the same buffer.
    /// </summary>
    public struct NeoLinkData
    {
        private const int NL_BUFFER_SIZE = 30;

        private const int DATA_SIZE = 24;
        
        public byte byStart;
        
        public byte byMode;
        
        public byte byAddress;
        
        public byte[] data;

        public byte byGroupUpdate;
        
        public byte byCRC;
        
        public byte byStop;
        
        public byte[] byArrBuffer;

        public bool isOK;

        /// <summary>
        /// Parses a received datagram. Input of 30 bytes or more is copied field by field and
        /// re-serialized with ToByteArray, and it is accepted only if the CRC over bytes 1 to 26
        /// matches byte 28. The received start and stop bytes are kept but not checked. Shorter
        /// input gives a frame with one-byte arrays and isOK false.
        /// </summary>
        public NeoLinkData(byte[] inArr)
        {
            if (inArr.Length >= NL_BUFFER_SIZE)
            {
                byStart = inArr[0];
                byMode = inArr[1];

                byAddress = inArr[2];

                byCRC = inArr[28];
                byStop = inArr[29];

                // The received byte 27 is not kept; the flag is reset to 0, and the CRC does not
                // cover it anyway.
                byGroupUpdate = 0x00;

                data = new byte[DATA_SIZE];
                for (int i = 0; i < DATA_SIZE; i++)
                {
                    data[i] = inArr[i + 3];
                }
                byArrBuffer = new byte[NL_BUFFER_SIZE];
                isOK = false;

                byArrBuffer = ToByteArray();

                if (calcCRC() == inArr[28])
                {
                    isOK = true;
                }
            }
            else
            {
                byStart = 0;
                byMode = 0;
                byAddress = 0;
                byCRC = 0;
                byStop = 0;
                byGroupUpdate = 0x00;
                data = new byte[1];
                byArrBuffer = new byte[1];
                isOK = false;
            }
        }

        /// <summary>
        /// Builds an outgoing frame with start 2, stop 3, zeroed mode, address and data, and its
        /// own buffers; callers fill mode, address and data before queueing or sending.
        /// </summary>
        public static NeoLinkData NewFrame()
        {
            NeoLinkData Frame = new NeoLinkData();
            
            Frame.byStart = 2;
            Frame.byMode = 0;

            Frame.byAddress = 0;

            Frame.byGroupUpdate = 0x00;
            Frame.byCRC = 0;

            Frame.byStop = 3; 
            Frame.data = new byte[DATA_SIZE];
            Frame.byArrBuffer = new byte[NL_BUFFER_SIZE];
            return Frame;
        }

        /// <summary>
        /// Writes the fields into byArrBuffer in wire order and computes the CRC only after bytes 1
        /// to 26 are in place, since calcCRC reads the buffer, not the fields.
        /// </summary>
        public byte[] ToByteArray()
        {
            int idx = 0;
            byArrBuffer[idx++] = byStart;
            byArrBuffer[idx++] = byMode;
            
            byArrBuffer[idx++] = byAddress;

            for (int i = 0; i < DATA_SIZE; i++)
            {
                byArrBuffer[idx++] = data[i];
            }

            byArrBuffer[idx++] = byGroupUpdate;
            byArrBuffer[idx++] = calcCRC();

            byArrBuffer[idx++] = byStop;
            return byArrBuffer;
        }

        /// <summary>
        /// Bitwise 8-bit CRC over buffer bytes 1 to 26, starting from 0. Each byte is fed least
        /// significant bit first, the CRC shifts right one place per bit, and it is XORed with 140
        /// whenever the fed bit differs from the CRC's low bit. The result is also stored in byCRC.
        /// </summary>
        private byte calcCRC()
        {
            int end = 27;
            int crc = 0;

            for (int j = 1; j < end; j++)
            {
                int value = (int)byArrBuffer[j];

                for (int i = 0; i < 8; i++)
                {
                    int bit = 1 & (value ^ crc);
                    crc = (crc / 2) & 0xFF;
                    value = (value / 2) & 0xFF;
                    if (bit != 0)
                    {
                        crc ^= 140;
                    }
                }
            }

            byCRC = (byte)crc;

            return byCRC;

        }
    }

    /// <summary>
    /// Another 30-byte frame: start 2, command, module number, interface id 6, payload from byte 4,
    /// CRC at 28 and stop 3 at 29. The payload ends by byte 27 only if it is at most 24 bytes long;
    /// longer arrays spill into the CRC and stop positions and, past 26 bytes, throw
    /// IndexOutOfRangeException.
    /// </summary>
    internal struct ZBInterfaceData
    {
        public const int DEFAULT_MODULENR = 0;

        private const int BUFFERSIZE_ZIGBEE = 49;

        private const int BUFFERSIZE_SERIAL2USB = 30;

        private const int FADETIME = 200;

        private byte byStart;
        
        public ZBInterfaceCommand byCmd;
        
        public byte ModuleNr;
        
        public byte[] data;
        
        private byte byCRC;
        
        private byte byStop;

        private byte byInterfaceID;

        public byte bytes2send;
        
        public byte[] byArrBuffer;

        /// <summary>
        /// Copies data element by element, so later changes to the caller's array do not alter the
        /// frame; null leaves the payload empty. The buffer and CRC are filled only by ToByteArray.
        /// </summary>
        public static ZBInterfaceData NewFrame( ZBInterfaceCommand cmd, byte[] data)
        {
            ZBInterfaceData Frame = new ZBInterfaceData();
            Frame.byStart = 2;
            Frame.byCmd = cmd;
            Frame.byInterfaceID = 6;
            Frame.ModuleNr = DEFAULT_MODULENR;
            Frame.byStop = 3;
            
            if (data != null)
            {
                Frame.data = new byte[data.Length];
                for (int i = 0; i < data.Length; i++)
                {
                    Frame.data[i] = data[i];
                }
            }

            return Frame;
        }


        /// <summary>
        /// Allocates a new buffer on each call, unlike NeoLinkData, and sets bytes2send to the full
        /// 30 bytes.
        /// </summary>
        public byte[] ToByteArray()
        {
            this.byArrBuffer = new byte[BUFFERSIZE_SERIAL2USB];
            this.byArrBuffer[0] = this.byStart;  //0x02
            this.byArrBuffer[1] = (byte)this.byCmd;
            this.byArrBuffer[2] = this.ModuleNr;
            this.byArrBuffer[3] = this.byInterfaceID;  
            this.byArrBuffer[29] = this.byStop;
            
            if (this.data != null)
            {
                for (int i = 0; i < this.data.Length; i++)
                {
                    this.byArrBuffer[i + 4] = this.data[i];
                }
            }
            // The CRC covers bytes 1 to 27 (end = 28), which is one more byte than NeoLinkData
            // covers. The two frame types are therefore not checksum-compatible.
            this.byArrBuffer[28] = this.calcCRC(BUFFERSIZE_SERIAL2USB - 2);
            this.bytes2send = BUFFERSIZE_SERIAL2USB;
            return this.byArrBuffer;
        }
        /// <summary>
        /// Same bitwise algorithm as NeoLinkData.calcCRC, over bytes 1 up to end - 1.
        /// </summary>
        private byte calcCRC(int end)
        {
            int crc = 0;
            for (int j = 1; j < end; j++)
            {
                int value = (int)this.byArrBuffer[j];
                for (int i = 0; i < 8; i++)
                {
                    int bit = 1 & (value ^ crc);
                    crc = (crc / 2 & 255);
                    value = (value / 2 & 255);
                    if (bit != 0)
                    {
                        crc ^= 140;
                    }
                }
            }
            this.byCRC = (byte)crc;
            
            return this.byCRC;
        }
    }
}
