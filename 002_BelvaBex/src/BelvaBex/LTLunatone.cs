using Evvarix.Helpers;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Text;
using System.Timers;
using System.Threading.Tasks;

namespace BelvaBex
{
    /// <summary>
    /// DALI line behind a Lunatone DALI-USB interface, driven through DALIBusAccess.dll. Devices are
    /// the control gear by short address (0..63); groups 1..16 are the DALI groups 0..15, and
    /// 0xFFFF is the broadcast address.
    /// </summary>
    public class LTLunatone : ColorControlDeviceGroups, IColorControl, IIdentify, IDisposable
    {
        protected const UInt16 DALI_GROUP_OFFSET = 1;
        protected const UInt16 DALI_GROUPS = 16;
        protected const int MAX_SHORT_ADDRESS = 63;

        /// <summary>
        /// Fade time steps of the gear (DTR for STORE DTR AS FADE TIME) in seconds, filled by Initialize.
        /// </summary>
        protected Dictionary<int, double> _daliFadetimes;
        protected CancellationTokenSource _cancelIdentify;
        private Int32 _hDALI;
        private DALIAddressing _addressing;
        private bool disposedValue;
        private readonly object _lockObject = new object();

        public bool? IsFirstScene { get; set; }

        public string SerialNumber { get; private set; }

        public LTLunatone() : base()
        {
            Name = "DALI via Lunatone DALI-USB";
            _deviceInfo.deviceType = DeviceType.LUNATONE_DALI_MOUSE;
            _deviceInfo.deviceProtocol = DeviceProtocol.LUNATONE_DLL;
            _deviceInfo.transportProtocol = TransportProtocol.DLL;
            _broadcast_address = 0xFFFF;
            _hDALI = -1;
            SerialNumber = String.Empty;
            ConnectParameter = Lunatone.LunatoneDALIDLL.ModuleName;
        }

        #region device control

        /// <summary>
        /// FOUND when a DALI interface can be opened (or this one is connected).
        /// </summary>
        public override DeviceDiscoverResult Discover()
        {
            DeviceDiscoverResult res = DeviceDiscoverResult.NOT_FOUND;
            try
            {
                if (_isConnected || (Open() && Close()))
                    res = DeviceDiscoverResult.FOUND;
            }
            catch (Exception e)
            {
                _log.Error(e.Message);
            }
            _isAvailable = res;
            return res;
        }

        /// <summary>
        /// Fills the 16 DALI fade time steps: 0, then 0.5 s * sqrt(2)^n (0.7 s ... 90.5 s). Throws
        /// DllNotFoundException when DALIBusAccess.dll could not be loaded.
        /// </summary>
        public override int Initialize(string none)
        {
            _daliFadetimes = new Dictionary<int, double>(16);
            _daliFadetimes.Add(0, 0.0);
            for (int ix = 1; ix < 16; ix++)
                _daliFadetimes.Add(ix, Math.Round(0.5 * Math.Pow(2, ix / 2.0), 1));
            if (Lunatone.LunatoneDALIDLL.OpenPort == null)
                throw new DllNotFoundException(Lunatone.LunatoneDALIDLL.ModuleName);
            _isInitialized = true;
            return 0;
        }

        /// <summary>
        /// Opens the first DALI-USB interface and loads the saved devices and groups, kept in the
        /// data folder under the interface's serial number.
        /// </summary>
        public override int Connect(int nDevice)
        {
            if (!Open())
                return -1;
            string folder = System.IO.Path.Combine(Settings.GetDataFolder(), SerialNumber);
            GROUPS_DIRECTORY = System.IO.Path.Combine(folder, "groups");
            DEVICES_DIRECTORY = System.IO.Path.Combine(folder, "devices");
            LoadDevices();
            LoadGroups();
            _isConnected = true;
            return 0;
        }

