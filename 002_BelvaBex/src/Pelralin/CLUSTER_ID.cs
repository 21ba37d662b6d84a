/*
 * Names the 16-bit ZigBee cluster identifiers and the command id within the basic cluster as typed
 * enums, so a cast to ushort or byte gives the fixed numbers.
 */
namespace Pelralin
{
    public enum CLUSTER_ID : ushort
    {
        BASIC = 0x0000,
        POWER_CONFIGURATION = 0x0001,
        DEVICE_TEMPERATURE_CONFIGURATION = 0x0002,
        IDENTIFY = 0x0003,
        GROUPS = 0x0004,
        SCENES = 0x0005,
        ON_OFF = 0x0006,
        ON_OFF_SWITCH_CONFIGURATION = 0x0007,
        LEVEL_CONTROL = 0x0008,
        ALARMS = 0x0009,
        TIME = 0x000A,
        RSSI_LOCATION = 0x000B,
        ANALOG_INPUT = 0x000c,
        ANALOG_OUTPUT = 0x000d,
        ANALOG_VALUE = 0x000e,
        BINARY_INPUT = 0x000f,
        BINARY_OUTPUT = 0x0010,
        BINARY_VALUE = 0x0011,
        MULTISTATE_INPUT = 0x0012,
        MULTISTATE_OUTPUT = 0x0013,
        COMMISSIONING = 0x0015,

        COLOR_CONTROL = 0x0300,

        BALLAST_CONFIGURATION = 0x0301,

        /// <summary>
        /// 0xFC00 and 0xFC01 lie in the range ZigBee reserves for manufacturer-specific clusters.
        /// </summary>
        PELRALIN_DEVICE_SETUP = 0xFC00,
        EVVARIX_SPECIFIC = 0xfc01
    }

    public enum BASIC_COMMANDID : byte
    {
        RESET_TO_FACTORY_DEFAULTS = 0x00
    }
}
