/*
 * Declares the abstract contract for a Sphero driver: framing constants for start-of-packet bytes,
 * header size, checksum start and sequence ids, plus one abstract method per device command. A
 * subclass handles the connection through state, connect and disconnect, and pulls incoming data
 * by calling receive, which reports whether new data was processed. Every command method in the
 * Control, Sphero and MacroOrbBasic regions returns a single byte, so callers always get one byte
 * back for each command they issue.
 */
using System;
using System.Collections.Generic;

namespace SpheroRAW
{
    /// <summary>
    /// SpheroMessage and ISphero both are parts of an OLD interface, that has all declarations of all SPHERO api functions
    /// </summary>
    public abstract class ISphero
    {
        #region Constants
        // Constants
        public const byte SPHERO_REQUEST_SOP1_MASK =        0xFF;
        /// <summary>
        /// A request's second start byte is this base value with the two flag bits below OR'ed in,
        /// so 0xFC alone gives 0xFC.
        /// </summary>
        public const byte SPHERO_REQUEST_SOP2_MASK =        0xFC;
        /// <summary>
        /// OR'ed into the base, this flag gives 0xFC | 0x02 = 0xFE.
        /// </summary>
        public const byte SPHERO_REQUEST_SOP2_MASK_RESET =  0x02;
        /// <summary>
        /// With both flags set, 0xFC | 0x02 | 0x01 gives 0xFF, the same value as the
        /// acknowledgement start byte below.
        /// </summary>
        public const byte SPHERO_REQUEST_SOP2_MASK_ANSWER = 0x01;

        /// <summary>
        /// Responses share 0xFF as their first start byte and differ only in the second one.
        /// </summary>
        public const byte SPHERO_RESPONSE_SOP1_MASK =       0xFF;
        public const byte SPHERO_RESPONSE_SOP2_MASK_ACK =   0xFF;
        /// <summary>
        /// The second start byte tells a reply to a request (0xFF) from a message the device starts
        /// on its own (0xFE).
        /// </summary>
        public const byte SPHERO_RESPONSE_SOP2_MASK_ASYNC = 0xFE;

        // header size is without data length
        public const byte SPHERO_RESPONSE_HEADER_SIZE = 5;

        // start crc calculation with sop2
        public const byte SPHERO_START_CHECKSUM_CALC = 2;

        // sequence id 0 is forbidden!
        public const byte INVALID_SEQUENCE_ID = 0;
        #endregion // Constants


        #region Connection
        /// <summary>
        /// The connection methods are grouped apart from the command methods, which follow in the
        /// Control region.
        /// </summary>
        public abstract SpheroState state();
        /// <summary>
        /// The flag chooses between a non-blocking connect and a blocking one.
        /// </summary>
        public abstract void connect(bool bNonBlocking);
        public abstract void disconnect();
        #endregion // Connection

        // returns true if new data processed
        public abstract bool receive();

        #region Control
        /// <summary>
        /// None of these methods state what the returned byte means; callers must look at the
        /// implementing subclass.
        /// </summary>
        public abstract byte ping();
        public abstract byte getVersioning();
        public abstract byte setUARTTxLine(bool enable = true);
        public abstract byte setDeviceName(string name);
        public abstract byte getBluetoothInfo();
        /// <summary>
        /// With no arguments this enables auto-reconnect with a timeout value of 30.
        /// </summary>
        public abstract byte setAutoReconnect(bool enable = true, byte secTimeout = 30);
        public abstract byte getAutoReconnect();
        public abstract byte getPowerState();
        public abstract byte setPowerNotification(bool enable = true);
        /// <summary>
        /// Takes three values: a sleep duration, a one-byte macro id and a two-byte OrbBasic value.
        /// </summary>
        public abstract byte sleep(UInt16 secSleepDuration, byte wakeupMacro, UInt16 wakeupOrbBasicMacro);
        public abstract byte getVoltageTripPoints();
        /// <summary>
        /// The default low value, 700, sits 50 above the default critical value, 650.
        /// </summary>
        public abstract byte setVoltageTripPoints(UInt16 voltLow = 700, UInt16 voltCritical = 650);
        /// <summary>
        /// With no argument the timeout value is 600.
        /// </summary>
        public abstract byte setInactivityTimeout(UInt16 secInactivityTimeout = 600);
        public abstract byte jumpToBootloader();
        public abstract byte performLevel1Diagnostics();
        public abstract byte performLevel2Diagnostics();
        public abstract byte clearCounters();
        public abstract byte assignTimeValue(UInt32 timeValue);
        public abstract byte pollPacketTimes(UInt32 spheroRxTime, UInt32 spheroTxTime);
        #endregion // Control


