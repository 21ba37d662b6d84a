using System.Runtime.InteropServices;
using System;
using System.Text;

namespace Pelralin
{
    /// <summary>
    /// P/Invoke declarations for 7bfx.dll. Every entry point is bound by export ordinal ("#n"), not
    /// by name, so the C# method names can change freely. Each ordinal and its signature must match
    /// the DLL's export table, though: a mismatch binds the wrong function with no error at load
    /// time.
    /// </summary>
    class PelralinDLL
    {
        public const string ModuleName = "7bfx.dll";

        public const UInt32 VID = 0x19A6;
        public const UInt32 PID = 0x0004;

        // special variables for Pelralin
        public const UInt16 PELRALIN_MANUFACTURER_ID = 4338;

        /// <summary>
        /// The two high values are the base role with bit 7 set: 0x81 is router (1) | 0x80, and
        /// 0x82 is end device (2) | 0x80. SetDesignatedRole takes a UInt32, so a role must be cast
        /// before passing it.
        /// </summary>
        private enum ZIGBEEROLE : int
        {
            roleCoordinator = 0,
            roleRouter = 1,
            roleEndDevice = 2,
            roleLowPowerRouter = 0x81,
            roleSleepingEndDevice = 0x82,
        }

        public enum NETWORK_DISCOVERY_STATUS : byte
        {
            SUCCESS = 0
        }

        /*
             * Delegate to be passed to PelralinDLL.SetOnIndicateData() when our
             * app is receiving data from another device.
             */
        public delegate Int32 ONINDICATEDATAHANDLER(
        Int32 hDevice, byte Application, ulong wqSourceAddress,
        UInt16 wSourceAddress, byte SourceEndpoint, byte bSourceAddressingMode,
        UInt16 DestinationAddress, byte DestinationEndpoint,
        byte bDestinationAddressingMode, UInt16 wProfileID,
        UInt16 wClusterID, UInt32 Timestamp, byte bLinkQuality,
        byte bStatus, byte bSecurityStatus, IntPtr pASDU, UInt16 cbASDU);
        /// <summary>
        /// Once a delegate is marshaled to a function pointer, native code holds it but the GC does
        /// not see that reference. Holding the instance in a static field like this one (and the
        /// other m...Handler fields) keeps the callback alive while the field refers to it. None of
        /// these delegates carries UnmanagedFunctionPointer, so they marshal with the default
        /// Winapi convention.
        /// </summary>
        public static ONINDICATEDATAHANDLER mIndicationHandler;

        /*
            * Delegate to be passed to PelralinDLL.SetOnConfirmData() when our
            * app is confirming data it has sent.
            */
        public delegate Int32 ONCONFIRMDATAHANDLER(Int32 hDevice, Int32 RequestID, Int32 Timestamp, Int32 Status);
        public static ONCONFIRMDATAHANDLER mConfirmationHandler;

        /*
         * Delegate you pass to PelralinDLL.SetOnConfirmDeviceTransaction()
         * when your app wants reply from result of hal interface call. 
         */
        //hDevice       INT_PTR   Pelralin USB-Stick device handle
        //RequestID     UINT32    Request sequence identifier
        //Result        UINT8     result value from hal command
        //qwSourceAddress INT64   (optional)

        //DestinationAddress UINT16 Destination address, device receiving command
        //ClusterID     UINT16    magic cookie for the hal interface
        //StatusTX      UINT8     transmit related error
        //TimestampTX   UINT32    When it was sent
        //TimestampRX   UINT32    When it was received
        //LinkQuality   UINT8     How good the channel connection is (probably)
        //StatusRX      UINT8     Received frame error condition
        //SecurityStatus UINT8    security frame protocol state
        //pResponse      Ptr      pointer to our data frame
        //cbResponse     UINT16   pointer to our data frame [ 1-255 ]

        public delegate Int32 ONCONFIRMDEVICETRANSACTIONHANDLER(
        Int32 hDevice, UInt32 RequestID, Byte Result, ulong qwSourceAddress,
        UInt16 wSourceAddress, Byte bSourceAddressingMode,
        UInt16 DestinationAddress, UInt16 ClusterID, Byte StatusTX,
        UInt32 TimeStampTX, UInt32 TimeStampRX, Byte LinkQuality, Byte StatusRX,
        Byte SecurityStatus, IntPtr Response, UInt16 cbResponse);
        public static ONCONFIRMDEVICETRANSACTIONHANDLER mConfirmDeviceTransactionHandler;

