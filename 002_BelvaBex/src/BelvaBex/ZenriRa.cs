using Evvarix.Helpers;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Pelralin;

namespace BelvaBex
{
    /// <summary>
    /// Controls ZigBee lights through a Pelralin USB stick.
    /// </summary>
    /// <seealso cref="BelvaBex.ColorControlDeviceGroups" />
    /// <seealso cref="BelvaBex.IIdentify" />
    public class ZenriRa : ColorControlDeviceGroups, IScene, IColorControl, IIdentify, IDisposable
    {
        #region Constants

        /// <summary>
        /// The minimum short address
        /// </summary>
        private const ushort MIN_SHORT_ADDRESS = 255;

        /// <summary>
        /// The maximum short address
        /// </summary>
        private const ushort MAX_SHORT_ADDRESS = 0xFFF0;

        /// <summary>
        /// The broadcast address
        /// </summary>
        public const ushort BroadcastAddress = 0xFFFF;

        /// <summary>
        /// The zig bee broadcast endpoint
        /// </summary>
        public const byte ZIGBEE_BROADCAST_ENDPOINT = 0xff;

        /// <summary>
        /// The zig bee standard endpoint
        /// </summary>
        public const byte ZIGBEE_STANDARD_ENDPOINT = 11;
        /// <summary>
        /// The zig bee down endpoint
        /// </summary>
        public const byte ZIGBEE_DOWN_ENDPOINT = 12;
        /// <summary>
        /// The zig bee up endpoint
        /// </summary>
        public const byte ZIGBEE_UP_ENDPOINT = 14;

        /// <summary>
        /// The groupid standard offset
        /// </summary>
        public const int GROUPID_STD_OFFSET = 100;
        /// <summary>
        /// The groupid down offset
        /// </summary>
        public const int GROUPID_DOWN_OFFSET = 200;
        /// <summary>
        /// The groupid up offset
        /// </summary>
        public const int GROUPID_UP_OFFSET = 300;

        /// <summary>
        /// The timeout for message
        /// </summary>
        private const int TIMEOUT_FOR_MESSAGE = 3000;
        /// <summary>
        /// The timeout for request data
        /// </summary>
        private const int TIMEOUT_FOR_REQUEST_DATA = 100;
        /// <summary>
        /// The timeout for startup
        /// </summary>
        private const int TIMEOUT_FOR_STARTUP = 10000;

        /// <summary>
        /// The size of a neighbour table list record
        /// </summary>
        private const int Sizeof_CNeighbourTableListRecord = 22;

        /// <summary>
        /// The position of the command in a frame
        /// </summary>
        private const int CMD_POS = 2;
        /// <summary>
        /// The position of the data start in a frame
        /// </summary>
        private const int DATA_START_POS = 3;

        #endregion Constants

        /// <summary>
        /// The same monitor guards latestTask in EnqueueAction and the whole body of
        /// IndicateDataHandler. While an indication is being processed, EnqueueAction waits, and
        /// the reverse also holds.
        /// </summary>
        private object lockObject = new object();

        /// <summary>
        /// Gets the request identifier.
        /// </summary>
        /// <value>
        /// The request identifier.
        /// </value>
        public uint RequestID { get { return _RequestID; } }
        /// <summary>
        /// The last response identifier
        /// </summary>
        private uint _lastResponseID = 0;
        /// <summary>
        /// The request identifier
        /// </summary>
        private uint _RequestID = 1;

        /// <summary>
        /// The request list
        /// </summary>
        private ConcurrentDictionary<uint, uint> _RequestList;

        /// <summary>
        /// The cntnot released
        /// </summary>
        private int _cntNOTReleased = 0;

        /// <summary>
        /// The hinstance
        /// </summary>
        private int _hInstance = 0;
        /// <summary>
        /// The hdevice list
        /// </summary>
        private int _hDeviceList = -1;

        /// <summary>
        /// The wait handle
        /// </summary>
        private EventWaitHandle _waitHandle;

        /// <summary>
        /// Gets the network list.
        /// </summary>
        /// <value>
        /// The network list.
        /// </value>
        public Dictionary<ulong, CZigBeeNetworkDescriptor> NetworkList { get; private set; }

        /// <summary>
        /// Gets the usb stick short address.
        /// </summary>
        /// <value>
        /// The usb stick short address.
        /// </value>
        public ushort USBStickShortAddress { get { return _USBStickShortAddress; } }

        /// <summary>
        /// Gets the devices announced count.
        /// </summary>
        /// <value>
        /// The devices announced count.
        /// </value>
        public int DevicesAnnouncedCount { get { return _devices.Count; } }

        /// <summary>
        /// The startup status
        /// </summary>
        private int _StartupStatus = 0xff;


        /// <summary>
        /// The hdevice
        /// </summary>
        private int _hDevice = -1;

        /// <summary>
        /// The status
        /// </summary>
        private int _Status = (int)STATUS_CODES.LL_SUCCESS;
        /// <summary>
        /// The anz usb sticks
        /// </summary>
        private int _anzUSBSticks = 0;

        /// <summary>
        /// The usb stick short address
        /// </summary>
        private ushort _USBStickShortAddress;
        /// <summary>
        /// The discovery done
        /// </summary>
        private bool _discoveryDone = false;

        /// <summary>
        /// The extended address
        /// </summary>
        private ulong _ExtendedAddress;
        /// <summary>
        /// The extended panid
        /// </summary>
        private ulong _ExtendedPANID;
        /// <summary>
        /// The panid
        /// </summary>
        private ushort _PANID;
        /// <summary>
        /// The channel
        /// </summary>
        private byte _Channel;
        /// <summary>
        /// The firmware version
        /// </summary>
        private uint _FirmwareVersion;
        /// <summary>
        /// The stack version
        /// </summary>
        private byte _StackVersion;
        /// <summary>
        /// The hardware version
        /// </summary>
        private byte _HardwareVersion;

        /// <summary>
        /// The scan neighbours time
        /// </summary>
        private int _scanNeighboursTime = 5000;
        /// <summary>
        /// The lastscan
        /// </summary>
        private DateTime _lastscan = DateTime.Now;

        /// <summary>
        /// The neighbour device list
        /// </summary>
        private ConcurrentDictionary<ushort, CNeighbourTableListRecord> _NeighbourDeviceList = new ConcurrentDictionary<ushort, CNeighbourTableListRecord>();

        /// <summary>
        /// Whether the instance has been disposed
        /// </summary>
        private bool disposedValue;

        /// <summary>
        /// The known attributes per cluster
        /// </summary>
        private static ReadOnlyDictionary<CLUSTER_ID, Dictionary<int, ZB_Attribute>> _Attributes;

        /// <summary>
        /// The binding tables per device
        /// </summary>
        public ConcurrentDictionary<ushort, List<BindingTableEntry>> BindingTable;

        /// <summary>
        /// Raised when a binding table was received
        /// </summary>
        public OnNewBindingTableDelegate OnNewBindingTable;

        /// <summary>
        /// Set while waiting for a scene response
        /// </summary>
        private bool _waitForResponse;

        /// <summary>
        /// The lamp state read from a scene
        /// </summary>
        private DT8LampState _lampState;


        /// <summary>
        /// Gets the extended panid.
        /// </summary>
        /// <value>
        /// The extended panid.
        /// </value>
        public ulong ExtendedPANID { get { return _ExtendedPANID; } }
        /// <summary>
        /// Gets the panid.
        /// </summary>
        /// <value>
        /// The panid.
        /// </value>
        public ushort PANID { get { return _PANID; } }
        /// <summary>
        /// Gets the channel.
        /// </summary>
        /// <value>
        /// The channel.
        /// </value>
        public ushort Channel { get { return _Channel; } }

