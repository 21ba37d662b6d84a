/*
 * Builds and holds a list of color-control device objects chosen by the DeviceType enum, plus an
 * optional DataSet that describes them. With createAll, CreateAll makes one device for each enum
 * value from 1 upward that its switch handles, then CreateCCDTable runs Discover on each device
 * and records its type, name and connect parameter. The other constructors pick devices from an
 * int array or a comma-separated list of names through the static factory getColorControlDevice.
 * Enumeration walks the device list, and Dispose releases only the DataSet.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;

using USBClassLibrary;
using Microsoft.Win32.SafeHandles;

using DynamicExpresso;

using System.Data;


namespace BelvaBex
{
    public class ColorControlDevicesCollection:IEnumerable<ColorControlDevice>, IDisposable
    {
        private IList<ColorControlDevice> _devices;
        /// <summary>
        /// Counter per device type, filled with zeros by LoadDeviceTypeCnt; the code here only ever
        /// sets entries to 0.
        /// </summary>
        public IDictionary<DeviceType, int> cntDeviceType;
        private DataSet _ds; //dataset of devicetable (all present Color-Control-Devices and Profile-Generators and its parameters

        public  IList<ColorControlDevice> Devices { get { return _devices; } }
        public  ColorControlDevice this[int index]
        {   get
            {  if(index> -1 && index < _devices.Count)
                return _devices[index];
                // Valid indexes are 0 to Count-1, so -1 and Count both throw.
                throw new ArgumentOutOfRangeException("index", "No Device with this index!");
            }
        }
        /// <summary>
        /// Scans linearly and returns the first device whose DeviceInfo.deviceType matches; when
        /// nothing matches it throws an ArgumentNullException carrying this message.
        /// </summary>
        public ColorControlDevice this[DeviceType devicetype]
        {
          get
          { for (int i = 0; i < _devices.Count; i++)
                if (_devices[i].DeviceInfo.deviceType == devicetype)
                    return _devices[i];
            throw new ArgumentNullException("No Device with this devicetype!");
          }
        }
        /// <summary>
        /// Dataset of devicetable (all present Color-Control-Devices and Profile-Generators and its parameters
        /// </summary>
        public    DataSet ds { get { return _ds; } }

        public ColorControlDevicesCollection(bool createAll)
        {
            // Runs first so _devices is never null, even when createAll is false; ds stays null
            // unless createAll is true.
            LoadDeviceTypeCnt();
            if (createAll)
            {
                CreateAll();
                // Must follow CreateAll, because it reads the list that CreateAll fills.
                CreateCCDTable();
            }
        }
        public ColorControlDevicesCollection(int[] DeviceTypes)
            :this(false)
        {
             // Replaces the empty list made by this(false). Types for which the factory returns
             // null are skipped, so {1, 2} adds at most two devices.
             _devices = new List<ColorControlDevice>(DeviceTypes.Length);
             for (int i=0;i<DeviceTypes.Length;i++) {
                 ColorControlDevice d = getColorControlDevice((DeviceType)DeviceTypes[i], "", "");
                 if (d != null)
                     _devices.Add(d);
             }
        }
        public ColorControlDevicesCollection(String deviceTypeCommaSeparated)
            : this(false)
        {
            // Resets the counts and the list a second time after this(false); names that
            // Enum.TryParse cannot parse are skipped without error.
            LoadDeviceTypeCnt();
            DeviceType dt;
            foreach (String deviceTypeName in deviceTypeCommaSeparated.Split(','))
            { if (Enum.TryParse<DeviceType>(deviceTypeName, out dt))
                { ColorControlDevice d = getColorControlDevice(dt, "", "");
                  if (d != null)
                      _devices.Add(d);
                }
            }
        }

        private void LoadDeviceTypeCnt()
        {
            int typeCnt = Enum.GetNames(typeof(DeviceType)).Length;
            cntDeviceType = new Dictionary<DeviceType, int>(typeCnt);
            // Keys come from casting 0 to count-1, so they match the enum's members only when its
            // values run contiguously from 0.
            for (int i = 0; i < typeCnt; i++)
                cntDeviceType.Add((DeviceType)i, 0);

            // Placeholder list; CreateAll or the array constructor replace it.
            _devices = new List<ColorControlDevice>(1);
        }

        private void CreateCCDTable()
        { DataTable d = new DataTable("ColorControlDevices");
            d.Columns.Add("Type");d.Columns.Add("Name"); d.Columns.Add("Parameter");
            foreach (ColorControlDevice cc in _devices)
                if (cc != null){
                    // Discover runs before Name and ConnectParameter are read, so each row holds
                    // the discovered values; Type is stored as the enum's int value.
                    cc.Discover();
                    d.Rows.Add((int)cc.DeviceInfo.deviceType, cc.Name, cc.ConnectParameter);
                }
            _ds = new DataSet("ColorControlDevices");
            _ds.Tables.Add(d);
        }

        private void CreateAll()
        {
            int typeCnt = Enum.GetNames(typeof(DeviceType)).Length;

            _devices = new List<ColorControlDevice>(typeCnt);
            // Starts at 1, so the enum value 0 is never created, and values without a case add
            // nothing.
            for (int i=1;i<typeCnt;i++)
            { try
                { DeviceType t = (DeviceType)i;
                  switch (t)
                  { 
                    case DeviceType.PELRALIN_USB_STICK:
                         _devices.Add(new ZenriRa());
                         break;
                    case DeviceType.LUNATONE_DALI_MOUSE:
                         _devices.Add(new LTLunatone());
                         break;
                    case DeviceType.NEOLINK_UDP:
                         // Network devices reuse the address returned by each class's getLastIP;
                         // the serial devices below use getLastCom with their class name.
                         System.Net.IPAddress lan = NeoLink.getLastIP();
                         _devices.Add(new NeoLink(lan));
                         break;
                    case DeviceType.DMX_UDP:
                         System.Net.IPAddress dmx = LTDMX.getLastIP();
                         _devices.Add(new LTDMX(dmx));
                         break;
                    case DeviceType.DMX_FTDI:
                         _devices.Add(new LTDMX("does not matter"));
                         break;
                    case DeviceType.TEXTFILE_LOGGER:
                        _devices.Add(new ColorLogger());
                        break;
                    case DeviceType.PILEDCALIBRATION_SERIAL:
                         _devices.Add(new RALTETRACalibration(RALTETRACalibration.getLastCom("RALTETRACalibration")));   
                         break;
                    case DeviceType.PIF_SERIAL:
                        _devices.Add(new RALTETRAInterface(RALTETRAInterface.getLastCom("RALTETRAInterface")));
                        break;
                  }
                       
                  // Resets the count for every index tried, whether or not a device was added.
                  cntDeviceType[(DeviceType)i] = 0;
                } catch {}
            }
        }

        /// <summary>
        /// Returns null when a device cannot be made. Comport is read only by the serial types and
        /// IP only by the UDP types.
        /// </summary>
        public static ColorControlDevice getColorControlDevice(DeviceType typ, String Comport, String IP) 
        { ColorControlDevice d = null;
          List<USBClass.DeviceProperties> list = new List<USBClass.DeviceProperties>();
          switch (typ)
          {
              case DeviceType.PELRALIN_USB_STICK:
                // USB types are created only if GetUSBDevice finds a device with the given VID and
                // PID; otherwise d stays null.
                if (USBClass.GetUSBDevice(Pelralin.PelralinDLL.VID, Pelralin.PelralinDLL.PID, ref list, false))
                    d = new ZenriRa();
                break;
              case DeviceType.LUNATONE_DALI_MOUSE:
                if (USBClass.GetUSBDevice(6069, 32, ref list, false))
                    d = new LTLunatone();
                break;
              case DeviceType.NEOLINK_UDP:
                System.Net.IPAddress lan;
                // NeoLink needs a parseable IP, while DMX_UDP falls back to getLastIP. With the
                // empty IP the constructors pass, NEOLINK_UDP yields null and is skipped, but
                // DMX_UDP still gets a device.
                if (System.Net.IPAddress.TryParse(IP, out lan))
                    d = new NeoLink(lan);
                break;
              case DeviceType.DMX_UDP:
                System.Net.IPAddress dmx;
                d = new LTDMX(System.Net.IPAddress.TryParse(IP, out dmx) ? dmx : LTDMX.getLastIP());
                break;
              case DeviceType.DMX_FTDI:
                d = new LTDMX("does not matter");
                break;
              case DeviceType.TEXTFILE_LOGGER:
                d = new ColorLogger();
                break;
              case DeviceType.PILEDCALIBRATION_SERIAL:
                // The port string is passed on unchecked; both selecting constructors pass an
                // empty string.
                d = new RALTETRACalibration(Comport); 
                break;
              case DeviceType.PIF_SERIAL:
                d = new RALTETRAInterface(Comport);
                break;
              default:
                d = null;
                break;
          }
            return d;
        }

        public void Discover()
        {
            // Runs Discover on each device in list order.
            foreach (ColorControlDevice device in _devices)
                device.Discover();
        }

        #region IEnumerable implementation
        public IEnumerator<ColorControlDevice> GetEnumerator()
        {
            return _devices.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion

        #region IDisposable implementation
        public void Dispose()
        {
            Dispose(true); 
            // Cleanup already ran, so no finalizer call is needed.
            GC.SuppressFinalize(this);
        }

        // Flag: Has Dispose already been called?
        bool _disposed = false;

        // Protected implementation of Dispose pattern.
        virtual protected void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls harmless.
            if (_disposed)
                return; 

            // Only the DataSet is released here; the devices in the list are not disposed by this
            // method.
            if (disposing) {
                if (_ds != null)
                {
                    _ds.Dispose();
                }
            }

            _disposed = true;
        }
        #endregion
    }
}
