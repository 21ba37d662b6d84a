using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Diagnostics;
using System.Text;

// For this to work the Sphero needs to be added via explicit BT pairing

namespace SpheroRAW
{
    /// <summary>
    /// Main interface for SPHERO communication 
    /// Derived from ISphero interface.<br />
    /// This class requires to be instantiated with the device name (e.g. "Sphero-YPY")
    /// </summary>
    public class SpheroDevice : ISphero, IDisposable
    {
        #region Variables and Constants
        protected string _name;		// name of the SPHERO device
        protected SpheroState _state;	// device state
        /// <summary>
        /// The last issued sequence id. It is 0 only after construction or connect, and 0 is never
        /// sent as an id.
        /// </summary>
        protected byte _currentSequence = 0;	// current command sequence id
        /// <summary>
        /// The capacity matches RECV_BUFFER_LENGTH, the most bytes one receive pass collects.
        /// </summary>
        protected List<byte> _receiveBuffer = new List<byte>(RECV_BUFFER_LENGTH);	// bytes of incomplete SPHERO messages

        StringBuilder sbName;
        private bool _disposed;
        private bool _isInitialized;

        /// <summary>
        /// Stores all messages sent to the device.
        /// </summary>
        public ConcurrentDictionary<int, SpheroMessage> messages = new ConcurrentDictionary<int, SpheroMessage>(2, 255);
        /// <summary>
        /// Stores all responses received from the device.
        /// </summary>
        public List<SpheroMessage> asyncMessages = new List<SpheroMessage>(100);

        /// <summary>
        /// Also the size of the read buffer and the byte count at which the read loop stops.
        /// </summary>
        private const int RECV_BUFFER_LENGTH = 250;	// max number of bytes to receive in a call to the wrapper
        /// <summary>
        /// Two start bytes, three header bytes and the checksum.
        /// </summary>
        private const int MIN_SPHERE_MESSAGE_LENGTH = 6;       // minimum length of a SPHERO message
        #endregion

        // --------------------------------
        #region Constructor
        /// <summary>
        /// Constructs a SpheroDevice instance. After this instance is constructed,<br/>
        /// The connect method has to be called to connect to the SPHERO device.
        /// </summary>
        /// <param name="name">The name of the SPHERO device, e.g. "Sphero-YPY"</param>
        public SpheroDevice(string name)
        {
            _name = name;
            // The wrapper calls take the device name as a StringBuilder, which is kept for the
            // lifetime of this object.
            sbName = new StringBuilder(_name);

            Debug.Print("-----------------------------------");
            _isInitialized = false;
            Initialize();
            // _state is set here only on success. On failure it keeps the error state that
            // Initialize assigned.
            if (_isInitialized)
            {
                Debug.Print(string.Format("'{0}' IS paired", sbName.ToString()));
                _state = SpheroState.Disconnected;
            }
        }
        #endregion
        // --------------------------------
        #region Methods

        /// <summary>
        /// Initialize the bluetooth connection
        /// </summary>
        private void Initialize()
        {
            // The checks run in order: stack, radio, pairing. The first failure sets the matching
            // error state and the later checks are skipped.
            if (!BTWIN32Wrapper.BluetoothInitialize())
            {
                Debug.Print("BluetoothInitialize=false");
                _state = SpheroState.Error_BluetoothError;
            }
            else if (!BTWIN32Wrapper.BluetoothAvailable())
            {
                Debug.Print("BluetoothAvailable=false");
                _state = SpheroState.Error_BluetoothUnavailable;
            }
            else if (!BTWIN32Wrapper.BluetoothDevicePaired(sbName))
            {
                Debug.Print(string.Format("'{0}' NOT paired", sbName.ToString()));
                _state = SpheroState.Error_NotPaired;
            }
            else _isInitialized = true;
        }

        /// <summary>
        /// Returns the device state.
        /// </summary>
        /// <returns>Current device state (<i>SpheroState</i>)</returns>
        /// <seealso cref="SpheroState"/>
        public override SpheroState state()
        {
            return _state;
        }

        /// <summary>
        /// Connects to the SPHERO device using bluetooth
        /// </summary>
        /// <param name="bNonBlocking">Bluetooth mode blocking=false, nonblocking=true</param>
        public override void connect(bool bNonBlocking = false)
        {
            // Resetting the counter, the pending messages and the partial bytes makes the first
            // command after connecting get id 1. No entry from an earlier session can then match a
            // new reply.
            _currentSequence = 0;
            messages.Clear();
            _receiveBuffer.Clear();

            // A device that failed to initialise at construction, for example because it was not
            // paired, is checked again here.
            if (!_isInitialized) Initialize();
            // The wrapper takes the mode as an int flag.
            int nonblocking = (bNonBlocking) ? 1 : 0;
            // Only the result of the connect call sets _state, whatever Initialize reported just
            // before.
            if (!BTWIN32Wrapper.BluetoothConnect(sbName, nonblocking))
                _state = SpheroState.Error_ConnectionFailed;
            else _state = SpheroState.Connected;
            Debug.Print(string.Format("State:{0}", _state.ToString("G")));
        }

        /// <summary>
        /// Disconnects from the SPHERO device
        /// </summary>
        public override void disconnect()
        {
            // _state becomes Disconnected regardless of what the wrapper does.
            BTWIN32Wrapper.BluetoothDisconnect();
            _state = SpheroState.Disconnected;
            Debug.Print(string.Format("State:{0}", _state.ToString("G")));
        }

        #endregion
        // --------------------------------
        #region API (as derived from ISphero)

        /// <summary>
        /// Check device's response. Send this command
        /// to confirm that the Sphero is still connected
        /// and listening.
        /// </summary>
        /// <returns>sequence number</returns>
        public override byte ping()
        {
            return deviceSend(DeviceId.CORE, (byte)CoreCommandId.ping);
        }

        /// <summary>
        /// Request versioning information. The response will answer with some 
        /// string version information.
        /// </summary>
        /// <returns>sequence number</returns>
        public override byte getVersioning()
        {
            return deviceSend(DeviceId.CORE, (byte)CoreCommandId.version);
        }

        /// <summary>
        /// Sets UART Tx line to high to aid transition to bootloader. The UART is enable on boot.<br />
        /// The module ignores this command if it has packets queued to send.; thus confirm the region request<br />
        /// really reaches the module.<br />
        /// </summary>
        /// <param name="enable">reset state</param>
        /// <returns>sequence number</returns>
        public override byte setUARTTxLine(bool enable = true)
        {
            byte state = (byte)((enable) ? 0x01 : 0x00);
            return deviceSend(DeviceId.CORE, (byte)CoreCommandId.returnUARTLine, state);
        }

        /// <summary>
        /// Set the device name in memory. When the device restarts, the name will be returned to its default, “SP_XXYY,” where “XX” and
        /// “YY” are the lower two bytes of the Bluetooth address.<br />
        /// </summary>
        /// <param name="name">User-defined name (up to 48 characters)</param>
        /// <returns>sequence number</returns>
        public override byte setDeviceName(string name)
        {
            // Encoding.ASCII turns characters outside ASCII into '?', and a null name throws
            // ArgumentNullException. The encoded name must fit the 254-byte payload that DLEN
            // allows.
            byte[] asciiBytes = System.Text.Encoding.ASCII.GetBytes(name);
            List<byte> data = new List<byte>();
            foreach (byte b in asciiBytes)
            {
                data.Add(b);
            }

            return deviceSend(DeviceId.CORE, (byte)CoreCommandId.setBluetoothName, data);
        }

        /// <summary>
        /// Retrieve the Bluetooth module’s advertising name (CoreBuzzBTInformation.pdf)
        /// </summary>
        /// <returns>sequence number</returns>
        public override byte getBluetoothInfo()
        {
            return deviceSend(DeviceId.CORE, (byte)CoreCommandId.getBluetoothInfo);
        }

        /// <summary>
        /// Configure or check Bluetooth auto-reconnect settings. (CoreBuzzFactoryReset.pdf)
        /// </summary>
        /// <param name="enable">Enable 1 or disable 0</param>
        /// <param name="secTimeout">Delay in seconds before clock sync and auto connect (seconds)</param>
        /// <returns>sequence number</returns>
        public override byte setAutoReconnect(bool enable = true, byte secTimeout = 30)
        {
            // The payload is two bytes: the enable flag, then the timeout in seconds.
            byte ar = (byte)((enable) ? 0x01 : 0x00);
            List<byte> data = new List<byte>();
            data.Add(ar);
            data.Add(secTimeout);
            return deviceSend(DeviceId.CORE, (byte)CoreCommandId.setAutoReconnect, data);
        }

