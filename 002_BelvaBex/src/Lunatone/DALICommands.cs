/*
 * Holds integer codes for DALI commands as const ints, grouped by range. 0x00 to 0xFF holds the
 * standard eight-bit commands, 0x100 and up the special commands, and 900 and above codes defined
 * only here. The device-type-specific sets reuse 0xE0 to 0xFF, so one number names different
 * commands, and only the device type being targeted decides which is meant. Because several
 * constants share a value, they cannot all appear as case labels in one switch.
 */
namespace Lunatone
{
    //https://www.dalimanual.com/index.php/4-gerätekommandos/
    public static class DALICommands
    {
        #region Control gear device type (used as mixin in some commands)
        /// <summary>
        /// Small device type numbers, as DALI gear answers them to CMD_QUERY_DEVICETYPE and as
        /// CMD_ENABLEDEVICETYPEX expects them before type-specific commands.
        /// </summary>
        public const int DALIDEVTYPE_BALLAST = 0x00;
        public const int DALIDEVTYPE_EMERGENCY = 0x01;
        public const int DALIDEVTYPE_HID = 0x02;
        public const int DALIDEVTYPE_HALOGEN = 0x03;
        public const int DALIDEVTYPE_INCANDECENT = 0x04;
        public const int DALIDEVTYPE_CONVERTER = 0x05;
        public const int DALIDEVTYPE_LED = 0x06;
        public const int DALIDEVTYPE_MULTISENSOR = 0xFE; //only returned by lmdaliusb!
        public const int DALIDEVTYPE_UNKNOWN = 0xFF; //only returned by lmdaliusb!
        #endregion

