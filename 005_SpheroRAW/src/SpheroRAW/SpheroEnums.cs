using System;

namespace SpheroRAW
{
    /// <summary>
    /// Device state; Disconnected is the state of a paired device before connect.
    /// </summary>
    public enum SpheroState
    {
        Disconnected = 0,
        Connected,
        Error_BluetoothError,
        Error_BluetoothUnavailable,
        Error_NotPaired,
        Error_ConnectionFailed
    }

    /// <summary>
    /// Virtual device ids (DID) of the SPHERO API
    /// </summary>
    public enum DeviceId : byte
    {
        CORE = 0x00,
        BOOTLOADER = 0x01,
        SPHERO = 0x02
    }

    /// <summary>
    /// Command ids (CID) of the device CORE
    /// </summary>
    public enum CoreCommandId : byte
    {
        ping = 0x01, version = 0x02, returnUARTLine = 0x03,
        setBluetoothName = 0x10, getBluetoothInfo = 0x11, setAutoReconnect = 0x12, getAutoReconnect = 0x13,
        getPowerState = 0x20, setPowerNotification = 0x21, sleep = 0x22, getVoltageTripPoints = 0x23,
        setVoltageTripPoints = 0x24, setInactivityTimeout = 0x25, jumpToBootloader = 0x30,
        selfTestLevelOne = 0x40, selfTestLevelTwo = 0x41, clearCounters = 0x42, assignTime = 0x50, pollTimes = 0x51
    }

    /// <summary>
    /// Command ids (CID) of the device SPHERO
    /// </summary>
    public enum SpheroCommandId : byte
    {
        setHeading = 0x01, enableStabilization = 0x02, setRotationRate = 0x03, getChassisId = 0x07, selfLevel = 0x09,
        setDataStreaming = 0x11, configCollisionDetection = 0x12, configLocator = 0x13, configAccelerometer = 0x14,
        readLocator = 0x15, setRGBLED = 0x20, setBackLED = 0x21, getRGBLED = 0x22,
        roll = 0x30, sphero_boost = 0x31, setRawMotors = 0x33, setMotionTimeout = 0x34,
        setOptionFlags = 0x35, getOptionFlags = 0x36, setTempOptionFlags = 0x37, getTempOptionFlags = 0x38,
        getDeviceConfigBlock = 0x40, setDeviceMode = 0x42, setDeviceConfigBlock = 0x43, getDeviceMode = 0x44,
        readSSBModifier = 0x46, refillBank = 0x48, buyConsumable = 0x49, useConsumable = 0x4A,
        grantCoresJTAG = 0x4B, addXpCodeJTAG = 0x4C, levelAttr = 0x4D, passwordSeed = 0x4E, enableSSBAysnc = 0x4F,
        runMacro = 0x50, saveTempMacro = 0x51, saveMacro = 0x52, deleteMacros = 0x54, abortMacro = 0x55,
        getMacroStatus = 0x56, setMacroParameter = 0x57, appendTempMacroChunk = 0x58,
        eraseOrbBasicStorage = 0x60, appendOrbBasicFragment = 0x61, executeOrbBasicProgram = 0x62,
        abortOrbBasicProgram = 0x63, submitOrbBasicAnswer = 0x64, commitOrbBasicToFlash = 0x65
    }

    /// <summary>
    /// Command ids (CID) of the device BOOTLOADER
    /// </summary>
    public enum BootloaderCommandId : byte
    {
        beginReflash = 0x02, hereIsPage = 0x03, leaveBootloader = 0x04, isPageBlank = 0x05, eraseUserConfig = 0x06
    }

    /// <summary>
    /// Response codes (MRSP) of a reply
    /// </summary>
    public enum ResponseCode : byte
    {
        OK = 0x00, EGEN = 0x01, ECHKSUM = 0x02, EFRAG = 0x03, EBAD_CMD = 0x04, EUNSUPP = 0x05, EBAD_MSG = 0x06,
        EPARAM = 0x07, EEXEC = 0x08, EBAD_DID = 0x09, MEM_BUSY = 0x0A, BAD_PASSWORD = 0x0B,
        POWER_NOGOOD = 0x31, PAGE_ILLEGAL = 0x32, FLASH_FAIL = 0x33, MA_CORRUPT = 0x34, MSG_TIMEOUT = 0x35,
        UNKNOWN = 0xFF // not yet answered
    }

    /// <summary>
    /// Id codes of asynchronous messages
    /// </summary>
    public enum AsyncResponseIdCode : byte
    {
        Invalid = 0x00, PowerNotification = 0x01, SensorDataStreaming = 0x03, PreSleepWarning10Sec = 0x05,
        CollisionDetected = 0x07, orbBasicPrintMessage = 0x08, orbBasicErrorMessageASCII = 0x09
    }

    /// <summary>
    /// Power state, first data byte of a power notification
    /// </summary>
    public enum POWER_STATE : byte
    {
        Charging = 0x01, OK = 0x02, Low = 0x03, Critical = 0x04
    }

    /// <summary>
    /// Sensor values of one streaming frame (mask 0x7E000), in the order sent
    /// </summary>
    public struct SpheroStreamingData
    {
        public Int16 IMUPitchAngle;
        public Int16 IMURollAngle;
        public Int16 IMUYawAngle;
        public Int16 AccelerationX;
        public Int16 AccelerationY;
        public Int16 AccelerationZ;
    }

    public delegate void OnNewStreamingDataDelegate(SpheroStreamingLightData data);
    public delegate void OnSpheroDisconnectedDelegate();
    public delegate void OnNewSpheroMessageDelegate(SpheroMessage msg);
    public delegate void OnNewSpheroAsyncMessageDelegate(SpheroMessage msg);
}
