/*
 * Provides the shared base for colour-control device connections. Status properties are read-only
 * from outside: each public setter throws ArgumentException, and the protected fields behind them
 * are changed only by code in the class hierarchy. The lifecycle methods report failure (-1), or
 * UNKNOWN for Discover, until a subclass overrides them. Static helpers convert between colour
 * temperature and mired, ping a host, and pack scene flags into a fade time.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using Evvarix.Helpers;
using System.Security.Cryptography.X509Certificates;
using Evvarix.MemoryMap;
using System.Runtime.CompilerServices;
using Pelralin;

namespace BelvaBex
{
    public class ColorControlDevice : IDeviceConnection 
    {
        protected bool _isConnected;
        public uint Broadcast_Address
        {
            get
            {
                return _broadcast_address;
            }
            set
            {
                throw new ArgumentException("Broadcast Address cannot be set!");
            }
        }
        public string Name
        {
            get;
            protected set;
        }

        public string ConnectParameter
        {
            get;
            protected set;
        }
        protected Logger _log;
        protected Settings _ini;
        protected DeviceInfo _deviceInfo;
        /// <summary>
        /// Reads _isConnected. This property, isInitialized, isAvailable and DeviceInfo all throw
        /// on assignment, so only subclasses move this state, through the protected fields.
        /// </summary>
        public virtual bool isConnected
        {
            get
            {
                return _isConnected;
            }
            set
            {
                throw new ArgumentException("Property cannot be set");
            }
        }

        protected bool _isInitialized;
        public virtual bool isInitialized
        {
            get
            {
                return _isInitialized;
            }
            set
            {
                throw new ArgumentException("Property cannot be set");
            }
        }

        protected DeviceDiscoverResult _isAvailable;
        public virtual DeviceDiscoverResult isAvailable
        {
            get
            {
                return _isAvailable;
            }
            set
            {
                throw new ArgumentException("Property cannot be set");
            }
        }
        public virtual DeviceInfo DeviceInfo
        {
            get
            {
                return _deviceInfo;
            }
            set
            {
                throw new ArgumentException("Property cannot be set");
            }
        }

        protected uint _broadcast_address;

        /// <summary>
        /// A device type that overrides none of these methods reports failure here rather than
        /// appearing to work.
        /// </summary>
        public virtual int Initialize(string ip_or_com)
        {
            return -1;
        }
        public virtual DeviceDiscoverResult Discover()
        {
            return DeviceDiscoverResult.UNKNOWN;
        }
        public virtual int getDeviceCount()
        {
            return -1;
        }
        public virtual int Connect(int id)
        {
            return -1;
        }
        public virtual int Disconnect()
        {
            return -1;
        }
        public virtual int Shutdown()
        {
            return -1;
        }
        /// <summary>
        /// Sets a neutral start: named "unknown", not initialized, not connected, availability
        /// UNKNOWN, no COM port, IPAddress.None and NONE protocols. Derived constructors then
        /// overwrite what they know.
        /// </summary>
        public ColorControlDevice()
        {
            Name = "unknown";
            ConnectParameter = String.Empty;
            _isConnected = false;
            _isAvailable = DeviceDiscoverResult.UNKNOWN;
            _isInitialized = false;
            _log = Logger.GetInstance();
            _ini = Settings.GetInstance();
            _deviceInfo.comPort = String.Empty;
            _deviceInfo.ipAddress = IPAddress.None;
            _deviceInfo.deviceType = DeviceType.NONE;
            _deviceInfo.deviceProtocol = DeviceProtocol.NONE;
            _deviceInfo.transportProtocol = TransportProtocol.NONE;
        }

        /// <summary>
        /// Computes 1,000,000 / value and truncates to uint. The formula is its own inverse, so it
        /// also turns mired into kelvin: 250 gives 4000, and 333 gives 3003 (3003.003 truncated).
        /// </summary>
        public static uint CCT2Mired(float cct)
        {
            return (uint)((double)1000000 / cct);
        }
        /// <summary>
        /// Blocks for one ICMP echo with a 32-byte ASCII payload, DontFragment set and a 120 ms
        /// timeout. It returns true only for IPStatus.Success.
        /// </summary>
        public static bool ping(IPAddress ip)
        {
            Ping p = new Ping();
            PingOptions opt = new PingOptions();
            opt.DontFragment = true;
            string data = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
            Byte[] buffer = Encoding.ASCII.GetBytes(data);
            int timeout = 120;
            PingReply reply = p.Send(ip, timeout, buffer, opt);
            p.Dispose();
            if (reply.Status == IPStatus.Success)
                return true;
            return false;
        }

        #region Memory Map handling

        /// <summary>
        /// Packs scene flags into the high bits: null returns the value unchanged, true sets bits
        /// 15 and 14 (0xC000), false sets only bit 15. For example, 100 (0x0064) becomes 0xC064
        /// with true and 0x8064 with false. Values above 0x3FFF share bits with the flags, and the
        /// ushort cast drops bits above 15.
        /// </summary>
        protected static ushort setMaskedFadeTime(int fadetime, bool? IsFirstScene)
        {
            int ft = fadetime;
            if (IsFirstScene == null)
                return (ushort)ft;
            if (IsFirstScene == true)
            {
                ft = fadetime | 0xC000;
            }
            else
            {
                ft = fadetime | 0x8000;
            }
            return (ushort)ft;
        }
        #endregion
    }


}