        #region Command map
        /// <summary>
        /// Direct level commands. In DALI each is one byte sent after an address byte, and that
        /// address can name a single gear, a group or all gear.
        /// </summary>
        public const int CMD_OFF = 0x00; public const int CMD_UP = 0x01; public const int CMD_DOWN = 0x02; public const int CMD_STEP_UP = 0x03; public const int CMD_STEP_DOWN = 0x04; public const int CMD_RECALL_MAX = 0x05; public const int CMD_RECALL_MIN = 0x06;
        public const int CMD_STEPDOWN_AND_OFF = 0x07; public const int CMD_ON_AND_STEPUP = 0x08; public const int CMD_ENABLE_DAPC_SEQUENCE = 0x09;
        /// <summary>
        /// Scene commands are a base plus the scene number: GOTO is 0x10 + n, so scene 5 is 0x15
        /// and scene 15 is 0x1F. STORE, REMOVE_FROM and QUERY_SCENELEVEL follow the same pattern
        /// from 0x40, 0x50 and 0xB0.
        /// </summary>
        public const int CMD_GOTO_SCENE0 = 0x10; public const int CMD_GOTO_SCENE1 = 0x11; public const int CMD_GOTO_SCENE2 = 0x12; public const int CMD_GOTO_SCENE3 = 0x13; public const int CMD_GOTO_SCENE4 = 0x14; public const int CMD_GOTO_SCENE5 = 0x15; public const int CMD_GOTO_SCENE6 = 0x16; public const int CMD_GOTO_SCENE7 = 0x17; public const int CMD_GOTO_SCENE8 = 0x18; public const int CMD_GOTO_SCENE9 = 0x19;
        public const int CMD_GOTO_SCENE10 = 0x1A; public const int CMD_GOTO_SCENE11 = 0x1B; public const int CMD_GOTO_SCENE12 = 0x1C; public const int CMD_GOTO_SCENE13 = 0x1D; public const int CMD_GOTO_SCENE14 = 0x1E; public const int CMD_GOTO_SCENE15 = 0x1F;
        public const int CMD_RESET = 0x20;
        public const int CMD_STORE_ACTUALLEVEL_TO_DTR = 0x21;
        /// <summary>
        /// In DALI the STORE_ commands from 0x2A take their new value from the DTR, so CMD_DTR has
        /// to be sent with the value first, and these configuration commands are expected twice in
        /// quick succession.
        /// </summary>
        public const int CMD_STORE_MAX_LEVEL = 0x2A; public const int CMD_STORE_MIN_LEVEL = 0x2B; public const int CMD_STORE_SYSFAIL_LEVEL = 0x2C; public const int CMD_STORE_PWRON_LEVEL = 0x2D; public const int CMD_STORE_FADETIME = 0x2E; public const int CMD_STORE_FADERATE = 0x2F;
        public const int CMD_STORE_SCENE0 = 0x40; public const int CMD_STORE_SCENE1 = 0x41; public const int CMD_STORE_SCENE2 = 0x42; public const int CMD_STORE_SCENE3 = 0x43; public const int CMD_STORE_SCENE4 = 0x44; public const int CMD_STORE_SCENE5 = 0x45; public const int CMD_STORE_SCENE6 = 0x46; public const int CMD_STORE_SCENE7 = 0x47; public const int CMD_STORE_SCENE8 = 0x48; public const int CMD_STORE_SCENE9 = 0x49; public const int CMD_STORE_SCENE10 = 0x4A; public const int CMD_STORE_SCENE11 = 0x4B; public const int CMD_STORE_SCENE12 = 0x4C; public const int CMD_STORE_SCENE13 = 0x4D; public const int CMD_STORE_SCENE14 = 0x4E; public const int CMD_STORE_SCENE15 = 0x4F;
        public const int CMD_REMOVE_FROM_SCENE0 = 0x50; public const int CMD_REMOVE_FROM_SCENE1 = 0x51; public const int CMD_REMOVE_FROM_SCENE2 = 0x52; public const int CMD_REMOVE_FROM_SCENE3 = 0x53; public const int CMD_REMOVE_FROM_SCENE4 = 0x54; public const int CMD_REMOVE_FROM_SCENE5 = 0x55; public const int CMD_REMOVE_FROM_SCENE6 = 0x56; public const int CMD_REMOVE_FROM_SCENE7 = 0x57; public const int CMD_REMOVE_FROM_SCENE8 = 0x58; public const int CMD_REMOVE_FROM_SCENE9 = 0x59; public const int CMD_REMOVE_FROM_SCENE10 = 0x5A; public const int CMD_REMOVE_FROM_SCENE11 = 0x5B; public const int CMD_REMOVE_FROM_SCENE12 = 0x5C; public const int CMD_REMOVE_FROM_SCENE13 = 0x5D; public const int CMD_REMOVE_FROM_SCENE14 = 0x5E; public const int CMD_REMOVE_FROM_SCENE15 = 0x5F;
        /// <summary>
        /// Group commands work the same way: add is 0x60 + g and remove is 0x70 + g, so adding to
        /// group 12 sends 0x6C and removing from it sends 0x7C.
        /// </summary>
        public const int CMD_ADD_TO_GROUP0 = 0x60; public const int CMD_ADD_TO_GROUP1 = 0x61; public const int CMD_ADD_TO_GROUP2 = 0x62; public const int CMD_ADD_TO_GROUP3 = 0x63; public const int CMD_ADD_TO_GROUP4 = 0x64; public const int CMD_ADD_TO_GROUP5 = 0x65; public const int CMD_ADD_TO_GROUP6 = 0x66; public const int CMD_ADD_TO_GROUP7 = 0x67; public const int CMD_ADD_TO_GROUP8 = 0x68; public const int CMD_ADD_TO_GROUP9 = 0x69; public const int CMD_ADD_TO_GROUP10 = 0x6A; public const int CMD_ADD_TO_GROUP11 = 0x6B; public const int CMD_ADD_TO_GROUP12 = 0x6C; public const int CMD_ADD_TO_GROUP13 = 0x6D; public const int CMD_ADD_TO_GROUP14 = 0x6E; public const int CMD_ADD_TO_GROUP15 = 0x6F;
        public const int CMD_REMOVE_FROM_GROUP0 = 0x70; public const int CMD_REMOVE_FROM_GROUP1 = 0x71; public const int CMD_REMOVE_FROM_GROUP2 = 0x72; public const int CMD_REMOVE_FROM_GROUP3 = 0x73; public const int CMD_REMOVE_FROM_GROUP4 = 0x74; public const int CMD_REMOVE_FROM_GROUP5 = 0x75; public const int CMD_REMOVE_FROM_GROUP6 = 0x76; public const int CMD_REMOVE_FROM_GROUP7 = 0x77; public const int CMD_REMOVE_FROM_GROUP8 = 0x78; public const int CMD_REMOVE_FROM_GROUP9 = 0x79; public const int CMD_REMOVE_FROM_GROUP10 = 0x7A; public const int CMD_REMOVE_FROM_GROUP11 = 0x7B; public const int CMD_REMOVE_FROM_GROUP12 = 0x7C; public const int CMD_REMOVE_FROM_GROUP13 = 0x7D; public const int CMD_REMOVE_FROM_GROUP14 = 0x7E; public const int CMD_REMOVE_FROM_GROUP15 = 0x7F;
        public const int CMD_STORE_SHORT_ADDR = 0x80;
        public const int CMD_ENABLE_WRITE_MEMORY = 0x81;