        /*	Event received from the coordinator that a new device has joined the network	
            hDevice	           Handle to the device returned from OpenDevice()	
            Application	   Application endpoint in new device	
            qwAddress           Extended address of the new device (MAC address)	
            wAddress            Short Address of new device assigned by the coordinator	
            Capabilities	   Defines the following characteristics of the new device:    
                                              Bit 0       Set to 1 if new device is a router, 0 if it is an end device	
                                              Bit 1       Reserved	
                                              Bit 2       Set to 1 if the new device can accept power from the network to power itself, 0 if it cannot	
                                              Bit 3       Set to 1 if the new device keeps its receiver powered most of the time, 0 if it turns the receiver off	
                                              Bit 4       Reserved	
                                              Bit 5       Reserved	
                                              Bit 6       Reserved	
                                              Bit 7       Set to 1 if the new device is prepared to provide its own security parameters	
            TimeStamp	   The time when the event was processed on the adapter, in 1/4 second intervals since the adapter was powered */
        public delegate Int32 ONNOTIFYDEVICEANNOUNCEMENTHANDLER(
        Int32 hDevice, byte Application, ulong qwAddress,
        UInt16 wAddress, byte Capabilities, UInt32 TimeStamp);
        public static ONNOTIFYDEVICEANNOUNCEMENTHANDLER mDeviceAnnouncementHandler;

       /*  Event received when the adapter has completed it's startup procedure	
             hDevice	   Handle to the device returned from OpenDevice()	
               Status	   /// Tells wether the startup as succeeded or why it has failed: 
                              ZBSTACK_SUCCESS       - 0x00 Successful
                                ZBSTACK_ERROR_ARGUMENT_INVALID   - 0x7F Indicates an invalid argument[1] was given
                                ZBSTACK_ERROR_INVALID_PARAMETER  - 0xE8 Indicates a parameter setting was not accepted
                                ZBSTACK_ERROR_INVALID_TASK       - 0xE9 Indicates an invalid module (used internally)
                                ZBSTACK_ERROR_MAX_FLASH_WRITE_CYCLES_EXCEEDED - 0xEC A flash write operation could not be completed successfully*/
        public delegate Int32 ONNOTIFYSTARTUPCOMPLETEHANDLER(Int32 hDevice, byte Status);
        public static ONNOTIFYSTARTUPCOMPLETEHANDLER mStartupCompleteHandler;

        /*Event received from the coordinator regarding whether joining the 
         * network is permitted or not hDevice	Handle to the device returned
         * from OpenDevice()	
	     AssociationPermit	Flag that indicates if joining the network is permitted */
        public delegate Int32 ONNOTIFYPERMITJOININGHANDLER(Int32 hDevice, bool AssociationPermit);
        public static ONNOTIFYPERMITJOININGHANDLER mPermitJoinHandler;

        /*Confirms the transmission of a network discovery request	
          hDevice	    Handle to the device returned from OpenDevice()	
           Status	    Result of the request	
           NetworkCount	Number of records contained in the pDescriptors structure	
          pDescriptors	pointer to an array of structures which contains descriptor information for networks found during the discovery	description of network descriptors*/
        public delegate Int32 ONCONFIRMNETWORKDISCOVERYHANDLER(Int32 hDevice, Byte Status, UInt32 NetworkCount, IntPtr pDescriptors);
        /// <summary>
        /// RequestNetworkDiscovery takes this handler directly, not through a Set... call. The
        /// instance must stay referenced here until the confirmation arrives, not just for the
        /// length of the request call.
        /// </summary>
        public static ONCONFIRMNETWORKDISCOVERYHANDLER mConfirmNetworkDiscoveryHandler;
       // Confirms the transmission of an energy detection scan request	
       //hDevice	Handle to the device returned from OpenDevice()	
       //Status	Result of the request	
       //ScannedChannels	 mask of the channels that were scanned in the request	
       //EnergyLevels	 array of energy detected on each channel in the ScannedChannels bitmap	energy detection scan
        public delegate Int32 ONCONFIRMENERGYDETECTIONSCANHANDLER(Int32 hDevice, Byte Status, Int32 ScannedChannels, ref Byte pEnergyLevels);
        /// <summary>
        /// Passed directly to RequestEnergyDetectionScan, so the same keep-alive rule applies as
        /// for the discovery handler.
        /// </summary>
        public static ONCONFIRMENERGYDETECTIONSCANHANDLER mConfirmEnergyDetectionHandler;