        #region Sphero
        public abstract byte setHeading(UInt16 heading);
        public abstract byte setStabilisation(bool enable);
        public abstract byte setRotationRate(byte rate);
        public abstract byte getChassisId();
        public abstract byte selfLevel(List<byte> data);
        /// <summary>
        /// Multi-byte values here are UInt16 and UInt32, so implementations must serialize them
        /// into the packet in the byte order the device expects.
        /// </summary>
        public abstract byte setDataStreaming(UInt16 N, UInt16 M, UInt32 mask, byte Pcnt);
        public abstract byte configureCollisionDetection(List<byte> data);
        public abstract byte configureLocator(List<byte> data);
        public abstract byte setAccelerometerRange(byte range);
        public abstract byte readLocator();
        /// <summary>
        /// Besides the three colour bytes, the persist flag is passed through to the device.
        /// </summary>
        public abstract byte setRGBLedOutput(byte red, byte green, byte blue, bool persist);
        public abstract byte setBackLEDOutput(byte intensity);
        public abstract byte getRGBLed();
        /// <summary>
        /// The heading is two bytes wide while the speed and the state fit in one byte each.
        /// </summary>
        public abstract byte roll(byte speed, UInt16 heading, byte state);
        public abstract byte boost(bool enable = true);
        public abstract byte setRAWMotorValues(byte modeLeft, byte powerLeft, byte modeRight, byte powerRight);
        public abstract byte setMotionTimeout(UInt16 msecTimeout);
        public abstract byte setPermanentOptionFlags(List<byte> data);
        public abstract byte getPermanentOptionFlags();
        public abstract byte setTemporaryOptionFlags(List<byte> data);
        public abstract byte getTemporaryOptionFlags();
        public abstract byte getConfigurationBlock(byte id);
        /// <summary>
        /// The commands that take a password combine a UInt32 password with a list of bytes or a
        /// counter value.
        /// </summary>
        public abstract byte setSSBModifierBlock(UInt32 pwd, List<byte> data);
        public abstract byte setDeviceMode(bool enableHackMode);
        public abstract byte setConfigurationBlock(List<byte> data);
        public abstract byte getDeviceMode();
        public abstract byte getSSB();
        public abstract byte setSSB(UInt32 password, List<byte> data);
        public abstract byte refillBank(byte type);
        public abstract byte buyConsumable(byte id, byte quantity);
        public abstract byte useConsumable(byte id);
        public abstract byte grantCores(UInt32 password, UInt32 quantity, byte flags);
        public abstract byte addXP(UInt32 password, UInt32 quantity);
        public abstract byte levelUpAttribute(UInt32 password, byte attrId);
        public abstract byte getPasswordSeed();
        public abstract byte enableSSBAsyncMessages(bool enable = true);
        #endregion // Sphero

        #region MacroOrbBasic
        /// <summary>
        /// The macro and OrbBasic commands take raw byte lists, so any chunking or size limits must
        /// be handled by callers or implementations.
        /// </summary>
        public abstract byte runMacro(byte id);
        public abstract byte saveTemporaryMacro(List<byte> macroData);
        public abstract byte saveMacro(List<byte> macroData);
        public abstract byte reinitMacroExecutive();
        public abstract byte abortMacro();
        public abstract byte getMacroStatus();
        public abstract byte setMacroParameter(byte parameter, byte valueOne, byte value);
        public abstract byte appendMacroChunk(List<byte> macroData);
        public abstract byte eraseOrbBasicStorage(byte area);
        public abstract byte appendOrbBasicFragment(byte area, List<byte> fragment);
        /// <summary>
        /// The program starts at the given line number inside the chosen storage area.
        /// </summary>
        public abstract byte executeOrbBasicProgram(byte area, UInt16 startLine);
        public abstract byte abortOrbBasicProgram();
        public abstract byte submitValueToInputStatement(UInt32 value);
        public abstract byte commitRAMProgramToFlash();
        #endregion // MacroOrbBasic
    }
}