        public const int CMD_QUERY_STATUS = 0x90;
        /// <summary>
        /// CMD_QUERY_BALLAST and CMD_QUERY_CONTROL_GEAR are the same code, 0x91, under two names.
        /// </summary>
        public const int CMD_QUERY_BALLAST = 0x91;
        public const int CMD_QUERY_CONTROL_GEAR = 0x91;
        public const int CMD_QUERY_LAMPFAILURE = 0x92;
        public const int CMD_QUERY_LAMP_POWERON = 0x93;
        public const int CMD_QUERY_LIMIT_ERROR = 0x94;
        public const int CMD_QUERY_RESET_STATE = 0x95;
        public const int CMD_QUERY_MISSING_SHORTADDR = 0x96;
        public const int CMD_QUERY_VERSIONNUMBER = 0x97;
        public const int CMD_QUERY_CONTENT_DTR = 0x98;
        public const int CMD_QUERY_DEVICETYPE = 0x99;
        public const int CMD_QUERY_PHYSICAL_MINIMUMLEVEL = 0x9A;
        public const int CMD_QUERY_POWER_FAILURE = 0x9B;
        public const int CMD_QUERY_CONTENT_DTR1 = 0x9C;
        public const int CMD_QUERY_CONTENT_DTR2 = 0x9D;

        public const int CMD_QUERY_ACTUAL_LEVEL = 0xA0;
        public const int CMD_QUERY_MAX_LEVEL = 0xA1;
        public const int CMD_QUERY_MIN_LEVEL = 0xA2;
        public const int CMD_QUERY_POWERON_LEVEL = 0xA3;
        public const int CMD_QUERY_SYSFAILLEVEL = 0xA4;
        public const int CMD_QUERY_FADETIME_FADERATE = 0xA5;
        public const int CMD_QUERY_SCENELEVEL0 = 0xB0; public const int CMD_QUERY_SCENELEVEL1 = 0xB1; public const int CMD_QUERY_SCENELEVEL2 = 0xB2; public const int CMD_QUERY_SCENELEVEL3 = 0xB3; public const int CMD_QUERY_SCENELEVEL4 = 0xB4; public const int CMD_QUERY_SCENELEVEL5 = 0xB5; public const int CMD_QUERY_SCENELEVEL6 = 0xB6; public const int CMD_QUERY_SCENELEVEL7 = 0xB7; public const int CMD_QUERY_SCENELEVEL8 = 0xB8; public const int CMD_QUERY_SCENELEVEL9 = 0xB9; public const int CMD_QUERY_SCENELEVEL10 = 0xBA; public const int CMD_QUERY_SCENELEVEL11 = 0xBB; public const int CMD_QUERY_SCENELEVEL12 = 0xBC; public const int CMD_QUERY_SCENELEVEL13 = 0xBD; public const int CMD_QUERY_SCENELEVEL14 = 0xBE; public const int CMD_QUERY_SCENELEVEL15 = 0xBF;
        /// <summary>
        /// Group membership comes back through two queries, one for groups 0 to 7 and one for
        /// groups 8 to 15.
        /// </summary>
        public const int CMD_QUERY_GROUPS0_7 = 0xC0; public const int CMD_QUERY_GROUPS8_15 = 0xC1;
        /// <summary>
        /// The random address is read as three separate bytes: high, middle and low.
        /// </summary>
        public const int CMD_QUERY_RANDOMADDRESS_H = 0xC2; public const int CMD_QUERY_RANDOMADDRESS_M = 0xC3; public const int CMD_QUERY_RANDOMADDRESS_L = 0xC4;
        public const int CMD_READ_MEMORY_LOCATION = 0xC5;


