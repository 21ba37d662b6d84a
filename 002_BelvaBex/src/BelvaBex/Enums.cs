/*
 * Holds the enums the device layer uses to pick hardware, protocol and transport and to choose how
 * a command is addressed. It also names raw codes for ZigBee data types, colour selectors,
 * interface and device commands, NeoLink modes and group bytes, and DMX modes. Enums with explicit
 * values keep fixed numbers when cast to int or byte. Enums without them number from 0 in
 * declaration order. Several are backed by byte, so a value converts to a single byte with no
 * range to check.
 */
namespace BelvaBex
{
    /// <summary>
    /// DeviceType and DeviceProtocol both run from 0x00 to 0x0A, but a plain cast between them
    /// pairs by number, not by name: NEOLINK_UDP (0x03) becomes DMX, and DMX_UDP (0x05) becomes
    /// PILEDINTERFACE.
    /// </summary>
    public enum DeviceType
    {
        NONE = 0x00,
        PELRALIN_USB_STICK = 0x01,
        LUNATONE_DALI_MOUSE = 0x02,
        NEOLINK_UDP = 0x03,
        PIF_SERIAL = 0x04,
        DMX_UDP = 0x05,
        DMX_FTDI = 0x06,
        TEXTFILE_LOGGER = 0x07,
        PILEDCALIBRATION_SERIAL = 0x08,
        ILUMTECH_BLUEBRIDGE = 0x09,
        ILUMTECH_DEEBRIDGE = 0x0A
    }

    public enum DeviceProtocol
    {
        NONE = 0x00,
        PELRALIN_DLL = 0x01,
        LUNATONE_DLL = 0x02,
        DMX = 0x03,
        NEOLINK = 0x04,
        PILEDINTERFACE = 0x05,
        FTDI_DLL = 0x06,
        TABDELIMITED = 0x07,
        PILEDCALIBRATION = 0x08,
        ILUMTECH_BLUEBRIDGE_PROTOCOL = 0x09,
        ILUMTECH_DEEBRIDGE_PROTOCOL = 0x0A
    }
    /// <summary>
    /// UNKNOWN is 0, so a default-initialised field or variable of this type reads as UNKNOWN
    /// rather than NOT_FOUND.
    /// </summary>
    public enum DeviceDiscoverResult
    {
        UNKNOWN = 0x00,
        FOUND = 0x01,
        NOT_FOUND = 0x02
    }

    /// <summary>
    /// Members number from 0 in declaration order, NONE 0 up to TCP_IP 6, so inserting or
    /// reordering a member changes every number already stored or cast.
    /// </summary>
    public enum TransportProtocol
    {
        NONE,
        DLL,
        UDP,
        SERIAL,
        FILESTREAM,
        BLUETOOTH,
        TCP_IP
    }

    public enum DestinationMode
    {
        NONE,
        ADDRESS,
        GROUP,
        BROADCAST
    }

    public enum RALTETRAMode
    {
        NONE,
        BRIGHTNESS,
        CCT,
        RGB,
        XY,
        CCT_BRIGHTNESS
    }

    public enum ZigbeeDevice
    {
        UNKNOWN,
        LIGHT,
        WALLY,
        REMOTE,
        USBSTICK,
        /// <summary>
        /// These members continue the implicit count: LTU_OCU_4IO is 5, LTU_OCU_1HCT 6,
        /// LTU_OCU_1Ballast 7, LTU_LPSU 8 and LTU_OCU_1HCTRGB 9.
        /// </summary>
        LTU_OCU_4IO, LTU_OCU_1HCT, LTU_OCU_1Ballast, LTU_LPSU, LTU_OCU_1HCTRGB
    }

    /// <summary>
    /// Backed by byte with the sparse values 0, 101 and 201; casting any other byte gives an
    /// unnamed value rather than an error, so Enum.IsDefined is needed to check a value read in.
    /// </summary>
    public enum DMX_MODE : byte
    {
        CCT_MODE = 0,
        RGB_MODE = 101,
        XY_MODE = 201
    }

    public enum SceneSort
    {
        byID,
        byTime
    }

    public enum SensorComponent
    {
        /// <summary>
        /// signal of NTC resistor
        /// </summary>
        NTC = 0x00,
        /// <summary>
        /// value of device integrated temperature sensor
        /// </summary>
        TEMP_SENSOR = 0x01,
        /// <summary>
        /// NTC logarithmus naturalis value (not supported yet)
        /// </summary>
        NTC_LOG = 0x02
    }