        /*
              Delegate to be passed to PelralinDLL.SetOnIndicateDataStub() when our
              app is receiving data from another device.

              //hDevice         INT_PTR    Pelralin USB Stick dev handle
              //SourceAddress	  INT64      64-bit Ethernet MAC-like address
              //SourceProfileID INT16      Profile related address, NWK address
              //SourceEndpoint  INT8       sending endpoint inside device, [1..240]
              //SourcePANID     INT16      PANID the source device is associated with
              //DestAddress     INT16      16-bit address this device has received 
        */


        public delegate Int32 ONINDICATEDATASTUBHANDLER(Int32 hDevice,
                                        Int64 wqSourceAddress,
                                        Int16 wSourceAddress,
                                        Int16 SourcePANID,
                                        byte bSourceAddressingMode,  // Addressing mode of the device sending the message: 0 = None, 1 = 16 bit network address, 2 = Prohibited, 3 = 64 bit IEEE address


                                        Int64 qwDestinationAddress,
                                        Int16 DestinationAddress,
                                        Int16 wDestinationPANID,
                                        byte bDestinationAddressingMode,  // Addressing mode of the device sending the message: 0 = None, 1 = 16 bit network address, 2 = Prohibited, 3 = 64 bit IEEE address
                                        
                                        Int32 Timestamp,
                                        Byte bLinkQuality,
                                        Int16 wProfileID,
                                        Int16 wClusterID,
                                        IntPtr pASDU,
                                        Int16 cbASDU);


        public static ONINDICATEDATASTUBHANDLER mIndicateDataStubHandler;

        /*
          Delegate to be passed to PelralinDLL.SetOnConfirmDataStub() when our
          app is confirming data it has sent.

         *    hDevice	        Handle to the device returned from OpenDevice()	
        *     RequestID           Request ID supplied in the associated RequestDataStub_call	
        *     TimeStamp           Timestamp the transaction was processed on the adapter	
        *     Status               Transmission status	Send success/failure with explanation byte
        */
        public delegate Int32 ONCONFIRMDATASTUBHANDLER(Int32 hDevice, Int32 RequestId, Int32 TimeStamp, byte Status);
        public static ONCONFIRMDATASTUBHANDLER mConfirmDataStubHandler;

        /// <summary>
        /// Only the ordinal locates the function. ExactSpelling and method names play no part in
        /// binding these imports.
        /// </summary>
        [DllImport(ModuleName, EntryPoint = "#1")]
        public static extern Int32 Initialize(ref Int32 hInstance);

        [DllImport(ModuleName, EntryPoint = "#2")]
        public static extern Int32 Shutdown(Int32 hInstance);

        [DllImport(ModuleName, EntryPoint = "#3")]
        public static extern Int32 GetDeviceList(ref Int32 hDeviceList);

        [DllImport(ModuleName, EntryPoint = "#4")]
        public static extern Int32 DestroyDeviceList(Int32 hDeviceList);

        /// <summary>
        /// The marshaler sizes the native buffer from the StringBuilder capacity. Pass a length no
        /// larger than that capacity. The same holds for GetDeviceSerialNumber and the three
        /// status-string calls.
        /// </summary>
        [DllImport(ModuleName, EntryPoint = "#5", ExactSpelling = true, CharSet = CharSet.Unicode)]
        public static extern Int32 GetDevicePath(Int32 hDeviceList, Int32 nDeviceIndex, StringBuilder DeviceName, Int32 lenDeviceName);

        [DllImport(ModuleName, EntryPoint = "#6", CharSet = CharSet.Unicode)]
        public static extern Int32 GetDeviceSerialNumber(Int32 hDeviceList, Int32 nDeviceIndex, StringBuilder DeviceName, Int32 lenDeviceName);

        [DllImport(ModuleName, EntryPoint = "#7")]
        public static extern Int32 OpenDevice(Int32 hDeviceList, Int32 nIndex, ref Int32 hDevice);

        [DllImport(ModuleName, EntryPoint = "#8")]
        public static extern Int32 CloseDevice(Int32 hDevice);