         /// <summary>
        /// Configure or check Bluetooth auto-reconnect settings. (CoreBuzzFactoryReset.pdf)
        /// The response contains a single byte representing the enabled state, and a single byte representing the delay
        ///in seconds before the module unbonds and clock syncs.
        /// </summary>
        /// <returns>sequence number</returns>
        public override byte getAutoReconnect()
        {
            return deviceSend(DeviceId.CORE, (byte)CoreCommandId.getAutoReconnect);
        }

        /// <summary>
        /// Request current power state (CoreBuzzPowerAPI.pdf).<br />
        /// The response will include measurements.
        /// </summary>
        /// <returns>sequence number</returns>
        public override byte getPowerState()
        {
            return deviceSend(DeviceId.CORE, (byte)CoreCommandId.getPowerState);
        }

        /// <summary>
        /// Turn on power notification. The device will asynchronously respond with the current
        /// power state as described in the 'Get Power State' command.<br />
        /// If enabled, the device will notify any time a power state transition occurs:
        /// going from charging to not charging, or vice versa. Note that the
        /// the module does not provide periodic updates of the voltage, only
        /// the low power notifications described above (when voltage transitions
        /// to critically low and sleep imminent or battery getting low).
        /// </summary>
        /// <param name="enable">Enable(1) or disable(0)</param>
        /// <returns>sequence number</returns>
        public override byte setPowerNotification(bool enable = true)
        {
            byte tf = (byte)((enable) ? 0x01 : 0x00);
            return deviceSend(DeviceId.CORE, (byte)CoreCommandId.setPowerNotification, tf);
        }

        /// <summary>
        /// Put the device in deep sleep.
        /// </summary>
        /// <param name="secSleepDuration">The duration of sleep. The max value is 65535 seconds (18.2 hours). Set this value to zero for infinite sleep.</param>
        /// <param name="wakeupMacro">This is the macro ID that the module will run when it wakes. Set it to zero for no macro.</param>
        /// <param name="wakeupOrbBasicMacro">Set this to an OB proc ID (Area storage) that will run when the module wakes. Set it to zero for no OB proc.</param>
        /// <returns>sequence number</returns>
        public override byte sleep(ushort secSleepDuration = 0, byte wakeupMacro = 0, ushort wakeupOrbBasicMacro = 0)
        {
            // The payload is five bytes: duration (2), wakeup macro (1), OrbBasic proc (2). Both
            // 16-bit values are laid out by BitConverterR.
            List<byte> data = new List<byte>();
            // The duration of sleep. The max value is 65535 seconds (18.2 hours).
            // Set this value to zero for infinite sleep.
            byte[] b = Evvarix.Helpers.BitConverterR.GetBytes(secSleepDuration);
            data.AddRange(b);
            // This is the macro ID that the module will run when it wakes.
            // Set it to zero for no macro.
            data.Add(wakeupMacro);
            // Set this to an OB proc ID (Area storage) that will run when the
            // module wakes. Set it to zero for no OB proc.
            b = Evvarix.Helpers.BitConverterR.GetBytes(wakeupOrbBasicMacro);
            data.AddRange(b);

            return deviceSend(DeviceId.CORE, (byte)CoreCommandId.sleep, data);
        }

        /// <summary>
        /// Gets the voltage thresholds where it will send low voltage warnings (section: Get Power Trip Thresholds)
        /// </summary>
        /// <returns>sequence number</returns>
        public override byte getVoltageTripPoints()
        {
            return deviceSend(DeviceId.CORE, (byte)CoreCommandId.getVoltageTripPoints);
        }

        /// <summary>
        /// Set the voltage thresholds where it will send low voltage warnings.
        /// </summary>
        /// <param name="voltLow">Voltage level of warning</param>
        /// <param name="voltCritical">Voltage level where low voltage alert warnings will occur</param>
        /// <returns>sequence number</returns>
        public override byte setVoltageTripPoints(ushort voltLow = 700, ushort voltCritical = 650)
        {
            // The payload is four bytes: the low threshold, then the critical one. InterpreteCore
            // reads the thresholds back in hundredths of a volt, so the defaults 700 and 650 stand
            // for 7.00 V and 6.50 V.
            List<byte> data = new List<byte>();
            byte[] b = Evvarix.Helpers.BitConverterR.GetBytes(voltLow);
            data.AddRange(b);
            b = Evvarix.Helpers.BitConverterR.GetBytes(voltCritical);
            data.AddRange(b);

            return deviceSend(DeviceId.CORE, (byte)CoreCommandId.setVoltageTripPoints, data);
        }

        /// <summary>
        /// Enable or disable the inactivity timeout before auto-sleep. The device will
        /// reset an internal timer when additional sleep timeout requests
        /// come in from Macros, Orbbasic Programs, or Roll commands,
        /// or via this command.
        /// </summary>
        /// <param name="secInactivityTimeout">This is the number of seconds that Sphero will perform motion, LED, macro and OB commands before going to sleep. Note that this is a maximum time and Sphero will go to sleep earlier than this setting after its built-in inactivity timeout</param>
        /// <returns>sequence number</returns>
        public override byte setInactivityTimeout(ushort secInactivityTimeout = 600)
        {
            List<byte> data = new List<byte>();
            byte[] b = Evvarix.Helpers.BitConverterR.GetBytes(secInactivityTimeout);
            data.AddRange(b);

            return deviceSend(DeviceId.CORE, (byte)CoreCommandId.setInactivityTimeout, data);
        }

        /// <summary>
        /// Jump the device to bootloader mode so it can receive a bootloader commands.
        /// </summary>
        /// <returns>sequence number</returns>
        public override byte jumpToBootloader()
        {
            return deviceSend(DeviceId.CORE, (byte)CoreCommandId.jumpToBootloader);
        }

        /// <summary>
        /// Perform a factory self-test diagnostics (Lv.1). The results will be sent back asynchronously.
        /// Please see 'Self-test Results' for more information.
        /// </summary>
        /// <returns>sequence number</returns>
        public override byte performLevel1Diagnostics()
        {
            return deviceSend(DeviceId.CORE, (byte)CoreCommandId.selfTestLevelOne);
        }

        /// <summary>
        /// Perform a Level-2 diagnostics. Results printed by OrbBasic
        /// </summary>
        /// <returns>sequence number</returns>
        public override byte performLevel2Diagnostics()
        {
            return deviceSend(DeviceId.CORE, (byte)CoreCommandId.selfTestLevelTwo);
        }

        /// <summary>
        /// Clear (reset to zero) the packet tx, ack tx, ack rx, and packet rx counters in memory (for verification testing).
        /// </summary>
        /// <returns>sequence number</returns>
        public override byte clearCounters()
        {
            return deviceSend(DeviceId.CORE, (byte)CoreCommandId.clearCounters);
        }

        /// <summary>
        /// Assign an arbitrary clock value to the real-time clock (RTC). This value is in 128ths of a second (not ms).
        /// </summary>
        /// <param name="timeValue">Value to assign to RTC (arbitrary)</param>
        /// <returns>sequence number</returns>
        public override byte assignTimeValue(uint timeValue = 0)
        {
            List<byte> data = new List<byte>();
            byte[] b = Evvarix.Helpers.BitConverterR.GetBytes(timeValue);
            data.AddRange(b);

            return deviceSend(DeviceId.CORE, (byte)CoreCommandId.assignTime, data);
        }

        /// <summary>
        /// Ping Sphero and tell it the Rx and Tx time in milliseconds. Note that this value will
        /// roll-over to zero every 49 days. 
        /// <i>The device will respond with the time that the packet hit the main processor, not
        /// when it arrived through the Bluetooth UART. This can be used as a timestamp.</i>
        /// </summary>
        /// <param name="spheroRxTime">Rx time in milliseconds</param>
        /// <param name="spheroTxTime">Tx time in milliseconds</param>
        /// <returns>sequence number</returns>
        public override byte pollPacketTimes(uint spheroRxTime, uint spheroTxTime)
        {
            List<byte> data = new List<byte>();
            byte[] b = Evvarix.Helpers.BitConverterR.GetBytes(spheroRxTime);
            data.AddRange(b);
            b = Evvarix.Helpers.BitConverterR.GetBytes(spheroTxTime);
            data.AddRange(b);

            return deviceSend(DeviceId.CORE, (byte)CoreCommandId.pollTimes, data);
        }

