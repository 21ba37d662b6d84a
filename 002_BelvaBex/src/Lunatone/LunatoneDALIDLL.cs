using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Lunatone
{
    /// <summary>
    /// DALIBusAccess.dll is loaded at run time rather than through DllImport, so the tool still
    /// starts when the DLL is absent. In that case the four function fields simply stay null.
    /// </summary>
    internal static class LunatoneDALIDLL
    {
        #region versions
        private static IntPtr hDALIBusAccessDLL = IntPtr.Zero;

        /// <summary>
        /// The delegates must match the StdCall convention of the exports. A mismatched convention
        /// corrupts the stack on return.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate Int32 tGetDLLVersion(Int32 index);

        // INT32 __stdcall OpenPort( Int32& iPort, Int32& iDevice ) ;
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate Int32 tOpenPort(ref UInt32 dwPort, ref Int32 iDevice, Int32 hWnd);

        //INT32 __stdcall ClosePort();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate Int32 tClosePort(Int32 HDALI);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate Int32 tSendBusData(Int32 HDALI, UInt32 dwBusCommand, UInt32 dwBusData, UInt32 dwFlags,
            UInt16 wBusAddress, UInt32 dwAdditionalData, UInt32 dwBusAddress);
        #endregion versions
        #region declaredlls
        [DllImport("kernel32.dll")]
        private static extern IntPtr LoadLibrary(string dllToLoad);

        /// <summary>
        /// kernel32 exports GetProcAddress only in ANSI form, which matches the default ANSI
        /// marshaling of procedureName.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

        [DllImport("kernel32.dll")]
        private static extern bool FreeLibrary(IntPtr hModule);
        #endregion Declaredlls
        #region imports
        /// <summary>
        /// These stay null if neither load attempt succeeds, so each must be checked before it is
        /// invoked.
        /// </summary>
        public static tGetDLLVersion GetDLLVersion = null;
        public static tOpenPort OpenPort = null;
        public static tClosePort ClosePort = null;
        public static tSendBusData SendBusData = null;

        /// <summary>
        /// This runs once per AppDomain. An exception thrown here surfaces as
        /// TypeInitializationException, and the class then stays unusable for the rest of the
        /// process.
        /// </summary>
        static LunatoneDALIDLL()
        {
            if (hDALIBusAccessDLL == IntPtr.Zero)
            {
                // The first attempt uses the normal Windows DLL search order. The registry path is
                // tried only if that fails.
                hDALIBusAccessDLL = LoadLibrary(ModuleName);
                if (hDALIBusAccessDLL == IntPtr.Zero)
                {
                    // GetValue returns null when the key or value is missing, which skips the
                    // second load. A non-string value makes the cast throw.
                    string path = (string)Registry.GetValue("HKEY_CURRENT_USER\\Software\\Lunatone\\DALIBusServer", "DALIBusAccessDLLPath", null);
                    if (path != null)
                        hDALIBusAccessDLL = LoadLibrary(Path.Combine(path, ModuleName));
                }

                if (hDALIBusAccessDLL != IntPtr.Zero)
                {
                    // If an export is missing, GetProcAddress returns IntPtr.Zero and
                    // GetDelegateForFunctionPointer throws. That exception escapes the static
                    // constructor.
                    GetDLLVersion = (tGetDLLVersion)Marshal.GetDelegateForFunctionPointer(GetProcAddress(hDALIBusAccessDLL, "GetDLLVersion"), typeof(tGetDLLVersion));
                    OpenPort = (tOpenPort)Marshal.GetDelegateForFunctionPointer(GetProcAddress(hDALIBusAccessDLL, "OpenPort"), typeof(tOpenPort));
                    ClosePort = (tClosePort)Marshal.GetDelegateForFunctionPointer(GetProcAddress(hDALIBusAccessDLL, "ClosePort"), typeof(tClosePort));
                    SendBusData = (tSendBusData)Marshal.GetDelegateForFunctionPointer(GetProcAddress(hDALIBusAccessDLL, "SendBusData"), typeof(tSendBusData));
                }
            }
        }
        #endregion Imports
        #region Modulename
        /// <summary>
        /// Being const, this is already usable by the static constructor above, whatever the
        /// declaration order.
        /// </summary>
        public const string ModuleName = "DALIBusAccess.dll";
        public const int DD_NOSERVER = -3;
        public const int DD_PORTAVAIL = -2;
        public const int DD_PORTNOTAVAIL = -1;
        public const int DD_TESTPORT = 0;           // OpenPort( 0, 0 ) test if the given port is available on your system
        public const int DD_AUTODEVICE = 1;           // OpenPort( X, AUTODEVICE ) search for any specified DALI interface on the given port

        // e.g. port X or USB device Y

        // OpenPort( X, atoi(special information on port) is treated as a SIO_CTL_DEVICE_EX or NOMINATIVE_DALIIF_DEVICE210 used by DALI-DLL V2

        // e.g.:
        //  OpenPort( X, NORMAL ) search for an device compatible to NORMAL DALIIF device on serial port X
        //  OpenPort( X, EXTENDED ) search for an device compatible to EXTENDED DALIIF device on serial port X

        // OpenPort( X, atoi(special information on port) is treated as a USB_DEVICE_CODE
        //  OpenPort( 1280+Y, SIO_CTL_DEVICE_EX ) open specific USB device Y + get device-id for SIO_CTL_DEVICE_EX

        // OpenPort( X, atoi(special information on port) is treated as a driver info string
        //  e.g. "Driver=Lunatone Dali Interface;Port=13;TO=1000"

        // many other codes refer to the predefined device types
        public const int DD_OK = 1;       // DALIIF compatible device (automatically detected)
        public const int DD_NORMAL = 2;       // DALIIF compatible device with DALI power switch for arbitration (former LDALIIF)
        public const int DD_EXTENDED = 3;       // DALIIF compatible device with DALI power switch for arbitration and with
        // separated DALI send and receive logic (former LTDALIIF)
        public const int DD_WIRELESS = 4;       // DALIIF device with zigbee or radio power feature for a controller
        public const int DD_DALIBM = 5;       // DALI load bus monitor
        public const int DD_MONITOR = 6;       // DALI wireless monitor
        public const int DD_DALIMONITOR = 7;       // DALI signal monitor (former DALIIF)
        public const int DD_DALISCI = 8;       // ISA DALI interface
        public const int DD_DALISCI2 = 9;       // ISA DALI interface DALIIF V2
        public const int DD_DALISCI3 = 10;      // PCI DALI interface DALIIF V2, LT-351K2324 (Windows XP/Win7 x86 only)
        public const int DD_DALIUSB = 11;      // USB DALI interface DALIIF V2, LUNATONE USB
        public const int DD_WMSBUSMONITOR = 12;      // Wireless Monitor as bus monitor
        public const int DD_XTOUCHPANEL = 13;      // Data@Hand XTouchPanel
        public const int DD_VIRTUAL = 14;      // DALI virtual adapter

        /// <summary>
        /// Port numbers split into ranges: 0–255 are serial ports; 1024–1279 are USB devices by
        /// iteration index (256 slots); 1280 up to 0x00FFFFFF open a specific USB device, e.g. 1280
        /// + Y.
        /// </summary>
        public const int SERIAL_PORT_MAX = 255;    // serial ports < 256
        public const int USB_PORT_BASE = 1024;   // USB ports from 1024 to 1024+255^2-1, so from...
        public const int USB_PORT_ITERATE_MAX = 1279;   // ...to here ...
        public const int USB_PORT_DEV_BASE = 1280;   // ...to here are reserved for iterate device index, so from ...
        public const int USB_PORT_MAX = 0x00FFFFFF;    // ...to here you can get for any usb device a special Port# and can open it by OpenPort() with it

        /// <summary>
        /// All bus status results are negative, -8 through -1; only DALI_YES is positive, at 255.
        /// </summary>
        public const int DALI_SWITCHTO_DSI = (-8);  // DALI Interface has been switched to DSI and must be switched back if you switch back to DALI with next command
        public const int DALI_SWITCHTO_DALI = (-7);  // operation succeeded, but DALI Interface has been used as DSI and must be switched to DALI
        public const int DALI_BUSOK = (-6);  // DALI supply voltage is ok
        public const int DALI_BUSSHORT = (-5);  // no DALI supply voltage
        public const int DALI_ERROR = (-4);  // something else not defined
        public const int DALI_TRASH = (-3);  // illegal answer in command flags
        public const int DALI_NO = (-2);  // command has been executed and there is a negative answer
        public const int DALI_OK = (-1);  // command successfully executed
        public const int DALI_YES = 255;  // command has been executed and there is a positive answer

        /* internal usage */

        public const int ADDR_DEFAULT = 0x0000;           // no adressing (special command or SAVE SCENE)

        public const int ADDR_BROADCAST = 0x0001;           // normal broadcast (bit 0 set)
        public const int ADDR_GROUP = 0x0002;           // normal group (bit 1 set), additional value group address
        public const int ADDR_ADDR = 0x0004;           // normal address (bit 2 set), additional value address + (1 << 15)
        public const int ADDR_SPECIAL = 0x0008;           // normal special command (bit 3 set), additional value BusCommand & 0x00FF

        /// <summary>
        /// The flag groups occupy disjoint bits: addressing in 0x00FF, BDF flags in 0x0F00,
        /// priority in 0xF000, and the DALIIF V2 flags from 0x10000 up. One value from each can
        /// therefore be combined with OR.
        /// </summary>
        public const int ADDR_FLAG_MASK = 0x00FF;         // bits 0 through 7 are taken to identify address mode

        public const int BDF_REPEATTIME = 0x0100;     // immedeatly execute command, don't wait for next repeat, if '; retries' is set

        public const int BDF_NOAUTODTR = 0x0200;     // don't set DTR automatically
        public const int BDF_NOCMDREPEAT = 0x0400;     // don't double transfer commands with same values

        public const int BDF_PRIORITY_0 = 0x1000;     // command priority, 0 = highest priority, command is executed next, if bus is free after it's nextcmdtime
        public const int BDF_PRIORITY_1 = 0x2000;     // command will be sent after commands with higher priority
        public const int BDF_PRIORITY_2 = 0x3000;     // queue up command after all commands with equal or higher priority
        public const int BDF_PRIORITY_3 = 0x4000;
        public const int BDF_PRIORITY_4 = 0x5000;     // command is only executed, if bus is free for at least DALI_MIN_FRAME + DALI_MIN_FRAME_DATA + 25 ms
        public const int BDF_PRIORITY_STD = 0x0000;

        public const int BDF_PRIORITY_MASK = 0xF000;
        /// <summary>
        /// Shifting gives 1 for BDF_PRIORITY_0 through 5 for BDF_PRIORITY_4, and 0 for
        /// BDF_PRIORITY_STD. For example, 0x3000 &gt;&gt; 12 = 3.
        /// </summary>
        public const int BDF_PRIORITY_SHIFT = 12;              // shift Flags & BDF_PRIORITY_MASK to get the real priority value from 0 to 4
        public const int BDF_FLAG_MASK = 0x0F00;

        public const int BDF_SETDTR = 0x10000;    // DALIIF V2: set status line DTR (used to switch Power Switch for arbitration)
        public const int BDF_SENDTWICE = 0x20000;    // DALIIF V2: send each command twice if assigned in hardware, must set manual
        public const int BDF_SETDEVTYPE = 0x40000;    // DALIIF V2: must be used for each first control gear command of a device TO COMPLETE with (UINT32)(UINT16) type and
        // all other UINT16 fields for Type[MHZ|RGBW|RGBWA|XY|SA|SC|HEX],Gear[ED|EB|EL|VS|MC|MB|ML],Sensor[OCS|S1W|S2W|S1-10|S3W|SWM|SDW],
        // Hardware[AP|AP2],DALIchips,DALIversion,Standard[202|209],PowerSupply[MANUAL],Special and existing memory banks

        public const int  BDF_ACTUALLEVELDTR = 0x80000;//Will send the current level to the device's DTR. This is needed for phase switch etc. when 
        // SetLevel() command is called. When this parameter is true, will send the most recent actual level value to DTR via ARC-Command.

        /* begin new definitions for GetVersionStruct() **/

        public const int GVS_DLL_VERSION = 0x00000001;      // GVS_DLL_NAME & GVS_DLL_PATH containing the dll's internal association to interface driver... 
        /// <summary>
        /// These are single bits, so several can be OR'ed into one request.
        /// </summary>
        public const int GVS_DLL_NAME = 0x00000002;      // ...as specified... 
        public const int GVS_DLL_PATH = 0x00000004;      // ...e.g. with 'DALIIF_Driver_DLL' parameter

        public const int GVS_BUSSERVER_VERSION = 0x00000100;      // GVS_BUSSERVER_VERSION contains version of STSBSERVER.EXE, not supported on non 32Bit Win systems

        #endregion ModuleName
    }
}