        [DllImport(ModuleName, EntryPoint = "#9")]
        public static extern Int32 GetExtraInfo(Int32 hDevice, ref byte[] buf);

        [DllImport(ModuleName, EntryPoint = "#10")]
        public static extern Int32 SetExtraInfo(Int32 hDevice, ref byte[] buf);

        /// <summary>
        /// Three lookups, each taking the same buffer, buffer size and status byte. Use the one
        /// whose status table the code came from.
        /// </summary>
        [DllImport(ModuleName, EntryPoint = "#15", CharSet = CharSet.Unicode)]
        public static extern Int32 GetStatusString(StringBuilder StatusString, Int32 cwStatus, byte nStatus);

        [DllImport(ModuleName, EntryPoint = "#39", CharSet = CharSet.Unicode)]
        public static extern Int32 GetDeviceObjectsStatusString(StringBuilder StatusString, Int32 cwStatus, byte nStatus);

        [DllImport(ModuleName, EntryPoint = "#40", CharSet = CharSet.Unicode)]
        public static extern Int32 GetClusterLibraryStatusString(StringBuilder StatusString, Int32 cwStatus, byte nStatus);

        /// <summary>
        /// cbSimpleDescriptor must not exceed pSimpleDescriptor.Length. The array is pinned only
        /// for the duration of the call.
        /// </summary>
        [DllImport(ModuleName, EntryPoint = "#16")]
        public static extern Int32 ConfigureEndpoint(Int32 hDevice, byte[] pSimpleDescriptor, Int32 cbSimpleDescriptor, ref byte Status);

        [DllImport(ModuleName, EntryPoint = "#17")]
        public static extern Int32 ClearEndpoint(Int32 hDevice, byte nEndpoint, ref byte Status);

        [DllImport(ModuleName, EntryPoint = "#18")]
        public static extern Int32 GetVersions(Int32 hDevice, ref UInt32 FirmwareVersion, ref byte StackVersion, ref byte HardwareVersion);

        [DllImport(ModuleName, EntryPoint = "#19")]
        public static extern Int32 GetExtendedAddress(Int32 hDevice, ref UInt64 ExtendedAddress);

        /// <summary>
        /// A C# bool is marshaled as a 4-byte Win32 BOOL by default. This applies here, in
        /// RevertToFactoryFreshSettings and in the permit-joining callback.
        /// </summary>
        [DllImport(ModuleName, EntryPoint = "#20")]
        public static extern Int32 GetNetworkParameters(Int32 hDevice, ref UInt64 ExtendedPANID, ref UInt16 wPANID, ref UInt16 wShortAddress, ref byte Channel, ref bool AssociationPermit);

        [DllImport(ModuleName, EntryPoint = "#22")]
        public static extern Int32 SetOnIndicateData(Int32 hDevice, ONINDICATEDATAHANDLER pfnOnIndicateData);

        [DllImport(ModuleName, EntryPoint = "#23")]
        public static extern Int32 SetOnConfirmData(Int32 hDevice, ONCONFIRMDATAHANDLER pfnOnConfirmData);

        /// <summary>
        /// cbASDU must not exceed pASDU.Length, because the native side is given only the pinned
        /// array and this count. RequestID lets a confirmation be matched back to this request.
        /// </summary>
        [DllImport(ModuleName, EntryPoint = "#21")]
        public static extern Int32 RequestData(Int32 hDevice, UInt32 RequestID, byte bDestinationAddressingMode, UInt16 wDestinationAddress, UInt64 qwDestinationAddress, byte DestinationEndpoint, UInt16 ProfileID, UInt16 ClusterID, byte SourceEndpoint, byte[] pASDU, UInt16 cbASDU, byte bTransmitOptions, byte bRadius, byte EnhancedOptions);

        [DllImport(ModuleName, EntryPoint = "#24")]
        public static extern Int32 GetDataStatistics(Int32 hDevice, ref Int32 DataRequests, ref Int32 DataConfirms, ref Int32 DataIndications);

        [DllImport(ModuleName, EntryPoint = "#26")]
        public static extern Int32 SetOnConfirmDeviceTransaction(Int32 hDevice, ONCONFIRMDEVICETRANSACTIONHANDLER pfnOnConfirmDeviceTransaction);