    /// <summary>
    /// One-byte type codes with gaps between families, for example 0x10 LOGICAL and then 0x18
    /// BITMAP_8. Within UINT_ and INT_ the code grows by one per extra byte of width, so UINT_8
    /// 0x20 plus 3 gives UINT_32 0x23, and INT_8 0x28 plus 3 gives INT_32 0x2B.
    /// </summary>
    public enum ZB_DATA_TYPE
    {
        NULL = 0,
        GENERAL_DATA_8 = 0x08,
        GENERAL_DATA_16 = 0x09,
        GENERAL_DATA_24 = 0x0A,
        GENERAL_DATA_32 = 0x0B,
        GENERAL_DATA_40 = 0x0C,
        /// <summary>
        /// GENERAL_DATA_4 and GENERAL_DATA_48 share 0x0D, so converting 0x0D back to this enum cannot tell
        /// them apart.
        /// </summary>
        GENERAL_DATA_4 = 0x0D,
        GENERAL_DATA_48 = 0x0D,
        GENERAL_DATA_56 = 0x0E,
        GENERAL_DATA_64 = 0x0F,
        LOGICAL = 0x10,
        BITMAP_8 = 0x18,
        BITMAP_16 = 0x19,
        BITMAP_24 = 0x1A,
        BITMAP_32 = 0x1B,
        BITMAP_40 = 0x1C,
        BITMAP_48 = 0x1D,
        BITMAP_56 = 0x1E,
        BITMAP_64 = 0x1F,
        UINT_8 = 0x20,
        UINT_16 = 0x21,
        UINT_24 = 0x22,
        UINT_32 = 0x23,
        UINT_40 = 0x24,
        UINT_48 = 0x25,
        UINT_56 = 0x26,
        UINT_64 = 0x27,
        INT_8 = 0x28,
        INT_16 = 0x29,
        INT_24 = 0x2A,
        INT_32 = 0x2B,
        INT_40 = 0x2C,
        INT_48 = 0x2D,
        INT_56 = 0x2E,
        INT_64 = 0x2F,
        ENUM_8 = 0x30,
        ENUM_16 = 0x31,
        SEMI = 0x38,
        SINGLE = 0x39,
        DOUBLE = 0x3A,
        STRING = 0x41,
        ENCODED_STRING = 0x42,
        LONG_STRING = 0x43,
        LONG_ENCODED_STRING = 0x44,
        ARRAY = 0x48,
        STRUCTURE = 0x4C,
        SET = 0x50,
        BAG = 0x51,
        TIME_OF_DAY = 0xE0,
        DATE = 0xE1,
        UTC_TIME = 0xE2,
        CLUSTERID = 0xE8,
        ATTRIBUTE_ID = 0xE9,
        BACNET_OID = 0xEA,
        IEEE_ADDRESS = 0xF0,
        SECURITY_KEY = 0xF1
    }

    /// <summary>
    /// Each REPORT_ selector is its base selector plus 0xE0: X_COORDINATE 0x00 becomes 0xE0, CCT
    /// 0x02 becomes 0xE2 and RED_DIMMLEVEL 0x09 becomes 0xE9. REPORT_COLOR_TYPE 0xF0 has no base
    /// counterpart.
    /// </summary>
    public enum ColorValues : byte
    {
        X_COORDINATE = 0x00,
        Y_COORDINATE = 0x01,
        CCT = 0x02,

        RED_DIMMLEVEL = 0x09,
        GREEN_DIMMLEVEL = 0x0A,
        BLUE_DIMMLEVEL = 0x0B,

        REPORT_X_COORDINATE = 0xE0,
        REPORT_Y_COORDINATE = 0xE1,
        REPORT_CCT = 0xE2,

        REPORT_RED_DIMMLEVEL = 0xE9,
        REPORT_GREEN_DIMMLEVEL = 0xEA,
        REPORT_BLUE_DIMMLEVEL = 0xEB,
        REPORT_COLOR_TYPE = 0xF0
    }

    public enum ZBInterfaceCommand
    {
        SetBrightness = 0x01,
        SetCIE = 0x02,
        SetCCT = 0x03,
        SetRGB = 0x04,
    }

    /// <summary>
    /// The values are not declared in numeric order: SetXyBrightness (0x2E) comes after GetVersions
    /// (0x35), and codes such as 0x2F, 0x30 and 0x32 have no name.
    /// </summary>
    public enum ZBCommand
    {
        GetZigbeeAddresses = 0x02,
        GetADValue = 0x2A,
        GetTemperature = 0x2B,
        SetLedChannels = 0x2C,
        SetCIECoords = 0x2D,
        GetCurrGains = 0x31,
        GetCurrCoords = 0x33,