        /// <summary>
        /// Groups and devices are saved and the connection flag cleared only when Close succeeds;
        /// otherwise 0 is returned and the state stays connected.
        /// </summary>
        public override int Disconnect()
        {
            int res = 0;
            if (Close())
            {
                res = 1;
                SaveGroups();
                SaveDevices();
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

        /// <summary>
        /// OpenPort with the first USB interface (auto device); the port comes back as the
        /// interface's own port number, USB_PORT_DEV_BASE + its serial number.
        /// </summary>
        protected bool Open()
        {
            UInt32 port = Lunatone.LunatoneDALIDLL.USB_PORT_BASE;
            Int32 device = Lunatone.LunatoneDALIDLL.DD_AUTODEVICE;
            _hDALI = Lunatone.LunatoneDALIDLL.OpenPort(ref port, ref device, 0);
            if (_hDALI > 0)
                SerialNumber = (port - Lunatone.LunatoneDALIDLL.USB_PORT_DEV_BASE).ToString();
            return _hDALI > 0;
        }

        protected bool Close()
        {
            bool res = Lunatone.LunatoneDALIDLL.ClosePort(_hDALI) >= 0;
            _hDALI = -1;
            return res;
        }

        /// <summary>
        /// Sends one command to the bus and returns the DLL's result: -1 OK, -2 NO, -3 TRASH
        /// (collision), 255 YES, otherwise the answer byte.
        /// </summary>
        public virtual int SendDALIData(UInt32 BusCommand, UInt32 BusData = 0, UInt32 flags = 0, UInt16 BusAddress = 0, UInt32 AdditionalData = 0)
        {
            lock (_lockObject)
            {
                return Lunatone.LunatoneDALIDLL.SendBusData(_hDALI, BusCommand, BusData, flags, BusAddress, AdditionalData, 0);
            }
        }

        /// <summary>
        /// Address flags for a destination: broadcast for BROADCAST or the broadcast address, a
        /// short address for ADDRESS, otherwise the DALI group of the group id.
        /// </summary>
        private uint AddressFlags(uint groupid, DestinationMode m, out UInt16 busAddress)
        {
            busAddress = (UInt16)groupid;
            if (m == DestinationMode.BROADCAST || groupid == _broadcast_address)
                return Lunatone.LunatoneDALIDLL.ADDR_BROADCAST;
            if (m == DestinationMode.ADDRESS)
                return Lunatone.LunatoneDALIDLL.ADDR_ADDR;
            busAddress = (UInt16)(groupid - DALI_GROUP_OFFSET);
            return Lunatone.LunatoneDALIDLL.ADDR_GROUP;
        }

        #endregion

        #region network

        /// <summary>
        /// Asks one short address, or all (-1, after clearing the list), with QUERY CONTROL GEAR
        /// and adds the gear that answer, with their groups. True when any gear answered.
        /// </summary>
        public bool GetNetworkState(int address)
        {
            bool bRet = false;
            int last = address;
            if (address == -1)
            {
                _devices.Clear();
                address = 0;
                last = MAX_SHORT_ADDRESS;
            }
            for (int i = address; i <= last; i++)
            {
                if (SendDALIData(Lunatone.DALICommands.CMD_QUERY_CONTROL_GEAR, 0, Lunatone.LunatoneDALIDLL.ADDR_ADDR, (UInt16)i) == Lunatone.LunatoneDALIDLL.DALI_YES)
                {
                    AddDevice((byte)i);
                    GetGroups((uint)i);
                    bRet = true;
                }
            }
            return bRet;
        }

        public void AddDevice(byte shortAddress)
        {
            if (_devices.TryAdd(shortAddress, new DeviceData(shortAddress + 1, shortAddress, 255)))
            {
                if (OnDeviceAnnounced != null) OnDeviceAnnounced(shortAddress, _devices[shortAddress], _devices.Count);
            }
        }

        /// <summary>
        /// Checks that the gear selected by the search address now holds the short address.
        /// </summary>
        public void QueryShortAddress(byte shortAddress)
        {
            int answer = SendDALIData(Lunatone.DALICommands.CMD_QUERYSHORTADDR);
            if (answer != ((shortAddress << 1) | 1))
                _log.Error(String.Format("DALI short address {0} not programmed (answer {1})", shortAddress, answer));
        }

        /// <summary>
        /// All gear lose their short address: DTR = MASK, broadcast STORE DTR AS SHORT ADDRESS.
        /// </summary>
        public void ReleaseBroadcast()
        {
            SendDALIData(Lunatone.DALICommands.CMD_DTR, 0xFF);
            SendDALIData(Lunatone.DALICommands.CMD_STORE_SHORT_ADDR, 0, Lunatone.LunatoneDALIDLL.ADDR_BROADCAST);
        }

        /// <summary>
        /// Opens the line for new gear: gear without a short address are addressed (DALIAddressing)
        /// on a task and added; AssociationPermit stays true until the search ends.
        /// </summary>
        public override void PermitJoin(bool permit)
        {
            if (permit && !_AssociationPermit)
            {
                _addressing = new DALIAddressing(this, false);
                _addressing.OnFinishedAddressing += AddressingFinished;
                _AssociationPermit = true;
                if (OnPermitJoin != null) OnPermitJoin(true);
                _addressing.RunAsync();
            }
            else if (!permit && _addressing != null)
            {
                _addressing.Cancel();
            }
        }

        private void AddressingFinished(List<uint> foundShortAddresses)
        {
            _AssociationPermit = false;
            if (OnPermitJoin != null) OnPermitJoin(false);
        }

        public override void ReleaseDevice(UInt16 shortaddress)
        {
            SendDALIData(Lunatone.DALICommands.CMD_DTR, 0xFF);
            SendDALIData(Lunatone.DALICommands.CMD_STORE_SHORT_ADDR, 0, Lunatone.LunatoneDALIDLL.ADDR_ADDR, shortaddress);
            DeviceData removedDevice;
            if (_devices.TryRemove(shortaddress, out removedDevice) && OnDeviceLeave != null)
                OnDeviceLeave(shortaddress, removedDevice, _devices.Count);
        }

        public override void ReleaseAllDevices()
        {
            ReleaseBroadcast();
            _devices.Clear();
        }

        #endregion

        #region groups

        public override bool CreateGroup(UInt16 id, string name)
        {
            if (id != _broadcast_address && (id < DALI_GROUP_OFFSET || id >= DALI_GROUP_OFFSET + DALI_GROUPS))
                return false;
            return base.CreateGroup(id, name);
        }

        public override bool AddToGroup(uint address, UInt16 groupid, string groupname)
        {
            CreateGroup(groupid, groupname);
            return GroupCommand(Lunatone.DALICommands.CMD_ADD_TO_GROUP0, address, groupid);
        }

        public override bool RemoveFromGroup(uint address, UInt16 groupid)
        {
            return GroupCommand(Lunatone.DALICommands.CMD_REMOVE_FROM_GROUP0, address, groupid);
        }

        public override bool RemoveFromAllGroups(uint address)
        {
            bool bRet = true;
            for (UInt16 g = DALI_GROUP_OFFSET; g < DALI_GROUP_OFFSET + DALI_GROUPS; g++)
                bRet &= RemoveFromGroup(address, g);
            return bRet;
        }

        /// <summary>
        /// ADD TO / REMOVE FROM GROUP (command + DALI group) to one gear, or to all for the broadcast
        /// address; the groups of the gear concerned are read back.
        /// </summary>
        private bool GroupCommand(int command, uint address, UInt16 groupid)
        {
            UInt16 busAddress;
            uint flags = AddressFlags(address, DestinationMode.ADDRESS, out busAddress);
            bool bRet = groupid >= DALI_GROUP_OFFSET && groupid < DALI_GROUP_OFFSET + DALI_GROUPS
                && SendDALIData((uint)(command + groupid - DALI_GROUP_OFFSET), 0, flags, busAddress) == Lunatone.LunatoneDALIDLL.DALI_OK;
            foreach (UInt16 a in _devices.Keys)
            {
                if (bRet && (a == address || flags == Lunatone.LunatoneDALIDLL.ADDR_BROADCAST)) GetGroups(a);
            }
            return bRet;
        }

        /// <summary>
        /// Reads the group bits of a known gear (QUERY GROUPS 0-7 / 8-15) into its Groups and the
        /// groups' Devices; groups not known yet are created.
        /// </summary>
        public override bool GetGroups(uint address)
        {
            int low = SendDALIData(Lunatone.DALICommands.CMD_QUERY_GROUPS0_7, 0, Lunatone.LunatoneDALIDLL.ADDR_ADDR, (UInt16)address);
            int high = SendDALIData(Lunatone.DALICommands.CMD_QUERY_GROUPS8_15, 0, Lunatone.LunatoneDALIDLL.ADDR_ADDR, (UInt16)address);
            DeviceData dd;
            if (low < 0 || high < 0 || !_devices.TryGetValue((UInt16)address, out dd))
                return false;
            dd.Groups.Clear();
            for (int g = 0; g < DALI_GROUPS; g++)
            {
                UInt16 grpid = (UInt16)(g + DALI_GROUP_OFFSET);
                bool member = (((high << 8) | low) & (1 << g)) != 0;
                if (member)
                {
                    dd.Groups.Add(grpid);
                    CreateGroup(grpid, null);
                }
                Group grp;
                if (Groups.TryGetValue(grpid, out grp))
                {
                    grp.Devices.Remove(dd.Address);
                    if (member) grp.Devices.Add(dd.Address);
                }
            }
            return true;
        }

        public override bool ViewGroup(uint address, UInt16 grpid)
        {
            return GetGroups(address) && _devices[(UInt16)address].Groups.Contains(grpid);
        }

        #endregion

        #region IColorControl

        public void setCCTBrightness(uint groupid, float CCT, string strB, UInt16 fadetime, string UnitOfBrightness, string Comment, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = 255)
        {
            setBrightness(groupid, strB, fadetime, UnitOfBrightness, m, EndPoint);
            setCCT(groupid, CCT, fadetime, m, EndPoint);
        }

        public void setBrightness(uint groupid, string strB, UInt16 fadetime, string UnitOfBrightness, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = 255)
        {
            byte iB = 0;
            if (byte.TryParse(strB, out iB))
                setBrightness(groupid, iB, fadetime, m, EndPoint);
        }

        /// <summary>
        /// Direct arc power control; 255 is sent as 254, since 0xFF (MASK) means "no change".
        /// </summary>
        public void setBrightness(uint groupid, byte brightness, UInt16 fadetimeMS, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = 255)
        {
            UInt16 busAddress;
            uint flags = AddressFlags(groupid, m, out busAddress);
            SetFadeTime(flags, busAddress, fadetimeMS);
            SendDALIData(Lunatone.DALICommands.CMD_DIRECT_LIGHT_CONTROL, Math.Min(brightness, (byte)254), flags, busAddress);
        }

        public void setCCT(uint groupid, float CCT, UInt16 fadetimeMS, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = 255)
        {
            setMired(groupid, CCT2Mired(CCT), fadetimeMS, m, EndPoint);
        }

        public void setMired(uint groupid, float Mirek, UInt16 fadetimeMS, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = 255)
        {
            UInt16 busAddress;
            uint flags = AddressFlags(groupid, m, out busAddress);
            SetFadeTime(flags, busAddress, fadetimeMS);
            SetTemporaryColour(Lunatone.DALICommands.CMD_SET_TEMPORARY_COLORTEMPEATURE, BitConverter.GetBytes((UInt16)Mirek), flags, busAddress);
            ActivateColour(flags, busAddress);
        }

        /// <summary>
        /// x and y go to the gear as 65536 * x, 65536 * y (at most 0xFFFE; 0xFFFF is MASK).
        /// </summary>
        public void setXy(uint groupid, CIECoords cie, UInt16 fadetimeMS, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = 255)
        {
            UInt16 busAddress;
            uint flags = AddressFlags(groupid, m, out busAddress);
            SetFadeTime(flags, busAddress, fadetimeMS);
            SetTemporaryColour(Lunatone.DALICommands.CMD_SET_TEMPORARY_X_COORDINATE, BitConverter.GetBytes((UInt16)Math.Min(65534d, 65536d * cie.x)), flags, busAddress);
            SetTemporaryColour(Lunatone.DALICommands.CMD_SET_TEMPORARY_Y_COORDINATE, BitConverter.GetBytes((UInt16)Math.Min(65534d, 65536d * cie.y)), flags, busAddress);
            ActivateColour(flags, busAddress);
        }

        public void setRGB(uint groupid, byte[] rgb, UInt16 fadetimeMS, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = 255)
        {
            UInt16 busAddress;
            uint flags = AddressFlags(groupid, m, out busAddress);
            SetFadeTime(flags, busAddress, fadetimeMS);
            byte[] dtr = { Math.Min(rgb[0], (byte)254), Math.Min(rgb[1], (byte)254), Math.Min(rgb[2], (byte)254) };
            SetTemporaryColour(Lunatone.DALICommands.CMD_SET_TEMPORARY_RGB_DIMLELVEL, dtr, flags, busAddress);
            ActivateColour(flags, busAddress);
        }

        /// <summary>
        /// Stores the fade step nearest to fadetime (ms) in the gear: DTR, STORE DTR AS FADE TIME.
        /// </summary>
        private void SetFadeTime(uint flags, UInt16 busAddress, UInt16 fadetime)
        {
            int step = 0;
            foreach (KeyValuePair<int, double> f in _daliFadetimes)
            {
                if (Math.Abs(f.Value * 1000 - fadetime) < Math.Abs(_daliFadetimes[step] * 1000 - fadetime)) step = f.Key;
            }
            SendDALIData(Lunatone.DALICommands.CMD_DTR, (uint)step);
            SendDALIData(Lunatone.DALICommands.CMD_STORE_FADETIME, 0, flags, busAddress);
        }

        /// <summary>
        /// DT8: the value goes to DTR, DTR1 (and DTR2), then ENABLE DEVICE TYPE 8 and the SET
        /// TEMPORARY command; the gear keep it until ACTIVATE.
        /// </summary>
        private void SetTemporaryColour(int command, byte[] value, uint flags, UInt16 busAddress)
        {
            int[] dtrs = { Lunatone.DALICommands.CMD_DTR, Lunatone.DALICommands.CMD_DTR1, Lunatone.DALICommands.CMD_DTR2 };
            for (int i = 0; i < value.Length; i++)
                SendDALIData((uint)dtrs[i], value[i]);
            SendDALIData(Lunatone.DALICommands.CMD_ENABLEDEVICETYPEX, 8);
            SendDALIData((uint)command, 0, flags, busAddress);
        }

        private void ActivateColour(uint flags, UInt16 busAddress)
        {
            SendDALIData(Lunatone.DALICommands.CMD_ENABLEDEVICETYPEX, 8);
            SendDALIData(Lunatone.DALICommands.CMD_ACTIVATE_COLOR_CHANGE, 0, flags, busAddress);
        }

        #endregion

        /// <summary>
        /// Blinks the gear (off / max, half a second each) for timeInSecs on a task, then leaves
        /// them at max; a new call cancels a running one.
        /// </summary>
        public void Identify(uint groupid, int timeInSecs, DestinationMode m = DestinationMode.NONE)
        {
            UInt16 busAddress;
            uint flags = AddressFlags(groupid, m, out busAddress);
            if (_cancelIdentify != null) _cancelIdentify.Cancel();
            _cancelIdentify = new CancellationTokenSource();
            CancellationToken ct = _cancelIdentify.Token;
            Task.Run(() =>
            {
                for (int i = 0; i < 2 * timeInSecs && !ct.IsCancellationRequested; i++)
                {
                    SendDALIData((uint)(i % 2 == 0 ? Lunatone.DALICommands.CMD_OFF : Lunatone.DALICommands.CMD_RECALL_MAX), 0, flags, busAddress);
                    Thread.Sleep(500);
                }
                SendDALIData(Lunatone.DALICommands.CMD_RECALL_MAX, 0, flags, busAddress);
            });
        }

        void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Shutdown();
                    if (_cancelIdentify != null) _cancelIdentify.Dispose();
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
    /// Thrown during DALI addressing process, if an unexpected condition occured. 
    /// </summary>
    public class DALIAddressingException : Exception
    {
        public DALIAddressingException(String msg) : base(msg)
        { }
    }     

    /// <summary>
    /// Binary search, using delegates as abstraction to dali commands.
    /// The search will return all device adresses found, when there are no more
    /// attempts or all addresses were found. 
    /// </summary>   
    public class DALIBinarySearch
    {
        /// <summary>
        /// Compare work delegate...this is called to varify if all devices are &gt; or &lt;= given search address. 
        /// </summary>
        protected Func<UInt32, int> _compare;

        /// <summary>
        /// Withdraw work delegate, this is called when a device was found, with the address of the device.
        /// </summary>
        protected Func<UInt32, byte, UInt32> _withdraw;

        /// <summary>
        /// Counts bisection steps in the current Run.
        /// </summary>
        private int cntSteps;
        /// <summary>
        /// Holds the short addresses returned by the withdraw delegate, in the order they were
        /// found.
        /// </summary>
        public List<uint> foundSearchAddresses;

        //define delegates
        public OnBeforeNewSearchAddressDelegate OnBeforeNewSearchAddress;
        public OnDeviceFoundDelegate OnDeviceFound;

        //define cancel task
        protected CancellationTokenSource _tokenSource;
        protected CancellationToken _ct;

        #region constructors
        public DALIBinarySearch()
        {
            cntSteps = 0;
            _tokenSource = new CancellationTokenSource();
            _ct = _tokenSource.Token;            
            foundSearchAddresses = new List<UInt32>(64);
        }

        /// <summary>
        /// Both delegates must be non-null before Run is called.
        /// </summary>
        public DALIBinarySearch(Func<UInt32, int> Compare, Func<UInt32, byte, UInt32> Withdraw) : this()
        {            
            _compare = Compare;
            _withdraw = Withdraw;
        }

        #endregion

        #region methods
        /// <summary>
        /// Run the whole binarysearch addressing process. Returns the number of found devices.
        /// </summary>
        /// <param name="numToSearch">max number of devices to be addressed.</param>
        /// <param name="start">the start address</param>
        /// <param name="end">the end address, which is maximum DALI address range</param>
        /// <returns></returns>
        public Int32 Run(UInt32 numToSearch, UInt32 start, UInt32 end)
        {
            //init steps counter
            cntSteps = 0;            
                      
            if(_compare == null)
                throw new System.ArgumentException("\"Compare delegate\" must not be null!");

            if(_withdraw == null )
                throw new System.ArgumentException("\"Withdraw delegate\" must not be null!");

            // A DALIAddressingException or TaskCanceledException ends the search quietly. Run then
            // returns the number found so far.
            try
            { 
                // binary search n devices
                for (byte remaining = 0; remaining < numToSearch && !_ct.IsCancellationRequested; remaining++)
                {
                    // invoke new search address delegate
                    if (OnBeforeNewSearchAddress != null)
                        OnBeforeNewSearchAddress(end);

                    // compare result of call to delegate
                    if (_compare(end) > 0)
                    {
                        // try to search a new device with the binary search algorithm                        
                        BinarySearch(start, end, remaining);                        
                    }
                    else
                    {
                        // no more devices to address from this search range  (end)
                        throw(new DALIAddressingException("No more addresses found!"));
                    }
                }                
            }
            catch (DALIAddressingException )
            {
                //no special handling
            }
            catch (TaskCanceledException)
            {
                //timeout on wait for Busy Task
            }

            return foundSearchAddresses.Count;
        }

        public virtual void Cancel()
        {
            _tokenSource.Cancel();
        }

        /// <summary>
        /// The actual binary search algorithm
        /// </summary>
        /// <param name="start">start of the remaining address range</param>
        /// <param name="end">end of the remaining address range</param>
        /// <param name="cnt">number of devices we are looking for to complete the search</param>
        private void BinarySearch(UInt32 start, UInt32 end, byte cnt)
        {
          
            //calculate bisect of address range
            UInt32 middle = (start + end) / 2;
            // Each recursion halves [start, end], so a 24-bit range takes about 24 compares per
            // device found.
            cntSteps++;

            if (OnBeforeNewSearchAddress != null)
                OnBeforeNewSearchAddress(middle);

            //check devices above bisect
            int cmp = _compare(middle);            

            // When start equals end, the range has narrowed to a single search address and the
            // device there is withdrawn.
            if (Math.Abs(end - start) > 0)
            {

                // A positive compare means some device's random address is at or below middle. The
                // search then keeps the lower half, otherwise it moves to the upper half.
                if (cmp >= 1)
                {
                    //devices with ShortAddress in range[start..middle] available
                    BinarySearch(start, middle, cnt);
                }
                else
                {
                    //no devices left in range [start..middle]. Search devices in upper half [middle..end]
                    BinarySearch(middle + 1, end, cnt);
                } 
            }
            else
            {
                // do withdraw, and pass the shortaddress to withdraw 
                UInt32 newShortAddress = _withdraw( start, cnt);

                //Set the foundAddress to list
                foundSearchAddresses.Add(newShortAddress);

                if(OnDeviceFound != null)
                    OnDeviceFound( (byte)newShortAddress ); 
            }
        }
        #endregion
    }
    
    /// <summary>
    /// Addresses devices on a DALI Line for Lunatone DALI Interface
    /// </summary>
    public class DALIAddressing : DALIBinarySearch
    {
        private LTLunatone _ccd;
        //logger
        private Logger _log;
        
        /// <summary>
        /// Caps the search count and the short-address range at 0..63.
        /// </summary>
        private const int MAX_DEVICES = 64; 

        /// <summary>
        /// maximum dali address range = 2^24
        /// </summary>
        private UInt32 MAX_SEARCH_ADDRESS = (UInt32)(Math.Pow(2, 24) - 1);

        //for performance -> helps us to minimize need for new search lowbyte, highbye and middle byte DA requests        
        private UInt32 _ActualSearchAddress;

        //define addressing task
        private Task _task;

        //state and properties
        public bool IsNewInstallation { get; set; }

        //delegates
        public OnFinishedAddressingDelegate OnFinishedAddressing;

        /// <summary>
        /// 
        /// </summary>
        /// <param name="ccd">Ref to the comcontrol used</param>
        /// <param name="newInstallation"></param>
        public DALIAddressing(LTLunatone ccd, bool newInstallation)
        {            
            IsNewInstallation = newInstallation;

            _ccd = ccd;

            //inject off hand delegates
            _compare = new Func<UInt32, int>(Compare);
            _withdraw = new Func<UInt32, byte, UInt32>(Withdraw);

            //get logger instance
            _log = Logger.GetInstance();

            //delegates
            this.OnBeforeNewSearchAddress += new OnBeforeNewSearchAddressDelegate(BeforeNewSearchAddress);
            this.OnDeviceFound += new OnDeviceFoundDelegate(DeviceFound);
            
            //init for performance reasons
            _ActualSearchAddress = 0;
        }   

 
        /// <summary>
        /// Sends a DALI COMPARE for the search address set before.
        /// </summary>
        /// <param name="searchAddress"></param>
        /// <returns></returns>
        private int Compare(uint searchAddress)
        {
            int ret = 0;

            // The searchAddress argument is not used. COMPARE answers for the search address that
            // BeforeNewSearchAddress last set.
            int state = _ccd.SendDALIData(Lunatone.DALICommands.CMD_COMPARE, 0, Lunatone.LunatoneDALIDLL.ADDR_BROADCAST, 0, 0);

            switch (state)
            {
                // TRASH (several gear answering at once, a collision) maps to 99. That is positive,
                // so the search treats it like a device being present. No answer is NO (-2) -> 0.
                case Lunatone.LunatoneDALIDLL.DALI_TRASH:
                    //collision
                    ret = 99;
                    break;
                // A reply of 0xff means at least one device answered, which maps to 1. Any other
                // state maps to 0.
                case Lunatone.LunatoneDALIDLL.DALI_YES:
                    ret = 1;
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Gets the next unused short address, programs it into the device found and withdraws this device.
        /// </summary>
        /// <param name="searchAddress">Decimal search address for which communication is performed.</param>
        /// <param name="cnt">Number of devices searched so far.</param>
        /// <returns>An unused short address</returns>
        private UInt32 Withdraw(UInt32 searchAddress, byte cnt)
        {
            byte address = GetNextFreeAddress();

            // the short address is sent as: Device Address (6 Bit) + 1 (1 Bit) 
            var shiftedShortaddress = (address << 1) + 1;
            _ccd.SendDALIData(Lunatone.DALICommands.CMD_PROGRAMSHORTADDR, (Byte)shiftedShortaddress, Lunatone.LunatoneDALIDLL.ADDR_BROADCAST, 0,0);
            _ccd.QueryShortAddress(address);
            _ccd.SendDALIData(Lunatone.DALICommands.CMD_WITHDRAW, 0x00, Lunatone.LunatoneDALIDLL.ADDR_ADDR, address,0);

            return address;
        }

        /// <summary>
        /// Returns the next free short address which is not used on the DALI line.
        /// </summary>
        /// <returns>Short address</returns>
        private byte GetNextFreeAddress()
        {
            // If all 64 addresses are taken, 0 is returned.
            byte ret = 0;
            DeviceData dd;
            for (byte i = 0; i < MAX_DEVICES; i++) 
            {
                // Returns the lowest address in 0..63 not yet in _ccd.Devices.
                if (!_ccd.Devices.TryGetValue(i, out dd))
                {
                    return i;
                } 
            }
            return ret;
        }  

        /// <summary>
        /// task based async method on Addressing 
        /// </summary>
        /// <returns></returns>
        public Task RunAsync()
        {
            // Returns null when no LTLunatone was given.
            if (_ccd != null)
            {
                _task = Task.Factory.StartNew(() =>
                               {
                                   DoAddressing();
                               }
                                   , _tokenSource.Token
                              );
            }
            return _task;
        } 

        public override void Cancel()
        {
            //cancel the async task autoaddressing
            _tokenSource.Cancel();

            //wait until task is completed
            if (_task != null)
                _task.Wait(3000);
        }

        /// <summary>
        /// Encapsulates the complete DALI addressing
        /// </summary>
        private void DoAddressing()
        {
            try
            {
                // initialise all devices on a new installation, otherwise only devices without short address
                uint bc = (uint)( (IsNewInstallation) ? 0x00 : 0xff );
                // read the line first: new gear get short addresses that no gear on it uses
                if (!IsNewInstallation)
                    _ccd.GetNetworkState(-1);
                _ccd.SendDALIData(Lunatone.DALICommands.CMD_INITIALISE, bc, Lunatone.LunatoneDALIDLL.ADDR_BROADCAST, 0, 0);

                if (IsNewInstallation)
                    _ccd.ReleaseBroadcast();

                // let the devices generate new random addresses before the search
                _ccd.SendDALIData(Lunatone.DALICommands.CMD_RANDOMISE, 0x00, Lunatone.LunatoneDALIDLL.ADDR_BROADCAST, 0, 0);

                // start addressing search and withdraw, taking note : MAX_SEARCH_ADDRESS IS NOT INCLUDED (!!!)               
                Run(MAX_DEVICES, 0x000000, MAX_SEARCH_ADDRESS);
            }
            catch(OperationCanceledException ore)
            {
                _log.Debug(ore.Message);
            }
            catch(Exception e)
            {
                _log.Error(e.Message);
            }
            finally
            {
                //we must take back control from this device
                _ccd.SendDALIData(Lunatone.DALICommands.CMD_TERMINATE, 0x00, Lunatone.LunatoneDALIDLL.ADDR_BROADCAST, 0, 0);
            }

            //call back subscriber 
            if (OnFinishedAddressing != null)
                OnFinishedAddressing(foundSearchAddresses);

        }

        /// <summary>
        /// Before search address delegate, is called when new search address is 
        /// set during binary search algorithm
        /// </summary>
        /// <param name="newSearchaddress"></param>
        private void BeforeNewSearchAddress(UInt32 newSearchaddress)
        {
            // BitConverter gives the low byte at index 0 on little-endian machines. Only the bytes
            // that changed are sent. Example: 0x7FFFFF -> 0x3FFFFF sends only the high byte.
            // Because _ActualSearchAddress starts at 0, the first call with 0xFFFFFF sends all
            // three bytes.
            byte[] bytesNew = BitConverter.GetBytes(newSearchaddress);
            byte[] bytesOld = BitConverter.GetBytes(_ActualSearchAddress);           

            // set a new search address low byte
            if (bytesNew[0] != bytesOld[0])
                _ccd.SendDALIData(Lunatone.DALICommands.CMD_SEARCHADDRL, bytesNew[0], Lunatone.LunatoneDALIDLL.ADDR_BROADCAST, 0, 0);

            // set a new search address middle byte
            if (bytesNew[1] != bytesOld[1])
                _ccd.SendDALIData(Lunatone.DALICommands.CMD_SEARCHADDRM, bytesNew[1], Lunatone.LunatoneDALIDLL.ADDR_BROADCAST, 0, 0);

            // set a new search address high byte
            if (bytesNew[2] != bytesOld[2])
                _ccd.SendDALIData(Lunatone.DALICommands.CMD_SEARCHADDRH, bytesNew[2], Lunatone.LunatoneDALIDLL.ADDR_BROADCAST, 0, 0);

            // The cache must follow every change, or later byte comparisons would skip bytes the
            // devices still need.
            _ActualSearchAddress = newSearchaddress;
        }

        private void DeviceFound(byte address)
        {
            _ccd.AddDevice(address);
        }   
    }
}