        [DllImport(ModuleName, EntryPoint = "#25")]
        public static extern Int32 RequestDeviceTransaction(Int32 hDevice, UInt32 RequestID, byte bDestinationAddressingMode, UInt16 wDestinationAddress, UInt64 qwDestinationAddress, UInt16 ClusterID, byte[] TransactionData, UInt16 cbTransactionData, byte bTransmitOptions, byte Radius, byte bEnhancedOptions, UInt32 Timeout);

        [DllImport(ModuleName, EntryPoint = "#27")]
        public static extern Int32 GetDeviceTransactionStatistics(Int32 hDevice, ref Int32 nRequests, ref Int32 nConfirms);

        [DllImport(ModuleName, EntryPoint = "#28")]
        public static extern Int32 SetOnNotifyDeviceAnnouncement(Int32 hDevice, ONNOTIFYDEVICEANNOUNCEMENTHANDLER pfnOnNotifyDeviceAnnoucement);

        [DllImport(ModuleName, EntryPoint = "#29")]
        public static extern Int32 Startup(Int32 hDevice, byte Flags, ref byte Status);

        /// <summary>
        /// The default values are compiled into each call site, so changing them affects only
        /// callers that are recompiled. 0xFFFF is passed for both PANID and ShortAddress.
        /// 0x00000800 is 1 &lt;&lt; 11, a mask with only bit 11 set.
        /// </summary>
        [DllImport(ModuleName, EntryPoint = "#36")]
        public static extern Int32 SetDesignatedRole(Int32 hDevice, UInt32 DeviceRole, UInt64 ExtendedPANID = 0, UInt16 PANID = 0xFFFF, UInt16 ShortAddress = 0xFFFF, UInt32 dwChannelMask = 0x00000800, UInt64 TrustCenterAddress = 0, byte StartupControl = 0xFF);

        [DllImport(ModuleName, EntryPoint = "#41")]
        public static extern Int32 RevertToFactoryFreshSettings(Int32 hDevice, bool Full = false);

        [DllImport(ModuleName, EntryPoint = "#30")]
        public static extern Int32 SetOnNotifyStartupComplete(Int32 hDevice, ONNOTIFYSTARTUPCOMPLETEHANDLER pfnOnNotifyStartupComplete);

        [DllImport(ModuleName, EntryPoint = "#42")]
        public static extern Int32 SetOnNotifyPermitJoining(Int32 hDevice, ONNOTIFYPERMITJOININGHANDLER pfnOnNotifyPermitJoining);

        /// <summary>
        /// The handler is passed straight into the request; keep it referenced in
        /// mConfirmNetworkDiscoveryHandler until the confirm fires.
        /// </summary>
        [DllImport(ModuleName, EntryPoint = "#37")]
        public static extern Int32 RequestNetworkDiscovery(Int32 hDevice, UInt32 ScanChannels, byte ScanDuration, ONCONFIRMNETWORKDISCOVERYHANDLER pfnOnConfirmNetworkDiscovery);

        [DllImport(ModuleName, EntryPoint = "#38")]
        public static extern Int32 RequestEnergyDetectionScan(Int32 hDevice, Int32 ScanChannels, byte ScanDuration, ONCONFIRMENERGYDETECTIONSCANHANDLER pfnOnConfirmEnergyDetectionScan);

        [DllImport(ModuleName, EntryPoint = "#45")]
        public static extern Int32 SetOnIndicateDataStub(Int32 hDevice, ONINDICATEDATASTUBHANDLER pfnOnIndicateData);

        [DllImport(ModuleName, EntryPoint = "#46")]
        public static extern Int32 SetOnConfirmDataStub(Int32 hDevice, ONCONFIRMDATASTUBHANDLER pfnOnConfirmData);

        /// <summary>
        /// The RequestID given here is the one ONCONFIRMDATASTUBHANDLER reports back. cbASDU must
        /// not exceed pASDU.Length.
        /// </summary>
        [DllImport(ModuleName, EntryPoint = "#44")]
        public static extern Int32 RequestDataStub(Int32 hDevice, Int32 RequestID, byte bDestinationAddressingMode, UInt16 DestinationPANID, UInt16 wDestinationAddress, UInt64 qwDestinationAddress, UInt16 ProfileID, UInt16 ClusterID, byte[] pASDU, UInt16 cbASDU);

        [DllImport(ModuleName, EntryPoint = "#43")]
        public static extern Int32 SetCurrentChannel(Int32 hDevice, byte Channel, ref byte Status);
    }
}