        GetVersions = 0x35,

        SetXyBrightness = 0x2E,

        GetEEPROMData = 0x75,
        SetEEPROMData = 0x77
    }

    /// <summary>
    /// The named values run 1 to 7 and 10 to 16. 0, 8 and 9 have no name, and NL_XY (16) comes
    /// after the sequence modes rather than next to NL_RGB.
    /// </summary>
    public enum NeoLinkMode : byte
    {
        NL_STARTUP = 1,
        NL_NETWORK_STATUS = 2,
        NL_NETWORK = 3,
        NL_IDENTIFY = 4,
        NL_GROUPCONFIG = 5,
        NL_GROUP_REFRESH_ADDRESS = 6,
        NL_GROUP_REFRESH_NAME = 7,
        NL_BRIGHTNESS = 10,
        NL_CCT = 11,
        NL_RGB = 12,
        NL_SCENES = 13,
        NL_SEQUENCES_CALL = 14,
        NL_SEQUENCES_SET = 15,
        NL_XY = 16
    }

    public enum NeoLinkSubMode_NETWORK : byte
    {
        NL_NETWORK_TOUCHLINK = 0,
        NL_NETWORK_RESETNEW = 1,
        NL_NETWORK_CLASSICAL = 2,
        NL_NETWORK_RELEASELAMP = 3,
        NL_NETWORK_PING = 4
    }

    /// <summary>
    /// Sub-modes of NL_NETWORK_STATUS (data[0]); the client asks for the status info (0).
    /// </summary>
    public enum NeoLinkSubMode_Status : byte
    {
        neoStatus_StatusInfo = 0,
        neoStatus_DeviceInfo1 = 1,
        neoStatus_DeviceInfo2 = 2,
        neoStatus_DeviceInfo3 = 3,
        neoStatus_DeviceInfo4 = 4,
        neoStatus_Control1Name = 5
    }

    /// <summary>
    /// Actions of NL_GROUPCONFIG (data[1]).
    /// </summary>
    public enum neoGroupsActionMode : byte
    {
        neoGroupsAdd = 0,
        neoGroupsRemove = 1,
        neoGroupsRemoveAll = 2
    }

    public enum NeoLinkSubMode_SCENES : byte
    {
        NL_SCENES_ADD = 0,
        NL_SCENES_DELETE = 1,
        NL_SCENES_DELETE_ALL = 2,
        NL_SCENES_CALL = 3
    }

    /// <summary>
    /// Broadcast is 0 and group n is 0xC8 + n, so NL_GROUP_1 is 0xC9 and NL_GROUP_16 is 0xC8 + 16 =
    /// 0xD8. The byte values 1 to 0xC8 and those above 0xD8 have no name.
    /// </summary>
    public enum NeoLinkGroups : byte
    {
        NL_GROUP_BROADCAST = 0,
        NL_GROUP_1 = 0xC9,
        NL_GROUP_2 = 0xCA,
        NL_GROUP_3 = 0xCB,
        NL_GROUP_4 = 0xCC,
        NL_GROUP_5 = 0xCD,
        NL_GROUP_6 = 0xCE,
        NL_GROUP_7 = 0xCF,
        NL_GROUP_8 = 0xD0,
        NL_GROUP_9 = 0xD1,
        NL_GROUP_10 = 0xD2,
        NL_GROUP_11 = 0xD3,
        NL_GROUP_12 = 0xD4,
        NL_GROUP_13 = 0xD5,
        NL_GROUP_14 = 0xD6,
        NL_GROUP_15 = 0xD7,
        NL_GROUP_16 = 0xD8
    }

    public enum COLOR_LOOP_ACTION
    {
        DEACTIVATE = 0x00,
        ACTIVATE = 0x01,
        ACTIVATE_ENHANCED = 0x02
    }

    public enum COLOR_LOOP_DIRECTION
    {
        DECREMENT = 0x00,
        INCREMENT = 0x01
    }

    /// <summary>
    /// Only UP and DOWN name a direction. 0x00 and 0x02 are named RESERVED, so a byte cast to this
    /// enum still maps to a name for each of the four values.
    /// </summary>
    public enum COLOR_STEPMODE
    {
        RESERVED_0 = 0x00,
        UP = 0x01,
        RESERVED_2 = 0x02,
        DOWN = 0x03
    }

    public enum ColorStatus
    {
        NONE = 0,
        CCT = 1,
        XY = 2,
        PRIMARY_N = 3,
        PRIMARY_RGB = 4
    }
}