        public const int CMD_QUERY_EXTENDED_VERSIONNUMBER = 0xFF;

        //all DALI 2 commands:
        public const int CMD_TERMINATE = 0x100;
        /// <summary>
        /// Special commands start at 0x100, above every eight-bit code, so an int can hold both
        /// kinds without overlap. 0x106, 0x107 and 0x10F have no name.
        /// </summary>
        public const int CMD_DTR = 0x101;
        public const int CMD_INITIALISE = 0x102;
        public const int CMD_RANDOMISE = 0x103;
        public const int CMD_COMPARE = 0x104;
        public const int CMD_WITHDRAW = 0x105;
        /// <summary>
        /// The search address is set in high, middle and low parts, matching the three bytes of the
        /// random address that CMD_COMPARE checks it against.
        /// </summary>
        public const int CMD_SEARCHADDRH = 0x108;
        public const int CMD_SEARCHADDRM = 0x109;
        public const int CMD_SEARCHADDRL = 0x10A;
        public const int CMD_PROGRAMSHORTADDR = 0x10B;
        public const int CMD_VERIFYSHORTADDR = 0x10C;
        public const int CMD_QUERYSHORTADDR = 0x10D;
        public const int CMD_PHYSICALSELECTION = 0x10E;
        public const int CMD_ENABLEDEVICETYPEX = 0x110;
        public const int CMD_DTR1 = 0x111;
        public const int CMD_DTR2 = 0x112;
        public const int CMD_WRITE_MEMORY_LOCATION = 0x113;
        /// <summary>
        /// 0x11F is 287 in decimal.
        /// </summary>
        public const int CMD_SPECIAL_RESERVED287 = 0x11f;

        //custom commands:
        public const int CMD_UNDEFINED = 0x384;
        /// <summary>
        /// Custom codes count up from CMD_UNDEFINED, which is 0x384 or 900, so CMD_SEND_DALI8bit is
        /// 900 + 50 = 950 and CMD_SEND_PLC is 955.
        /// </summary>
        public const int CMD_SEND_DALI8bit = CMD_UNDEFINED + 50;
        public const int CMD_SEND_DALI16bit = CMD_UNDEFINED + 51;
        public const int CMD_SEND_eDALI = CMD_UNDEFINED + 52;
        public const int CMD_SEND_DALI24bit = CMD_UNDEFINED + 53;
        public const int CMD_SEND_DALI17bit = CMD_UNDEFINED + 54;
        public const int CMD_SEND_PLC = CMD_UNDEFINED + 55;

        /// <summary>
        /// These fixed codes sit above the offset ones: 0x3DE is 990, 0x3E6 is 998, 0x3E7 is 999
        /// and 0x3E8 is 1000. CMD_START_ADDRESSING, 0x7D0, is 2000, and the UI group codes run from
        /// 2010 to 2012.
        /// </summary>
        public const int CMD_DSI = 0x3DE;
        public const int CMD_EXTENDED_DSI = 0x3E8;
        public const int CMD_DIRECT_LIGHT_CONTROL = 0x3E7;
        public const int CMD_DIRECT_LIGHT_CONTROL_PERCENT = 0x3E6;
        public const int CMD_START_ADDRESSING = 0x7D0;
        public const int CMD_UI_GROUP_ON = 0x7DA;
        public const int CMD_UI_GROUP_OFF = 0x7DB;
        public const int CMD_UI_GROUP_DIM = 0x7DC;