        /// <summary>
        /// Sets the provided heading property to the passed in heading value.
        /// </summary>
        /// <param name="heading">The heading that Sphero should treat as is current direction.
        /// <br />Valid heading values are 0-359</param>
        /// <returns>sequence number</returns>
        public override byte setHeading(ushort heading)
        {
            List<byte> data = new List<byte>();
            byte[] b = Evvarix.Helpers.BitConverterR.GetBytes(heading);
            data.AddRange(b);

            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.setHeading, data);
        }

        /// <summary>
        /// Enable or disable Sphero’s stabilization system which holds Sphero in
        /// a constant heading and prevents the main ball from rotating.
        /// </summary>
        /// <param name="enable">Enable(1) or disable(0)</param>
        /// <returns>sequence number</returns>
        public override byte setStabilisation(bool enable = true)
        {
            byte state = (byte)((enable) ? 0x01 : 0x00);
            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.enableStabilization, state);
        }

        /// <summary>
        /// Obsolete, used to set maximum rotation rate allowed. Better to use OrbBasic set_raw_motor_values. 
        /// Tech note from Sphero: If BLE vs. Bluetooth matters, it’s untested. The command was valid on BLE Sphero prototypes.
        /// </summary>
        /// <param name="rate">Rotation rate scaling factor, multiplied by 0.784 degrees/sec</param>
        /// <returns>sequence number</returns>
        public override byte setRotationRate(byte rate)
        {
            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.setRotationRate, rate);
        }

        /// <summary>
        /// Query the Chassis ID value, used for BLE firmware updating.<br />
        /// Tech note from Sphero: If BLE vs. Bluetooth matters, it’s untested. The command was valid on BLE Sphero prototypes.
        /// </summary>
        /// <returns>sequence number</returns>
        public override byte getChassisId()
        {
            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.getChassisId);
        }

        /// <summary>
        /// Invoke the self-leveling mode at the specified valus/timeout Self level.<br />
        /// This command is used to get Sphero to a known attitude, with stabilization
        /// disabled, motors off, and accelerometer filter length set permanently to a known value.
        /// </summary>
        /// <param name="data">See device API manual for 4 byte parameter.</param>
        /// <returns>sequence number</returns>
        public override byte selfLevel(List<byte> data)
        {
            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.selfLevel, data);
        }

        /// <summary>
        /// Instructs the device to begin streaming packets at a regulated interval. This will record<br />
        /// the type of data retrieved and stream it at a frequency based on the <br />
        /// divisor and packet frame. This will run until Sphero is commanded not to.
        /// </summary>
        /// <param name="N">Base frequency. This is the divisor. Resulting freq = 400Hz/(n1 value) Minimum Reported Frequency: 400Hz/DivisorThis will be a value between 0 and 400. (values in manual)(e.g. an <=> actual frequency: 8: 50Hz, 10: 40Hz, 20: 20Hz, 40: 10Hz, 80: 5Hz</param>
        /// <param name="M">Packet frame. This is how many packets should be sent before streaming packets Maximum Number of Response Packets per second: N/M (e.g. Set this to 1 if you want to have one packet sent per the divisor.</param>
        /// <param name="mask">A bitmask of values you wish to have sent in the streamed packets.</param>
        /// <param name="Pcnt">Number of packets to stream. Set to 0 to stream infinitely (until commanded to stop).</param>
        /// <returns>sequence number</returns>
        public override byte setDataStreaming(ushort N, ushort M, uint mask, byte Pcnt)
        {
            List<byte> data = new List<byte>(9);	// 2+2+4+1

            byte[] bN = Evvarix.Helpers.BitConverterR.GetBytes(N);
            foreach (byte b in bN)
            {
                data.Add(b);
            }
            byte[] bM = Evvarix.Helpers.BitConverterR.GetBytes(M);
            foreach (byte b in bM)
            {
                data.Add(b);
            }
            byte[] bMask = Evvarix.Helpers.BitConverterR.GetBytes(mask);
            foreach (byte b in bMask)
            {
                data.Add(b);
            }
            data.Add(Pcnt);

            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.setDataStreaming, data);
        }

        /// <summary>
        /// Configure the collision detection/response system. This system uses the IMU to determine if the<br />
        /// device has experienced a collision based on its trained threshold.
        /// </summary>
        /// <param name="data">see manual for 6 Bytes response of additional data.</param>
        /// <returns>sequence number</returns>
        public override byte configureCollisionDetection(List<byte> data)
        {
            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.configCollisionDetection, data);
        }

        /// <summary>
        /// Configure the onboard locator system/Monitor the Sphero’s current velocity.
        /// Tech note from Sphero: If BLE vs. Bluetooth matters, it’s untested. The command was valid on BLE Sphero prototypes.
        /// </summary>
        /// <param name="data">see SDK for description data.</param>
        /// <returns>sequence number</returns>
        public override byte configureLocator(List<byte> data)
        {
            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.configLocator, data);
        }

        /// <summary>
        /// Configure the onboard accelerometer system.<br />
        /// Monitor the Sphero’s relative three axis acceleration.
        /// </summary>
        /// <param name="range">Valid ranges: = 0, ±2g =1, ±4g = 2, ±8g = 3, ±16g</param>
        /// <returns>sequence number</returns>
        public override byte setAccelerometerRange(byte range)
        {
            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.configAccelerometer, range);
        }

        /// <summary>
        /// Reads the current velocity of the device along the X,Y Axis.<br />
        /// Tech note from Sphero: If BLE vs. Bluetooth matters, it’s untested. The command was valid on BLE Sphero prototypes.
        /// </summary>
        /// <returns>sequence number</returns>
        public override byte readLocator()
        {
            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.readLocator);
        }

        /// <summary>
        /// Immediately sets the RGB LED to the values sent in the packet. If reset timeout is false, the LED will<br />
        /// “stick” with these color values. If reset timeout is true, the LED will return to the
        /// last color DID until the LED idle time out period elapses.
        /// </summary>
        /// <param name="red">The red color value (0-255).</param>
        /// <param name="green">The green color value (0-255).</param>
        /// <param name="blue">The blue color value (0-255).</param>
        /// <param name="persist">Persist (<i>true</i>) color values or return to default LED state after idle timeout(<i>false</i>)</param>
        /// <returns>sequence number</returns>
        public override byte setRGBLedOutput(byte red, byte green, byte blue, bool persist)
        {
            // persist becomes the fourth payload byte, after red, green and blue.
            byte tf = (byte)((persist) ? 0x01 : 0x00);
            List<byte> data = new List<byte>();
            data.Add(red);
            data.Add(green);
            data.Add(blue);
            data.Add(tf);

            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.setRGBLED, data);
        }

        /// <summary>
        /// Obsolete. Only valid for Sphero 1.45 and earlier. This command will set the static back<br />
        /// value that Sphero displays behind it if Sphero is not moving.
        /// </summary>
        /// <param name="intensity">The back LED intensity value (0-255).</param>
        /// <returns>sequence number</returns>
        public override byte setBackLEDOutput(byte intensity)
        {
            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.setBackLED, intensity);
        }

        /// <summary>
        /// Reads the current LED color values of Sphero. If the LED is currently fading the value read
        /// indicates the current fade values (useful for smooth continuations of color).
        /// </summary>
        /// <returns>sequence number</returns>
        public override byte getRGBLed()
        {
            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.getRGBLED);
        }

        /// <summary>
        /// Put Sphero into a roll state at the provided speed along the specified heading.
        /// </summary>
        /// <param name="speed">Speed of which to drive (0-255)</param>
        /// <param name="heading">Heading at which to drive (0-359)</param>
        /// <param name="state">Drive state (<i>true</i>) or not(<i>false</i>)</param>
        /// <returns>sequence number</returns>
        public override byte roll(byte speed, ushort heading, byte state)
        {
            // The payload is four bytes: speed, the two-byte heading, then state.
            List<byte> data = new List<byte>();
            data.Add(speed);
            byte[] h = Evvarix.Helpers.BitConverterR.GetBytes(heading);
            data.AddRange(h);
            data.Add(state);

            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.roll, data);
        }

        /// <summary>
        /// Instructs the device to begin a formatted boost vector where it will start at its current heading then
        /// spin the optionally specified angle before beginning its roll.
        /// </summary>
        /// <param name="enable">Boost enable</param>
        /// <returns>sequence number</returns>
        public override byte boost(bool enable = true)
        {
            byte state = (byte)((enable) ? 0x01 : 0x00);
            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.sphero_boost, state);
        }

        /// <summary>
        /// Overrides all motor control and safety systems to control <br />
        /// both motor values. Very powerful, possibility to break <br />
        /// your sphero. Mode: { 0-Off, 1-Forward, 2-Reverse, 3-Brake, 4-Ignore }.<br />
        /// All other values are invalid. Power: { range 0 - 255 }<br />
        /// Seems to do something with the latest accelerometer X,Y,Z<br />
        /// data however this was omitted here. Note that Sphero has to be<br />
        /// in stop-mode, else this command returns with RC 05.
        /// </summary>
        /// <param name="modeLeft">left motor drive mode</param>
        /// <param name="powerLeft">left motor power</param>
        /// <param name="modeRight">right motor drive mode</param>
        /// <param name="powerRight">right motor power</param>
        /// <returns>sequence number</returns>
        public override byte setRAWMotorValues(byte modeLeft, byte powerLeft, byte modeRight, byte powerRight)
        {
            List<byte> data = new List<byte>();
            data.Add(modeLeft);
            data.Add(powerLeft);
            data.Add(modeRight);
            data.Add(powerRight);

            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.setRawMotors, data);
        }

        /// <summary>
        /// Sets the time in milliseconds that Sphero should wait without receiving a motion command before going back to sleep.
        /// The range is a positive 16 bit value. Set to 0 to disable
        /// </summary>
        /// <param name="msecTimeout">Motion timeout value in ms</param>
        /// <returns>sequence number</returns>
        public override byte setMotionTimeout(ushort msecTimeout)
        {
            List<byte> data = new List<byte>();
            byte[] b = Evvarix.Helpers.BitConverterR.GetBytes(msecTimeout);
            data.AddRange(b);
            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.setMotionTimeout, data);
        }

        /// <summary>
        /// Sets bits inside the option flags bit field. These flags store settings and
        /// are persistent on every boot.<br />
        /// The option flags bits are defined as follows:<br />
        /// ---------------------------------------------------------------<br />
        /// Bitmask       : HEX      : DECIMAL  : Definition (Default)<br />
        /// 0000 0000 0001: 0x00001: 1        : Reserved<br />
        /// 0000 0000 0010: 0x00002: 2        : Reserved<br />
        /// 0000 0000 0100: 0x00004: 4        : Reserved<br />
        /// 0000 0000 1000: 0x00008: 8        : Reserved <b>(factory set)</b><br />
        /// 0000 0001 0000: 0x00010: 16       : Disable Self Leveling (0)<br />
        /// 0000 0010 0000: 0x00020: 32       : Enable Motion Timeout Options* (0)<br />
        /// 0000 0100 0000: 0x00040: 64       : Enable Vector Drive* (1)<br />
        /// 0000 1000 0000: 0x00080: 128      : Change Stabilization Mode* (1)<br />
        /// 0001 0000 0000: 0x00100: 256      : Enable Control System Timeout(0)<br />
        /// 0010 0000 0000: 0x00200: 512      : Enable Traction Control System(0)<br />
        /// 0100 0000 0000: 0x00400: 1024     : Enable Regen Traction Control (0)<br />
        /// 1000 0000 0000: 0x00800: 2048     : Enable Ball Spin Animation (1)<br />
        /// ---------------------------------------------------------------<br />
        /// Fields marked with * are dependent on firmware 1.13 or above of the robot.<br />
        /// </summary>
        /// <param name="data">New OPTION_FLAGS to store in non-volatile memory</param>
        /// <returns>sequence number</returns>
        public override byte setPermanentOptionFlags(List<byte> data)
        {
            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.setOptionFlags, data);
        }

        /// <summary>
        /// Reads the state of the settings OPTION_FLAGS bitfield (for description see: setPermanentOptionFlags)
        /// </summary>
        /// <returns>sequence number</returns>
        public override byte getPermanentOptionFlags()
        {
            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.getOptionFlags);
        }

        /// <summary>
        /// Sets the active option flags. These settings are not persistent and will be replaced by the
        /// SetOptionFlags flags settings on reboot. Like SetOptionFlags new settings will be integrated with current
        /// settings.
        /// </summary>
        /// <param name="data">New temp settings to store</param>
        /// <returns>sequence number</returns>
        public override byte setTemporaryOptionFlags(List<byte> data)
        {
            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.setTempOptionFlags, data);
        }

        /// <summary>
        /// Reads the current option flags for settings
        /// </summary>
        /// <returns>sequence number</returns>
        public override byte getTemporaryOptionFlags()
        {
            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.getTempOptionFlags);
        }

        /// <summary>
        /// Retrieve a block consisting of a number of config values (each value is a
        /// 16 bit integer). Passed in the payload is the block # to retrieve.
        /// Obsolete on BLE. Previous name - Get Calibrate LED
        /// </summary>
        /// <param name="id">Block # to retrieve</param>
        /// <returns>sequence number</returns>
        public override byte getConfigurationBlock(byte id)
        {
            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.getDeviceConfigBlock, id);
        }

        /// <summary>
        /// Sets a SSB modifier block in the RAM image of the SSB
        /// </summary>
        /// <param name="pwd">User password</param>
        /// <param name="data">Sequence number</param>
        /// <returns></returns>
        public override byte setSSBModifierBlock(uint pwd, List<byte> data)
        {
            return INVALID_SEQUENCE_ID;	// not implemented
        }

        /// <summary>
        /// Enable or disable device’s “hack mode” in which the device speed is set to maximum speed.
        /// </summary>
        /// <param name="enableHackMode">Enable Hack Mode(true) or Disable Hack Mode(false)</param>
        /// <returns>sequence number</returns>
        public override byte setDeviceMode(bool enableHackMode)
        {
            byte tf = (byte)((enableHackMode) ? 0x01 : 0x00);
            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.setDeviceMode, tf);
        }

        /// <summary>
        /// Sets the passed in device settings block. Note that this is not stored
        /// in non-volatile memory. this is a working version the memory block that is then
        /// paged into non-vol memory. This is used to modify settings at run-time.
        /// Obsolete on BLE. Previous name - Set Calibrate LED
        /// </summary>
        /// <param name="data">Device setting block #</param>
        /// <returns>sequence number</returns>
        public override byte setConfigurationBlock(List<byte> data)
        {
            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.setDeviceConfigBlock, data);
        }

        /// <summary>
        /// Gets the device mode (expert(true) or not(false)
        /// </summary>
        /// <returns>sequence number</returns>
        public override byte getDeviceMode()
        {
            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.getDeviceMode);
        }

        /// <summary>
        /// Retrieves the SHOP / BANK system block from Sphero. It contains the number<br />
        /// of cores and consumables. This information is stored in non-volatile memory. This call can
        /// be performed in “hackMode”
        /// </summary>
        /// <returns>sequence number</returns>
        public override byte getSSB()
        {
            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.readSSBModifier);
        }

        /// <summary>
        /// Sets a new SSB block in non-volatile memory. Information includes number of cores,
        /// consumables and price of consumables. in device memory.
        /// </summary>
        /// <param name="password">Password to access the ability to modify the SSB block in non-volatile memory. Currently only 0x1337h is accepted.</param>
        /// <param name="data">SSB block for submission</param>
        /// <returns>sequence number</returns>
        public override byte setSSB(uint password, List<byte> data)
        {
            return INVALID_SEQUENCE_ID; // not implemented
        }

        /// <summary>
        /// Refills the device’s bank’s consumables to their capped value.
        /// </summary>
        /// <param name="type">Consumable ID for submission:<br />
        /// 0 = HP Refill<br />
        /// 1 = Map Refill<br />
        /// 2 = Speed Refill </param>
        /// <returns>sequence number</returns>
        public override byte refillBank(byte type)
        {
            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.refillBank, type);
        }

        /// <summary>
        /// Purchase a specified cosumable by specifying its consumable ID and the quantity to purchase.
        /// </summary>
        /// <param name="id">The consumable ID</param>
        /// <param name="quantity">Quantity to buy (0-255)</param>
        /// <returns>sequence number</returns>
        public override byte buyConsumable(byte id, byte quantity)
        {
            List<byte> data = new List<byte>();
            data.Add(id);
            data.Add(quantity);

            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.buyConsumable, data);
        }

        /// <summary>
        /// Use a specified cosumable by specifying its consumable ID.
        /// </summary>
        /// <param name="id">The consumable ID</param>
        /// <returns>sequence number</returns>
        public override byte useConsumable(byte id)
        {
            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.useConsumable, id);
        }

        /// <summary>
        /// Provides cores to the device. This call must be performed in hackmode and requires a password. The password is currently “0x1337.”
        /// </summary>
        /// <param name="password">Password to access this function. Currently 0x1337.</param>
        /// <param name="quantity">Maximum cores to award (capped at balance with cores).</param>
        /// <param name="flags">Bitwise field with the following definitions:<br />
        /// <br />
        /// BIT 0: Artificial(1) or NOT Artificial(0). If artificial mode is on, the balance will not record the cores as awarded.<br />
        /// BIT 1: Silent(1) or NOT Silent(0) reward. If silent mode is on or off.<br />
        /// BIT 2: Always Award Design Rewards(1) or NOT Always Award Design Rewards(0).</param>
        /// <returns>sequence number</returns>
        public override byte grantCores(uint password, uint quantity, byte flags)
        {
            // The payload is nine bytes: password (4), quantity (4), flags (1).
            List<byte> data = new List<byte>();
            byte[] b = Evvarix.Helpers.BitConverterR.GetBytes(password);
            data.AddRange(b);
            b = Evvarix.Helpers.BitConverterR.GetBytes(quantity);
            data.AddRange(b);
            data.Add(flags);

            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.grantCoresJTAG, data);
        }

        /// <summary>
        /// Add XP directly to the bank. This call must be performed in hackmode and requires a password. The password is currently “0x1337.”
        /// </summary>
        /// <param name="password">Password to access this function. Currently 0x1337.</param>
        /// <param name="quantity">Quantity to award. This value is capped to the next level up.</param>
        /// <returns>sequence number</returns>
        public override byte addXP(uint password, uint quantity)
        {
            // The payload is eight bytes: password (4), then quantity (4).
            List<byte> data = new List<byte>();
            byte[] b = Evvarix.Helpers.BitConverterR.GetBytes(password);
            data.AddRange(b);
            b = Evvarix.Helpers.BitConverterR.GetBytes(quantity);
            data.AddRange(b);

            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.addXpCodeJTAG, data);
        }

        /// <summary>
        /// Force the device to level up the attribute specified by the attribute ID.
        /// </summary>
        /// <param name="password">Password to access this function. Currently 0x1337.</param>
        /// <param name="attrId">The Attribute ID to be leveled up.<br />
        /// <br />
        /// Value(decimal): Attribute Name : Valid in RAM : Notes <br />
        /// 0 Strength : Yes : Raises Strength Definition<br />
        /// 1 Vitality : No : Raises Vitality Definition. Does not regenerate health packets (heal packets).<br />
        /// 2 Agility : Yes : Raises Agility Definition <br />
        /// 3 Special : Yes : Raises Special Definition</param>
        /// <returns>sequence number</returns>
        public override byte levelUpAttribute(uint password, byte attrId)
        {
            // The payload is five bytes: password (4), then the attribute id.
            List<byte> data = new List<byte>();
            byte[] b = Evvarix.Helpers.BitConverterR.GetBytes(password);
            data.AddRange(b);
            data.Add(attrId);

            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.levelAttr, data);
        }

        /// <summary>
        /// Obsolete. Request the current password seed for the device. With each call to the password function the value will return a new seed.
        /// </summary>
        /// <returns>sequence number</returns>
        public override byte getPasswordSeed()
        {
            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.passwordSeed);
        }

        /// <summary>
        /// Enable or disable Server System Broadcast packets by sending (True) or not(False).
        /// </summary>
        /// <param name="enable">True: enable asynchronous responses False: disable asynchronous response responses.</param>
        /// <returns>sequence number</returns>
        public override byte enableSSBAsyncMessages(bool enable = true)
        {
            byte tf = (byte)((enable) ? 0x01 : 0x00);
            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.enableSSBAysnc, tf);
        }

        /// <summary>
        /// Run the ID of a macro stored in device memory.<br />
        /// The device’s macro system will consider running this macro a
        /// new command (in addition to the regular commands), measuring
        /// resource issues against MacroID time out values. This command
        /// is useful for executing macros from DUTS / macro pallets.
        /// </summary>
        /// <param name="id">Macro ID to be run (1-255).</param>
        /// <returns>sequence number</returns>
        public override byte runMacro(byte id)
        {
            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.runMacro, id);
        }

        /// <summary>
        /// Create a macro in Sphero’s RAM and optionally save it in non-volatile memory.
        /// </summary>
        /// <param name="macroData">Macro content</param>
        /// <returns>sequence number</returns>
        public override byte saveTemporaryMacro(List<byte> macroData)
        {
            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.saveTempMacro, macroData);
        }

        /// <summary>
        /// Saves the macro to sector 0x90 (macro 1) of non-volatile memory.<br />
        /// This sector can be written/read 65,000,000 times.
        /// </summary>
        /// <param name="macroData">Macro content</param>
        /// <returns>sequence number</returns>
        public override byte saveMacro(List<byte> macroData)
        {
            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.saveMacro, macroData);
        }

        /// <summary>
        /// Reinitialize the macro executive.
        /// </summary>
        /// <returns>sequence number</returns>
        public override byte reinitMacroExecutive()
        {
            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.deleteMacros);
        }

        /// <summary>
        /// Immediately abort the macro currently in running state.
        /// </summary>
        /// <returns>sequence number</returns>
        public override byte abortMacro()
        {
            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.abortMacro);
        }

        /// <summary>
        /// Request the status of the macro system. This is a bitfield of states.<br />
        /// Value : 87 (Decimal) | Variable Name : INFO_RUNNING | Valid : YES<br />
        /// OS is running a macro <br />
        /// <br />
        /// Value : 7                  Variable Name : INFO_STALLED                    Valid : YES<br />
        /// OS is STALLED<br />
        /// <br />
        /// Value : Variable Name      : INFO_USER_ABORTED                             Valid : YES<br />
        /// Macro aborted by user<br />
        /// <br />
        /// Value : 8  Variable Name   : INFO_ERROR_CODE_SEQUENCE_LIST_SYNTAX          Valid : YES<br />
        /// Macro encountered illegal seq list at address: X<br />
        /// <br />
        /// Value : 10  Variable Name  : INFO_ERROR_CODE_SEQUENCE_LIST_TOO_LONG        Valid : YES<br />
        /// Tried to pack h-code macro with too many blocks<br />
        /// </summary>
        /// <returns>sequence number</returns>
        public override byte getMacroStatus()
        {
            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.getMacroStatus);
        }

        /// <summary>
        /// Set a value that can be used (read/written) by the macro system. <br />
        /// This value is reset anytime the macro system is flushed.
        /// </summary>
        /// <param name="parameter">The system value macro state variable to set (from 0-3).</param>
        /// <param name="valueOne">The first value, MSB of a 16 bit value.</param>
        /// <param name="value">The second value, LSB of a 16 bit value.</param>
        /// <returns>sequence number</returns>
        public override byte setMacroParameter(byte parameter, byte valueOne, byte value)
        {
            // The payload is three bytes, in the order parameter, valueOne, value.
            List<byte> data = new List<byte>();
            data.Add(parameter);
            data.Add(valueOne);
            data.Add(value);

            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.setMacroParameter, data);
        }

        /// <summary>
        /// Append a chunk of data to working memory heap for processing.
        /// </summary>
        /// <param name="macroData">Macro chunk to execute</param>
        /// <returns>sequence number</returns>
        public override byte appendMacroChunk(List<byte> macroData)
        {
            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.appendTempMacroChunk, macroData);
        }

        /// <summary>
        /// Erase all OrbBasic content in the specified storage area.
        /// </summary>
        /// <param name="area">The non-volatile memory area to erase (storage/ram).<br />
        /// Storage area clears an area with 65,000,000 write capability.<br />
        /// RAM area normally clears flash on load and then transfers and runs.</param>
        /// <returns>sequence number</returns>
        public override byte eraseOrbBasicStorage(byte area)
        {
            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.eraseOrbBasicStorage, area);
        }

        /// <summary>
        /// Submit a chunk of lines of OrbBasic.<br />
        /// Lines should ideally be fragmented on proper boundaries (chunk size unlimited).<br />
        /// Packet limitation of Bluetooth buffer (255 bytes) is the only constraint.
        /// </summary>
        /// <param name="area">The non-volatile memory area to store the OrbBasic</param>
        /// <param name="fragment">The fragment of OrbBasic</param>
        /// <returns>sequence number</returns>
        public override byte appendOrbBasicFragment(byte area, List<byte> fragment)
        {
            // The area byte comes before the fragment. Area byte, fragment and checksum must fit
            // within a DLEN of 255, so a fragment may hold at most 253 bytes.
            List<byte> data = new List<byte>();
            data.Add(area);
            foreach (byte b in fragment)
            {
                data.Add(b);
            }
            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.appendOrbBasicFragment, data);
        }

        /// <summary>
        /// Executes the OrbBasic program in the specified area starting at an optionally
        /// specified line number.
        /// </summary>
        /// <param name="area">The non-volatile memory area to run the OrbBasic (storage/ram).</param>
        /// <param name="startLine">Optional. The line to begin executing.</param>
        /// <returns>sequence number</returns>
        public override byte executeOrbBasicProgram(byte area, ushort startLine)
        {
            // The payload is three bytes: area, then the two-byte start line.
            List<byte> data = new List<byte>();
            data.Add(area);
            byte[] b = Evvarix.Helpers.BitConverterR.GetBytes(startLine);
            data.AddRange(b);

            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.executeOrbBasicProgram, data);
        }

        /// <summary>
        /// Aborts execution of the currently running OrbBasic program.
        /// </summary>
        /// <returns>sequence number</returns>
        public override byte abortOrbBasicProgram()
        {
            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.abortOrbBasicProgram);
        }

        /// <summary>
        /// Submits a full 32-bit number to the input parameter system inside the currently
        /// running OrbBasic program.<br />
        /// <br />
        /// io : ? or ?name
        /// A question mark is used to request numbers or strings from the user who is running a program.The? command changes its interface depending upon the situation. If the program is being run from the SD card, the? command causes the robot to pause program execution until an input is received from Bluetooth. In this case, variable names are not created.<br />
        /// <br />
        /// If the program is being run from RAM or Flash, then the variable names are created, and the OrbBasic program running the ? command stops and waits for a value to arrive from the Bluetooth. The values can then be accessed by the variable names.<br />
        /// <br />
        /// Use ?Name: to enable user-defined input prompts. When input prompts are used, a Bluetooth device may only submit one answer.This prevents sending extraneous data into the running OrbBasic program.<br />
        /// <br />
        /// Another choice is to use ? with no name specified.It still causes the program to halt and wait for Bluetooth input.However, it will accept any number of responses.This is useful for clickers or for games where simultaneous input is required.
        /// </summary>
        /// <param name="value">The 32-bit value to submit</param>
        /// <returns>sequence number</returns>
        public override byte submitValueToInputStatement(uint value)
        {
            // The payload is the four bytes that BitConverterR produces for value.
            List<byte> data = new List<byte>();
            byte[] b = Evvarix.Helpers.BitConverterR.GetBytes(value);
            data.AddRange(b);

            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.submitOrbBasicAnswer, data);
        }

        /// <summary>
        /// Commit currently running RAM OrbBasic program to Flash.
        /// </summary>
        /// <returns>sequence number</returns>
        public override byte commitRAMProgramToFlash()
        {
            return deviceSend(DeviceId.SPHERO, (byte)SpheroCommandId.commitOrbBasicToFlash);
        }
        #endregion
        // --------------------------------
        #region Send

        /// <summary>
        /// Return the next unique sequence number.
        /// </summary>
        /// <returns>the next unique sequence number.</returns>
        protected byte nextSeqId()
        {
            // Ids run from 1 to 255 and then wrap back to 1. 0 is never issued, which lets
            // deviceSend use 0 to mean "not sent". Example: after 255 the next id is 1.
            if (_currentSequence == 255) _currentSequence = 0;
            return ++_currentSequence;
        }

        /// <summary>
        /// Sends a command (without a data byte) to the Sphero.
        /// </summary>
        /// <param name="device">Device id</param>
        /// <param name="command">Command id</param>
        /// <returns>SequenceId</returns>
        protected virtual byte deviceSend(DeviceId device, byte command)
        {
            // A null payload produces a packet with DLEN 1 and no data bytes.
            return deviceSend(device, command, null);
        }

        /// <summary>
        /// Sends a command to the Sphero.
        /// </summary>
        /// <param name="device">Device id</param>
        /// <param name="command">Command id</param>
        /// <param name="bydata">binary data</param>
        /// <returns>SequenceId</returns>
        protected virtual byte deviceSend(DeviceId device, byte command, byte bydata)
        {
            List<byte> data = new List<byte>();
            // A single data byte gives DLEN 2.
            data.Add(bydata);

            return deviceSend(device, command, data);
        }

        /// <summary>
        /// Sends a command to the Sphero.
        /// </summary>
        /// <param name="device">Device id</param>
        /// <param name="command">Command id</param>
        /// <param name="data">data if not null</param>
        /// <returns>SequenceId</returns>
        protected virtual byte deviceSend(DeviceId device, byte command, List<byte> data)
        {
            // When not connected, 0 is returned and no sequence id is consumed.
            if (_state != SpheroState.Connected) return INVALID_SEQUENCE_ID;

            byte seqId = nextSeqId();
            // generateCommand also registers the message under seqId, before anything is sent.
            List<byte> lbStream = generateCommand(device, command, seqId, data);
            byte[] bytCmd = lbStream.ToArray();
            int bytLen = bytCmd.Length;

            // On a failed send, 0 is returned and nothing is logged. The id taken by nextSeqId
            // comes round again only after the counter wraps.
            if (!BTWIN32Wrapper.BluetoothSend(bytCmd, ref bytLen)) return INVALID_SEQUENCE_ID;
            logSpheroCmd(device, command, seqId, lbStream);
            return seqId;
        }

        /// <summary>
        /// generate a command list according to communication rules
        /// </summary>
        /// <param name="device">device id</param>
        /// <param name="command">API command</param>
        /// <param name="sequence">seq. number</param>
        /// <param name="data">data list if not null</param>
        /// <returns>Generated list, checksum included</returns>
        protected virtual List<byte> generateCommand(DeviceId device, byte command, byte sequence, List<byte> data)
        {
            // Six header bytes plus the checksum byte.
            int listLength = 7;
            if (data != null) listLength += data.Count;
            List<byte> newCmdList = new List<byte>(listLength);

            // Packet layout: FF FF, device id, command id, sequence id, DLEN, data, checksum.
            newCmdList.Add(0xFF);	// start of packet 1
            newCmdList.Add(0xFF);	// start of packet 2
            newCmdList.Add((byte)device);
            newCmdList.Add(command);
            newCmdList.Add(sequence);
            // DLEN counts the data bytes plus the checksum byte. It is a single byte, so a payload
            // must stay at or below 254 bytes; a longer count wraps when cast.
            if (data != null) newCmdList.Add((byte)(data.Count() + 1));
            else newCmdList.Add((byte)1);
            if (data != null) newCmdList.AddRange(data);

            // add checksum
            ulong checksumTemp = 0;
            // The sum skips the two start bytes and runs from the device id to the last data byte.
            for (int i = SPHERO_START_CHECKSUM_CALC; i < newCmdList.Count; ++i)
                checksumTemp += newCmdList[i];
            // The checksum is the bitwise inverse of the low byte of the sum. Example: a sum of
            // 0x1A3 keeps 0xA3, which inverts to 0x5C.
            newCmdList.Add((byte)(~(checksumTemp % 256)));

            // store in messages - until acknowledged by SPHERO
            messages.TryAdd(sequence, new SpheroMessage(sequence, device, command));

            // return to sender
            return newCmdList;
        }

        /// <summary>
        /// A generic log function for SPHERO messages.
        /// </summary>
        /// <param name="device">device id</param>
        /// <param name="command">SPHERO command</param>
        /// <param name="seqId">sequence id dec</param>
        /// <param name="commandData">result data</param>
        protected void logSpheroCmd(DeviceId device, byte command, byte seqId, IList<byte> commandData)
        {
            // The SPHERO interpretation is the starting value, so an unlisted device still yields
            // a name. Enum.ToString("G") prints the number when a value has no enum member.
            string cmdString = ((SpheroCommandId)command).ToString("G");
            switch (device)
            {
                case DeviceId.CORE:
                    cmdString = ((CoreCommandId)command).ToString("G");
                    break;
                case DeviceId.BOOTLOADER:
                    cmdString = ((BootloaderCommandId)command).ToString("G");
                    break;
                case DeviceId.SPHERO:
                    cmdString = ((SpheroCommandId)command).ToString("G");
                    break;
            }

            Debug.Print(string.Format("ID:{0} Command:{1} data:{2}",
                seqId, cmdString, ToHexString(commandData)));
        }
        #endregion
        // --------------------------------
        #region Receive

        /// <summary>
        /// Receives data from the SPHERO device. Returns true if there was data<br />
        /// available to receive, false if not. For asynchronous responses (e.g.<br />
        /// after collition) the async property is filled after calling receive and<br />
        /// returns true.
        /// </summary>
        /// <returns>Returns connection state after reception.</returns>
        public override bool receive()
        {
            // The outcome of this read replaces _state. A failed read turns the device
            // Disconnected, and later sends then return 0.
            _state = deviceReceive();
            // messages also holds sent commands that are still unanswered or unhandled, so true
            // means something is pending, not that new bytes arrived.
            if (_state == SpheroState.Connected &&
                (messages.Count > 0 || asyncMessages.Count > 0)) return true;
            return false;
        }

        /// <summary>
        /// Receives data from the SPHERO device
        /// </summary>
        /// <returns>Sets _state if an error occured during reception</returns>
        protected virtual SpheroState deviceReceive()
        {
            // Without a connection no read is attempted, and the current state, possibly an error
            // state, is returned unchanged.
            if (_state != SpheroState.Connected) return _state;

            // Handled entries are dropped before reading, so the counts checked in receive() cover
            // only pending messages.
            RemoveMessagesHandled();
            bool receiveState = false;

            int length = RECV_BUFFER_LENGTH;
            byte[] btBuffer = new byte[length];
            // Bytes of an incomplete packet stay in _receiveBuffer for the next call.
            // The read loop ends when the wrapper fails or returns nothing, when
            // RECV_BUFFER_LENGTH bytes have been collected, or as soon as at least one
            // minimum-size packet is buffered.
            while (true)
            {
                // length is passed by reference. After the call, its value is used as the number
                // of bytes received.
                length = RECV_BUFFER_LENGTH;
                receiveState = BTWIN32Wrapper.BluetoothReceive(btBuffer, ref length);

                for (int i = 0; i < length; ++i)
                {
                    _receiveBuffer.Add(btBuffer[i]);
                }
                // A failed or empty read ends the loop, and so does a full buffer.
                if (receiveState == false
                    || length <= 0
                    || _receiveBuffer.Count >= RECV_BUFFER_LENGTH)
                {
                    break;  // while
                }
                // Stopping once six bytes are buffered hands control back without waiting for more
                // data.
                if (_receiveBuffer.Count >= MIN_SPHERE_MESSAGE_LENGTH)
                {
                    break;  // while
                }
            }

            if (_receiveBuffer.Count > 0)
                Debug.Print(string.Format("rcv:{0}", ToHexString(_receiveBuffer)));

            // Six bytes is the shortest possible packet, so anything shorter cannot be parsed.
            while (_receiveBuffer.Count() > 5)
            {
                // Bytes in front of a 0xFF are dropped one at a time to resynchronise on a start
                // byte.
                if (_receiveBuffer[0] != SPHERO_RESPONSE_SOP1_MASK)
                {
                    Debug.Print("removeRange 1");
                    _receiveBuffer.RemoveRange(0, 1);		// remove unknown synchdrone
                    continue;
                }

                SpheroMessage message;
                int dataLength = 0;
                bool exist;
                // 0xFF 0xFF starts a reply to a command sent earlier.
                if (_receiveBuffer[1] == SPHERO_RESPONSE_SOP2_MASK_ACK)	// regular response
                {
                    // A reply is matched to its sent command only by sequence id, the key under
                    // which generateCommand stored the entry.
                    exist = messages.TryGetValue(_receiveBuffer[3], out message);
                    if (exist)	// there is a corresponding sent message
                    {
                        message.responseCode = (ResponseCode)_receiveBuffer[2];
                        // In a reply, byte 2 is the response code, byte 3 echoes the sequence id
                        // that was sent, and byte 4 is the one-byte length including the checksum.
                        dataLength = _receiveBuffer[4];

                        message.isAsync = false;
                    }
                    else
                    {
                        // The reply is still measured, so it is passed over as a whole.
                        Debug.Print(string.Format("SequenceID not found:{0}", _receiveBuffer[3]));
                        message = new SpheroMessage() { isAsync = false };
                        dataLength = _receiveBuffer[4];
                    }
                }
                else if (_receiveBuffer[1] == SPHERO_RESPONSE_SOP2_MASK_ASYNC)	// async response
                {
                    // 0xFF 0xFE starts an asynchronous message that answers no sequence id, so a
                    // fresh message object is created.
                    message = new SpheroMessage();
                    message.asyncResponseCode = (AsyncResponseIdCode)_receiveBuffer[2];
                    // Async packets carry a two-byte length, high byte first, that also counts the
                    // checksum. Example: bytes 0x00 0x0D give 13, which is 12 data bytes plus the
                    // checksum.
                    dataLength = _receiveBuffer[3] << 8 | _receiveBuffer[4];
                    message.isAsync = true;
                }
                else
                {
                    Debug.Print("removeRange 2");
                    // 0xFF followed by anything other than 0xFF or 0xFE cannot start a packet, so
                    // both bytes are dropped.
                    _receiveBuffer.RemoveRange(0, 2);
                    continue;
                }

                // A complete packet is dataLength + 5 bytes: two start bytes, three header bytes,
                // then dataLength bytes of data plus checksum. If fewer are buffered, parsing
                // stops here.
                if (_receiveBuffer.Count() < dataLength + SPHERO_RESPONSE_HEADER_SIZE)
                {
                    Debug.Print("Message incomplete");
                    break;
                }

                // calculate expected packet length
                int packetLength = SPHERO_RESPONSE_HEADER_SIZE + dataLength;

                // calculate checksum
                ulong checksumTemp = 0;
                // The sum starts after the two start bytes and stops before the checksum byte.
                // Example: a reply with DLEN 1 is 6 bytes long, so indices 2 to 4 are summed and
                // compared with index 5.
                for (int i = SPHERO_START_CHECKSUM_CALC; i < packetLength - 1; ++i)
                {
                    checksumTemp += _receiveBuffer[i];
                }

                // compare checksum to last byte
                byte checksumCalculated = (byte)(~(checksumTemp % 256));
                // The checksum is the last byte of the packet, at dataLength + 4, because DLEN
                // counts the checksum byte itself. If it does not match, the start byte is dropped
                // to resynchronise on the next one.
                if (_receiveBuffer[dataLength + 4] != checksumCalculated)
                {
                    Debug.Print("Checksum wrong");
                    _receiveBuffer.RemoveRange(0, 1);
                    continue;
                }

                // copy bytes of relevance
                for (int i = SPHERO_RESPONSE_HEADER_SIZE; i < packetLength - 1; ++i)
                {
                    // Data runs from index 5 up to but not including the checksum, so dataLength -
                    // 1 bytes are copied.
                    message.data.Add(_receiveBuffer[i]);
                }

                // remove from receive buffer
                _receiveBuffer.RemoveRange(0, packetLength);

                // Only async packets are collected here. Regular replies are reached through their
                // entry in messages, marked answered once complete.
                if (message.isAsync)	// async response
                {
                    asyncMessages.Add(message);
                }
                else message.isAnswered = true;

            }	// while

            // A failed read still lets the bytes already buffered be parsed above. Only after that
            // is Disconnected reported.
            if (!receiveState)
            {
                Debug.Print("receiveState=false");
                return SpheroState.Disconnected;
            }

            return SpheroState.Connected;
        }

        /// <summary>
        /// Removes all answered messages and asynchronous messages 
        /// that have already been handled, from the message pools.
        /// </summary>
        protected virtual void RemoveMessagesHandled()
        {
            // Sent messages leave the pool only once isHandled is set. Being answered alone does
            // not remove them.
            var items = from r in messages where r.Value.isHandled select r;
            SpheroMessage x;
            // ToArray takes a snapshot of the query, so entries can be removed while looping.
            foreach (var item in items.ToArray())
            {
                messages.TryRemove(item.Key, out x);
            }

            // The generic Reverse<SpheroMessage>() is the LINQ operator, which buffers the list
            // before yielding, so removing items inside the loop does not break the enumeration.
            // List.Reverse() would reverse in place and return nothing.
            foreach (SpheroMessage msg in asyncMessages.Reverse<SpheroMessage>())
            {
                if (msg.isHandled) asyncMessages.Remove(msg);
            }
        }

        #endregion
        // --------------------------------
        #region Messages

        /// <summary>
        /// Dumps a byte list as hex-string into a displyable string
        /// </summary>
        /// <param name="ListB">byte list to dump</param>
        /// <returns>displayable string (output window)</returns>
        private static string ToHexString(IList<byte> ListB)
        {
            // Each byte takes three characters: two hex digits and a space, so the string ends
            // with a space.
            StringBuilder sb = new StringBuilder(ListB.Count * 3);
            foreach (byte b in ListB)
                sb.Append(string.Format("{0:X2} ", b));

            return sb.ToString();
        }

        /// <summary>
        /// A generic interpreting service for Sphero answers. Interprets the character defined command
        /// send by the SPHERO device by splitting the command into a device part and command part and
        /// calls a interprete service for that device.
        /// </summary>
        /// <param name="msg">messages stored from SPHERO</param>
        protected void InterpreteMessage(SpheroMessage msg)
        {
            // Dispatch uses the device id stored in the message; unknown devices are only logged.
            switch (msg.deviceId)
            {
                case DeviceId.CORE:
                    InterpreteCore(msg);
                    break;
                case DeviceId.BOOTLOADER:
                    InterpreteBootloader(msg);
                    break;
                case DeviceId.SPHERO:
                    InterpreteSphero(msg);
                    break;
                default:
                    Debug.Print(string.Format("Unknowns device:{0}", msg.deviceId));
                    break;
            }
        }

        /// <summary>
        /// A generic interpreting service for Sphero answers. Interpretes the received<br />
        /// response for the device 'CORE'.
        /// </summary>
        /// <param name="msg">message stored from SPHERO</param>
        protected virtual void InterpreteCore(SpheroMessage msg)
        {
            StringBuilder sb = new StringBuilder(string.Format(" CmdId:{0:X} Status:{1}\t -> \t",
                ((CoreCommandId)msg.cmdId).ToString("G"), msg.responseCode.ToString("G")));

            byte[] btData;
            double db1, db2;
            switch (msg.cmdId)
            {
                // A ping reply adds nothing beyond the header.
                case (byte)CoreCommandId.ping:	// don't even show
                    break;
                case (byte)CoreCommandId.version:
                    // The first data byte selects the layout. Record 1 reads data[1] to data[7],
                    // and record 2 also reads data[8] and data[9]. Any other value prints only the
                    // header.
                    if (msg.data[0] == 1)
                    {
                        sb.Append(string.Format("Model:{0} Hardware:{1} Application:{2}.{3} Bootloader:{4} Basic:{5} Macro:{6}",
                            msg.data[1], msg.data[2], msg.data[3], msg.data[4], msg.data[5], msg.data[6], msg.data[7]));
                    }
                    else if (msg.data[0] == 2)
                    {
                        sb.Append(string.Format("Model:{0} Hardware:{1} Application:{2}.{3} Bootloader:{4} Basic:{5} Macro:{6} API:{7}.{8}",
                            msg.data[1], msg.data[2], msg.data[3], msg.data[4], msg.data[5], msg.data[6], msg.data[7], msg.data[8], msg.data[9]));
                    }
                    break;
                case (byte)CoreCommandId.getVoltageTripPoints:
                    btData = msg.data.ToArray();
                    // Both values come back in hundredths of a volt. Example: 700 prints as 7.00
                    // V. The reply must carry at least four data bytes.
                    db1 = (Evvarix.Helpers.BitConverterR.ToUInt16(btData, 0)) / 100.0;
                    db2 = (Evvarix.Helpers.BitConverterR.ToUInt16(btData, 2)) / 100.0;
                    sb.Append(string.Format("VLow:{0:0.00}V VCrit:{1:0.00}V", db1, db2));
                    break;
                case (byte)CoreCommandId.setPowerNotification:
                    break;
                case (byte)CoreCommandId.setAutoReconnect:
                    break;
                case (byte)CoreCommandId.sleep:
                    break;

                default: sb.Append(string.Format("unknown/unhandled Core Command ID:{0:X}", msg.cmdId));
                    break;
            }
            Debug.Print(sb.ToString());
        }

        /// <summary>
        /// A generic interpreting service for Sphero answers. Interpretes the received<br />
        /// response for the device 'BOOTLOADER'.
        /// </summary>
        /// <param name="msg">message stored from SPHERO</param>
        protected virtual void InterpreteBootloader(SpheroMessage msg)
        {
            StringBuilder sb = new StringBuilder(string.Format(" CmdId:{0:X} Status:{1}\t\t",
                ((BootloaderCommandId)msg.cmdId).ToString("G"), msg.responseCode.ToString("G")));

            switch (msg.cmdId)
            {
                default: sb.Append(string.Format("unknown/unhandled Core Command ID:{0:X}", msg.cmdId));
                    break;
            }
            Debug.Print(sb.ToString());
        }

        /// <summary>
        /// A generic interpreting service for Sphero answers. Interpretes the received
        /// response for the device 'SPHERO'.
        /// </summary>
        /// <param name="msg">message stored from SPHERO</param>
        protected virtual void InterpreteSphero(SpheroMessage msg)
        {
            StringBuilder sb = new StringBuilder(string.Format(" CmdId:{0} Status:{1}\t\t",
                ((SpheroCommandId)msg.cmdId).ToString("G"), msg.responseCode.ToString("G")));

            switch (msg.cmdId)
            {
                case (byte)SpheroCommandId.enableStabilization: break;
                case (byte)SpheroCommandId.setBackLED: break;
                case (byte)SpheroCommandId.setRGBLED: break;
                // Only the fourth data byte, data[3], is printed, so the reply must carry at least
                // four data bytes.
                case (byte)SpheroCommandId.getOptionFlags: sb.Append(string.Format("Flags:{0}", msg.data[3])); break;
                case (byte)SpheroCommandId.setDataStreaming: break;
                default: sb.Append(string.Format("unknown/unhandled Core Command ID:{0:X}", msg.cmdId));
                    break;
            }
            Debug.Print(sb.ToString());
        }

        /// <summary>
        /// Interpretes an Asynchronous response
        /// </summary>
        /// <param name="msg">Message from Sphero</param>
        private static void InterpreteAsyncMessage(SpheroMessage msg)
        {
            StringBuilder sb = new StringBuilder("Data:");
            switch (msg.asyncResponseCode)
            {
                case AsyncResponseIdCode.orbBasicErrorMessageASCII:
                    ASCIIEncoding asciiDecode = new ASCIIEncoding();
                    string text = asciiDecode.GetString(msg.data.ToArray());
                    break;
                case AsyncResponseIdCode.orbBasicPrintMessage:
                    ASCIIEncoding asciiEncoding = new ASCIIEncoding();
                    string s = asciiEncoding.GetString(msg.data.ToArray());
                    break;
                case AsyncResponseIdCode.SensorDataStreaming:
                    // The data is read as consecutive signed 16-bit values, and an odd trailing
                    // byte is ignored. Example: 6 data bytes print Param0 to Param2.
                    for (int i = 0; i < msg.data.Count / 2; ++i)
                    {
                        sb.Append(string.Format("Param{0}: {1} ",
                            i, Evvarix.Helpers.BitConverterR.ToInt16(msg.data.ToArray(), i * 2)));
                    }
                    break;
            }

            // Marking the message handled lets the next deviceReceive drop it from asyncMessages.
            msg.isHandled = true;
            Debug.Print(sb.ToString());
        }
        #endregion
        // --------------------------------
        #region IDisposable
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag stops BluetoothCleanup from running twice when Dispose is called more than
            // once.
            if (!_disposed)
            {
                if (disposing)
                {
                }
                // Cleanup runs whether or not disposing is true.
                BTWIN32Wrapper.BluetoothCleanup();

                _disposed = true;
            }
        }
        #endregion
    }
}