        /// <summary>
        /// Gets or sets the serial number.
        /// </summary>
        /// <value>
        /// The serial number.
        /// </value>
        public string SerialNumber { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance is network coordinator.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is network coordinator; otherwise, <c>false</c>.
        /// </value>
        public bool IsNetworkCoordinator
        {
            // The stick counts as coordinator when its network's extended PAN ID equals its own
            // extended address. Before Connect both values are 0, and without the zero check they
            // would compare equal.
            get
            {
                // _ExtendedPANID is unsigned, so this holds only when it is 0, that is when no
                // network is known.
                if (_ExtendedPANID <= 0)
                    return false;
                return _ExtendedPANID == _ExtendedAddress;
            }
        }

        /// <summary>
        /// Gets or sets the is first scene.
        /// </summary>
        /// <value>
        /// The is first scene.
        /// </value>
        public bool? IsFirstScene { get; set; }

        /// <summary>
        /// The bg send task
        /// </summary>
        private BlockingCollection<RequestDataStruct> _bc;
        /// <summary>
        /// The send task
        /// </summary>
        private Task sendTask;
        /// <summary>
        /// The device directory
        /// </summary>
        private string DeviceDirectory;
        /// <summary>
        /// The latest task
        /// </summary>
        private Task latestTask;
        /// <summary>
        /// Gets a value indicating whether this instance is distributed network.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is distributed network; otherwise, <c>false</c>.
        /// </value>
        public bool IsDistributedNetwork { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ZenriRa"/> class.
        /// </summary>
        public ZenriRa() : base()
        {
            try
            {

                Name = "Zigbee via USB-Stick";

                _deviceInfo.deviceType = DeviceType.PELRALIN_USB_STICK;
                _deviceInfo.deviceProtocol = DeviceProtocol.PELRALIN_DLL;
                _deviceInfo.transportProtocol = TransportProtocol.DLL;

                // 2 Bytes shortaddr 
                _broadcast_address = BroadcastAddress;

                _hInstance = 0;
                _hDeviceList = -1;
                _StartupStatus = 0xff;

                _hDevice = -1;

                _Status = (int)STATUS_CODES.LL_SUCCESS;
                _anzUSBSticks = 0;

                // With an AutoResetEvent, each Set releases one waiter and then resets. All
                // request, startup and discovery waits share this one event.
                _waitHandle = new AutoResetEvent(false);
                NetworkList = new Dictionary<ulong, CZigBeeNetworkDescriptor>();
                ConnectParameter = "7bfx.dll";

                _ExtendedAddress = 0;
                _ExtendedPANID = 0;
                _PANID = 0;
                _Channel = 0;
                _AssociationPermit = true;
                _FirmwareVersion = 0;
                _StackVersion = 0;
                _HardwareVersion = 0;
                // Defaults apply when the ini entries are missing: 120 s permit join, 5000 ms scan
                // interval, no distributed network.
                _permitJoinTime = _ini.Read<byte>("Pelralin", "PermitJoinTime", 120);
                _scanNeighboursTime = _ini.Read<int>("Pelralin", "ScanNeighboursTime", 5000);
                IsDistributedNetwork = _ini.Read<bool>("Pelralin", "DistributedNetwork", false);
                _lastscan = DateTime.Now;
                InitAttributes();
                // Concurrency level 2 and capacity 250 are only sizing hints.
                _RequestList = new ConcurrentDictionary<uint, uint>(2, 250);
                _log = Logger.GetInstance();
                // These static handler fields are shared by every instance, so constructing a new
                // instance clears them for all of them.
                PelralinDLL.mIndicateDataStubHandler = null;
                PelralinDLL.mConfirmEnergyDetectionHandler = null;
                PelralinDLL.mConfirmDataStubHandler = null;
                IsFirstScene = false;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Discovers this instance.
        /// </summary>
        /// <returns></returns>
        public override DeviceDiscoverResult Discover()
        {
            DeviceDiscoverResult res = DeviceDiscoverResult.UNKNOWN;
            try
            {
                int hInstance = 0;
                int hDeviceList = -1;
                // Discover uses its own local handles and shuts the DLL down afterwards, so
                // _hInstance and _hDeviceList are left untouched.
                PelralinDLL.Initialize(ref hInstance);

                // The stick count is the low 16 bits of the return value; the upper 16 bits are
                // ignored. For example, 0x00010002 gives 2.
                if (((PelralinDLL.GetDeviceList(ref hDeviceList)) & 0xffff) > 0)     //	Get device list (handle and device type)
                {

                    res = DeviceDiscoverResult.FOUND;
                }
                else
                    res = DeviceDiscoverResult.NOT_FOUND;

                PelralinDLL.Shutdown(hInstance);

                _isAvailable = res;
            }
            catch (Exception)
            {

            }


            return res;
        }


        /// <summary>
        /// Prepares access to the devices.
        /// </summary>
        /// <param name="ip_or_com"></param>
        /// <returns></returns>
        public override int Initialize(string ip_or_com)
        {
            // This returns the number of sticks, not a status. Connect works only after at least
            // one stick was counted here.
            int status = PelralinDLL.Initialize(ref _hInstance);     //	Initialize DLL and create instance

            _log.Debug("******* Initialize *******");
            status = PelralinDLL.GetDeviceList(ref _hDeviceList);     //	Get device list (handle and device type)


            // Anzahl
            _anzUSBSticks = (status & 0xffff);

            if (_anzUSBSticks > 0)
                _isInitialized = true;

            return _anzUSBSticks;
        }

        public override int getDeviceCount()
        {
            return _anzUSBSticks;
        }

        /// <summary>
        /// Connects to a device.
        /// </summary>
        /// <param name="nDevice"></param>
        /// <returns></returns>
        public override int Connect(int nDevice)
        {
            int status = -1;
            byte pStatus = (byte)STATUS_CODES.LL_SUCCESS;

            StringBuilder name = new StringBuilder(255);


            _isConnected = false;
            _AssociationPermit = false;

            _log.Info("******* Connect *******");

            // This requires Initialize to have found sticks; nDevice is only checked against that
            // count.
            if (_isInitialized && nDevice <= _anzUSBSticks)
            {

                // get Serial Number
                status = PelralinDLL.GetDeviceSerialNumber(_hDeviceList, nDevice, name, 255);
                SerialNumber = name.ToString();
                _log.Debug(string.Format("Serialnumber: {0}", SerialNumber));
                status = PelralinDLL.OpenDevice(_hDeviceList, nDevice, ref _hDevice); // Get handle to the device

                // get Version Numbers
                GetVersions();

                // get Network Parameters
                GetMyOwnNetworkParameters();

                // The delegate is kept in a static field of PelralinDLL so it stays reachable
                // while native code holds only a function pointer to it. A delegate collected by
                // the garbage collector cannot be called back. It must be registered before
                // Startup because the startup result arrives through it.
                PelralinDLL.mStartupCompleteHandler = new PelralinDLL.ONNOTIFYSTARTUPCOMPLETEHANDLER(StartupCompleteHandler);
                status = PelralinDLL.SetOnNotifyStartupComplete(_hDevice, PelralinDLL.mStartupCompleteHandler);


                // The first GetMyOwnNetworkParameters call above has just read the stick's state.
                // An extended PAN ID of 0 means the stick holds no network, so a role is set and a
                // new network is started with startupModes. Otherwise the stick restarts into its
                // stored network with joining allowed.
                if (_ExtendedPANID == 0) // No Network yet --> Create Network
                {
                    _log.Info("Create NEW Zigbee Network");
                    // SetDesignatedRole MUST be invoked before command Startup()!
                    if (IsDistributedNetwork)
                    {
                        // In distributed mode the stick takes the router role instead of
                        // coordinator, so the network has no coordinator.
                        status = PelralinDLL.SetDesignatedRole(_hDevice, (uint)DeviceRole.roleRouter, 0, BroadcastAddress, BroadcastAddress,
                            (uint)DEVICE_FEATURES.PERMIT_JOINING, ulong.MaxValue, (byte)STACK_PROFILE.ZIGBEE_20);

                        _log.Info("SetDesignatedRole Router --> Distributed Network");
                    }
                    else
                        status = PelralinDLL.SetDesignatedRole(_hDevice, (uint)DeviceRole.roleCoordinator, 0, BroadcastAddress, BroadcastAddress,
                            (uint)DEVICE_FEATURES.PERMIT_JOINING, 0, (byte)STACK_PROFILE.ZIGBEE_20);


                    status = PelralinDLL.Startup(_hDevice, (int)StartupFlags.startupModes, ref pStatus);

                }
                else
                    status = PelralinDLL.Startup(_hDevice, (int)StartupFlags.startupAllowJoining, ref pStatus);

                _log.Debug("Waiting for network startup...");
                // StartupCompleteHandler stores the status and sets the handle. If no callback
                // arrives within 10000 ms, the code still continues, and the check below sees
                // whatever _StartupStatus held before: 0xff from the constructor on a first start.
                _waitHandle.WaitOne(TIMEOUT_FOR_STARTUP);

                if (_StartupStatus != (int)STATUS_CODES.LL_SUCCESS)
                {
                    status = -1;
                    _log.Error("*******  NOT Connected *******");
                    return status;
                }

                // These are read again because PANID, short address and channel are only final
                // after startup. CreateDeviceDirectory builds its path from _PANID, so it must run
                // after this read.
                GetExtendedAddress();
                GetMyOwnNetworkParameters();

                status = SetupHandlers();

                ConfigureEndpoint();

                // Request IDs still listed from earlier requests are dropped, so only
                // confirmations for new requests are tracked.
                _RequestList.Clear();
                // This must precede LoadDevices and LoadGroups, because it sets DEVICES_DIRECTORY
                // and GROUPS_DIRECTORY. SaveNetworkParams also depends on DeviceDirectory, which
                // is only set here.
                CreateDeviceDirectory();

                LoadDevices();
                LoadGroups();
                // The send queue exists only from this point on. Every method that queues a frame
                // calls _bc.IsAddingCompleted, so any of them called before a finished Connect
                // throws NullReferenceException. The capacity of 10 sets how many frames may wait
                // before producers block.
                _bc = new BlockingCollection<RequestDataStruct>(new ConcurrentQueue<RequestDataStruct>(), 10);
                // Starts the single background sender. It runs until Disconnect calls
                // CompleteAdding.
                sendTask = Task.Run(() => DoSendFrames());

                _isConnected = true;

                _log.Info(string.Format("Operating in ZigBee Network! PANID:{0:X04} ExtPANID:{1:X} SerialNr:{2:X}", _PANID, _ExtendedPANID, SerialNumber));
            }
            return status;
        }

        /// <summary>
        /// Saves the network parameters.
        /// </summary>
        public void SaveNetworkParams()
        {
            try
            {
                // The file is named after the extended PAN ID in decimal, e.g. 4660 gives
                // "4660.pan". Any error is swallowed.
                string path = Path.Combine(DeviceDirectory, _ExtendedPANID + ".pan");
                string json = JsonConvert.SerializeObject(NetworkList, Formatting.Indented);
                File.WriteAllText(path, json);
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Loads the network parameters.
        /// </summary>
        /// <returns></returns>
        public Dictionary<ulong, CZigBeeNetworkDescriptor> LoadNetworkParams()
        {
            Dictionary<ulong, CZigBeeNetworkDescriptor> dict = new Dictionary<ulong, CZigBeeNetworkDescriptor>(1);
            try
            {
                // Only the first *.pan file found is read, and Directory.GetFiles does not
                // guarantee any order. With no file, or on any error, the empty dictionary is
                // returned.
                string path = DeviceDirectory;

                string[] paths = Directory.GetFiles(path,
                     "*.pan",
                     SearchOption.TopDirectoryOnly);
                if (paths.Length > 0)
                {
                    using (StreamReader reader = File.OpenText(paths[0]))
                    {
                        JsonSerializer serializer = new JsonSerializer();
                        dict = (Dictionary<ulong, CZigBeeNetworkDescriptor>)serializer.Deserialize(reader, typeof(Dictionary<ulong, CZigBeeNetworkDescriptor>));
                    }
                }
            }
            catch (Exception) { }
            return dict;

        }
        #region Setup

        /// <summary>
        /// Creates the device directory.
        /// </summary>
        private void CreateDeviceDirectory()
        {
            // Example: PANID 0x1A2B and entry assembly "App" give
            // <CommonApplicationData>\App\1A2B. Each PAN gets its own directory, so stored devices
            // and groups of different networks stay apart.
            DeviceDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location), string.Format("{0:X}", _PANID));
            if (!Directory.Exists(DeviceDirectory))
            {
                Directory.CreateDirectory(DeviceDirectory);
            }
            GROUPS_DIRECTORY = Path.Combine(DeviceDirectory, "groups");
            DEVICES_DIRECTORY = Path.Combine(DeviceDirectory, "devices");
        }
        /// <summary>
        /// Configures the endpoint.
        /// </summary>
        /// <returns></returns>
        private int ConfigureEndpoint()
        {
            byte pStatus = (byte)STATUS_CODES.LL_SUCCESS;
            byte[] input_clusters = new byte[] {
                                    0x01, 0x04, 0x01, 0x02, 0x02, 0x00, 0x02, 0x00,
                                    0x00, 0x06, 0x00, 0x02, 0x06, 0x00, 0x08, 0x00};

            PelralinDLL.ConfigureEndpoint(_hDevice, input_clusters, input_clusters.Length, ref pStatus);
            return pStatus;
        }

        /// <summary>
        /// Setups the handlers.
        /// </summary>
        /// <returns></returns>
        private int SetupHandlers()
        {
            PelralinDLL.mConfirmationHandler = new PelralinDLL.ONCONFIRMDATAHANDLER(ConfirmDataHandler);
            PelralinDLL.SetOnConfirmData(_hDevice, PelralinDLL.mConfirmationHandler);


            PelralinDLL.mIndicationHandler = new PelralinDLL.ONINDICATEDATAHANDLER(IndicateDataHandler);
            PelralinDLL.SetOnIndicateData(_hDevice, PelralinDLL.mIndicationHandler);

            PelralinDLL.mConfirmDeviceTransactionHandler = new PelralinDLL.ONCONFIRMDEVICETRANSACTIONHANDLER(ConfirmDeviceTransactionHandler);
            PelralinDLL.SetOnConfirmDeviceTransaction(_hDevice, PelralinDLL.mConfirmDeviceTransactionHandler);

            PelralinDLL.mDeviceAnnouncementHandler = new PelralinDLL.ONNOTIFYDEVICEANNOUNCEMENTHANDLER(DeviceAnnouncementHandler);
            PelralinDLL.SetOnNotifyDeviceAnnouncement(_hDevice, PelralinDLL.mDeviceAnnouncementHandler);

            PelralinDLL.mPermitJoinHandler = new PelralinDLL.ONNOTIFYPERMITJOININGHANDLER(PermitJoinHandler);
            int status = PelralinDLL.SetOnNotifyPermitJoining(_hDevice, PelralinDLL.mPermitJoinHandler);
            PelralinDLL.mConfirmNetworkDiscoveryHandler = new PelralinDLL.ONCONFIRMNETWORKDISCOVERYHANDLER(ConfirmNetworkDiscoveryHandler);
            return status;
        }

        /// <summary>
        /// Gets the versions.
        /// </summary>
        /// <returns></returns>
        private int GetVersions()
        {
            int status = PelralinDLL.GetVersions(_hDevice, ref _FirmwareVersion, ref _StackVersion, ref _HardwareVersion);
            _log.Debug(string.Format("FirmwareVersion: {0:X}", _FirmwareVersion));
            _log.Debug(string.Format("StackVersion: {0:X}", _StackVersion));
            _log.Debug(string.Format("HardwareVersion: {0:X}", _HardwareVersion));
            return status;
        }

        /// <summary>
        /// Gets the extended address.
        /// </summary>
        /// <returns></returns>
        private int GetExtendedAddress()
        {
            int status = PelralinDLL.GetExtendedAddress(_hDevice, ref _ExtendedAddress);
            _log.Debug(string.Format("ExtendedAddress: {0:X}", _ExtendedAddress));
            return status;
        }

        /// <summary>
        /// Gets my own network parameters.
        /// </summary>
        /// <returns></returns>
        private int GetMyOwnNetworkParameters()
        {
            // This runs both before and after startup. Before startup, a result of 0 tells Connect
            // that no network exists yet.
            int status = PelralinDLL.GetNetworkParameters(_hDevice, ref _ExtendedPANID, ref _PANID, ref _USBStickShortAddress, ref _Channel, ref _AssociationPermit);

            _log.Debug(string.Format("ExtendedPANID: {0:X}", _ExtendedPANID));
            _log.Debug(string.Format("PANID: {0:X}", _PANID));
            _log.Debug(string.Format("ShortAddress: {0:X}", _USBStickShortAddress));
            _log.Debug(string.Format("Channel: {0}", _Channel));
            _log.Debug(string.Format("AssociationPermit: {0}", _AssociationPermit));

            // Discovered networks are dropped here, and only the stick's own network is added
            // back.
            NetworkList.Clear();

            CZigBeeNetworkDescriptor d;
            d = new CZigBeeNetworkDescriptor();
            d.m_qwExtendedPANID = _ExtendedPANID;
            d.m_nLogicalChannel = _Channel;
            d.m_bPermitJoining = _AssociationPermit ? (byte)1 : (byte)0;
            d.m_nZigBeeVersion = _StackVersion;
            NetworkList.Add(_ExtendedPANID, d);

            return status;
        }

        /// <summary>
        /// Closes the interface/device.
        /// </summary>
        /// <returns></returns>
        public override int Disconnect()
        {
            int status = (int)STATUS_CODES.LL_SUCCESS;
            // A non-null _bc means Connect ran to its end, which also guarantees that
            // DeviceDirectory is set for SaveNetworkParams.
            if (_hDevice > -1 && _bc != null)
            {
                // Adding is completed first so the send loop drains and ends. From then on every
                // queueing method sees IsAddingCompleted and drops its frame without notice.
                _bc.CompleteAdding();
                SaveNetworkParams();
                byte pStatus = (byte)STATUS_CODES.LL_SUCCESS;
                _log.Info("******* Disconnect *******");
                status = PelralinDLL.ClearEndpoint(_hDevice, 1, ref pStatus);
                status = PelralinDLL.CloseDevice(_hDevice);
                _NeighbourDeviceList.Clear();
                _devices.Clear();
            }

            _isConnected = false;
            return status;
        }


        /// <summary>
        /// Shuts the DLL down.
        /// </summary>
        /// <returns></returns>
        public override int Shutdown()
        {
            int status = (int)STATUS_CODES.LL_SUCCESS;
            // _hInstance starts at 0, so this branch also runs when Initialize was never called.
            if (_hInstance >= 0)
            {
                if (_isConnected)
                    Disconnect();
                _log.Debug("******* Shutdown *******");
                // Shutdown DLL
                status = PelralinDLL.Shutdown(_hInstance);
            }
            _isInitialized = false;


            return status;
        }

        /// <summary>
        /// Resets the stick.
        /// </summary>
        /// <param name="full">if set to <c>true</c> [full].</param>
        /// <returns></returns>
        public bool ResetStick(bool full = false)
        {
            // The result is true only for LL_SUCCESS.
            int status = PelralinDLL.RevertToFactoryFreshSettings(_hDevice, full);
            if (status != (int)STATUS_CODES.LL_SUCCESS)
                return false;
            return true;
        }

        #endregion
        
        /// <summary>
        /// Releases all devices.
        /// </summary>
        public async Task ReleaseAllDevicesAsync()
        {

            // Remove routers first
            await Task.Run(new Action(() => ReleaseAllDevices()));
            // remove endpoints
            await Task.Run(new Action(() => ReleaseBroadcast()));

        }

        /// <summary>
        /// Releases all devices.
        /// </summary>
        public override void ReleaseAllDevices()
        {

            // Devices are released newest first, by descending Nr. Each LeaveRequest waits up to
            // 3000 ms for a confirmation, plus a 200 ms pause. A device leaves _devices only when
            // its leave response arrives in ConfirmDeviceTransactionHandler.
            foreach (KeyValuePair<ushort, DeviceData> entry in _devices.OrderByDescending(entry => entry.Value.Nr))
            {
                if (_devices[entry.Key].cntReleased == 0)
                {
                    _log.Info(string.Format("1.Release Address:{0:X04} ({1})", entry.Key, _devices[entry.Key].Nr));
                    LeaveRequest(entry.Key);
                    System.Threading.Thread.Sleep(200);
                    _cntNOTReleased = _devices.Count();
                }
            }
            // Only the local group list is cleared; nothing is sent to the devices for this.
            _groups.Clear();
        }
        /// <summary>
        /// Releases the broadcast.
        /// </summary>
        public void ReleaseBroadcast()
        {
            _log.Info(string.Format("3.Release Broadcast:{0:X04}", Broadcast_Address));
            LeaveRequest((ushort)Broadcast_Address, true);
        }

        /// <summary>
        /// Releases the device.
        /// </summary>
        /// <param name="ShortAddress">The short address.</param>
        public override void ReleaseDevice(ushort ShortAddress)
        {
            if (_devices[ShortAddress].cntReleased == 0)
            {
                System.Threading.Thread.Sleep(200);
                _log.Info(string.Format("Release Address:{0:X04} ({1})", ShortAddress, _devices[ShortAddress].Nr));
                LeaveRequest(ShortAddress);
                _cntNOTReleased = _devices.Count();
            }

        }



        /// <summary>
        /// Joins the network.
        /// </summary>
        /// <param name="ExtPanID">The ext pan identifier.</param>
        public void JoinNetwork(ulong ExtPanID)
        {
            byte pStatus = (byte)STATUS_CODES.LL_SUCCESS;

            // The stick joins the given extended PAN as a router. Addresses and network parameters
            // are refreshed only when startup reports success within 10000 ms.
            PelralinDLL.SetDesignatedRole(_hDevice, (uint)DeviceRole.roleRouter, ExtPanID, BroadcastAddress, BroadcastAddress, (uint)DEVICE_FEATURES.PERMIT_JOINING, 0, (byte)STACK_PROFILE.ZIGBEE_20);


            PelralinDLL.Startup(_hDevice, (int)StartupFlags.startupAllowJoining, ref pStatus);

            _log.Debug("Waiting for network startup...");
            _waitHandle.WaitOne(TIMEOUT_FOR_STARTUP);

            if (_StartupStatus != (int)STATUS_CODES.LL_SUCCESS)
            {

                _log.Error("*******  NOT Connected *******");
                return;
            }

            GetExtendedAddress();
            GetMyOwnNetworkParameters();
        }

        /// <summary>
        /// Leaves the network.
        /// </summary>
        public void LeaveNetwork()
        {
            // The leave request is addressed to the stick itself and waits up to 3000 ms for a
            // confirmation. The local device and group lists are cleared whatever the outcome.
            LeaveRequest(_USBStickShortAddress);
            _devices.Clear();
            _groups.Clear();
        }
        /// <summary>
        /// Prints the neigbours.
        /// </summary>
        private void PrintNeigbours()
        {
            StringBuilder builder = new StringBuilder();
            foreach (KeyValuePair<ushort, CNeighbourTableListRecord> entry in _NeighbourDeviceList)
            {
                builder.Append(string.Format("{0:X04}({1:X}/{2:X}), ", entry.Key, entry.Value.m_nDeviceType, entry.Value.Relationship()));
            }
            _log.Info(string.Format("Parent:{0:X04} Neighbours:{1}", _USBStickShortAddress, builder.ToString()));

            foreach (KeyValuePair<ushort, DeviceData> entry in _devices)
            {
                StringBuilder builder1 = new StringBuilder();
                foreach (KeyValuePair<ushort, CNeighbourTableListRecord> e in _devices[entry.Key].Neighbours)
                {
                    builder1.Append(string.Format("{0:X04}({1:X}/{2:X}), ", e.Key, e.Value.m_nDeviceType, e.Value.Relationship()));
                }
                _log.Info(string.Format("Parent:{0:X04} Neighbours:{1}", entry.Key, builder1.ToString()));
            }
        }

        #region Request Commands

        /// <summary>
        /// Leaves a device.
        /// </summary>
        /// <param name="shortaddress">The shortaddress.</param>
        /// <param name="releaseChilds">if set to <c>true</c> [release childs].</param>
        /// <returns></returns>
        private int LeaveRequest(ushort shortaddress, bool releaseChilds = false)
        {
            byte[] payLoad;
            // The last payload byte is the Mgmt_Leave options byte, following the 8-byte device
            // address. 0x40 sets the remove-children bit.
            if (releaseChilds)
                payLoad = new byte[9] { 0, 0, 0, 0, 0, 0, 0, 0, 0x40 };
            else
                payLoad = new byte[9] { 0, 0, 0, 0, 0, 0, 0, 0, 0 }; // Remove only itself

            return RequestDeviceTransaction(_hDevice, shortaddress, (ushort)(ZDO_REQUESTS.Mgmt_Leave), payLoad, AndWait: true);
        }

        /// <summary>
        /// Addresses the request.
        /// </summary>
        /// <param name="shortaddress">The shortaddress.</param>
        /// <returns></returns>
        private int AddressRequest(ushort shortaddress)
        {
            // The reply arrives in ConfirmDeviceTransactionHandler and is parsed by
            // ParseAddressResponse.
            byte[] payLoad = new byte[4] { 0, 0, 1, 0 };
            return RequestDeviceTransaction(_hDevice, shortaddress, (ushort)(ZDO_REQUESTS.IEEE_Addr), payLoad, AndWait: true);
        }

        /// <summary>
        /// Releases resources.
        /// </summary>
        /// <param name="disposing">if set to <c>true</c> [disposing].</param>
        private void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Shutdown();
                    if (_waitHandle != null)
                        _waitHandle.Close();
                    if (_bc != null)
                        _bc.Dispose();
                }
                disposedValue = true;
            }
        }

        /// <summary>
        /// Releases resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Identifies.
        /// </summary>
        /// <param name="shortaddress">The shortaddress.</param>
        /// <param name="timeInSecs">The time in secs.</param>
        /// <param name="m">The m.</param>
        public void Identify(uint shortaddress, int timeInSecs, DestinationMode m = DestinationMode.NONE)
        {
            // Frame: control byte 0x01 (cluster-specific), sequence number 0, command 0x00
            // (Identify), then the 16-bit identify time in seconds. The default mode NONE makes
            // RequestData treat addresses below 255 as group IDs.
            byte[] payLoad = new byte[5] { 0x01, 0x00, 0x00, 0x00, 0x00 };

            // BitConverter.GetBytes(int) always returns 4 bytes, so this condition always holds.
            // Only the low 16 bits are sent: 70000 s sends 4464, and −1 sends 0xFFFF.
            byte[] btime = BitConverter.GetBytes(timeInSecs);
            if (btime.Length > 2)
            {
                payLoad[3] = btime[0];
                payLoad[4] = btime[1];
            }
            RequestDataStruct rds = new RequestDataStruct((ushort)shortaddress, (ushort)CLUSTER_ID.IDENTIFY, payLoad, m, ZIGBEE_BROADCAST_ENDPOINT);
            if (!_bc.IsAddingCompleted)
                _bc.Add(rds);
        }

        #endregion

        #region GroupeCommands (0x01-0x05)

        /// <summary>
        /// Lampe ON/OFF
        /// </summary>
        /// <param name="groupid"></param>
        /// <param name="on"></param>
        /// <param name="m"></param>
        public void OnOff(uint groupid, bool on, DestinationMode m = DestinationMode.BROADCAST)
        {
            byte[] payLoad = new byte[3] { 0x01, 0, (byte)ONOFF_COMMANDID.OFF };
            if (on)
                payLoad[2] = (byte)ONOFF_COMMANDID.ON;
            // In broadcast mode the given groupid is replaced by the broadcast address.
            if (m == DestinationMode.BROADCAST)
                groupid = _broadcast_address;
            RequestDataStruct rds = new RequestDataStruct((ushort)groupid, (ushort)CLUSTER_ID.ON_OFF, payLoad, m, ZIGBEE_BROADCAST_ENDPOINT);
            if (!_bc.IsAddingCompleted)
                _bc.Add(rds);
        }

        /// <summary>
        /// Toggles the specified groupid.
        /// </summary>
        /// <param name="groupid">The groupid.</param>
        /// <param name="m">The m.</param>
        public void Toggle(uint groupid, DestinationMode m = DestinationMode.BROADCAST)
        {
            byte[] payLoad = new byte[3] { 0x01, 0, (byte)ONOFF_COMMANDID.TOGGLE };
            if (m == DestinationMode.BROADCAST)
                groupid = _broadcast_address;
            RequestDataStruct rds = new RequestDataStruct((ushort)groupid, (ushort)CLUSTER_ID.ON_OFF, payLoad, m, ZIGBEE_BROADCAST_ENDPOINT);
            if (!_bc.IsAddingCompleted)
                _bc.Add(rds);
        }


        /// <summary>
        /// Resets to factory-fresh state.
        /// </summary>
        /// <param name="shortaddress"></param>
        public void ResetToFactoryDefaults(ushort shortaddress)
        {
            byte[] payLoad = new byte[3] { 0x01, 0, (byte)BASIC_COMMANDID.RESET_TO_FACTORY_DEFAULTS };

            // A factory reset is always sent by unicast to the given address.
            RequestDataStruct rds = new RequestDataStruct(shortaddress, (ushort)CLUSTER_ID.BASIC, payLoad, DestinationMode.ADDRESS, ZIGBEE_BROADCAST_ENDPOINT);
            if (!_bc.IsAddingCompleted)
                _bc.Add(rds);
        }

        #endregion

        #region Light Commands

        /// <summary>
        /// Sets the CCT brightness.
        /// </summary>
        /// <param name="groupid">The groupid.</param>
        /// <param name="CCT">The CCT.</param>
        /// <param name="strB">The string b.</param>
        /// <param name="fadetime">The fadetime.</param>
        /// <param name="UnitOfBrightness">The unit of brightness.</param>
        /// <param name="Comment">The comment.</param>
        /// <param name="m">The m.</param>
        /// <param name="EndPoint">The end point.</param>
        public void setCCTBrightness(uint groupid, float CCT, string strB, ushort fadetime, string UnitOfBrightness, string Comment, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = ZIGBEE_BROADCAST_ENDPOINT)
        {
            // Two separate frames are queued, colour temperature first and then level, each with
            // the same fade time.
            setCCT(groupid, CCT, fadetime, m, EndPoint);
            setBrightness(groupid, strB, fadetime, UnitOfBrightness, m, EndPoint);
        }

        /// <summary>
        /// Sets the brightness.
        /// </summary>
        /// <param name="groupid">The groupid.</param>
        /// <param name="strB">The string b.</param>
        /// <param name="fadetime">The fadetime.</param>
        /// <param name="UnitOfBrightness">The unit of brightness.</param>
        /// <param name="m">The m.</param>
        /// <param name="EndPoint">The end point.</param>
        public void setBrightness(uint groupid, string strB, ushort fadetime, string UnitOfBrightness, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = ZIGBEE_BROADCAST_ENDPOINT)
        {

            // byte.Parse throws for text that is not a number or lies outside 0..255, and this
            // method does not catch it.
            setBrightness(groupid, byte.Parse(strB), fadetime, m, EndPoint);
        }

        /// <summary>
        /// Set Brightness with group 0-254
        /// </summary>
        /// <param name="groupid"></param>
        /// <param name="brightness"></param>
        /// <param name="fadetimeMS"></param>
        /// <param name="m"></param>
        /// <param name="EndPoint"></param>
        public void setBrightness(uint groupid, byte brightness, ushort fadetimeMS, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = ZIGBEE_BROADCAST_ENDPOINT)
        {
            // Range from 0x00 to 0xfe
            if (brightness == 0xff)
                brightness = 0xfe;
            byte[] payLoad = new byte[6] { 0x01, 0, (byte)LEVEL_COMMANDID.MOVE_TO_LEVEL_WITH_ONOFF, 0x00, 0x00, 0x00 }; // Move to Level with On/Off, time in 1/10 sec

            payLoad[3] = brightness;

            // Milliseconds become tenths of a second by integer division: 1500 gives 15, 50 gives
            // 0 (an immediate change), and 65535 gives 655. BitConverter follows host byte order;
            // on a little-endian host index 0 is the low byte, which is the order ZigBee frames
            // use.
            byte[] fade = System.BitConverter.GetBytes((ushort)(fadetimeMS / 100));
            payLoad[4] = fade[0]; // low
            payLoad[5] = fade[1]; // high

            if (m == DestinationMode.BROADCAST)
                groupid = _broadcast_address;
            RequestDataStruct rds = new RequestDataStruct((ushort)groupid, (ushort)CLUSTER_ID.LEVEL_CONTROL, payLoad, m, EndPoint);
            if (!_bc.IsAddingCompleted)
                _bc.Add(rds);

        }


        /// <summary>
        /// Sets the CCT.
        /// </summary>
        /// <param name="groupid">The groupid.</param>
        /// <param name="CCT">The CCT.</param>
        /// <param name="fadetimeMS">The fadetime ms.</param>
        /// <param name="m">The m.</param>
        /// <param name="EndPoint">The end point.</param>
        public void setCCT(uint groupid, float CCT, ushort fadetimeMS, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = ZIGBEE_BROADCAST_ENDPOINT)
        {
            setMired(groupid, CCT2Mired(CCT), fadetimeMS, m, EndPoint);
        }

        /// <summary>
        /// Sets the mired.
        /// </summary>
        /// <param name="groupid">The groupid.</param>
        /// <param name="Mirek">The mirek.</param>
        /// <param name="fadetimeMS">The fadetime ms.</param>
        /// <param name="m">The m.</param>
        /// <param name="EndPoint">The end point.</param>
        public void setMired(uint groupid, float Mirek, ushort fadetimeMS, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = ZIGBEE_BROADCAST_ENDPOINT)
        {

            byte[] payLoad = new byte[7] { 0x01, 0, (byte)COLOR_CONTROL_COMMANDID.MOVE_TO_CCT, 0x00, 0x00, 0x00, 0x00 };

            // The fractional part is truncated, e.g. 153.8 sends 153. A value of 250 is sent as
            // bytes 0xFA 0x00.
            byte[] mirek = System.BitConverter.GetBytes((ushort)Mirek);
            payLoad[3] = mirek[0];
            payLoad[4] = mirek[1];
            byte[] fade = System.BitConverter.GetBytes((ushort)(fadetimeMS / 100));
            payLoad[5] = fade[0];
            payLoad[6] = fade[1];

            if (m == DestinationMode.BROADCAST)
                groupid = _broadcast_address;
            RequestDataStruct rds = new RequestDataStruct((ushort)groupid, (ushort)CLUSTER_ID.COLOR_CONTROL, payLoad, m, EndPoint);
            if (!_bc.IsAddingCompleted)
                _bc.Add(rds);
        }

        /// <summary>
        /// Sets the xy.
        /// </summary>
        /// <param name="groupid">The groupid.</param>
        /// <param name="cie">The cie.</param>
        /// <param name="fadetimeMS">The fadetime ms.</param>
        /// <param name="m">The m.</param>
        /// <param name="EndPoint">The end point.</param>
        public void setXy(uint groupid, CIECoords cie, ushort fadetimeMS, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = ZIGBEE_BROADCAST_ENDPOINT)
        {
            byte[] payLoad = new byte[9] { 0x01, 0, (byte)COLOR_CONTROL_COMMANDID.MOVE_TO_COLOR, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

            // x and y on the 0..1 scale are mapped to 0..65535 and truncated, e.g. 0.3127 gives
            // 20492.
            byte[] x = System.BitConverter.GetBytes((ushort)(cie.x * 65535));
            payLoad[3] = x[0];
            payLoad[4] = x[1];
            byte[] y = System.BitConverter.GetBytes((ushort)(cie.y * 65535));
            payLoad[5] = y[0];
            payLoad[6] = y[1];
            byte[] fade = System.BitConverter.GetBytes((ushort)(fadetimeMS / 100));
            payLoad[7] = fade[0];
            payLoad[8] = fade[1];

            if (m == DestinationMode.BROADCAST)
                groupid = _broadcast_address;
            RequestDataStruct rds = new RequestDataStruct((ushort)groupid, (ushort)CLUSTER_ID.COLOR_CONTROL, payLoad, m, EndPoint);
            if (!_bc.IsAddingCompleted)
                _bc.Add(rds);
        }

        /// <summary>
        /// Sets the xy masked fade time.
        /// </summary>
        /// <param name="groupid">The groupid.</param>
        /// <param name="cie">The cie.</param>
        /// <param name="fadetimeMS">The fadetime ms.</param>
        /// <param name="isFirstScene">The is first scene.</param>
        /// <param name="m">The m.</param>
        /// <param name="EndPoint">The end point.</param>
        public void setXyMaskedFadeTime(uint groupid, CIECoords cie, ushort fadetimeMS, bool? isFirstScene, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = ZIGBEE_BROADCAST_ENDPOINT)
        {
            byte[] payLoad = new byte[9] { 0x01, 0, (byte)COLOR_CONTROL_COMMANDID.MOVE_TO_COLOR, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

            byte[] x = System.BitConverter.GetBytes((ushort)(cie.x * 65535));
            payLoad[3] = x[0];
            payLoad[4] = x[1];
            byte[] y = System.BitConverter.GetBytes((ushort)(cie.y * 65535));
            payLoad[5] = y[0];
            payLoad[6] = y[1];
            // setMaskedFadeTime receives the fade time already converted to tenths of a second.
            byte[] fade = System.BitConverter.GetBytes(setMaskedFadeTime(fadetimeMS / 100, isFirstScene));

            payLoad[7] = fade[0];
            payLoad[8] = fade[1];

            if (m == DestinationMode.BROADCAST)
                groupid = _broadcast_address;
            RequestDataStruct rds = new RequestDataStruct((ushort)groupid, (ushort)CLUSTER_ID.COLOR_CONTROL, payLoad, m, EndPoint);
            if (!_bc.IsAddingCompleted)
                _bc.Add(rds);
        }

        /// <summary>
        /// Sets the mired masked fade time.
        /// </summary>
        /// <param name="groupid">The groupid.</param>
        /// <param name="Mirek">The mirek.</param>
        /// <param name="fadetimeMS">The fadetime ms.</param>
        /// <param name="isFirstScene">The is first scene.</param>
        /// <param name="m">The m.</param>
        /// <param name="EndPoint">The end point.</param>
        public void setMiredMaskedFadeTime(uint groupid, float Mirek, ushort fadetimeMS, bool? isFirstScene, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = ZIGBEE_BROADCAST_ENDPOINT)
        {
            byte[] payLoad = new byte[7] { 0x01, 0, (byte)COLOR_CONTROL_COMMANDID.MOVE_TO_CCT, 0x00, 0x00, 0x00, 0x00 };

            byte[] mirek = System.BitConverter.GetBytes((ushort)Mirek);
            payLoad[3] = mirek[0];
            payLoad[4] = mirek[1];
            byte[] fade = System.BitConverter.GetBytes(setMaskedFadeTime(fadetimeMS / 100, isFirstScene));
            payLoad[5] = fade[0];
            payLoad[6] = fade[1];

            if (m == DestinationMode.BROADCAST)
                groupid = _broadcast_address;
            RequestDataStruct rds = new RequestDataStruct((ushort)groupid, (ushort)CLUSTER_ID.COLOR_CONTROL, payLoad, m, EndPoint);
            if (!_bc.IsAddingCompleted)
                _bc.Add(rds);

        }

        /// <summary>
        /// Sets the rgb masked fade time.
        /// </summary>
        /// <param name="groupid">The groupid.</param>
        /// <param name="rgb">The RGB.</param>
        /// <param name="fadetimeMS">The fadetime ms.</param>
        /// <param name="isFirstScene">The is first scene.</param>
        /// <param name="m">The m.</param>
        /// <param name="EndPoint">The end point.</param>
        public void setRGBMaskedFadeTime(uint groupid, byte[] rgb, ushort fadetimeMS, bool? isFirstScene, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = ZIGBEE_BROADCAST_ENDPOINT)
        {
            // rgb needs at least three elements. Only hue (16 bits) and saturation are sent; the V
            // part of RGB2HSV is not part of this frame.
            int[] hsv = RGB2HSV(new RGB(rgb[0], rgb[1], rgb[2]));
            byte[] payLoad = new byte[8] { 0x01, 0, (byte)COLOR_CONTROL_COMMANDID.ENHANCED_MOVE_TO_HUE_AND_SATURATION, 0x00, 0x00, 0x00, 0x00, 0x00 };

            // Hue uses the 0..65535 scale for a full circle, e.g. 120° gives 21845.
            byte[] h = System.BitConverter.GetBytes((ushort)hsv[0]);
            payLoad[3] = h[0];
            payLoad[4] = h[1];
            payLoad[5] = (byte)hsv[1];
            byte[] fade = System.BitConverter.GetBytes(setMaskedFadeTime(fadetimeMS / 100, isFirstScene));
            payLoad[6] = fade[0];
            payLoad[7] = fade[1];

            if (m == DestinationMode.BROADCAST)
                groupid = _broadcast_address;
            RequestDataStruct rds = new RequestDataStruct((ushort)groupid, (ushort)CLUSTER_ID.COLOR_CONTROL, payLoad, m, EndPoint);
            if (!_bc.IsAddingCompleted)
                _bc.Add(rds);
        }

        /// <summary>
        /// Sets the rgb.
        /// </summary>
        /// <param name="groupid">The groupid.</param>
        /// <param name="rgb">The RGB.</param>
        /// <param name="fadetimeMS">The fadetime ms.</param>
        /// <param name="m">The m.</param>
        /// <param name="EndPoint">The end point.</param>
        public void setRGB(uint groupid, byte[] rgb, ushort fadetimeMS, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = ZIGBEE_BROADCAST_ENDPOINT)
        {
            int[] hsv = RGB2HSV(new RGB(rgb[0], rgb[1], rgb[2]));
            byte[] payLoad = new byte[8] { 0x01, 0, (byte)COLOR_CONTROL_COMMANDID.ENHANCED_MOVE_TO_HUE_AND_SATURATION, 0x00, 0x00, 0x00, 0x00, 0x00 };

            byte[] h = System.BitConverter.GetBytes((ushort)hsv[0]);
            payLoad[3] = h[0];
            payLoad[4] = h[1];
            payLoad[5] = (byte)hsv[1];
            byte[] fade = System.BitConverter.GetBytes((ushort)(fadetimeMS / 100));
            payLoad[6] = fade[0];
            payLoad[7] = fade[1];

            if (m == DestinationMode.BROADCAST)
                groupid = _broadcast_address;
            RequestDataStruct rds = new RequestDataStruct((ushort)groupid, (ushort)CLUSTER_ID.COLOR_CONTROL, payLoad, m, EndPoint);
            if (!_bc.IsAddingCompleted)
                _bc.Add(rds);
        }

        #endregion

        #region ColorControl

        /// <summary>
        /// Sets the color loop.
        /// </summary>
        /// <param name="groupid">The groupid.</param>
        /// <param name="Action">The action.</param>
        /// <param name="Direction">The direction.</param>
        /// <param name="timeInSecs">The time in secs.</param>
        /// <param name="startHue">The start hue.</param>
        /// <param name="m">The m.</param>
        /// <param name="EndPoint">The end point.</param>
        public void SetColorLoop(uint groupid, COLOR_LOOP_ACTION Action, COLOR_LOOP_DIRECTION Direction, ushort timeInSecs, ushort startHue, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = ZIGBEE_BROADCAST_ENDPOINT)
        {
            // Byte 3 holds the update flags: 0x01 changes only the action, while 0x0f applies
            // action, direction, time and start hue together. The remaining bytes are the action
            // at 4, direction at 5, loop time in seconds at 6–7 and start hue at 8–9.
            byte[] payLoad = new byte[10] { 0x01, 0, (byte)COLOR_CONTROL_COMMANDID.COLOR_LOOP_SET, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            if (Action == COLOR_LOOP_ACTION.DEACTIVATE)
            {
                payLoad[3] = 0x01;
                payLoad[4] = 0;
            }
            else
            {
                payLoad[3] = 0x0f;
                payLoad[4] = (byte)Action;
                payLoad[5] = (byte)Direction;
                byte[] time = BitConverter.GetBytes(timeInSecs);
                payLoad[6] = time[0];
                payLoad[7] = time[1];
                byte[] hue = BitConverter.GetBytes(startHue);
                payLoad[8] = hue[0];
                payLoad[9] = hue[1];
            }

            if (m == DestinationMode.BROADCAST)
                groupid = _broadcast_address;
            RequestDataStruct rds = new RequestDataStruct((ushort)groupid, (ushort)CLUSTER_ID.COLOR_CONTROL, payLoad, m, EndPoint);
            if (!_bc.IsAddingCompleted)
                _bc.Add(rds);
        }

        /// <summary>
        /// Steps the CCT.
        /// </summary>
        /// <param name="groupid">The groupid.</param>
        /// <param name="stepmode">The stepmode.</param>
        /// <param name="stepsize">The stepsize.</param>
        /// <param name="fadetimeMS">The fadetime ms.</param>
        /// <param name="miredMin">The mired minimum.</param>
        /// <param name="miredMax">The mired maximum.</param>
        /// <param name="m">The m.</param>
        /// <param name="EndPoint">The end point.</param>
        public void StepCCT(uint groupid, COLOR_STEPMODE stepmode, ushort stepsize, ushort fadetimeMS, ushort miredMin, ushort miredMax, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = ZIGBEE_BROADCAST_ENDPOINT)
        {
            // Layout: step mode at 3, step size in mireds at 4–5, transition time in tenths of a
            // second at 6–7, minimum mired at 8–9, maximum mired at 10–11.
            byte[] payLoad = new byte[12] { 0x01, 0, (byte)COLOR_CONTROL_COMMANDID.STEP_CCT, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            payLoad[3] = (byte)stepmode;

            byte[] size = BitConverter.GetBytes(stepsize);
            payLoad[4] = size[0];
            payLoad[5] = size[1];

            byte[] fade = System.BitConverter.GetBytes((ushort)(fadetimeMS / 100));
            payLoad[6] = fade[0];
            payLoad[7] = fade[1];

            byte[] min = BitConverter.GetBytes(miredMin);
            payLoad[8] = min[0];
            payLoad[9] = min[1];

            byte[] max = BitConverter.GetBytes(miredMax);
            payLoad[10] = max[0];
            payLoad[11] = max[1];

            if (m == DestinationMode.BROADCAST)
                groupid = _broadcast_address;
            RequestDataStruct rds = new RequestDataStruct((ushort)groupid, (ushort)CLUSTER_ID.COLOR_CONTROL, payLoad, m, EndPoint);
            if (!_bc.IsAddingCompleted)
                _bc.Add(rds);
        }

        /// <summary>
        /// Performs a ZigBee Device Transaction
        /// This function shall be used when addressing unassociated devices (using broadcast only).
        /// </summary>
        /// <param name="hDevice"></param>
        /// <param name="ZBShortAddress"></param>
        /// <param name="ClusterID"></param>
        /// <param name="payLoad"></param>
        /// <param name="AndWait">true, wait for response otherwise false. if ZBShortAddress!=Broadcast_Address</param>
        /// <returns></returns>
        private int RequestDeviceTransaction(int hDevice, ushort ZBShortAddress, ushort ClusterID, byte[] payLoad, bool AndWait = true)
        {
            int ret = -1;
            // The broadcast address passes 0 as the final DLL argument; unicast transactions pass
            // 625000.
            uint delay = 625000;

            if (ZBShortAddress == Broadcast_Address)  // Broadcast 
                delay = 0;


            ret = PelralinDLL.RequestDeviceTransaction(
            hDevice,		//handle to the device 
            _RequestID,							//request ID
            (byte)DST_ADDRESS_MODE.SHORT,//send mode
            ZBShortAddress,  //short Address  ,
            0,   //xtenAddress ,
            ClusterID,//ClusterID
            payLoad,//Adudata     
            (ushort)payLoad.Length,//ushort size         
            0,
            30,
            2,
            delay);  // fTimeout

            _log.Debug(string.Format("RequestID:{0} Address:{1:x} ClusterID:{2}({3:x})", _RequestID, ZBShortAddress, Enum.GetName(typeof(ZDO_REQUESTS), ClusterID), ClusterID));
            // The ID is recorded before the increment so the confirmation handlers can remove
            // exactly the ID that was sent. The counter is shared by RequestData on the send task
            // and by this method on the calling thread.
            _RequestList[_RequestID] = 0x00; // ADD to List
            _RequestID++;
            if (AndWait)
            {
                // All waits in this class share one AutoResetEvent. Any handler that calls Set
                // releases this wait: data confirmations, device-transaction confirmations,
                // startup and discovery. So a wait can end on a reply to a different request ID.
                // On the 3000 ms timeout only a debug line is written, and the status from the DLL
                // call is returned anyway.
                if (!_waitHandle.WaitOne(TIMEOUT_FOR_MESSAGE))
                    _log.Debug("NOT Signaled RequestDeviceTransaction!");
            }
            return ret;
        }

        /// <summary>
        /// Does the send frames.
        /// </summary>
        private void DoSendFrames()
        {
            try
            {
                // This is the only consumer of _bc. Each frame goes through RequestData, which
                // blocks for up to 3000 ms waiting for a confirmation, so frames leave strictly
                // one at a time. Because the queue is bounded to 10 entries, callers block inside
                // Add once 10 frames are pending.
                while (!_bc.IsCompleted)
                {
                    // Take blocks while the queue is empty. After CompleteAdding, once the queue
                    // has drained, it throws InvalidOperationException; the handler below catches
                    // that to end the loop.
                    RequestDataStruct r = _bc.Take();
                    RequestData(_hDevice, r.shortaddress, r.clusterId, r.payLoad, r.mode, r.Endpoint);
                }
            }
            catch (InvalidOperationException)
            {
                /* probably collection is complete during 
                 * Take -> exception can be ignored
                 */
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Requests the data.
        /// 
        /// Destination MODE:
        /// Sends a APS unicast to a device with the given short address (GroupID_none_addressingMode)
        /// or sends a APS multicast to a group with the given short address (GroupID_unspec_addressingMode),
        /// the receipient is not required to send a APS command frame for acknowledging this message, there is no APS ‑ level message buffering and
        /// the resulting messages are therefore not guaranteed to be delivered reliably (GroupID_unspec_addressingMode is used only with short addressing!).
        /// DO NOT use this function to send msese assages to devices in the unassociated state nor to high IEEE addresses
        /// (i.e. assigned to the endpoints of the sender device).
        /// 
        /// Endpoints
        /// 0x00	ZigBee Device Object (ZDO) data interface endpoint.
        /// 0x01–0xf0	Available endpoints for use by application profiles; includes both standard and manufactureri idefined profiles.
        /// 0xfd–0xfe	Reserved for future use.
        /// 0xff	The broadcast endpoint for sending data to all endpoints on a recipient device.
        /// </summary>
        /// <param name="hDevice">The h device.</param>
        /// <param name="ZBShortAddress">The zb short address.</param>
        /// <param name="ClusterID">The cluster identifier.</param>
        /// <param name="payLoad">The pay load.</param>
        /// <param name="dmode"></param>
        /// <param name="Endpoint">The endpoint.</param>
        /// <returns></returns>
        private int RequestData(int hDevice, ushort ZBShortAddress, ushort ClusterID, byte[] payLoad, DestinationMode dmode, byte Endpoint = ZIGBEE_BROADCAST_ENDPOINT)
        {
            DST_ADDRESS_MODE DstMode = DST_ADDRESS_MODE.NONE;

            // Address-mode rules: the broadcast address is always sent in short mode. With
            // DestinationMode.NONE, values below MIN_SHORT_ADDRESS (255) are taken as group IDs,
            // so 5 is group 5 and 0x1234 is a device. GROUP forces group mode, and every other
            // case is short mode.
            if (ZBShortAddress == Broadcast_Address)  // Broadcast 
                DstMode = DST_ADDRESS_MODE.SHORT;
            else if (dmode == DestinationMode.NONE && ZBShortAddress < MIN_SHORT_ADDRESS)
                DstMode = DST_ADDRESS_MODE.GROUP;
            else if (dmode == DestinationMode.GROUP)
                DstMode = DST_ADDRESS_MODE.GROUP;
            else if (dmode == DestinationMode.ADDRESS)
                DstMode = DST_ADDRESS_MODE.SHORT;
            else
                DstMode = DST_ADDRESS_MODE.SHORT;

            // Every frame uses the Home Automation profile and the endpoint carried in the queued
            // request.
            int ret = PelralinDLL.RequestData(hDevice, _RequestID, (byte)DstMode, ZBShortAddress, 0, Endpoint, (ushort)ZIGBEE_PROFILE_ID.HOME_AUTOMATION, ClusterID, 1, payLoad,
            (ushort)payLoad.Length, 4, 30, 0);

            _RequestList[_RequestID] = 0x00; // ADD to List

            _RequestID++;
            // Waiting here paces the send queue. The next frame is taken only after a confirmation
            // or after 3000 ms.
            if (!_waitHandle.WaitOne(TIMEOUT_FOR_MESSAGE))
                _log.Debug("NOT Signaled RequestData!");

            return ret;
        }



        /// <summary>
        /// Start a new network discovery
        /// </summary>
        /// <param name="delay">The delay.</param>
        /// <returns></returns>
        public Task RequestNetworkDiscoveryAsync(int delay)
        {
            // The discovery runs on a pool thread after the delay in milliseconds and blocks that
            // thread for up to 10000 ms.
            return Task.Delay(delay).ContinueWith(t => RequestNetworkDiscovery());
        }
        /// <summary>
        /// Starts a new network discovery.
        /// </summary>
        /// <returns>devices found</returns>
        public int RequestNetworkDiscovery()
        {
            // 28 bits to define the scan channel mask
            uint ScanChannels = 0x0FFFFFFF;

            _log.Info("Scanning Network...");

            // The handler passed here is created in SetupHandlers, so discovery depends on a
            // completed Connect.
            int ret = PelralinDLL.RequestNetworkDiscovery(_hDevice, ScanChannels, 4, PelralinDLL.mConfirmNetworkDiscoveryHandler);

            if (ret >= 0)
            {
                // The reset drops any signal left by earlier confirmations, so the wait below
                // covers this discovery only.
                _waitHandle.Reset();
                if (!_waitHandle.WaitOne(TIMEOUT_FOR_STARTUP))
                    _log.Debug("NOT Signaled RequestNetworkDiscovery!");
            }
            else
            { _log.Info("ret<0"); }

            return ret;
        }
        #endregion

        #region EventHandler

        /// <summary>
        /// Startups the complete handler.
        /// </summary>
        /// <param name="hDevice">The h device.</param>
        /// <param name="Status">The status.</param>
        /// <returns></returns>
        private int StartupCompleteHandler(int hDevice, byte Status)
        {
            StringBuilder name = new StringBuilder(250);
            PelralinDLL.GetStatusString(name, name.Capacity, Status);
            _log.Debug(string.Format("Startup Complete: Status={0:x}", Status));

            // The status is stored before Set so that Connect or JoinNetwork reads it once it
            // wakes.
            _StartupStatus = Status;

            _waitHandle.Set();
            return (int)STATUS_CODES.LL_SUCCESS;
        }

        /// <summary>
        /// Devices the announcement handler.
        /// </summary>
        /// <param name="hDevice">The h device.</param>
        /// <param name="Application">The application.</param>
        /// <param name="qwAddress">The qw address.</param>
        /// <param name="wAddress">The w address.</param>
        /// <param name="Capabilities">The capabilities.</param>
        /// <param name="TimeStamp">The time stamp.</param>
        /// <returns></returns>
        private int DeviceAnnouncementHandler(int hDevice, byte Application, ulong qwAddress, ushort wAddress, byte Capabilities, UInt32 TimeStamp)
        {
            return AddDevice(wAddress);
        }


        /// <summary>
        /// Add a device.
        /// </summary>
        /// <param name="wAddress">The w address.</param>
        /// <returns></returns>
        private int AddDevice(ushort wAddress)
        {
            bool added = false;

            // Three kinds of address are never added: the stick's own short address, 0 (the ZigBee
            // coordinator address), and 0xFFF8 and above (the reserved and broadcast range).
            if (wAddress != _USBStickShortAddress && wAddress != 0 && wAddress < 0xFFF8)
            {
                int devicenr = 0;
                if (_devices.Count > 0)
                {
                    // The new device gets the highest existing Nr plus one. For example, existing
                    // numbers 1, 2 and 5 give 6, and the first device gets 1.
                    devicenr = _devices.OrderByDescending(x => x.Value.Nr).FirstOrDefault().Value.Nr;
                }
                // TryAdd fails for an address already present, so a re-announcement does not run
                // DoNewDeviceAdded again.
                added = _devices.TryAdd(wAddress, new DeviceData(devicenr + 1, wAddress, ZIGBEE_BROADCAST_ENDPOINT));
            }
            if (added)
            {
                _log.Debug(string.Format("NEW Address:{0:x}", wAddress));
                // The setup work is deferred so that it runs after this native callback has
                // returned, and one new device at a time.
                EnqueueAction(DoNewDeviceAdded, wAddress);
            }
            else
                _log.Debug(string.Format("NO NEW Address:{0:x}", wAddress));

            // inform other software components
            if (OnDeviceAnnounced != null && _devices.ContainsKey(wAddress))
            {
                // This event is raised for every announcement of a device present in _devices,
                // including re-announcements. It is never raised for the excluded addresses above.
                OnDeviceAnnounced.Invoke(wAddress, _devices[wAddress], _devices.Count);
            }

            return (int)STATUS_CODES.LL_SUCCESS;
        }

        /// <summary>
        /// Puts an action on the queue.
        /// </summary>
        /// <param name="action">The action.</param>
        /// <param name="param">The parameter.</param>
        public void EnqueueAction(Action<ushort> action, ushort param)
        {
            lock (lockObject)
            {
                // The first action starts 500 ms after enqueueing, and each later one is chained
                // with ContinueWith, so actions run strictly one after another. ContinueWith runs
                // its continuation even when the previous task faulted, so one failing action does
                // not stop the chain. latestTask is never reset to null, so once the chain has
                // finished, a new action starts at once without the 500 ms delay.
                if (latestTask == null)
                    latestTask = Task.Delay(500).ContinueWith(tsk =>
                    {
                        action(param);
                    });
                else
                    latestTask = latestTask.ContinueWith(tsk =>
                    {
                        action(param);
                    });
            }
        }

        /// <summary>
        /// Does the new device added stuff
        /// </summary>
        /// <param name="wAddress">The wAddress.</param>
        private void DoNewDeviceAdded(ushort wAddress)
        {
            // This runs on the EnqueueAction chain. It sends a fixed hue and saturation to the new
            // device by unicast, extends permit join, and reads one BASIC attribute.
            try
            {
                // init Lamp up
                setRGB(wAddress, new byte[3] { 0x00, 0xfe, 0 }, 0, DestinationMode.ADDRESS);
                // if permit join enabled in UI, enable permit join
                TimeSpan end = _permitJoinTimeEnds - DateTime.Now;
                // A permit-join window still open in the UI is extended to the new device for the
                // remaining whole seconds. For example, a 120 s window with the device joining
                // after 30 s gives 90 s. The window is at most 255 s because _permitJoinTime is a
                // byte, so the byte cast cannot wrap.
                if (end.TotalSeconds >= 1)
                    PermitJoin(wAddress, (byte)end.TotalSeconds); // Permit join only on coordinator

                // Attribute 0x0005 of the BASIC cluster is ModelIdentifier in
                // InitGeneralAttributes.
                ReadAttributes(wAddress, CLUSTER_ID.BASIC, new List<int> { 5 });
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }
        }

        // --------------------------------------------------------------------------
        // Application-implemented callback functions
        // implement these functions to react on the indicated events 
        // --------------------------------------------------------------------------


        /// <summary>
        /// Confirms the data handler.
        /// </summary>
        /// <param name="hDevice">The h device.</param>
        /// <param name="RequestID">The request identifier.</param>
        /// <param name="Timestamp">The timestamp.</param>
        /// <param name="Status">The status.</param>
        /// <returns></returns>
        private int ConfirmDataHandler(int hDevice, int RequestID, int Timestamp, int Status)
        {
            StringBuilder name = new StringBuilder(250);
            PelralinDLL.GetStatusString(name, name.Capacity, (byte)Status);
            // A non-success status is only logged. The handle below is set either way, so the
            // sender never stalls on a failed frame.
            if (Status != (int)STATUS_CODES.LL_SUCCESS)
            {
                _log.Error(string.Format("ERROR RequestID={0} Status={1} ({2:X})", RequestID, name.ToString(), Status));
            }
            // TryRemove writes the removed value into _lastResponseID, and that value is always
            // the 0 stored when the request was registered.
            if (!_RequestList.TryRemove((uint)RequestID, out _lastResponseID))
            {
                _log.Error(string.Format("RequestID:{0} not removed", RequestID));
            }
            _waitHandle.Set();
            return (int)STATUS_CODES.LL_SUCCESS;
        }

        /// <summary>
        /// Confirms the device transaction handler.
        /// 
        /// When the ZigBee Management Request is sent, the destination device's ZigBee Device Object receives the request and processes it.
        /// The ZigBee Stack then invokes this function.It notifies the application about the success status of the request.
        /// If the requested operation was successful, the payload of the management response contains the data which was requested.When
        /// processing an IEEE or NWK address request, make sure that the actual ZigBee Management Response
        /// (ClusterID 0x8000, 0x8001 in lower-case hexadecimal notation) is received and not e.g. only the APS acknowledgement indicating that the request has been
        /// received by the remote application or ZigBee Device Object.The ZigBee Management acknowledgement is a regular MAC acknowledge, so it is being sent
        /// automatically.The application must request an ACK on its side (which it usually does by default).This results in two calls to this handler for each ZigBee
        /// Management Request sent, one call to acknowledge the received APS command frame and the following call with the actual ZigBee Management Response. Make sure
        /// that the ClusterID is 0x8000 or 0x8001.Only then, the result of the management request can be evaluated.
        /// </summary>
        /// <param name="hDevice">The h device.</param>
        /// <param name="RequestID">The request identifier.</param>
        /// <param name="Result">The result.</param>
        /// <param name="qwSourceAddress">The qw source address.</param>
        /// <param name="wSourceAddress">The w source address.</param>
        /// <param name="bSourceAddressingMode">The b source addressing mode.</param>
        /// <param name="DestinationAddress">The destination address.</param>
        /// <param name="ClusterID">The cluster identifier.</param>
        /// <param name="StatusTX">The status tx.</param>
        /// <param name="TimeStampTX">The time stamp tx.</param>
        /// <param name="TimeStampRX">The time stamp rx.</param>
        /// <param name="LinkQuality">The link quality.</param>
        /// <param name="StatusRX">The status rx.</param>
        /// <param name="SecurityStatus">The security status.</param>
        /// <param name="Response">The response.</param>
        /// <param name="cbResponse">The cb response.</param>
        /// <returns></returns>
        private int ConfirmDeviceTransactionHandler(int hDevice, uint RequestID, byte Result, ulong qwSourceAddress,
            ushort wSourceAddress, byte bSourceAddressingMode, ushort DestinationAddress, ushort ClusterID,
            byte StatusTX, uint TimeStampTX, uint TimeStampRX, byte LinkQuality, byte StatusRX, byte SecurityStatus,
            IntPtr Response, ushort cbResponse)
        {
            StringBuilder name = new StringBuilder(250);
            PelralinDLL.GetDeviceObjectsStatusString(name, name.Capacity, Result);

            // A failed ZDO result returns before the _RequestList removal further down, so that
            // request ID stays in the list. The handle is still set, so the waiting sender goes
            // on.
            if (Result != (int)DEVICE_OBJECTS_SERVICES_RESPONSE_STATUS.SUCCESS)
            {
                _log.Error(string.Format("Error!! RequestID:{0} ClusterID:{1:x} Address:{2:X} Result:{3}({4:x})", RequestID, ClusterID, wSourceAddress, name.ToString(), Result));
                _waitHandle.Set();
                return (int)STATUS_CODES.LL_SUCCESS;
            }
            switch (ClusterID)
            {
                case (ushort)ZDO_RESPONSES.Mgmt_Permit_joining:  // Permit Join Response
                    _log.Info(string.Format("RequestID={0} Permit Join Address:{1:x} Response:{2}({3:x})", RequestID, wSourceAddress, name.ToString(), Result));
                    break;
                case (ushort)ZDO_RESPONSES.Mgmt_Lqi:  // LQI Response
                    _log.Info(string.Format("RequestID={0} LQI Response Address:{1:x} LQI:{2} Result:{3}({4:x})", RequestID, wSourceAddress, LinkQuality, name.ToString(), Result));
                    // The neighbour table is parsed only for a successful response.
                    if (Result == (int)STATUS_CODES.LL_SUCCESS)
                        ParseNeighbourTable(wSourceAddress, Response, cbResponse);
                    break;
                case (ushort)ZDO_RESPONSES.IEEE_Addr:  // Address Response
                    if (Result == (int)STATUS_CODES.LL_SUCCESS)
                        ParseAddressResponse(wSourceAddress, Response, cbResponse);
                    break;
                case (ushort)ZDO_RESPONSES.Mgmt_Leave:  // MGMT_Leave Response
                    {
                        _log.Info(string.Format("RequestID={0} Leave Response Address:{1:x} Result:{2}({3:x})", RequestID, wSourceAddress, name.ToString(), Result));
                        try
                        {
                            DeviceData outValue;
                            // The device leaves _devices only when a successful leave response
                            // comes from that same address. OnDeviceLeave receives the count of
                            // devices that remain.
                            if (Result == (int)STATUS_CODES.LL_SUCCESS)
                                if (_devices.TryRemove(wSourceAddress, out outValue))
                                {
                                    _cntNOTReleased = _devices.Count();
                                    if (OnDeviceLeave != null)
                                        OnDeviceLeave.Invoke(outValue.Address, outValue, _cntNOTReleased);
                                }
                        }
                        catch (Exception ex)
                        {
                            _log.Error(ex.Message);
                        }
                        break;
                    }
                case (ushort)ZDO_RESPONSES.Mgmt_Bind_rsp:  // MGMT_Bind Response
                    ParseBindingTable(wSourceAddress, Response, cbResponse);
                    break;
                case (ushort)ZDO_RESPONSES.Bind_rsp:
                    break;
                case (ushort)ZDO_RESPONSES.Unbind_rsp:
                    break;
                default:
                    _log.Error(string.Format("RequestID:{0} ClusterID:{4:x} Unexpected Response Address:{1:x} Result:{2}({3:x})",
                        RequestID, wSourceAddress, name.ToString(), Result, ClusterID));
                    break;
            }
            if (!_RequestList.TryRemove(RequestID, out _lastResponseID))
            {
                _log.Error(string.Format("RequestID:{0} not removed", RequestID));
            }
            _waitHandle.Set();
            return (int)STATUS_CODES.LL_SUCCESS;
        }

        /// <summary>
        /// Confirms the network discovery handler.
        /// </summary>
        /// <param name="hDevice">The h device.</param>
        /// <param name="Status">The status.</param>
        /// <param name="NetworkCount">The network count.</param>
        /// <param name="pDescriptors">The p descriptors.</param>
        /// <returns></returns>
        private unsafe int ConfirmNetworkDiscoveryHandler(int hDevice, byte Status, UInt32 NetworkCount, IntPtr pDescriptors)
        {
            _log.Info(string.Format("Networks found:{0}", NetworkCount));
            GetMyOwnNetworkParameters();
            // GetMyOwnNetworkParameters clears NetworkList and re-adds only the stick's own
            // network. After this handler the list therefore holds the own network plus the
            // networks found in this pass.
            if (Status == (int)PelralinDLL.NETWORK_DISCOVERY_STATUS.SUCCESS)
            {
                for (uint i = 0; i < NetworkCount; i++)
                {
                    CZigBeeNetworkDescriptor d;
                    // The descriptors form one contiguous native array, and entry i starts at
                    // pDescriptors + i * sizeof(CZigBeeNetworkDescriptor). For a repeated extended
                    // PAN ID the first entry is kept, so the stick's own network is never
                    // replaced.
                    d = (CZigBeeNetworkDescriptor)Marshal.PtrToStructure(pDescriptors + sizeof(CZigBeeNetworkDescriptor) * (int)i, typeof(CZigBeeNetworkDescriptor));
                    if (!NetworkList.ContainsKey(d.m_qwExtendedPANID))
                    {
                        NetworkList.Add(d.m_qwExtendedPANID, d);
                        _log.Debug(string.Format("Extended PANID:{0:X} Channel:{1} PermitJoin:{2}", NetworkList[d.m_qwExtendedPANID].m_qwExtendedPANID, NetworkList[d.m_qwExtendedPANID].m_nLogicalChannel, NetworkList[d.m_qwExtendedPANID].m_bPermitJoining));
                    }
                }
            }
            _waitHandle.Set();
            return Status;
        }

        /// <summary>
        /// Indicates incoming data to the local device that were sent by a remote
        /// application using the PRO version of zigbee-procstack.
        /// </summary>
        /// <param name="hDevice"></param>
        /// <param name="Application"></param>
        /// <param name="wqSourceAddress"></param>
        /// <param name="SourceAddress"></param>
        /// <param name="SourceEndpoint"></param>
        /// <param name="bSourceAddressingMode"></param>
        /// <param name="DestinationAddress"></param>
        /// <param name="DestinationEndpoint"></param>
        /// <param name="bDestinationAddressingMode"></param>
        /// <param name="ProfileID"></param>
        /// <param name="ClusterID"></param>
        /// <param name="Timestamp"></param>
        /// <param name="LinkQuality"></param>
        /// <param name="Status"></param>
        /// <param name="SecurityStatus"></param>
        /// <param name="pASDU"></param>
        /// <param name="cbASDU"></param>
        /// <returns></returns>
        private int IndicateDataHandler(int hDevice, byte Application, UInt64 wqSourceAddress, UInt16 SourceAddress,
        byte SourceEndpoint, byte bSourceAddressingMode, UInt16 DestinationAddress, byte DestinationEndpoint, byte bDestinationAddressingMode,
        UInt16 ProfileID, UInt16 ClusterID, UInt32 Timestamp, byte LinkQuality, byte Status,
        byte SecurityStatus, IntPtr pASDU, UInt16 cbASDU)
        {
            int errorcode = 0;

            lock (lockObject)
            {
                // A sender not yet known is added here with Nr = Count + 1 and its source
                // endpoint, without the setup that AddDevice runs. For a known sender the endpoint
                // is replaced by the one it just used.
                if (!_devices.ContainsKey(SourceAddress))
                {
                    _devices.TryAdd(SourceAddress, new DeviceData(_devices.Count + 1, SourceAddress, SourceEndpoint));
                    _log.Debug(string.Format("Device ADDED Unexpectedly! Address: {0:X} ClusterID:{1} ({2:X}) LQI:{3} Status:{4:X}", SourceAddress, Enum.GetName(typeof(CLUSTER_ID), ClusterID), ClusterID, LinkQuality, Status));
                }
                else
                {
                    // The endpoint last used by the sender is kept for later frames to it.
                    _devices[SourceAddress].EndPoint = SourceEndpoint;
                }

                _devices[SourceAddress].lastLQI = LinkQuality;

                // The payload is copied into a managed array so the handlers below work on byte[]
                // and not on the native pointer.
                byte[] resp = new byte[cbASDU];

                Marshal.Copy(pASDU, resp, 0, resp.Length);
                // The low two bits of the ZCL frame control byte give the frame type. 0 is
                // profile-wide (read, write and report attribute traffic) and is handled by
                // HandleResponse_Standard; everything else is dispatched by cluster. For example,
                // 0x18 gives 0 and 0x19 gives 1.
                byte flag = (byte)(resp[0] & 0x03);

                if (flag == (byte)ZCL_FRAME_TYPES.PROFILE_WIDE)
                    errorcode = HandleResponse_Standard(ClusterID, SourceAddress, resp);
                else
                    switch (ClusterID)
                    {
                        case (ushort)CLUSTER_ID.BASIC: // Device Info
                            HandleResponse_Basic(ClusterID, SourceAddress, resp);
                            break;
                        case (ushort)CLUSTER_ID.IDENTIFY: // Identify
                            HandleResponse_Identify(ClusterID, SourceAddress, resp);
                            break;
                        case (ushort)CLUSTER_ID.GROUPS: // Groups
                            HandleResponse_Groups(ClusterID, SourceAddress, resp);
                            break;
                        case (ushort)CLUSTER_ID.ON_OFF: //  On/OFF
                            HandleResponse_OnOff(ClusterID, SourceAddress, resp);
                            break;
                        case (ushort)CLUSTER_ID.SCENES: //  Scenes
                            HandleResponse_Scenes(ClusterID, SourceAddress, resp);
                            break;
                        case (ushort)CLUSTER_ID.LEVEL_CONTROL: // Level Control
                            HandleResponse_LevelControl(ClusterID, SourceAddress, resp);
                            break;
                        case (ushort)CLUSTER_ID.COLOR_CONTROL: // Color Control
                            HandleResponse_ColorControl(ClusterID, SourceAddress, resp);
                            break;
                        case (ushort)CLUSTER_ID.EVVARIX_SPECIFIC: // manufacturer specific
                            HandleResponse_EvvarixSpecific(ClusterID, SourceAddress, resp);
                            break;
                        default:
                            _log.Error(string.Format("Unknown Cluster: {0:x4}", ClusterID));
                            break;
                    }

                // Only HandleResponse_Standard returns a non-zero code, namely the status of a
                // write-attributes response. That status sits at byte 3, which is also the byte
                // passed to OnZCLError.
                if (errorcode != 0)
                {
                    // inform UI to show error
                    if (OnZCLError != null)
                    {
                        StringBuilder name = new StringBuilder(250);
                        PelralinDLL.GetClusterLibraryStatusString(name, name.Capacity, (byte)errorcode);
                        OnZCLError.Invoke(ClusterID, SourceAddress, resp[3], (byte)errorcode, name.ToString());
                    }
                }
                else if (OnNewData != null)
                {
                    // inform UI
                    OnNewData.Invoke(SourceAddress, _devices[SourceAddress]);
                }
            }

            return (int)STATUS_CODES.LL_SUCCESS;
        }

        #endregion

        #region Network Management

        /// <summary>
        /// Permits the join.
        /// </summary>
        /// <param name="permit">if set to <c>true</c> [permit].</param>
        public override void PermitJoin(bool permit)
        {
            if (permit)
            {
                // The end time is kept so that DoNewDeviceAdded can pass the remaining window on
                // to devices joining later. The request goes to the stick and to the broadcast
                // address so the routers open too. Closing sends 0 s to both. Neither call waits
                // for a confirmation.
                _permitJoinTimeEnds = DateTime.Now.AddSeconds(_permitJoinTime);
                PermitJoin(_USBStickShortAddress, _permitJoinTime);
                PermitJoin(BroadcastAddress, _permitJoinTime);
            }
            else
            {
                PermitJoin(_USBStickShortAddress, 0);
                PermitJoin(BroadcastAddress, 0);
            }
        }

        /// <summary>
        /// Permits the join.
        /// </summary>
        /// <param name="shortaddress">The shortaddress.</param>
        /// <param name="openTime">Openness time in seconds.</param>
        /// <returns></returns>
        private int PermitJoin(ushort shortaddress, byte openTime)
        {
            byte[] payLoad = new byte[2] { openTime, 1 }; // Open Network Time in Secs, Allow all Routers to join the network for the time ‘Open Network Time’ in Secs otherwise 0
            // No wait is done, so the permit-join requests from PermitJoin(bool) go out back to
            // back.
            return RequestDeviceTransaction(_hDevice, shortaddress, (ushort)ZDO_REQUESTS.Mgmt_Permit_joining, payLoad, AndWait: false);
        }


        /// <summary>
        /// Permits the join handler.
        /// </summary>
        /// <param name="hDevice">The h device.</param>
        /// <param name="AssociationPermit">if set to <c>true</c> [association permit].</param>
        /// <returns></returns>
        private int PermitJoinHandler(int hDevice, bool AssociationPermit)
        {
            _log.Debug(string.Format("Permit Join: {0}", AssociationPermit));
            _AssociationPermit = AssociationPermit;
            // Opening the network clears the neighbour list so that later scans rebuild it.
            if (_AssociationPermit)
                _NeighbourDeviceList.Clear();
            if (OnPermitJoin != null)
            {
                OnPermitJoin.Invoke(_AssociationPermit);
            }
            return (int)STATUS_CODES.LL_SUCCESS;
        }

        #region Scan

        /// <summary>
        /// Does the scan neighbours.
        /// </summary>
        private void DoScanNeighbours()
        {
            // The loop polls every 500 ms and scans the stick's neighbours once the last parsed
            // reply is older than _scanNeighboursTime (5000 ms by default). A scan that gets no
            // reply leaves _lastscan unchanged, so it is repeated on the next poll.
            while (!_discoveryDone)
            {
                if ((DateTime.Now - _lastscan) > (new TimeSpan(0, 0, 0, 0, _scanNeighboursTime)))
                    ScanNeighbours(_USBStickShortAddress, 0);
                System.Threading.Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Scans all neighbours.
        /// </summary>
        public void ScanAllNeighbours()
        {
            // Each request blocks for up to 3000 ms waiting for a confirmation, so a full scan can
            // take about 3 s × (devices + 1).
            ScanNeighbours(_USBStickShortAddress, 0);
            foreach (KeyValuePair<ushort, DeviceData> entry in _devices)
                ScanNeighbours(entry.Key, 0);
        }
        /// <summary>
        /// Scans the neighbours.
        /// </summary>
        /// <param name="shortAddress">The short address.</param>
        /// <param name="startindex">The startindex.</param>
        /// <returns></returns>
        private int ScanNeighbours(ushort shortAddress, byte startindex)
        {
            // The one-byte start index chooses which page of the neighbour table is returned;
            // ParseNeighbourTable asks for the following pages itself.
            byte[] payLoad = new byte[1] { startindex };
            _log.Debug(string.Format("Scan Neighbours of: {0:X04}", shortAddress));
            return RequestDeviceTransaction(_hDevice, shortAddress, (ushort)ZDO_REQUESTS.Mgmt_Lqi, payLoad, true);
        }

        /// <summary>
        /// Parses the neighbour table.
        /// Table 2.74 Description of LQI Response Parameter Values
        /// 
        /// uint8_t   m_nStatus;             0x00: SUCCESS, 0x80: Not Supported, 0x84: Insufficient Space, 0x8a: No Entry, 0x95: Too Many Entries
        /// uint8_t   m_nNeighborTableEntries;  Number of entries in the device's Neighbor Table.This value need not be the total number of devices
        ///					  in the entire network or even the total number of devices within the device's range.If Status equals '0x8a',
        ///					  this value shall be 0.
        /// uint8_t   m_nStartIndex;         Starting index within the Neighbor Table to begin reporting for the current
        ///					  Mgmt_Lqi_rsp.If Status equals '0x8a', this value shall be 0.
        /// uint8_t   m_nListCount;          Number of records contained within the NeighborTableList for this response
        ///					  (i.e. number of repeated fields). May be less than Neighbor Table Entries –Start Index. If Status is not 
        ///					  equal to '0x00' (i.e. failure), this value shall be zero.
        /// CNeighbourTableListRecords m_pNeighbourTableList[1];
        ///					   Respective fields as specified in Table 2.75, repeated over and
        ///					   over again.Total list size is determined by List Count.If List Count = 0, this field is empty.
        ///
        /// Table 2.75 Records Contained Within the NeighborTableList
        /// uint64   m_qwExtendedPANID;            Its value is equal to macPANId(0x81)
        /// uint64   m_qwExtendedAddress;          64-bit address that is unique to every device. This value may not be known at the time of discovery so this value 
        ///								may be set to FF:FF:FF:FF:FF:FF:FF:FF
        /// uint16_t  m_wdShortAddress;             Network address for that device
        /// uint8_t   m_nDeviceType;  8 bits bit 0-1:Coordinator(0b00) / Router(0b01) / End Device(0b10) / Unknown Type(0b11)
        ///				     bit 2-3: RX_On_When_Idle(0b00) / n_Off_When_Idle(0b01) / Unknown Idle(0b10)
        ///				     bit 4-5: Relationship: Parent(0b00) / Child(0b01) / Sibling(0b10) / Other(0b11) 
        ///				     bit 6-7: Reserved
        /// </summary>
        /// <param name="SourceAddress">The source address.</param>
        /// <param name="Response">The response.</param>
        /// <param name="cbResponse">The cb response.</param>
        private void ParseNeighbourTable(ushort SourceAddress, IntPtr Response, ushort cbResponse)
        {
            try
            {
                byte[] resp = new byte[cbResponse];

                Marshal.Copy(Response, resp, 0, resp.Length);
                if (resp[0] == (byte)STATUS_CODES.LL_SUCCESS)
                {
                    if (resp.Length < 4)
                        return;
                    byte cntListRecords = resp[3];
                    // The record count is capped at what the received bytes can hold. For example,
                    // a 70-byte response allows (70 − 4) / 22 = 3 records even if byte 3 claims
                    // more.
                    int maxListRecords = (resp.Length - 4) / Sizeof_CNeighbourTableListRecord;
                    if (cntListRecords > maxListRecords)
                        cntListRecords = (byte)maxListRecords;

                    // This skips the status, table size, start index and list count bytes.
                    Response += 4; // points to first record

                    for (uint i = 0; i < cntListRecords; i++)
                    {
                        CNeighbourTableListRecord output;
                        output = (CNeighbourTableListRecord)Marshal.PtrToStructure(Response + Sizeof_CNeighbourTableListRecord * (int)i, typeof(CNeighbourTableListRecord));
                        _log.Debug(string.Format(" -------> Neighbours({0},{1}) Parent:{2:X04} Address:{3:X04} Type:{4:X}", resp[1], cntListRecords, SourceAddress, output.m_wdShortAddress, output.m_nDeviceType));

                        // Only neighbours in the stick's own extended PAN are added, and never the
                        // stick itself. AddDevice applies its own address filter on top.
                        if (output.m_qwExtendedPANID == _ExtendedPANID && output.m_wdShortAddress != _USBStickShortAddress)
                        {
                            AddDevice(output.m_wdShortAddress);
                        }
                    }
                    // Header bytes: resp[1] is the neighbour table size and resp[2] the start
                    // index of this response. While the start index is below size − 1, another
                    // request is sent 110 ms later, beginning one entry after this start. For
                    // example, size 5 and start 0 lead to a request from index 1. It runs on a
                    // pool thread.
                    if (resp[2] < (resp[1] - 1)) // Next Requests
                        Task.Delay(110).ContinueWith(t => ScanNeighbours(SourceAddress, (byte)(resp[2] + 1)));
                }
                // The timestamp is updated even for a non-success status. That spaces out
                // DoScanNeighbours, which scans only when this time is older than
                // _scanNeighboursTime.
                _lastscan = System.DateTime.Now;

            }
            catch (Exception ex)
            {
                _log.Info(ex.Message);
            }
        }

        /// <summary>
        /// Parses the address response.
        /// </summary>
        /// <param name="SourceAddress">The source address.</param>
        /// <param name="Response">The response.</param>
        /// <param name="cbResponse">The cb response.</param>
        private void ParseAddressResponse(ushort SourceAddress, IntPtr Response, ushort cbResponse)
        {
            try
            {
                byte[] resp = new byte[cbResponse];

                Marshal.Copy(Response, resp, 0, resp.Length);
                // Layout: status at 0, 8-byte IEEE address, 2-byte network address, device count
                // at 11, start index at 12, then 2-byte associated device addresses from 13. A
                // reply shorter than 13 bytes throws IndexOutOfRangeException, which is caught and
                // logged. The parsed addresses are only logged.
                byte status = resp[0];
                byte cntDevices = resp[11];
                byte startIndex = resp[12];
                if (status == (byte)STATUS_CODES.LL_SUCCESS)
                {
                    for (int i = 0; i < cntDevices; i++)
                    {
                        ushort wdShortAddress = BitConverter.ToUInt16(resp, 13 + i * 2);
                        _log.Info(string.Format(" -------> Address:{0:X04} ", wdShortAddress));
                    }
                }

            }
            catch (Exception ex)
            {
                _log.Info(ex.Message);
            }
        }
        #endregion

        /// <summary>
        /// Sends a groups command.
        /// </summary>
        /// <param name="Cmd">The command.</param>
        /// <param name="address">The address.</param>
        /// <param name="grpid">The grp identifier.</param>
        /// <param name="m">The m.</param>
        /// <returns></returns>
        private bool SendGroupCommand(byte Cmd, uint address, uint? grpid, DestinationMode m = DestinationMode.ADDRESS)
        {
            byte[] payLoad = new byte[5] { 0x01, 0, Cmd, 0, 0 };
            if (grpid != null)
            {
                // When grpid is null, bytes 3–4 stay zero.
                byte[] bgroupId = BitConverter.GetBytes((ushort)grpid);
                payLoad[3] = bgroupId[0];
                payLoad[4] = bgroupId[1];
            }
            if (m == DestinationMode.BROADCAST)
                address = _broadcast_address;
            RequestDataStruct rds = new RequestDataStruct((ushort)address, (ushort)CLUSTER_ID.GROUPS, payLoad, m, ZIGBEE_BROADCAST_ENDPOINT);
            if (!_bc.IsAddingCompleted)
                _bc.Add(rds);
            // The return value reflects only the _Status field, not whether the queued frame was
            // sent or accepted.
            return (_Status == (int)STATUS_CODES.LL_SUCCESS);
        }

        /// <summary>
        /// Adds to group.
        /// </summary>
        /// <param name="shortaddress">The shortaddress.</param>
        /// <param name="groupid">The groupid.</param>
        /// <param name="groupname">The groupname.</param>
        /// <returns></returns>
        public override bool AddToGroup(uint shortaddress, ushort groupid, string groupname)
        {
            // Frame: the command byte of 0 selects Add Group, followed by the group ID and an
            // ASCII name with a one-byte length prefix. Characters outside ASCII become '?'.
            List<byte> payLoadList = new List<byte>(new byte[3] { 0x01, 0, 0 });

            byte[] bgroupId = BitConverter.GetBytes(groupid);
            payLoadList.Add(bgroupId[0]);
            payLoadList.Add(bgroupId[1]);
            byte[] payLoadName = System.Text.Encoding.ASCII.GetBytes(groupname);
            payLoadList.Add((byte)payLoadName.Length);
            for (int i = 0; i < payLoadName.Length; i++)
                payLoadList.Add(payLoadName[i]);

            RequestDataStruct rds = new RequestDataStruct((ushort)shortaddress, (ushort)CLUSTER_ID.GROUPS, payLoadList.ToArray(), DestinationMode.ADDRESS, ZIGBEE_BROADCAST_ENDPOINT);
            if (!_bc.IsAddingCompleted)
                _bc.Add(rds);
            return (_Status == (int)STATUS_CODES.LL_SUCCESS);
        }
        /// <summary>
        /// Gets the groups.
        /// </summary>
        /// <param name="shortaddress">The shortaddress.</param>
        /// <returns></returns>
        public override bool GetGroups(uint shortaddress)
        {
            return SendGroupCommand((byte)GROUPS_COMMANDID.GET, shortaddress, null);
        }
        /// <summary>
        /// Views a group.
        /// </summary>
        /// <param name="shortaddress">The shortaddress.</param>
        /// <param name="groupid">The groupid.</param>
        /// <returns></returns>
        public override bool ViewGroup(uint shortaddress, ushort groupid)
        {

            return SendGroupCommand((byte)GROUPS_COMMANDID.VIEW, shortaddress, groupid);
        }
        /// <summary>
        /// Removes from group.
        /// </summary>
        /// <param name="shortaddress">The shortaddress.</param>
        /// <param name="groupid">The groupid.</param>
        /// <returns></returns>
        public override bool RemoveFromGroup(uint shortaddress, ushort groupid)
        {
            return SendGroupCommand((byte)(GROUPS_COMMANDID.REMOVE), shortaddress, groupid);
        }
        /// <summary>
        /// Removes from all groups.
        /// </summary>
        /// <param name="shortaddress">The shortaddress.</param>
        /// <returns></returns>
        public override bool RemoveFromAllGroups(uint shortaddress)
        {
            bool ret = SendGroupCommand((byte)(GROUPS_COMMANDID.REMOVE_ALL), shortaddress, null);
            // The local membership list is cleared as soon as the frame is queued, before any
            // reply; the REMOVE_ALL response clears it again. The indexer throws
            // KeyNotFoundException for an address not in _devices.
            if (ret)
                _devices[(ushort)shortaddress].Groups.Clear();
            return ret;
        }

        /// <summary>
        /// Handles the response groups.
        /// </summary>
        /// <param name="ClusterID">The cluster identifier.</param>
        /// <param name="SourceAddress">The source address.</param>
        /// <param name="resp">The resp.</param>
        private void HandleResponse_Groups(ushort ClusterID, ushort SourceAddress, byte[] resp)
        {
            // The command ID sits at offset 2 because these frames carry no manufacturer code.
            byte cmdid = resp[CMD_POS];

            LogCmd(SourceAddress, ClusterID, cmdid);
            DeviceData d;
            switch ((GROUPS_COMMANDID)cmdid)
            {
                case GROUPS_COMMANDID.GET:
                    // Layout: capacity at 3, group count at 4, 2-byte group IDs from 5.
                    // IndicateDataHandler adds unknown senders before dispatch, so
                    // _devices[SourceAddress] exists here.
                    if (resp.Length >= 5)
                    {
                        byte capacity = resp[3];
                        byte cnt = resp[4];

                        // The device's list is rebuilt from the reply, so it mirrors the device
                        // exactly.
                        _devices[SourceAddress].Groups.Clear();
                        for (int i = 0; i < cnt; i++)
                        {
                            ushort grpId = BitConverter.ToUInt16(resp, 5 + i * 2);
                            _devices[SourceAddress].Groups.Add(grpId);
                            // Not found then Get Name
                            if (!Groups.ContainsKey(grpId))
                                ViewGroup(SourceAddress, grpId);

                            if (Groups.ContainsKey(grpId))
                                if (!(Groups[grpId].Devices.Contains(SourceAddress)))
                                    Groups[grpId].Devices.Add(SourceAddress);
                        }
                    }
                    break;
                case GROUPS_COMMANDID.VIEW:
                    {
                        byte Status = resp[3];
                        if (Status == (int)STATUS_CODES.LL_SUCCESS)
                        {
                            string name = string.Empty;
                            ushort grpId = BitConverter.ToUInt16(resp, 4);
                            try
                            {
                                // The name length is at byte 6 and the characters start at 7. A
                                // length past the end of the frame stores the name "ERROR", and
                                // the group is still added.
                                byte length = resp[6];
                                name = System.Text.Encoding.ASCII.GetString(resp, 7, length);
                            }
                            catch (Exception) { name = "ERROR"; }
                            // If the group already exists, only its name is updated.
                            if (Groups.TryAdd(grpId, new Group(grpId, name)))
                                _log.Debug(string.Format("Group {0}:{1} added!", grpId, name));
                            else
                                Groups[grpId].Name = name;
                            if (!Groups[grpId].Devices.Contains(SourceAddress))
                                Groups[grpId].Devices.Add(SourceAddress);
                        }
                        break;
                    }
                case GROUPS_COMMANDID.ADD:
                    {
                        byte Status = resp[3];
                        // DUPLICATE_ENTRY is treated as success because the device is already a
                        // member of the group.
                        if (Status == (int)STATUS_CODES.LL_SUCCESS || Status == (int)ZIGBEE_LIBRARY_STATUS_CODES.DUPLICATE_ENTRY)
                        {
                            ushort grpId = BitConverter.ToUInt16(resp, 4);
                            // Only devices present in _devices are updated. A group missing from
                            // Groups gets this member later through a GET or VIEW reply.
                            if (_devices.TryGetValue(SourceAddress, out d))
                            {
                                if (!d.Groups.Contains(grpId))
                                    d.Groups.Add(grpId);
                                if (Groups.ContainsKey(grpId))
                                {
                                    if (!(Groups[grpId].Devices.Contains(SourceAddress)))
                                        Groups[grpId].Devices.Add(SourceAddress);
                                }
                            }
                        }
                        else
                        {
                            StringBuilder builder = new StringBuilder(250);
                            PelralinDLL.GetClusterLibraryStatusString(builder, builder.Capacity, Status);
                            _log.Error(string.Format("Device not added to group! Status={0}({1:X})", builder.ToString(), Status));
                        }
                        break;
                    }
                case GROUPS_COMMANDID.REMOVE:
                    {
                        byte Status = resp[3];
                        if (Status == (int)STATUS_CODES.LL_SUCCESS)
                        {
                            ushort grpId = BitConverter.ToUInt16(resp, 4);
                            if (_devices.TryGetValue(SourceAddress, out d))
                            {
                                d.Groups.Remove(grpId);
                                if (Groups.ContainsKey(grpId))
                                    Groups[grpId].Devices.Remove(SourceAddress);
                            }
                        }
                        else
                        {
                            StringBuilder builder = new StringBuilder(250);
                            PelralinDLL.GetClusterLibraryStatusString(builder, builder.Capacity, Status);
                            _log.Error(string.Format("Device not removed from group! Status={0}({1:X})", builder.ToString(), Status));
                        }
                        break;
                    }
                case GROUPS_COMMANDID.REMOVE_ALL:
                    if (_devices.TryGetValue(SourceAddress, out d))
                    {
                        d.Groups.Clear();
                    }
                    break;
                default:
                    _log.Error(string.Format("Src:0x{0:x4}, Cluster:0x{1:X4}, Cmd=(0x{2:x2})", SourceAddress, ClusterID, cmdid));
                    break;
            }
        }
        #endregion

        #region helper
        /// <summary>
        /// RGB to HSV conversion function. Converts RGB based on the input
        /// H[0 ..65535]
        /// S[0 .. 254] 
        /// V[0 .. 254] 
        /// color values to an HSV output with output parameters:
        /// H[0 ..360]
        /// s[0.0 .. 1] 
        /// v[0.0 .. 1.0] 
        /// of type double
        /// </summary>
        /// <param name="rgb">RGB input.</param>
        /// <returns>Converted color in HSV representation (H[0 ..65535] S[0 .. 254] V[0 .. 254] </returns>
        public static int[] RGB2HSV(RGB rgb)
        {
            int[] hsv = new int[3];
            HSV res = Photometric.RGB2HSV(rgb);
            // H in 0..360 maps to 0..65535, and s and v in 0..1 map to 0..254, all truncated. For
            // example, 120°, 0.5 and 1.0 give 21845, 127 and 254.
            hsv[0] = (ushort)((res.H_Degree / 360.0) * 65535.0);
            hsv[1] = (byte)(res.s * 254);
            hsv[2] = (byte)(res.v * 254);
            return hsv;
        }

        /// <summary>
        /// HSV to RGB conversion function. Converts a color in HSV space
        /// based on the input H[0 ..65535] S[0 .. 254] V[0 .. 254] to a color in RGB space.
        /// </summary>
        /// <param name="hsv">HSV input as int array.</param>
        /// <returns>Converted color in RGB representation.</returns>
        public static RGB HSV2RGB(int[] hsv)
        {
            // This is the inverse scaling, e.g. 21845 gives about 120° and 127 gives 0.5.
            return Photometric.HSV2RGB(new HSV((hsv[0] / 65535.0) * 360.0, hsv[1] / 254.0, hsv[2] / 254.0));
        }
        #endregion

        #region Scenes (Cluster-ID 0005)
        /// <summary>
        /// Sends a scenes command.
        /// </summary>
        /// <param name="Cmd">The command.</param>
        /// <param name="address">The address.</param>
        /// <param name="grpid">The grp identifier.</param>
        /// <param name="sceneid">The sceneid.</param>
        /// <param name="m">The m.</param>
        /// <returns></returns>
        private bool SendSceneCommand(byte Cmd, uint address, uint grpid, byte? sceneid, DestinationMode m)
        {
            // The group ID goes at bytes 3–4 and the scene ID at 5, which is 0 when sceneid is
            // null.
            byte[] payLoad = new byte[6] { 0x01, 0, Cmd, 0, 0, 0 };
            byte[] bgroupId = BitConverter.GetBytes((ushort)grpid);
            payLoad[3] = bgroupId[0];
            payLoad[4] = bgroupId[1];
            if (sceneid != null)
                payLoad[5] = (byte)sceneid;
            if (m == DestinationMode.BROADCAST)
                address = _broadcast_address;
            RequestDataStruct rds = new RequestDataStruct((ushort)address, (ushort)CLUSTER_ID.SCENES, payLoad, m, ZIGBEE_BROADCAST_ENDPOINT);
            // The flag is raised before queueing so that a fast reply cannot be missed.
            // HandleResponse_Scenes clears it, and ViewScene polls it.
            _waitForResponse = true;
            if (!_bc.IsAddingCompleted)
                _bc.Add(rds);
            return (_Status == (int)STATUS_CODES.LL_SUCCESS);
        }
        /// <summary>
        /// Adds the scene.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <param name="grpid">The grp identifier.</param>
        /// <param name="sceneid">The sceneid.</param>
        /// <param name="transitiontime">The transition time in ms.</param>
        /// <param name="scenename">The scenename.</param>
        /// <param name="Extensions">The extensions.</param>
        /// <param name="m">The m.</param>
        /// <returns></returns>
        private bool AddScene(uint address, uint grpid, byte sceneid, uint transitiontime, string scenename, byte[] Extensions, DestinationMode m = DestinationMode.ADDRESS)
        {
            List<byte> payLoadList = new List<byte>() { 0x01, 0, (byte)SCENES_COMMANDID.ENHANCED_ADD };
            byte[] bgroupId = BitConverter.GetBytes((ushort)grpid);
            payLoadList.Add(bgroupId[0]);
            payLoadList.Add(bgroupId[1]);

            payLoadList.Add(sceneid);

            // Milliseconds become tenths of a second, e.g. 2500 gives 25.
            byte[] btransittime = BitConverter.GetBytes((ushort)(transitiontime/100)); // time must be in 1/10 seconds
            payLoadList.Add(btransittime[0]);
            payLoadList.Add(btransittime[1]);

            // The name-length byte is always 0, so scenename is not sent. ViewScene's parser
            // depends on this empty name to find the extension fields at fixed offsets.
            payLoadList.Add((byte)0); // SceneName

            for (int i = 0; i < Extensions.Length; i++)
            {
                payLoadList.Add(Extensions[i]);
            }
            if (m == DestinationMode.BROADCAST)
                address = _broadcast_address;
            RequestDataStruct rds = new RequestDataStruct((ushort)address, (ushort)CLUSTER_ID.SCENES, payLoadList.ToArray(), m, ZIGBEE_BROADCAST_ENDPOINT);
            if (!_bc.IsAddingCompleted)
                _bc.Add(rds);
            return (_Status == (int)STATUS_CODES.LL_SUCCESS);
        }

        /// <summary>
        /// Adds the scene.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <param name="grpid">The grp identifier.</param>
        /// <param name="sceneid">The sceneid.</param>
        /// <param name="state">The state.</param>
        /// <param name="m">The m.</param>
        /// <returns></returns>
        public bool AddScene(uint address, uint grpid, byte sceneid, DT8LampState state, DestinationMode m = DestinationMode.GROUP)
        {
            // The extension data holds two sets: Level Control (cluster ID, length 1, level) and
            // Color Control (cluster ID, length 11). Each colour branch below must append exactly
            // 7 bytes, so that together with the 4 trailing bytes the declared length of 11 holds.
            List<byte> extensions = new List<byte>(15);
            byte[] bclstLevel = BitConverter.GetBytes((ushort)(CLUSTER_ID.LEVEL_CONTROL));
            extensions.Add(bclstLevel[0]);
            extensions.Add(bclstLevel[1]);
            extensions.Add(0x01); // length
            extensions.Add((byte)state.Level);  // Brightness

            byte[] bclstCol = BitConverter.GetBytes((ushort)(CLUSTER_ID.COLOR_CONTROL));
            extensions.Add(bclstCol[0]);
            extensions.Add(bclstCol[1]);
            extensions.Add(0x0B); // length 7 +4=11

            switch (state.state)
            {
                case ColorStatus.XY:
                    // In this branch state.x and state.y are already on the 0..65535 scale and are
                    // copied as they are. The CCT branch scales from 0..1.
                    byte[] bX = BitConverter.GetBytes((ushort)state.x);
                    extensions.Add(bX[0]);
                    extensions.Add(bX[1]);
                    byte[] bY = BitConverter.GetBytes((ushort)state.y);
                    extensions.Add(bY[0]);
                    extensions.Add(bY[1]);
                    extensions.Add((byte)0); // CCT Low
                    extensions.Add((byte)0);
                    extensions.Add((byte)0);
                    break;
                case ColorStatus.CCT:
                    // CCT is stored as xy using the 2° observer. ViewScene maps it back to CCT
                    // when duv is below 0.001.
                    CIECoords cCTxy = Photometric.CCT2xy(state.CCT, Observer.O2deg);
                    bX = BitConverter.GetBytes((ushort)(cCTxy.x * 65535));
                    extensions.Add(bX[0]);
                    extensions.Add(bX[1]);
                    bY = BitConverter.GetBytes((ushort)(cCTxy.y * 65535));
                    extensions.Add(bY[0]);
                    extensions.Add(bY[1]);
                    extensions.Add((byte)0); // CCT Low
                    extensions.Add((byte)0);
                    extensions.Add((byte)0);
                    break;
                case ColorStatus.PRIMARY_N:
                case ColorStatus.PRIMARY_RGB:
                    // Colour scenes store x = y = 0 followed by hue and saturation. ViewScene
                    // relies on the zero x or y to pick the hue/saturation path.
                    extensions.Add((byte)0);
                    extensions.Add((byte)0);
                    extensions.Add((byte)0); // CCT Low, CCT High)
                    extensions.Add((byte)0);
                    int[] res = RGB2HSV(new RGB((byte)state.r, (byte)state.g, (byte)state.b));
                    byte[] bH = BitConverter.GetBytes((ushort)res[0]);
                    extensions.Add(bH[0]);
                    extensions.Add(bH[1]);
                    extensions.Add((byte)res[1]);
                    break;
                default:
                    // An unsupported ColorStatus sends nothing and returns false.
                    return false;
            }
            extensions.Add((byte)0); // Color Mode
            extensions.Add((byte)0); // Enhanced Color Mode
            extensions.Add((byte)0); // Color Control Options
            extensions.Add((byte)0); // Use XY

            // state.fadetime is in milliseconds and is converted to tenths of a second in the
            // private AddScene.
            return AddScene(address, grpid, sceneid, (uint)state.fadetime, "Scene " + sceneid, extensions.ToArray(), m);
        }

        /// <summary>
        /// View a scene from device.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <param name="grpid">The grp identifier.</param>
        /// <param name="sceneid">The sceneid.</param>
        /// <param name="m">The m.</param>
        /// <returns></returns>
        public DT8LampState ViewScene(uint address, uint grpid, byte sceneid, DestinationMode m = DestinationMode.ADDRESS)
        {
            ushort srcAddress = 0;
            // A scene view returns a single device's stored state, so a group or broadcast target
            // is first narrowed to one address. Broadcast takes the first LIGHT device and group
            // takes the first member. If nothing matches, FirstOrDefault yields the default pair
            // and the address becomes 0. The query itself always goes out by unicast.
            try
            {
                // query for broadcast return first device address for broadcast or first device in group
                if (m == DestinationMode.BROADCAST)
                    srcAddress = _devices.Where(t => t.Value.type == ZigbeeDevice.LIGHT).FirstOrDefault().Key;
                else if (m == DestinationMode.GROUP)
                    srcAddress = _devices.Where(t => t.Value.Groups.Contains((ushort)address)).FirstOrDefault().Key;
                else
                    srcAddress = (ushort)address;
                m = DestinationMode.ADDRESS;
            }
            catch (Exception) { }
            _lampState = new DT8LampState(srcAddress);
            SendSceneCommand((byte)SCENES_COMMANDID.ENHANCED_VIEW, srcAddress, grpid, sceneid, m);
            int cnt = 0;
            // The loop polls for up to 10 × 300 ms, about 3 s. A scenes response from any device
            // clears the flag, not only the reply to this view. Fields that HandleResponse_Scenes
            // did not fill keep the values set by the DT8LampState constructor.
            while (_waitForResponse && cnt++ < 10)
            {
                System.Threading.Thread.Sleep(300);
            }
            // parsing result in CallBackHandler HandleResponse_Scenes()
            return _lampState;
        }

        /// <summary>
        /// Removes the scene.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <param name="grpid">The grp identifier.</param>
        /// <param name="sceneid">The sceneid.</param>
        /// <param name="m">The m.</param>
        /// <returns></returns>
        public bool RemoveScene(uint address, uint grpid, byte sceneid, DestinationMode m = DestinationMode.GROUP)
        {
            return SendSceneCommand((byte)SCENES_COMMANDID.REMOVE, address, grpid, sceneid, m);
        }
        /// <summary>
        /// Removes all scenes.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <param name="grpid">The grp identifier.</param>
        /// <param name="m">The m.</param>
        /// <returns></returns>
        public bool RemoveAllScenes(uint address, uint grpid, DestinationMode m = DestinationMode.GROUP)
        {
            return SendSceneCommand((byte)SCENES_COMMANDID.REMOVE_ALL, address, grpid, null, m);
        }
        /// <summary>
        /// Stores the scene.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <param name="grpid">The grp identifier.</param>
        /// <param name="sceneid">The sceneid.</param>
        /// <param name="m">The m.</param>
        /// <returns></returns>
        public bool StoreScene(uint address, uint grpid, byte sceneid, DestinationMode m = DestinationMode.GROUP)
        {
            // Store current state as SceneState on the Device
            return SendSceneCommand((byte)SCENES_COMMANDID.STORE, address, grpid, sceneid, m);
        }
        /// <summary>
        /// Recalls the scene.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <param name="grpid">The grp identifier.</param>
        /// <param name="sceneid">The sceneid.</param>
        /// <param name="m">The m.</param>
        /// <returns></returns>
        public bool RecallScene(uint address, uint grpid, byte sceneid, DestinationMode m = DestinationMode.GROUP)
        {
            // Call create Scene with Scene State from Device
            return SendSceneCommand((byte)SCENES_COMMANDID.RECALL, address, grpid, sceneid, m);
        }

        /// <summary>
        /// Gets the scene membership.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <param name="sceneid">The sceneid.</param>
        /// <param name="grpid">The gratp identifier.</param>
        /// <returns></returns>
        public bool GetSceneMembership(uint address, uint grpid, byte sceneid, DestinationMode m = DestinationMode.GROUP)
        {
            return SendSceneCommand((byte)SCENES_COMMANDID.GET, address, grpid, null, m);
        }


        /// <summary>
        /// Handles the response scenes.
        /// </summary>
        /// <param name="ClusterID">The cluster identifier.</param>
        /// <param name="SourceAddress">The source address.</param>
        /// <param name="resp">The resp.</param>
        private void HandleResponse_Scenes(ushort ClusterID, ushort SourceAddress, byte[] resp)
        {
            byte cmdid = resp[CMD_POS];
            byte Status = resp[3];

            StringBuilder builder = new StringBuilder(250);
            PelralinDLL.GetClusterLibraryStatusString(builder, builder.Capacity, Status);
            _log.Debug(string.Format("View Scenes-Status={0}({1:X})", builder.ToString(), Status));
            // The flag is cleared for every scenes response before the command is examined,
            // whatever the command or status.
            _waitForResponse = false;
            switch (cmdid)
            {
                case (byte)SCENES_COMMANDID.REMOVE:
                case (byte)SCENES_COMMANDID.REMOVE_ALL:
                case (byte)SCENES_COMMANDID.STORE:
                case (byte)SCENES_COMMANDID.RECALL:
                case (byte)SCENES_COMMANDID.GET:
                    LogCmd(SourceAddress, ClusterID, cmdid);
                    break;

                case (byte)SCENES_COMMANDID.ENHANCED_ADD: // add scene response
                    break;

                case (byte)SCENES_COMMANDID.ENHANCED_VIEW: // view scene response, read state
                    if (Status == (int)STATUS_CODES.LL_SUCCESS)
                    {
                        try
                        {
                            //0      1        2        3        4        5        6        7       8       9...
                            // xx   xx xx   xx xx     xx     xx xx    xx     xx      xx      xx      xx      xx
                            // ZLL  SQnr Timeout   Status groupid sceneid transitiontime namelength Extension...
                            ushort group_id = BitConverter.ToUInt16(resp, 4);
                            byte scene_id = resp[6];
                            // Tenths of a second back to milliseconds, e.g. 25 gives 2500.
                            _lampState.fadetime = BitConverter.ToUInt16(resp, 7) * 100;
                            // Offsets in the view response: 3 status, 4–5 group, 6 scene, 7–8
                            // transition time in tenths of a second, 9 name length. AddScene
                            // always sends an empty name, so the extension sets begin at 10: level
                            // cluster 10–11, length 12, level 13; colour cluster 14–15, length 16,
                            // x 17–18, y 19–20, hue 21–22, saturation 23. A non-empty name, or
                            // sets in another order, would shift all of these.
                            int extpos = 9;

                            _lampState.Level = resp[extpos + 4];

                            _lampState.x = BitConverter.ToUInt16(resp, extpos + 4 + 4);
                            _lampState.y = BitConverter.ToUInt16(resp, extpos + 4 + 6);
                            UInt16 hue = BitConverter.ToUInt16(resp, extpos + 4 + 8);
                            int sat = resp[extpos + 4 + 8 + 2];
                            // A non-zero x and y mark an xy scene, and one within duv 0.001 of the
                            // blackbody curve is reported as CCT. Otherwise hue and saturation are
                            // turned back into RGB at full value 254.
                            if (_lampState.x > 0 && _lampState.y > 0)
                            {
                                CCTDuv r = Photometric.xy2CCTDuv(new CIECoords(_lampState.x / 65535.0, _lampState.y / 65535.0), Observer.O2deg, false);
                                if (r.duv < 0.001)
                                {
                                    _lampState.state = ColorStatus.CCT;
                                    _lampState.CCT = (int)r.CCT;
                                }
                                else
                                    _lampState.state = ColorStatus.XY;
                            }
                            else
                            {
                                _lampState.state = ColorStatus.PRIMARY_RGB;
                                RGB r = HSV2RGB(new int[3] { hue, sat, 254 });
                                _lampState.r = r.r;
                                _lampState.g = r.g;
                                _lampState.b = r.b;
                            }
                        }
                        catch (Exception ex)
                        {
                            _log.Debug(ex.Message);
                        }
                    }

                    break;


                default:
                    _log.Error(string.Format("Src:0x{0:x4}, Cluster:0x{1:X4}, Cmd=(0x{2:x2})", SourceAddress, ClusterID, cmdid));
                    break;
            }
        }
        #endregion

        #region Binding Tables
        /// <summary>
        /// Binds the specified shortaddress.
        /// </summary>
        /// <param name="shortaddress">The shortaddress.</param>
        /// <param name="SrcAddress">The SRC address.</param>
        /// <param name="SrcEp">The SRC ep.</param>
        /// <param name="cluster">The cluster.</param>
        /// <param name="GroupId">The group identifier.</param>
        /// <returns></returns>
        public int Bind(ushort shortaddress, ulong SrcAddress, byte SrcEp, CLUSTER_ID cluster, ushort GroupId)
        {
            return bindUnbind(ZDO_REQUESTS.Bind_req, shortaddress, SrcAddress, SrcEp, cluster, GroupId);
        }
        /// <summary>
        /// Unbinds the specified shortaddress.
        /// </summary>
        /// <param name="shortaddress">The shortaddress.</param>
        /// <param name="SrcAddress">The SRC address.</param>
        /// <param name="SrcEp">The SRC ep.</param>
        /// <param name="cluster">The cluster.</param>
        /// <param name="GroupId">The group identifier.</param>
        /// <returns></returns>
        public int Unbind(ushort shortaddress, ulong SrcAddress, byte SrcEp, CLUSTER_ID cluster, ushort GroupId)
        {
            return bindUnbind(ZDO_REQUESTS.Unbind_req, shortaddress, SrcAddress, SrcEp, cluster, GroupId);
        }
        /// <summary>
        /// Binds the specified shortaddress.
        /// </summary>
        /// <param name="shortaddress">The shortaddress.</param>
        /// <param name="SrcAddress">The SRC address.</param>
        /// <param name="SrcEp">The SRC ep.</param>
        /// <param name="cluster">The cluster.</param>
        /// <param name="DstAddress">The DST address.</param>
        /// <param name="DstEp">The DST ep.</param>
        /// <returns></returns>
        public int Bind(ushort shortaddress, ulong SrcAddress, byte SrcEp, CLUSTER_ID cluster, ulong DstAddress, byte DstEp)
        {
            return bindUnbind(ZDO_REQUESTS.Bind_req, shortaddress, SrcAddress, SrcEp, cluster, DstAddress, DstEp);
        }
        /// <summary>
        /// Unbinds the specified shortaddress.
        /// </summary>
        /// <param name="shortaddress">The shortaddress.</param>
        /// <param name="SrcAddress">The SRC address.</param>
        /// <param name="SrcEp">The SRC ep.</param>
        /// <param name="cluster">The cluster.</param>
        /// <param name="DstAddress">The DST address.</param>
        /// <param name="DstEp">The DST ep.</param>
        /// <returns></returns>
        public int Unbind(ushort shortaddress, ulong SrcAddress, byte SrcEp, CLUSTER_ID cluster, ulong DstAddress, byte DstEp)
        {
            return bindUnbind(ZDO_REQUESTS.Unbind_req, shortaddress, SrcAddress, SrcEp, cluster, DstAddress, DstEp);
        }

        /// <summary>
        /// Binds the unbind.
        /// </summary>
        /// <param name="req">The req.</param>
        /// <param name="shortaddress">The shortaddress.</param>
        /// <param name="SrcAddress">The SRC address.</param>
        /// <param name="SrcEp">The SRC ep.</param>
        /// <param name="cluster">The cluster.</param>
        /// <param name="GroupId">The group identifier.</param>
        /// <returns></returns>
        private int bindUnbind(ZDO_REQUESTS req, ushort shortaddress, ulong SrcAddress, byte SrcEp, CLUSTER_ID cluster, ushort GroupId)
        {
            // Group binding: source IEEE address (8), source endpoint (1), cluster (2), address
            // mode (1), group ID (2), giving 14 bytes.
            List<byte> payLoadList = new List<byte>(BitConverter.GetBytes(SrcAddress));
            payLoadList.Add(SrcEp);
            byte[] bcluster = BitConverter.GetBytes((ushort)cluster);
            payLoadList.AddRange(bcluster);
            payLoadList.Add((byte)(DST_ADDRESS_MODE.GROUP));
            byte[] bgroupId = BitConverter.GetBytes(GroupId);
            payLoadList.AddRange(bgroupId);
            return RequestDeviceTransaction(_hDevice, shortaddress, (ushort)req, payLoadList.ToArray(), true);
        }

        /// <summary>
        /// Binds the unbind.
        /// </summary>
        /// <param name="req">The req.</param>
        /// <param name="shortaddress">The shortaddress.</param>
        /// <param name="SrcAddress">The SRC address.</param>
        /// <param name="SrcEp">The SRC ep.</param>
        /// <param name="cluster">The cluster.</param>
        /// <param name="DstAddress">The DST address.</param>
        /// <param name="DstEp">The DST ep.</param>
        /// <returns></returns>
        private int bindUnbind(ZDO_REQUESTS req, ushort shortaddress, ulong SrcAddress, byte SrcEp, CLUSTER_ID cluster, ulong DstAddress, byte DstEp)
        {
            // Long binding: the same first 12 bytes, then the destination IEEE address (8) and
            // endpoint (1), giving 21 bytes.
            List<byte> payLoadList = new List<byte>(BitConverter.GetBytes(SrcAddress));
            payLoadList.Add(SrcEp);
            byte[] bcluster = BitConverter.GetBytes((ushort)cluster);
            payLoadList.AddRange(bcluster);
            payLoadList.Add((byte)(DST_ADDRESS_MODE.LONG));
            byte[] bdstAddress = BitConverter.GetBytes(DstAddress);
            payLoadList.AddRange(bdstAddress);
            payLoadList.Add(DstEp);
            return RequestDeviceTransaction(_hDevice, shortaddress, (ushort)req, payLoadList.ToArray(), true);
        }


        /// <summary>
        /// Gets the binding table.
        /// </summary>
        /// <param name="shortaddress">The shortaddress.</param>
        /// <returns></returns>
        public int GetBindingTable(ushort shortaddress)
        {
            byte[] payLoad = new byte[1] { 0x00 };// Start Index
            return RequestDeviceTransaction(_hDevice, shortaddress, (ushort)ZDO_REQUESTS.Mgmt_Bind_req, payLoad, true);
        }

        /// <summary>
        /// Parses the binding table.
        /// </summary>
        /// <param name="SourceAddress">The source address.</param>
        /// <param name="Response">The response.</param>
        /// <param name="cbResponse">The cb response.</param>
        private void ParseBindingTable(ushort SourceAddress, IntPtr Response, ushort cbResponse)
        {
            try
            {
                byte[] resp = new byte[cbResponse];

                Marshal.Copy(Response, resp, 0, resp.Length);
                byte status = resp[0];
                byte Total = resp[1];
                byte Start = resp[2];
                byte Cnt = resp[3];
                if (status == (byte)STATUS_CODES.LL_SUCCESS)
                {
                    // The table is created on the first reply. Byte 1 is the total entry count,
                    // byte 2 the start index and byte 3 the count in this reply. A start index of
                    // 0 rebuilds the device's list, and any other start index appends to it.
                    if (BindingTable == null)
                        BindingTable = new ConcurrentDictionary<ushort, List<BindingTableEntry>>(2, 1);

                    // Not exists then add
                    if (!BindingTable.ContainsKey(SourceAddress))
                        BindingTable.TryAdd(SourceAddress, new List<BindingTableEntry>(Total));
                    else if (Start == 0) // clear values and rebuild list
                        BindingTable[SourceAddress].Clear();

                    // per entry: SrcAddress[8], SrcEp, Cluster[2], DstAddrMode, DstAddr16[2] or DstAddr64[8] + DstEp
                    int pos = 4;
                    for (int i = 0; i < Cnt; i++)
                    {
                        BindingTableEntry e = new BindingTableEntry();
                        e.SrcAddress = BitConverter.ToUInt64(resp, pos);
                        // pos advances by a different amount for each entry depending on the
                        // address mode, so entries must be read strictly in order.
                        pos += 8;
                        e.SrcEp = resp[pos++];
                        e.ClusterID = BitConverter.ToUInt16(resp, pos);
                        pos += 2;
                        e.DstAddrMode = resp[pos++];
                        switch (e.DstAddrMode)
                        {
                            case (byte)DST_ADDRESS_MODE.GROUP:
                                e.DstAddr = BitConverter.ToUInt16(resp, pos);
                                pos += 2;
                                e.DstEp = 0;
                                break;
                            case (byte)DST_ADDRESS_MODE.LONG:
                                e.DstAddr64 = BitConverter.ToUInt64(resp, pos);
                                pos += 8;
                                e.DstEp = resp[pos++];
                                break;
                            default:
                                _log.Error(string.Format("Wrong DstAddrMode:{0:X04} ", e.DstAddrMode));
                                break;
                        }
                        BindingTable[SourceAddress].Add(e);
                    }
                    // inform UI
                    if (OnNewBindingTable != null)
                    {
                        // The callback receives the live list held in BindingTable, not a copy.
                        OnNewBindingTable.Invoke(SourceAddress, BindingTable[SourceAddress]);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Info(ex.Message);
            }
        }
        #endregion

        #region Color Control4 Pelralin

        /// <summary>
        /// Sets the input configurations.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <param name="enableI1">if set to <c>true</c> [enable i1].</param>
        /// <param name="enableI2">if set to <c>true</c> [enable i2].</param>
        /// <param name="enableI3">if set to <c>true</c> [enable i3].</param>
        /// <param name="enableI4">if set to <c>true</c> [enable i4].</param>
        public void C4SetInputConfigurations(uint address, bool enableI1, bool enableI2, bool enableI3, bool enableI4)
        {
            ZB_Attribute attr = new ZB_Attribute(CLUSTER_ID.PELRALIN_DEVICE_SETUP, (int)Pelralin_Setup_Attribut.InputConfigurations, "InputConfigurations", ZB_DATA_TYPE.ARRAY, false, true);
            attr.ArrayDataType = ZB_DATA_TYPE.GENERAL_DATA_8;
            // One byte per input, in order 1 to 4: 0x80 when the input is disabled and 0x00 when
            // enabled. The bytes are written as an array of GENERAL_DATA_8 to endpoint 0xE8.
            List<byte> val = new List<byte>(4);
            if (!enableI1)
                val.Add(0x80);
            else
                val.Add(0x00);
            if (!enableI2)
                val.Add(0x80);
            else
                val.Add(0x00);
            if (!enableI3)
                val.Add(0x80);
            else
                val.Add(0x00);
            if (!enableI4)
                val.Add(0x80);
            else
                val.Add(0x00);
            WriteAttribute((ushort)address, attr, val, 0xE8);
        }

        /// <summary>
        /// Sets the input action scenes.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <param name="config">The configuration.</param>
        public void C4SetInputActionScenes(uint address, GroupIDScenes[] config)
        {
            ZB_Attribute attr = new ZB_Attribute(CLUSTER_ID.PELRALIN_DEVICE_SETUP, (int)Pelralin_Setup_Attribut.InputActions, "InputActions", ZB_DATA_TYPE.ARRAY, false, true);
            attr.ArrayDataType = ZB_DATA_TYPE.STRING;
            List<List<byte>> val = new List<List<byte>>(config.GetLength(0));
            // Each entry becomes one array element, and AddAttributeDataToFrame<T> gives each its
            // own length prefix.
            for (int i = 0; i < config.GetLength(0); i++)
            {
                List<byte> arrayNr = new List<byte>();
                arrayNr.Add(config[i].inputid);// input-number
                arrayNr.Add(12 + 1); // value-length, bytes count after this byte
                arrayNr.Add((byte)(config[i].inputid + 1));
                byte[] grp = BitConverter.GetBytes((ushort)(CLUSTER_ID.SCENES));
                arrayNr.Add(grp[0]);
                arrayNr.Add(grp[1]);
                arrayNr.Add((byte)(SCENES_COMMANDID.RECALL));
                grp = BitConverter.GetBytes(config[i].grpid);
                arrayNr.Add(grp[0]);
                arrayNr.Add(grp[1]);
                arrayNr.Add(config[i].sceneid);
                val.Add(arrayNr);
            }
            WriteAttribute((ushort)address, attr, val, 0xE8);
        }

        /// <summary>
        /// Sets the input action toggle.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <param name="config">The configuration.</param>
        public void C4SetInputActionToggle(uint address, GroupIDScenes[] config)
        {
            ZB_Attribute attr = new ZB_Attribute(CLUSTER_ID.PELRALIN_DEVICE_SETUP, (int)Pelralin_Setup_Attribut.InputActions, "InputActions", ZB_DATA_TYPE.ARRAY, false, true);
            attr.ArrayDataType = ZB_DATA_TYPE.STRING;
            List<List<byte>> val = new List<List<byte>>(config.GetLength(0));
            for (int i = 0; i < config.GetLength(0); i++)
            {
                List<byte> arrayNr = new List<byte>();
                arrayNr.Add(config[i].inputid);// input-number
                arrayNr.Add(12 + 1); // value-length, bytes count after this byte
                arrayNr.Add((byte)(config[i].inputid + 1));
                byte[] grp = BitConverter.GetBytes((ushort)(CLUSTER_ID.ON_OFF));
                arrayNr.Add(grp[0]);
                arrayNr.Add(grp[1]);
                arrayNr.Add((byte)ONOFF_COMMANDID.TOGGLE); // toggle
                val.Add(arrayNr);
            }
            WriteAttribute((ushort)address, attr, val, 0xE8);
        }
        #endregion

        #region Attributes

        /// <summary>
        /// Gets the known attributes per cluster.
        /// </summary>
        /// <value>
        /// The attributes.
        /// </value>
        public static ReadOnlyDictionary<CLUSTER_ID, Dictionary<int, ZB_Attribute>> Attributes
        {
            get { return _Attributes; }
        }

        /// <summary>
        /// Initializes the attribute tables.
        /// </summary>
        private static void InitAttributes()
        {
            // The static table is rebuilt by every new instance, and all instances read the shared
            // static field. The capacities are only sizing hints.
            _Attributes = new ReadOnlyDictionary<CLUSTER_ID, Dictionary<int, ZB_Attribute>>(
                new Dictionary<CLUSTER_ID, Dictionary<int, ZB_Attribute>>(7)
                {
                    { CLUSTER_ID.BASIC, new Dictionary<int, ZB_Attribute>(15) },
                    { CLUSTER_ID.IDENTIFY, new Dictionary<int, ZB_Attribute>(1) },
                    { CLUSTER_ID.GROUPS, new Dictionary<int, ZB_Attribute>(1) },
                    { CLUSTER_ID.SCENES, new Dictionary<int, ZB_Attribute>(5) },
                    { CLUSTER_ID.ON_OFF, new Dictionary<int, ZB_Attribute>(1) },
                    { CLUSTER_ID.LEVEL_CONTROL, new Dictionary<int, ZB_Attribute>(4) },
                    { CLUSTER_ID.COLOR_CONTROL, new Dictionary<int, ZB_Attribute>(46) },
                    { CLUSTER_ID.EVVARIX_SPECIFIC, new Dictionary<int, ZB_Attribute>(2) }
                });
            InitGeneralAttributes();
            InitLightingAttributes();
            InitEvvarixAttributes();
        }

        /// <summary>
        /// Initializes the general cluster attributes.
        /// </summary>
        private static void InitGeneralAttributes()
        {
            Dictionary<int, ZB_Attribute> basic = _Attributes[CLUSTER_ID.BASIC];
            basic.Add(0x0000, new ZB_Attribute(CLUSTER_ID.BASIC, 0x0000, "ZCLVersion", ZB_DATA_TYPE.UINT_8, true, true));
            basic.Add(0x0001, new ZB_Attribute(CLUSTER_ID.BASIC, 0x0001, "ApplicationVersion", ZB_DATA_TYPE.UINT_8, false, true));
            basic.Add(0x0002, new ZB_Attribute(CLUSTER_ID.BASIC, 0x0002, "StackVersion", ZB_DATA_TYPE.UINT_8, false, true));
            basic.Add(0x0003, new ZB_Attribute(CLUSTER_ID.BASIC, 0x0003, "HWVersion", ZB_DATA_TYPE.UINT_8, false, true));
            basic.Add(0x0004, new ZB_Attribute(CLUSTER_ID.BASIC, 0x0004, "ManufacturerName", ZB_DATA_TYPE.ENCODED_STRING, false, true));
            basic.Add(0x0005, new ZB_Attribute(CLUSTER_ID.BASIC, 0x0005, "ModelIdentifier", ZB_DATA_TYPE.ENCODED_STRING, false, true));
            basic.Add(0x0006, new ZB_Attribute(CLUSTER_ID.BASIC, 0x0006, "DateCode", ZB_DATA_TYPE.ENCODED_STRING, false, true));
            basic.Add(0x0007, new ZB_Attribute(CLUSTER_ID.BASIC, 0x0007, "PowerSource", ZB_DATA_TYPE.ENUM_8, true, true));
            basic.Add(0x0010, new ZB_Attribute(CLUSTER_ID.BASIC, 0x0010, "LocationDescription", ZB_DATA_TYPE.ENCODED_STRING, false, false));
            basic.Add(0x0011, new ZB_Attribute(CLUSTER_ID.BASIC, 0x0011, "PhysicalEnvironment", ZB_DATA_TYPE.ENUM_8, false, false));
            basic.Add(0x0012, new ZB_Attribute(CLUSTER_ID.BASIC, 0x0012, "DeviceEnabled", ZB_DATA_TYPE.LOGICAL, false, false));
            basic.Add(0x4000, new ZB_Attribute(CLUSTER_ID.BASIC, 0x4000, "SW-Build", ZB_DATA_TYPE.ENCODED_STRING, false, true));

            _Attributes[CLUSTER_ID.IDENTIFY].Add(0x0000, new ZB_Attribute(CLUSTER_ID.IDENTIFY, 0x0000, "IdentifyTime", ZB_DATA_TYPE.UINT_16, true, false));

            _Attributes[CLUSTER_ID.GROUPS].Add(0x0000, new ZB_Attribute(CLUSTER_ID.GROUPS, 0x0000, "NameSupport", ZB_DATA_TYPE.BITMAP_8, true, true));

            Dictionary<int, ZB_Attribute> scenes = _Attributes[CLUSTER_ID.SCENES];
            scenes.Add(0x0000, new ZB_Attribute(CLUSTER_ID.SCENES, 0x0000, "SceneCount", ZB_DATA_TYPE.UINT_8, true, true));
            scenes.Add(0x0001, new ZB_Attribute(CLUSTER_ID.SCENES, 0x0001, "CurrenScene", ZB_DATA_TYPE.UINT_8, true, true));
            scenes.Add(0x0002, new ZB_Attribute(CLUSTER_ID.SCENES, 0x0002, "CurrenGroup", ZB_DATA_TYPE.UINT_16, true, true));
            scenes.Add(0x0003, new ZB_Attribute(CLUSTER_ID.SCENES, 0x0003, "SceneValid", ZB_DATA_TYPE.LOGICAL, true, true));
            scenes.Add(0x0004, new ZB_Attribute(CLUSTER_ID.SCENES, 0x0004, "NameSupport", ZB_DATA_TYPE.BITMAP_8, true, true));
            scenes.Add(0x0005, new ZB_Attribute(CLUSTER_ID.SCENES, 0x0005, "LastConfiguredBy", ZB_DATA_TYPE.IEEE_ADDRESS, false, true));

            _Attributes[CLUSTER_ID.ON_OFF].Add(0x0000, new ZB_Attribute(CLUSTER_ID.ON_OFF, 0x0000, "OnOff", ZB_DATA_TYPE.LOGICAL, true, true));

            Dictionary<int, ZB_Attribute> level = _Attributes[CLUSTER_ID.LEVEL_CONTROL];
            level.Add(0x0000, new ZB_Attribute(CLUSTER_ID.LEVEL_CONTROL, 0x0000, "CurrentLevel", ZB_DATA_TYPE.UINT_8, true, true));
            level.Add(0x0001, new ZB_Attribute(CLUSTER_ID.LEVEL_CONTROL, 0x0001, "RemainingTime", ZB_DATA_TYPE.UINT_16, false, true));
            level.Add(0x0002, new ZB_Attribute(CLUSTER_ID.LEVEL_CONTROL, 0x0002, "OnOffTranisitionTime", ZB_DATA_TYPE.UINT_16, false, false));
            level.Add(0x0003, new ZB_Attribute(CLUSTER_ID.LEVEL_CONTROL, 0x0003, "OnLevel", ZB_DATA_TYPE.UINT_8, false, false));
        }

        /// <summary>
        /// Initializes the color control attributes.
        /// </summary>
        private static void InitLightingAttributes()
        {
            Dictionary<int, ZB_Attribute> color = _Attributes[CLUSTER_ID.COLOR_CONTROL];
            color.Add(0x0000, new ZB_Attribute(CLUSTER_ID.COLOR_CONTROL, 0x0000, "CurrentHue", ZB_DATA_TYPE.UINT_8, false, true));
            color.Add(0x0001, new ZB_Attribute(CLUSTER_ID.COLOR_CONTROL, 0x0001, "CurrentSaturation", ZB_DATA_TYPE.UINT_8, false, true));
            color.Add(0x0002, new ZB_Attribute(CLUSTER_ID.COLOR_CONTROL, 0x0002, "RemainingTime", ZB_DATA_TYPE.UINT_16, false, true));
            color.Add(0x0003, new ZB_Attribute(CLUSTER_ID.COLOR_CONTROL, 0x0003, "CurrentX", ZB_DATA_TYPE.UINT_16, true, true));
            color.Add(0x0004, new ZB_Attribute(CLUSTER_ID.COLOR_CONTROL, 0x0004, "CurrentY", ZB_DATA_TYPE.UINT_16, true, true));
            color.Add(0x0005, new ZB_Attribute(CLUSTER_ID.COLOR_CONTROL, 0x0005, "DriftCompensation", ZB_DATA_TYPE.ENUM_8, false, true));
            color.Add(0x0006, new ZB_Attribute(CLUSTER_ID.COLOR_CONTROL, 0x0006, "CompensationText", ZB_DATA_TYPE.ENCODED_STRING, false, true));
            color.Add(0x0007, new ZB_Attribute(CLUSTER_ID.COLOR_CONTROL, 0x0007, "ColorTemperature", ZB_DATA_TYPE.UINT_16, false, true));
            color.Add(0x0008, new ZB_Attribute(CLUSTER_ID.COLOR_CONTROL, 0x0008, "ColorMode", ZB_DATA_TYPE.ENCODED_STRING, false, true));
            color.Add(0x0010, new ZB_Attribute(CLUSTER_ID.COLOR_CONTROL, 0x0010, "NumberofPrimaries", ZB_DATA_TYPE.UINT_8, false, false));
            color.Add(0x0011, new ZB_Attribute(CLUSTER_ID.COLOR_CONTROL, 0x0011, "Primary1X", ZB_DATA_TYPE.UINT_16, false, false));
            color.Add(0x0012, new ZB_Attribute(CLUSTER_ID.COLOR_CONTROL, 0x0012, "Primary1Y", ZB_DATA_TYPE.UINT_16, false, false));
            color.Add(0x0013, new ZB_Attribute(CLUSTER_ID.COLOR_CONTROL, 0x0013, "Primary1Intensity", ZB_DATA_TYPE.UINT_8, false, false));
            color.Add(0x0015, new ZB_Attribute(CLUSTER_ID.COLOR_CONTROL, 0x0015, "Primary2X", ZB_DATA_TYPE.UINT_16, false, false));
            color.Add(0x0016, new ZB_Attribute(CLUSTER_ID.COLOR_CONTROL, 0x0016, "Primary2Y", ZB_DATA_TYPE.UINT_16, false, false));
            color.Add(0x0017, new ZB_Attribute(CLUSTER_ID.COLOR_CONTROL, 0x0017, "Primary2Intensity", ZB_DATA_TYPE.UINT_8, false, false));
            color.Add(0x0019, new ZB_Attribute(CLUSTER_ID.COLOR_CONTROL, 0x0019, "Primary3X", ZB_DATA_TYPE.UINT_16, false, false));
            color.Add(0x001A, new ZB_Attribute(CLUSTER_ID.COLOR_CONTROL, 0x001A, "Primary3Y", ZB_DATA_TYPE.UINT_16, false, false));
            color.Add(0x001B, new ZB_Attribute(CLUSTER_ID.COLOR_CONTROL, 0x001B, "Primary3Intensity", ZB_DATA_TYPE.UINT_8, false, false));
            color.Add(0x0030, new ZB_Attribute(CLUSTER_ID.COLOR_CONTROL, 0x0030, "WhitePointX", ZB_DATA_TYPE.UINT_16, false, false));
            color.Add(0x0031, new ZB_Attribute(CLUSTER_ID.COLOR_CONTROL, 0x0031, "WhitePointY", ZB_DATA_TYPE.UINT_16, false, false));
            color.Add(0x0032, new ZB_Attribute(CLUSTER_ID.COLOR_CONTROL, 0x0032, "ColorPointRX", ZB_DATA_TYPE.UINT_16, false, false));
            color.Add(0x0033, new ZB_Attribute(CLUSTER_ID.COLOR_CONTROL, 0x0033, "ColorPointRY", ZB_DATA_TYPE.UINT_16, false, false));
            color.Add(0x0034, new ZB_Attribute(CLUSTER_ID.COLOR_CONTROL, 0x0034, "ColorPointRIntensity", ZB_DATA_TYPE.UINT_8, false, false));
            color.Add(0x0036, new ZB_Attribute(CLUSTER_ID.COLOR_CONTROL, 0x0036, "ColorPointGX", ZB_DATA_TYPE.UINT_16, false, false));
            color.Add(0x0037, new ZB_Attribute(CLUSTER_ID.COLOR_CONTROL, 0x0037, "ColorPointGY", ZB_DATA_TYPE.UINT_16, false, false));
            color.Add(0x0038, new ZB_Attribute(CLUSTER_ID.COLOR_CONTROL, 0x0038, "ColorPointGIntensity", ZB_DATA_TYPE.UINT_8, false, false));
            color.Add(0x003A, new ZB_Attribute(CLUSTER_ID.COLOR_CONTROL, 0x003A, "ColorPointBX", ZB_DATA_TYPE.UINT_16, false, false));
            color.Add(0x003B, new ZB_Attribute(CLUSTER_ID.COLOR_CONTROL, 0x003B, "ColorPointBY", ZB_DATA_TYPE.UINT_16, false, false));
            color.Add(0x003C, new ZB_Attribute(CLUSTER_ID.COLOR_CONTROL, 0x003C, "ColorPointBIntensity", ZB_DATA_TYPE.UINT_8, false, false));
        }

        /// <summary>
        /// Initializes the manufacturer specific attributes.
        /// </summary>
        private static void InitEvvarixAttributes()
        {
            Dictionary<int, ZB_Attribute> specific = _Attributes[CLUSTER_ID.EVVARIX_SPECIFIC];
            specific.Add(0x0000, new ZB_Attribute(CLUSTER_ID.EVVARIX_SPECIFIC, 0x0000, "UPDown", ZB_DATA_TYPE.UINT_8, false, true));
            specific.Add(0x0001, new ZB_Attribute(CLUSTER_ID.EVVARIX_SPECIFIC, 0x0001, "ActualWallySequenceId", ZB_DATA_TYPE.UINT_8, false, false));
        }

        /// <summary>
        /// Reads all known attributes of a cluster.
        /// </summary>
        /// <param name="shortaddress">The shortaddress.</param>
        /// <param name="clusterID">The cluster identifier.</param>
        public void ReadAttributes(ushort shortaddress, CLUSTER_ID clusterID)
        {
            List<int> attrIds = new List<int>(10);
            int count = 0;
            // The IDs are collected and sent in several read frames instead of one frame for the
            // whole cluster.
            foreach (KeyValuePair<int, ZB_Attribute> entry in _Attributes[clusterID])
            {
                attrIds.Add(entry.Value.Identifier);
                if (count++ % 10 == 0)
                {
                    ReadAttributes(shortaddress, clusterID, attrIds);
                    attrIds.Clear();
                }
            }
            if (attrIds.Count > 0)
                ReadAttributes(shortaddress, clusterID, attrIds);
        }

        /// <summary>
        /// Reads the given attributes of a cluster.
        /// </summary>
        /// <param name="shortaddress">The shortaddress.</param>
        /// <param name="clusterID">The cluster identifier.</param>
        /// <param name="attr">The attribute identifiers.</param>
        public void ReadAttributes(ushort shortaddress, CLUSTER_ID clusterID, List<int> attr)
        {
            // Control byte 0x00 marks a profile-wide command, followed by sequence number 0, the
            // command ID and 2-byte attribute IDs. Reading attribute 5 adds the bytes 05 00.
            List<byte> payLoadList = new List<byte>(new byte[3] { 0x00, 0, (byte)GENERAL_COMMANDID.READ_ATTRIBUTE });
            for (int i = 0; i < attr.Count; i++)
            {
                byte[] battr = BitConverter.GetBytes((ushort)attr[i]);
                payLoadList.Add(battr[0]);
                payLoadList.Add(battr[1]);
            }
            // The reset clears a stale signal. The frame is only queued here; the wait happens in
            // the send task.
            _waitHandle.Reset();
            RequestDataStruct rds = new RequestDataStruct(shortaddress, (ushort)clusterID, payLoadList.ToArray(), DestinationMode.ADDRESS, ZIGBEE_BROADCAST_ENDPOINT);
            if (!_bc.IsAddingCompleted)
                _bc.Add(rds);
        }

        #endregion

        /// <summary>
        /// Writes an attribute.
        /// </summary>
        /// <param name="shortaddress">The shortaddress.</param>
        /// <param name="attr">The attribute.</param>
        /// <param name="Value">The value.</param>
        /// <param name="EndPoint">The end point.</param>
        public void WriteAttribute(ushort shortaddress, ZB_Attribute attr, string Value, byte EndPoint = ZIGBEE_BROADCAST_ENDPOINT)
        {
            List<byte> payLoadList = new List<byte>(new byte[3] { 0x00, 0, (byte)GENERAL_COMMANDID.WRITE_ATTRIBUTE });
            byte[] battr = BitConverter.GetBytes((ushort)attr.Identifier);
            payLoadList.Add(battr[0]);
            payLoadList.Add(battr[1]);
            // Each write record holds the attribute ID (2), the data type (1) and then the value.
            payLoadList.Add((byte)attr.Type);
            AddAttributeDataToFrame(payLoadList, attr, Value);
            _waitHandle.Reset();
            RequestDataStruct rds = new RequestDataStruct(shortaddress, (ushort)attr.ClusterId, payLoadList.ToArray(), DestinationMode.ADDRESS, EndPoint);
            if (!_bc.IsAddingCompleted)
                _bc.Add(rds);
        }

        /// <summary>
        /// Writes an attribute.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="shortaddress">The shortaddress.</param>
        /// <param name="attr">The attribute.</param>
        /// <param name="Value">The value.</param>
        /// <param name="EndPoint">The end point.</param>
        public void WriteAttribute<T>(ushort shortaddress, ZB_Attribute attr, List<T> Value, byte EndPoint = ZIGBEE_BROADCAST_ENDPOINT)
        {
            List<byte> payLoadList = new List<byte>(new byte[3] { 0x00, 0, (byte)GENERAL_COMMANDID.WRITE_ATTRIBUTE });
            byte[] battr = BitConverter.GetBytes((ushort)attr.Identifier);
            payLoadList.Add(battr[0]);
            payLoadList.Add(battr[1]);
            payLoadList.Add((byte)attr.Type);
            AddAttributeDataToFrame(payLoadList, attr, Value);
            _waitHandle.Reset();
            RequestDataStruct rds = new RequestDataStruct(shortaddress, (ushort)attr.ClusterId, payLoadList.ToArray(), DestinationMode.ADDRESS, EndPoint);
            if (!_bc.IsAddingCompleted)
                _bc.Add(rds);
        }

        /// <summary>
        /// Writes the attribute manufacturer specific.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="shortaddress">The shortaddress.</param>
        /// <param name="ManufacturerCode">The manufacturer code.</param>
        /// <param name="attr">The attribute.</param>
        /// <param name="Value">The value.</param>
        /// <param name="EndPoint">The end point.</param>
        public void WriteAttributeManufacturerSpecific<T>(ushort shortaddress, ushort ManufacturerCode, ZB_Attribute attr, List<T> Value, byte EndPoint = ZIGBEE_BROADCAST_ENDPOINT)
        {
            // Control byte 0x04 sets the manufacturer-specific bit. The manufacturer code follows
            // at 1–2, the sequence number at 3 and the command at 4. For example, code 0x1234
            // gives 04 34 12 00 followed by the command.
            List<byte> payLoadList = new List<byte>(new byte[5] { 0x04, 0, 0, 0, (byte)GENERAL_COMMANDID.WRITE_ATTRIBUTE });
            byte[] bmc = BitConverter.GetBytes(ManufacturerCode);
            payLoadList[1] = bmc[0];
            payLoadList[2] = bmc[1]; // Manufacturer code
            byte[] battr = BitConverter.GetBytes((ushort)attr.Identifier);
            payLoadList.Add(battr[0]);
            payLoadList.Add(battr[1]);
            payLoadList.Add((byte)attr.Type);
            AddAttributeDataToFrame(payLoadList, attr, Value);
            _waitHandle.Reset();
            RequestDataStruct rds = new RequestDataStruct(shortaddress, (ushort)attr.ClusterId, payLoadList.ToArray(), DestinationMode.ADDRESS, EndPoint);
            if (!_bc.IsAddingCompleted)
                _bc.Add(rds);
        }

        /// <summary>
        /// Reads the attribute request.
        /// </summary>
        /// <param name="shortaddress">The shortaddress.</param>
        public void ReadAttributes(ushort shortaddress)
        {
            // ReadAttributeRequest
            foreach (KeyValuePair<CLUSTER_ID, Dictionary<int, ZB_Attribute>> entry in _Attributes)
            {
                ReadAttributes(shortaddress, entry.Key);
            }
        }

        #region Standard-Response

        /// <summary>
        /// Handles the response standard.
        /// </summary>
        /// <param name="ClusterID">The cluster identifier.</param>
        /// <param name="SourceAddress">The source address.</param>
        /// <param name="resp">The resp.</param>
        private int HandleResponse_Standard(ushort ClusterID, ushort SourceAddress, byte[] resp)
        {
            // For write and report frames the status is byte 3. The attribute ID stays 0x9999 in
            // the logs when the frame is 6 bytes or shorter.
            byte cmdid = resp[CMD_POS];
            ushort attrid = 0x9999;
            byte Status = resp[3];
            int errorcode = 0;
            int msglen = resp.Length;

            LogCmd(SourceAddress, ClusterID, cmdid, 0);
            switch (cmdid)
            {
                case (byte)GENERAL_COMMANDID.READ_ATTRIBUTES_RESPONSE:
                    // IndicateDataHandler adds unknown senders before dispatch, so this lookup
                    // finds the device.
                    InterpreteAttributes(_devices[SourceAddress], ClusterID, resp);
                    break;


                case (byte)GENERAL_COMMANDID.WRITE_ATTRIBUTES_RESPONSE:
                    if (msglen > 6)
                        attrid = BitConverter.ToUInt16(resp, 4);
                    // Only a write-attributes response produces a non-zero return, which
                    // IndicateDataHandler forwards to OnZCLError.
                    errorcode = Status;
                    if (Status != (byte)ZIGBEE_LIBRARY_STATUS_CODES.LL_SUCCESS)
                        LogZCLAttributeError("Write Attribute Error:", SourceAddress, ClusterID, attrid, cmdid, Status, true);
                    break;
                case (byte)GENERAL_COMMANDID.REPORT_ATTRIBUTES:
                    if (msglen > 6)
                        attrid = BitConverter.ToUInt16(resp, 4);
                    if (Status != (byte)ZIGBEE_LIBRARY_STATUS_CODES.LL_SUCCESS)
                        LogZCLAttributeError("Report Attribute Error:", SourceAddress, ClusterID, attrid, cmdid, Status, true);
                    break;

                case (byte)GENERAL_COMMANDID.READ_ATTRIBUTE:
                case (byte)GENERAL_COMMANDID.WRITE_ATTRIBUTE: // Write Attributes
                case (byte)GENERAL_COMMANDID.DEFAULT_RESPONSE:
                    break;
                default:
                    if (resp.Length >= 7)
                    {
                        attrid = BitConverter.ToUInt16(resp, 4);
                        _log.Error(string.Format("Src:0x{0:x4}, Cluster:{1:X4}, Cmd=(0x{2:x2})", SourceAddress, ClusterID, cmdid));
                    }
                    break;
            }
            return errorcode;
        }

        /// <summary>
        /// Logs the zcl attribute error.
        /// </summary>
        /// <param name="Message">The message.</param>
        /// <param name="SourceAddress">The source address.</param>
        /// <param name="ClusterID">The cluster identifier.</param>
        /// <param name="AttributeId">The attribute identifier.</param>
        /// <param name="cmd">The command.</param>
        /// <param name="status">The status.</param>
        /// <param name="IsError">if set to <c>true</c> [is error].</param>
        private void LogZCLAttributeError(string Message, ushort SourceAddress, ushort ClusterID, ushort AttributeId, byte cmd, byte status, bool IsError)
        {
            StringBuilder builder = new StringBuilder(250);
            PelralinDLL.GetClusterLibraryStatusString(builder, builder.Capacity, status);
            string log = Message + string.Format(" Src:0x{0:x4} ({1:X4}:{2:X4}), Cmd={3} (0x{4:x2}), Status={5} (0x{6:x2})",
                            SourceAddress, ClusterID, AttributeId, Enum.GetName(typeof(GENERAL_COMMANDID), cmd), cmd, builder.ToString(), status);
            if (IsError)
                _log.Error(log);
            else
                _log.Debug(log);
        }

        /// <summary>
        /// Handles the response basic.
        /// </summary>
        /// <param name="ClusterID">The cluster identifier.</param>
        /// <param name="SourceAddress">The source address.</param>
        /// <param name="resp">The resp.</param>
        private void HandleResponse_Basic(ushort ClusterID, ushort SourceAddress, byte[] resp)
        {
            byte cmdid = resp[CMD_POS];

            if (cmdid == (byte)BASIC_COMMANDID.RESET_TO_FACTORY_DEFAULTS)
            {
                LogCmd(SourceAddress, ClusterID, cmdid, 1);
            }
            else
                _log.Error(string.Format("Src:0x{0:x4}, Cluster:0x{1:X4}, Cmd=(0x{2:x2})", SourceAddress, ClusterID, cmdid));
        }
        /// <summary>
        /// Handles the response identify.
        /// </summary>
        /// <param name="ClusterID">The cluster identifier.</param>
        /// <param name="SourceAddress">The source address.</param>
        /// <param name="resp">The resp.</param>
        private void HandleResponse_Identify(ushort ClusterID, ushort SourceAddress, byte[] resp)
        {
            byte cmdid = resp[CMD_POS];
            LogCmd(SourceAddress, ClusterID, cmdid, 1);
            if (cmdid != (byte)IDENTIFY_COMMANDID.IDENTIFY_QUERY && cmdid != (byte)IDENTIFY_COMMANDID.IDENTIFY)
                _log.Error(string.Format("Src:0x{0:x4}, Cluster:0x{1:X4}, Cmd=(0x{2:x2})", SourceAddress, ClusterID, cmdid));
        }

        /// <summary>
        /// Handles the response on off.
        /// </summary>
        /// <param name="ClusterID">The cluster identifier.</param>
        /// <param name="SourceAddress">The source address.</param>
        /// <param name="resp">The resp.</param>
        private void HandleResponse_OnOff(ushort ClusterID, ushort SourceAddress, byte[] resp)
        {
            byte cmdid = resp[CMD_POS];

            switch ((ONOFF_COMMANDID)cmdid)
            {
                case ONOFF_COMMANDID.OFF:
                case ONOFF_COMMANDID.ON:
                case ONOFF_COMMANDID.TOGGLE:
                    LogCmd(SourceAddress, ClusterID, cmdid, 1);
                    break;

                default:
                    _log.Error(string.Format("Src:0x{0:x4}, Cluster:0x{1:X4}, Cmd=(0x{2:x2})", SourceAddress, ClusterID, cmdid));
                    break;
            }
        }
        /// <summary>
        /// Handles the response level control.
        /// </summary>
        /// <param name="ClusterID">The cluster identifier.</param>
        /// <param name="SourceAddress">The source address.</param>
        /// <param name="resp">The resp.</param>
        private void HandleResponse_LevelControl(ushort ClusterID, ushort SourceAddress, byte[] resp)
        {
            byte cmdid = resp[CMD_POS];
            byte responseId = resp[3];
            switch ((LEVEL_COMMANDID)cmdid)
            {
                case LEVEL_COMMANDID.MOVE_TO_LEVEL:
                case LEVEL_COMMANDID.MOVE:
                case LEVEL_COMMANDID.STEP:
                case LEVEL_COMMANDID.STOP:
                case LEVEL_COMMANDID.MOVE_TO_LEVEL_WITH_ONOFF:
                case LEVEL_COMMANDID.MOVE_WITH_ONOFF:
                case LEVEL_COMMANDID.STEP_WITH_ONOFF:
                case LEVEL_COMMANDID.STOP_WITH_ONOFF:
                    LogCmd(SourceAddress, ClusterID, cmdid, 1);
                    break;

                default:
                    _log.Error(string.Format("Src:0x{0:x4}, Cluster:0x{1:X4}, Cmd=(0x{2:x2})", SourceAddress, ClusterID, cmdid));
                    break;
            }
        }
        /// <summary>
        /// Handles the response color control.
        /// </summary>
        /// <param name="ClusterID">The cluster identifier.</param>
        /// <param name="SourceAddress">The source address.</param>
        /// <param name="resp">The resp.</param>
        private void HandleResponse_ColorControl(ushort ClusterID, ushort SourceAddress, byte[] resp)
        {
            byte cmdid = resp[CMD_POS];
            if (cmdid <= (byte)COLOR_CONTROL_COMMANDID.MOVE_TO_CCT || cmdid == (byte)COLOR_CONTROL_COMMANDID.ENHANCED_MOVE_TO_HUE_AND_SATURATION)
                LogCmd(SourceAddress, ClusterID, cmdid, 1);
            else
                _log.Error(string.Format("Src:0x{0:x4}, Cluster:0x{1:X4}, Cmd=(0x{2:x2})", SourceAddress, ClusterID, cmdid));
        }

        /// <summary>
        /// Handles the response evvarix specific.
        /// </summary>
        /// <param name="ClusterID">The cluster identifier.</param>
        /// <param name="SourceAddress">The source address.</param>
        /// <param name="resp">The resp.</param>
        private void HandleResponse_EvvarixSpecific(ushort ClusterID, ushort SourceAddress, byte[] resp)
        {
            byte cmdid = resp[CMD_POS];
            byte responseId = resp[3];
            _log.Error(string.Format("Src:0x{0:x4}, Cluster:{1:X4}, Cmd=(0x{2:x2})", SourceAddress, ClusterID, cmdid));
        }

        /// <summary>
        /// Logs the command.
        /// </summary>
        /// <param name="SourceAddress">The source address.</param>
        /// <param name="ClusterID">The cluster identifier.</param>
        /// <param name="cmd">The command.</param>
        private void LogCmd(ushort SourceAddress, ushort ClusterID, byte cmd, byte b0b1 = 1)
        {
            string command = string.Empty;
            // b0b1 = 0 names the command from GENERAL_COMMANDID; the default of 1 uses the
            // cluster's own command list.
            if (b0b1 == 0)
            {
                command = Enum.GetName(typeof(GENERAL_COMMANDID), cmd);
                _log.Debug(string.Format("Src:0x{0:x4}, GENERAL Cmd for Cluster:{1} (0x{2:X4}), Cmd={3} (0x{4:x2})", SourceAddress, Enum.GetName(typeof(CLUSTER_ID), ClusterID), ClusterID, command, cmd));
                return;
            }
            switch (ClusterID)
            {
                case (ushort)CLUSTER_ID.BASIC:
                    command = Enum.GetName(typeof(BASIC_COMMANDID), cmd);
                    break;
                case (ushort)CLUSTER_ID.IDENTIFY:
                    command = Enum.GetName(typeof(IDENTIFY_COMMANDID), cmd);
                    break;
                case (ushort)CLUSTER_ID.GROUPS:
                    command = Enum.GetName(typeof(GROUPS_COMMANDID), cmd);
                    break;
                case (ushort)CLUSTER_ID.SCENES:
                    command = Enum.GetName(typeof(SCENES_COMMANDID), cmd);
                    break;
                case (ushort)CLUSTER_ID.ON_OFF:
                    command = Enum.GetName(typeof(ONOFF_COMMANDID), cmd);
                    break;
                case (ushort)CLUSTER_ID.LEVEL_CONTROL:
                    command = Enum.GetName(typeof(LEVEL_COMMANDID), cmd);
                    break;
                case (ushort)CLUSTER_ID.COLOR_CONTROL:
                    command = Enum.GetName(typeof(COLOR_CONTROL_COMMANDID), cmd);
                    break;
                case (ushort)CLUSTER_ID.EVVARIX_SPECIFIC: // manufacturer specific
                    command = Enum.GetName(typeof(EVVARIX_COMMANDID), cmd);
                    break;
                default:
                    _log.Error(string.Format("Unknown Cluster: {0:x4}", ClusterID));
                    return;
            }
            _log.Debug(string.Format("Src:0x{0:x4}, Cluster:{1} (0x{2:X4}), Cmd={3} (0x{4:x2})", SourceAddress, Enum.GetName(typeof(CLUSTER_ID), ClusterID), ClusterID, command, cmd));
        }

        /// <summary>
        /// Interpretes the attributes.
        /// </summary>
        /// <param name="d">The d.</param>
        /// <param name="ClusterID">The cluster identifier.</param>
        /// <param name="buf">The buf.</param>
        private void InterpreteAttributes(DeviceData d, ushort ClusterID, byte[] buf)
        {
            // Records start at byte 3: attribute ID (2), status (1), type (1), then the data. The
            // device's attribute table must contain the cluster; otherwise KeyNotFoundException is
            // caught below and the rest of the frame is dropped.
            int attId, attributeType;
            byte len = 0;
            StringBuilder builder = new StringBuilder(250);
            try
            {
                //	Src:0x0001, Cluster:Basic (0x0000), Cmd=Read_Attribute_Response (0x01)
                //	Data[7]: 	18 01 01 09 01 00 
                //			18 -> Cluster 7, 4->Cluster-spec, 3=ResponseMode(4=> all Attributes) 
                //			01 -> transaction number = 1
                //			01 -> Cmd=ReadResponse
                //			09 01 -> Attr=0x0109	
                //			00 -> AttrStatus=0=success

                int pos = DATA_START_POS;

                // The loop runs only while the ID and status bytes of a record are inside the
                // buffer.
                while (pos + 2 < buf.Length)
                {
                    attId = BitConverter.ToUInt16(buf, pos);
                    byte Status = buf[pos + 2];
                    PelralinDLL.GetClusterLibraryStatusString(builder, builder.Capacity, Status);


                    len = 0;

                    if (Status == (int)STATUS_CODES.LL_SUCCESS && d.Attributes[(CLUSTER_ID)ClusterID].ContainsKey(attId))
                    {
                        attributeType = buf[pos + 3];
                        d.Attributes[(CLUSTER_ID)ClusterID][attId].Status = Status;
                        pos = pos + 4; // point to data
                        switch (attributeType)
                        {
                            case (int)ZB_DATA_TYPE.GENERAL_DATA_8: // General Data 0x08
                            case (int)ZB_DATA_TYPE.INT_8: // Int8 0x28
                                d.Attributes[(CLUSTER_ID)ClusterID][attId].IntVal = buf[pos];
                                len = 1;
                                break;
                            case (int)ZB_DATA_TYPE.GENERAL_DATA_16: // 16-bit General Data 0x09
                            case (int)ZB_DATA_TYPE.INT_16:// 0x29 INT_16
                                d.Attributes[(CLUSTER_ID)ClusterID][attId].IntVal = BitConverter.ToInt16(buf, pos);
                                len = 2;
                                break;
                            case (int)ZB_DATA_TYPE.GENERAL_DATA_32: // General Data 0x0B
                            case (int)ZB_DATA_TYPE.INT_32:// 32.bit Int 0x2B INT_32
                                d.Attributes[(CLUSTER_ID)ClusterID][attId].IntVal = BitConverter.ToInt32(buf, pos);
                                len = 4;
                                break;

                            case (int)ZB_DATA_TYPE.UINT_8:// UINT_8 0x20
                            case (int)ZB_DATA_TYPE.BITMAP_8:// BITMAP_8 0x18
                                d.Attributes[(CLUSTER_ID)ClusterID][attId].UIntVal = buf[pos];
                                len = 1;
                                break;
                            case (int)ZB_DATA_TYPE.UINT_16:
                            case (int)ZB_DATA_TYPE.BITMAP_16: // 16-bit Bitmap 0x19 BITMAP_16
                                d.Attributes[(CLUSTER_ID)ClusterID][attId].UIntVal = BitConverter.ToUInt16(buf, pos);
                                len = 2;
                                break;
                            case (int)ZB_DATA_TYPE.UINT_32:
                            case (int)ZB_DATA_TYPE.BITMAP_32:// BITMAP_32 0x1B 32 -bit Bit map
                                d.Attributes[(CLUSTER_ID)ClusterID][attId].UIntVal = BitConverter.ToUInt32(buf, pos);
                                len = 4;
                                break;
                            case (int)ZB_DATA_TYPE.ENCODED_STRING: // Character String 0x42 ENCODED_STRING
                                // +Int8	Length	
                                // +Int8	Character Data[] array of Char	
                                len = buf[pos];
                                // A string is a length byte followed by ASCII characters. len++
                                // also counts the length byte, so "abc" consumes 4 bytes.
                                d.Attributes[(CLUSTER_ID)ClusterID][attId].StringVal = Encoding.ASCII.GetString(buf, pos + 1, len);
                                len++;
                                break;
                            case (int)ZB_DATA_TYPE.ENUM_8: // 8-Bit Enumeration 0x30
                                d.Attributes[(CLUSTER_ID)ClusterID][attId].EnumVal = buf[pos];
                                len = 1;
                                break;
                            case (int)ZB_DATA_TYPE.ENUM_16:// 16-bit Enumeration 0x31
                                d.Attributes[(CLUSTER_ID)ClusterID][attId].EnumVal = BitConverter.ToInt16(buf, pos);
                                len = 2;
                                break;
                            case (int)ZB_DATA_TYPE.LOGICAL:// Boolean 0x10
                                // Only 0x01 counts as true; any other value is stored as false.
                                d.Attributes[(CLUSTER_ID)ClusterID][attId].BoolVal = (buf[pos] == 0x01);
                                len = 1;
                                break;
                            case (int)ZB_DATA_TYPE.IEEE_ADDRESS:// IEEE address 0xF0
                                d.Attributes[(CLUSTER_ID)ClusterID][attId].UInt64Val = BitConverter.ToUInt64(buf, pos);
                                len = 8;
                                break;
                            case (int)ZB_DATA_TYPE.ARRAY:
                                // Use .net byte for now
                                len = (byte)BitConverter.ToChar(buf, pos);
                                d.Attributes[(CLUSTER_ID)ClusterID][attId].ArrayVal = new List<byte>(len);
                                for (int i = 0; i < len; i++)
                                    d.Attributes[(CLUSTER_ID)ClusterID][attId].ArrayVal.Add(buf[pos + 2 + i]);
                                break;
                            case (int)ZB_DATA_TYPE.NULL:
                                break;
                            default:
                                _log.Error(string.Format("Attribute: {0} ({1:X4}:{2:X4})   Data type unknown:0x{3:X2} ", d.Attributes[(CLUSTER_ID)ClusterID][attId].Name, ClusterID, attId, attributeType));
                                break;
                        }
                        // This advances past the value, so pos points at the next record's
                        // attribute ID.
                        pos = pos + len;
                        _log.Debug(string.Format("Attribute: {0} ({1:X4}:{2:X4}) = {3} ", d.Attributes[(CLUSTER_ID)ClusterID][attId].Name, ClusterID, attId, d.Attributes[(CLUSTER_ID)ClusterID][attId].DisplayValue));
                    }
                    else
                    {
                        if (d.Attributes[(CLUSTER_ID)ClusterID].ContainsKey(attId))
                        {
                            _log.Debug(string.Format("Attribute: {0} ({1:X4}:{2:X4})  Error:{3} (0x{4:X2})", d.Attributes[(CLUSTER_ID)ClusterID][attId].Name, ClusterID, attId, builder.ToString(), Status));
                            // For a failed attribute the string value is cleared and the status is
                            // stored, so the display shows no stale value.
                            d.Attributes[(CLUSTER_ID)ClusterID][attId].StringVal = string.Empty;
                            d.Attributes[(CLUSTER_ID)ClusterID][attId].Status = Status;
                        }
                        else
                        {
                            _log.Debug(string.Format("Attribute Not Found: ({0:X4}:{1:X4})  Error:{2} (0x{3:X2})", ClusterID, attId, builder.ToString(), Status));
                        }
                        pos = pos + 3;
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }
        }


        /// <summary>
        /// Adds the attribute data to frame.
        /// </summary>
        /// <param name="frame">The frame.</param>
        /// <param name="attr">The attribute.</param>
        /// <param name="Value">The value.</param>
        private void AddAttributeDataToFrame(List<byte> frame, ZB_Attribute attr, string Value)
        {
            // Value is parsed according to attr.Type and its bytes are appended. A parse error
            // (format or overflow) is logged here, and the caller still queues the frame, which
            // then ends after the type byte.
            try
            {
                byte[] bytes;
                byte[] name;
                switch (attr.Type)
                {
                    // These types append no value bytes.
                    case ZB_DATA_TYPE.NULL:
                    case ZB_DATA_TYPE.BITMAP_8:
                    case ZB_DATA_TYPE.BITMAP_16:
                    case ZB_DATA_TYPE.BITMAP_32:
                    case ZB_DATA_TYPE.IEEE_ADDRESS:
                        break;
                    case ZB_DATA_TYPE.GENERAL_DATA_8:
                    case ZB_DATA_TYPE.UINT_8: // UInt8 0x20  
                        attr.UIntVal = byte.Parse(Value);
                        frame.Add((byte)attr.UIntVal);
                        break;
                    case ZB_DATA_TYPE.GENERAL_DATA_16:
                    case ZB_DATA_TYPE.INT_16: // Int16 0x29
                        attr.IntVal = Int16.Parse(Value);
                        bytes = BitConverter.GetBytes(attr.IntVal);
                        frame.Add(bytes[0]);
                        frame.Add(bytes[1]);
                        break;
                    case ZB_DATA_TYPE.GENERAL_DATA_32:
                    case ZB_DATA_TYPE.INT_32: // Int32 0x2B  
                        attr.IntVal = Int32.Parse(Value);
                        bytes = BitConverter.GetBytes(attr.IntVal);
                        frame.Add(bytes[0]);
                        frame.Add(bytes[1]);
                        frame.Add(bytes[2]);
                        frame.Add(bytes[3]);
                        break;
                    case ZB_DATA_TYPE.UINT_16: // UInt16 0x21 Uint16
                        attr.UIntVal = UInt16.Parse(Value);
                        bytes = BitConverter.GetBytes(attr.UIntVal);
                        frame.Add(bytes[0]);
                        frame.Add(bytes[1]);
                        break;
                    case ZB_DATA_TYPE.UINT_32: // UInt32 0x23  
                        attr.UIntVal = UInt32.Parse(Value);
                        bytes = BitConverter.GetBytes(attr.UIntVal);
                        frame.Add(bytes[0]);
                        frame.Add(bytes[1]);
                        frame.Add(bytes[2]);
                        frame.Add(bytes[3]);
                        break;
                    case ZB_DATA_TYPE.INT_8: // Int8 0x28
                        // INT_8 is parsed with byte.Parse, so it accepts 0..255 only; "-1" throws
                        // and ends up in the catch below.
                        attr.IntVal = byte.Parse(Value);
                        frame.Add((byte)attr.IntVal);
                        break;

                    case ZB_DATA_TYPE.ENCODED_STRING:
                        attr.StringVal = Value;
                        name = Encoding.ASCII.GetBytes(attr.StringVal);
                        // The one-byte length prefix comes before the ASCII bytes.
                        frame.Add((byte)name.Length);
                        for (int i = 0; i < name.Length; i++)
                            frame.Add(name[i]);
                        break;

                    case ZB_DATA_TYPE.ENUM_8: // 0x30 Enum 8
                        attr.EnumVal = byte.Parse(Value);
                        frame.Add((byte)attr.EnumVal);
                        break;
                    case ZB_DATA_TYPE.ENUM_16: // 0x31 Enum 16
                        attr.EnumVal = UInt16.Parse(Value);
                        bytes = BitConverter.GetBytes(attr.EnumVal);
                        frame.Add(bytes[0]);
                        frame.Add(bytes[1]);
                        break;

                    case ZB_DATA_TYPE.LOGICAL: // Bool  1/0
                        attr.BoolVal = bool.Parse(Value);
                        if (attr.BoolVal)
                            frame.Add(0x01);
                        else
                            frame.Add(0x00);
                        break;

                    default:
                        _log.Error(string.Format("Attribute {0} Data type unknown:0x{1:X2} ", attr.Name, attr.Type));
                        break;
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }
        }
        /// <summary>
        /// ARRAY frames hold the element type, a 16-bit element count, then the elements. Byte
        /// elements are written directly, and List&lt;byte&gt; elements each get their own length
        /// byte. Two 9-byte entries, for example, give type, 02 00, 09 + nine bytes, 09 + nine
        /// bytes. For any other T only the type and count are written.
        /// </summary>
        private void AddAttributeDataToFrame<T>(List<byte> frame, ZB_Attribute attr, List<T> Value)
        {
            try
            {
                byte[] len;
                switch (attr.Type)
                {
                    case ZB_DATA_TYPE.ARRAY: // char	
                        frame.Add((byte)attr.ArrayDataType);
                        // Only the low 16 bits of the element count are written.
                        len = BitConverter.GetBytes(Value.Count);
                        frame.Add(len[0]);
                        frame.Add(len[1]);
                        if (typeof(T) == typeof(byte))
                            for (int i = 0; i < Value.Count; i++)
                            {
                                frame.Add((byte)Convert.ChangeType(Value[i], typeof(byte)));
                            }
                        else if (typeof(T) == typeof(List<byte>))
                        {
                            for (int i = 0; i < Value.Count; i++)
                            {
                                List<byte> entry = (List<byte>)Convert.ChangeType(Value[i], typeof(List<byte>));
                                frame.Add((byte)entry.Count);
                                for (int j = 0; j < entry.Count; j++)
                                    frame.Add(entry[j]);
                            }
                        }
                        break;
                    default:
                        _log.Error(string.Format("Attribute {0} Data type unknown:0x{1:X2} ", attr.Name, attr.Type));
                        break;
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }
        }
        #endregion Standard-Response
    }
}