        //DALI - ControlDevices_TYPE1 SPECIFIC
        public const int CMD_REST = 0xE0;
        /// <summary>
        /// From here the device-type blocks reuse 0xE0 to 0xFD. For example, 0xE0 is CMD_REST,
        /// CMD_REFERENCE_SYSTEMPOWER, CMD_SET_OUTPUT_RANGE_TO_1_10V and
        /// CMD_SET_TEMPORARY_X_COORDINATE, so a logged code cannot be named without knowing the
        /// device type.
        /// </summary>
        public const int CMD_INHIBIT = 0xE1;
        public const int CMD_RELIGHT_RESETINHIBIT = 0xE2;
        public const int CMD_START_FUNCTIONTEST = 0xE3;
        public const int CMD_START_DURATIONTEST = 0xE4;
        public const int CMD_STOP_TEST = 0xE5;
        public const int CMD_RESET_FUNCTIONTESTDONE = 0xE6;
        public const int CMD_RESET_DURATIONTESTDONE = 0xE7;
        public const int CMD_RESET_LAMPTIME = 0xE8;
        public const int CMD_STORE_EMERGENCYLEVEL = 0xE9;
        public const int CMD_STORE_TESTDELAYTIMINGHIGH = 0xEA;
        public const int CMD_STORE_TESTDELAYTIMINGLOW = 0xEB;
        public const int CMD_STORE_FUNCTIONTESTINTERVAL = 0xEC;
        public const int CMD_STORE_DURATIONTESTINTERVAL = 0xED;
        public const int CMD_STORE_TESTEXECUTIONTIMEOUT = 0xEE;
        public const int CMD_STORE_PROLONGTIME = 0xEF;
        public const int CMD_START_IDENTIFICATION = 0xF0;
        public const int CMD_QUERY_BATTERYCHARGE = 0xF1;
        public const int CMD_QUERY_TESTTIMING = 0xF2;
        public const int CMD_QUERY_DURATIONTESTRESULT = 0xF3;
        public const int CMD_QUERY_LAMPEMERGENCYTIME = 0xF4;
        public const int CMD_QUERY_LAMPTOTALOPERATIONTIME = 0xF5;
        public const int CMD_QUERY_EMERGENCYLEVEL = 0xF6;
        public const int CMD_QUERY_EMERGENCYMINLEVEL = 0xF7;
        public const int CMD_QUERY_EMERGENCYMAXLEVEL = 0xF8;
        public const int CMD_QUERY_RATEDDURATION = 0xF9;
        public const int CMD_QUERY_EMERGENCYMODE = 0xFA;
        public const int CMD_QUERY_FEATURES = 0xFB;
        public const int CMD_QUERY_FAILURESTATUS = 0xFC;
        public const int CMD_QUERY_EMERGENCYSTATUS = 0xFD;

        //DALI - ControlDevices_TYPE16 - DIMMING SUPPLY (SPECIFIC)
        public const int CMD_REFERENCE_SYSTEMPOWER = 0xE0;
        /// <summary>
        /// 0xF9 is also CMD_QUERY_RATEDDURATION in the emergency block above.
        /// </summary>
        public const int CMD_QUERY_REFERENCE_RUNNING = 0xF9;

        //DALI - ControlDevices_TYPE17 - DALI-2 DEVELOPMENT BOARD (SPECIFIC) (Built into Lunatone's LED driver)
        public const int CMD_SET_OUTPUT_RANGE_TO_1_10V = 0xE0;
        public const int CMD_SET_OUTPUT_RANGE_TO_0_10V = 0xE1;
        public const int CMD_SWITCH_ON_INTERNAL_PULL_UP = 0xE2;
        public const int CMD_SWITCH_OFF_INTERNAL_PULL_UP = 0xE3;
        public const int CMD_STORE_DTR_AS_PHYSICAL_MINIMUM = 0xE4;
        public const int CMD_SELECT_DIMMING_CURVE = 0xE5;
        public const int CMD_RESET_CONVERTER_SETTINGS = 0xE6;
        public const int CMD_QUERY_DIMMING_CURVE = 0xEE;
        public const int CMD_QUERY_OUTPUT_LEVEL = 0xEF;
        /// <summary>
        /// Within this block, 0xF0 is shared by CMD_QUERY_CONVERTER_FEATURES and
        /// CMD_QUERY_DT7_DEVICE_FEATURES, and 0xF2 by CMD_QUERY_CONVERTER_STATUS and
        /// CMD_QUERY_UP_SWITCH_ON_THRESHOLD.
        /// </summary>
        public const int CMD_QUERY_CONVERTER_FEATURES = 0xF0;
        public const int CMD_QUERY_FAILURE_STATUS = 0xF1;
        public const int CMD_QUERY_CONVERTER_STATUS = 0xF2;
        public const int CMD_QUERY_DT7_DEVICE_FEATURES = 0xF0;
        public const int CMD_QUERY_UP_SWITCH_ON_THRESHOLD = 0xF2;
        public const int CMD_QUERY_UP_SWITCH_OFF_THRESHOLD = 0xF3;
        public const int CMD_QUERY_DOWN_SWITCH_ON_THRESHOLD = 0xF4;
        public const int CMD_QUERY_DOWN_SWITCH_OFF_THRESHOLD = 0xF5;

        //DALI - ControlDevices_TYPE8 
        public const int CMD_STORE_DTR_AS_UP_SWITCH_ON_THRESHOLD = 0xE1;
        public const int CMD_STORE_DTR_AS_UP_SWITCH_OFF_THRESHOLD = 0xE2;
        public const int CMD_STORE_DTR_AS_DOWN_SWITCH_ON_THRESHOLD = 0xE3;
        public const int CMD_STORE_DTR_AS_DOWN_SWITCH_OFF_THRESHOLD = 0xE4;
        /// <summary>
        /// STORE_DTR_AS_FADETIME has the same value as CMD_STORE_FADETIME (0x2E), which is an
        /// eight-bit standard command rather than a type-specific one.
        /// </summary>
        public const int STORE_DTR_AS_FADETIME = 0x2E;

        //DT8 LED Colour Tuning

        public const int CMD_ACTIVATE_COLOR_CHANGE = 0xE2;
        public const int CMD_SET_TEMPORARY_X_COORDINATE = 0xE0;
        public const int CMD_SET_TEMPORARY_Y_COORDINATE = 0xE1;
        public const int CMD_SET_TEMPORARY_COLORTEMPEATURE = 0xE7;
        public const int CMD_SET_TEMPORARY_RGB_DIMLELVEL = 0xEB;
        public const int CMD_QUERY_COLOR_STATUS = 0xF8;
        /// <summary>
        /// 0xFA is also CMD_QUERY_EMERGENCYMODE in the emergency block, and 0xF8 is also
        /// CMD_QUERY_EMERGENCYMAXLEVEL.
        /// </summary>
        public const int CMD_QUERY_COLOR_VALUE = 0xFA;

        //Extended DSI Commands
        public const int CMD_EXTDSI_SAVE_MIN = 23;
        /// <summary>
        /// Extended DSI codes are written in decimal and overlap the standard codes: 23 is 0x17
        /// (CMD_GOTO_SCENE7) and 64 is 0x40 (CMD_STORE_SCENE0). They only carry these meanings when
        /// sent as extended DSI.
        /// </summary>
        public const int CMD_EXTDSI_SAVE_MAX = 21;
        public const int CMD_EXTDSI_SAVE_DC = 26;
        public const int CMD_EXTDSI_RELAY_LEVEL = 33;
        public const int CMD_EXTDSI_RELAY_HYSTERESIS = 34;
        public const int CMD_EXTDSI_VERIFY_CUSTOM_CODE = 64;


        /// <summary>
        /// These are also decimal: 128 is 0x80, the same number as CMD_STORE_SHORT_ADDR, and 130
        /// and 132 are 0x82 and 0x84.
        /// </summary>
        public const int CMD_SETLIGHTLEVEL_NP = 128;
        public const int CMD_STAYAT_TURNOFF = 130;
        public const int CMD_SET_EEPROM_DEFAULT_VALUES = 132;

        #endregion
    }
}
