/*
 * Drives networked lights from one observable object that user-interface bindings, hotkeys, the
 * mouse wheel, a Sphero controller, a daytime colour-temperature cycle and a sequence player all
 * write into. Init reads settings and brings up each part in a fixed order. InitHotKeys must
 * precede the scene and sequence hotkeys, because it sets _useHotKeys. InitDaytimeCycle must
 * precede InitCCD, because InitCCD reads the cycle's CCT. InitCCD must precede InitSequencePlayer,
 * because the player is built with the device. The cct, brightness, xy, x, y, rgb and r/g/b
 * setters all funnel into SendValue, which writes one value per selected group ID to the device.
 * The fields _cct, _xy, _duv, _brightness and _rgb are the state shared between these setters, the
 * cycle callback and the scene callbacks. Dispose saves the group selection while the device is
 * still connected, then releases devices and hooks and saves the settings.
 */
using System;
using System.Windows;
using BelvaBex;
using DynamicExpresso;
using Hardcodet.Wpf.TaskbarNotification;
using System.IO;
using SpheroRAW;
using System.Windows.Input;
using Evvarix.Helpers;

using System.Text;
using System.Reflection;
using System.Linq;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Net;
using UnManaged;
using System.Net.Sockets;
using MvvmFoundation.Wpf;
using SyreTra;
using System.Runtime.InteropServices.ComTypes;
using System.Diagnostics;
using System.Security.Policy;
using System.Xml.Serialization;
using System.Collections.ObjectModel;
using System.Collections;
using System.Windows.Shapes;
using System.Collections.Specialized;
namespace Evvarix
{
    public class SyreTra : ObservableObject, IDisposable
    {
        /// <summary>
        /// Created by InitVersionUpdate; isNewVersionAvailable reads its flag, and its event raises
        /// that property's change notification.
        /// </summary>
        public VersionHelper versionHelper { get; private set; }
        /// <summary>
        /// Read from MonitorCCTfollowsDaylight in InitCCD; when true, every CCT from the cycle is
        /// also applied to the monitor at brightness 255.
        /// </summary>
        public bool followMonitor { get; set; }

        public CompanyType Company { get; private set; }
        public DaytimeCCT DTCycle
        {
            get { return _dtCycle; }
        }

        /// <summary>
        /// Reads true while the cycle runs in either real-time or time-lapse mode. Enabling it
        /// pushes the cycle's current CCT to the lights at once instead of waiting for the cycle's
        /// own callback.
        /// </summary>
        public bool IsDTCycleEnabled
        {
            get
            {
                return _dtCycle.IsEnabled || _dtCycle.IsTimeLapse;
            }
            set
            {
                // The comparison goes through the getter, so assigning the current state sends
                // nothing; the notification below is still raised.
                if (value != IsDTCycleEnabled)
                {
                    if (value)
                    {
                        // Time-lapse mode is started with the current time as its starting point.
                        if (IsTimeLapseEnabled)
                        {                            
                            _dtCycle.Enable(true, true, DateTime.Now);
                        }
                        else
                        {
                            // The device's IsFirstScene flag is set before a real-time start;
                            // NewCCTfromCTCycle sets it back to false at its end, so the true
                            // value lasts for one push.
                            if (_ccd != null)
                                (_ccd as IColorControl).IsFirstScene = true;
                            _dtCycle.Enable(true);
                        }
                        // DaySpecialEvent.NONE is passed so the push is not skipped the way a NOON
                        // event would be.
                        int actCCT = _dtCycle.getCCT();
                        NewCCTfromCTCycle(null, actCCT, DateTime.Now, DaySpecialEvent.NONE);
                    }
                    else
                    {
                        _dtCycle.Enable(false);
                    }
                }
                RaisePropertyChanged("IsDTCycleEnabled");
            }
        }

        private bool _isTimeLapseEnabled = false;
        public bool IsTimeLapseEnabled
        {
            get { return _isTimeLapseEnabled; }
            set { _isTimeLapseEnabled = value;
                // Setting this also switches the daytime cycle, and IsDTCycleEnabled reads this
                // flag to choose time-lapse or real-time mode, so the field must be assigned
                // first. A running real-time cycle is stopped so that it moves to time lapse.
                if (value && !_dtCycle.IsTimeLapse)
                    _dtCycle.Enable(false);
                // Clearing time lapse therefore also switches the whole cycle off, because the
                // same value goes to IsDTCycleEnabled.
                IsDTCycleEnabled = value;
            }
        }
        /// <summary>
        /// When true, each CCT from the cycle is followed by a separate direct and indirect send in
        /// SendDirectIndirect.
        /// </summary>
        public bool IsDirectIndirectEnabled { get; private set; }

        /// <summary>
        /// Created in InitCCD and filled by GetGroups. Every SendValue call without an explicit
        /// group list writes to each ID in this collection, in order.
        /// </summary>
        public ObservableCollection<int> groupids { get; private set; }
        /// <summary>
        /// Null when there is no device. Otherwise it is a deferred query over the device's groups,
        /// evaluated anew on each enumeration, so it always reflects the current groupids. Its
        /// order follows the device's group collection, not the selection.
        /// </summary>
        public IEnumerable<Group> SelectedGroups
        {
            get { 
                if(_ccd != null)
                {
                    return (_ccd as ColorControlDeviceGroups).Groups.Values.Where(g => { return groupids.Contains(g.ID); });
                }
                return null;
            }
        }

        /// <summary>
        /// CIE x at index 0 and y at index 1. The cct, x and y setters change it in place; the xy
        /// setter replaces the array with the caller's.
        /// </summary>
        private float[] _xy = new float[2];
        /// <summary>
        /// Red, green and blue components, mirrored from the rgb setter and from scene settings.
        /// </summary>
        private byte[] _rgb = new byte[3];

        /// <summary>
        /// Only the logger is set here. groupids, the cycle and the player are created in Init, so
        /// Init must run before those members are used.
        /// </summary>
        public SyreTra()
        {
            _log = Logger.GetInstance();
            IsInitialized = false;
        }
        public void Init()
        {
            try
            {
                // Order matters here; see the overview. A throw in any step skips every later step
                // and goes to the catch below.
                InitCompany();
                InitVersionUpdate();
                InitHotKeys();
                InitMouseHookup();
                InitDaytimeCycle();
                InitCCD();
                InitSequencePlayer();
                InitSceneHotKeys();
                InitSequenceHotKeys();
                InitSphero();
                InitUDPClient();
                IsInitialized = true;
                _lightsChanged = false;
                // The player's parse error is raised only after all other steps have run, so a bad
                // sequence file still leaves a working device and cycle.
                if (_sequencePlayerParseException != null)
                    throw(_sequencePlayerParseException);
            }
            catch (Exception ex)
            {
                // IsInitialized means Init has finished, not that it succeeded. Failures surface
                // through the log and through ErrorText, whose setter shows a message box.
                IsInitialized = true;
                _log.Error(ex.Message);
                this.ErrorText = ex.Message;
            }
        }
        /// <summary>
        /// Produces a one-line state summary. For example, groups 1 and 3, mode CCT, brightness
        /// 255, cct 4000 and _xy {0.3127, 0.329} give "g:1,3 --&gt; m:CCT b:255 cct:4000
        /// xy:0.313/0.329 rgb:0 / 0 / 0".
        /// </summary>
        public override string ToString()
        {
            return string.Format("g:{0} --> m:{1} b:{2} cct:{3} xy:{4:0.000}/{5:0.000} rgb:{6} / {7} / {8}",
                string.Join(",", groupids.ToArray()),
                this.mode,
                _brightness,
                _cct,
                _xy[0],
                _xy[1],
                _rgb[0],
                _rgb[1],
                _rgb[2]
                );
        }
        private void InitCompany()
        {
            CompanyType ct;
            string cts = Settings.GetInstance().Read("SyreTra", "Company", "Evvarix");
            // An unknown company name in the settings falls back to Evvarix.
            if(!Enum.TryParse(cts, out ct))
            {
                ct = CompanyType.Evvarix;
            }
            Company = ct;
            _log.Debug($"Company:{(ct).ToString()}");
        }
        /// <summary>
        /// Creates the cycle, subscribes NewCCTfromCTCycle to it, and enables it per settings,
        /// which default to enabled. _ccd is still null here, so the immediate push in the
        /// IsDTCycleEnabled setter returns early. InitCCD sends the first cycle CCT itself.
        /// </summary>
        private void InitDaytimeCycle()
        {
            _log.Debug("InitDaytimeCycle");
            Settings s = Settings.GetInstance(true);
            _dtCycle = new DaytimeCCT();
            _dtCycle.OnNewCCT = new DaytimeCycleNewCCTEventHandler(NewCCTfromCTCycle);
            _lastSend = DateTime.Now;

            IsDTCycleEnabled = s.Read("DaytimeCycle", "DaytimeCycleEnabledOnStartup", true);

            IsDirectIndirectEnabled = s.Read("DaytimeCycle", "DirectIndirectEnabled", false);

            bool standardcycle = s.Read("DaytimeCycle", "StandardCycleEnabled", false);
            // The default of -1000 lies outside the valid latitude range, so a missing Location
            // entry keeps the cycle's default algorithm.
            double lat = s.Read("Location", "Latitude",-1000.0);

            _useFadetimeFlagsForSequences = s.Read("SyreTra", "UseFadetimeFlagsForSequences", false);

            // The sun-height algorithm is used only when the standard cycle is off and the
            // latitude is strictly between -90 and 90. For example, 48.1 switches it on, while
            // 90.0 or the -1000 default leaves the algorithm unchanged.
            if (!standardcycle && lat > -90.0 && lat < 90.0)
            {
                _dtCycle.latitude = lat;
                _dtCycle.algorithm = DTAlgorithm.SUNHEIGHT;
            }
            
        }
        private DaytimeCCT _dtCycle;
        /// <summary>
        /// Null when no device was found or configured; every sending path checks it first.
        /// </summary>
        private ColorControlDevice _ccd;     
        /// <summary>
        /// Picks the device, either by discovery when ColorControl is empty or by name from
        /// settings. It then connects, restores the saved groups, sends a starting CCT and
        /// subscribes to the device's events. Everything after the null check depends on a device
        /// object existing, and the group and event steps also require a live connection.
        /// </summary>
        private void InitCCD()
        {
            _log.Debug("InitCCD");
            
            // Stays as the text of IPAddress.None only when no device is found. Discovery replaces
            // it with the device's own address, and the named path replaces it with the configured
            // IPAddress, which defaults to empty.
            string ipaddress = IPAddress.None.ToString();
            // The collection is created here, so groupids is null until InitCCD has run.
            groupids = new ObservableCollection<int>();
            groupids.CollectionChanged += OnGroupIdsChanged;
            Settings s = Settings.GetInstance(true);
            string colorcontrol = s.Read<string>("SyreTra", "ColorControl", "");
            // Defaults to 200 ms. _fadetime is the copy that SendValue uses, cast to ushort, so
            // only 0–65535 passes unchanged.
            _stdfadetime = s.Read<int>("SyreTra", "FadeTimeMilliSeconds", 200);

            _fadetime = _stdfadetime;
            _isAutostart = s.Read<bool>("SyreTra", "Autostart", false);
            followMonitor = s.Read<bool>("DaytimeCycle", "MonitorCCTfollowsDaylight", false);
            _isAudioEnabled = s.Read<bool>("SyreTra", "EnableAudio", false);
            

            // The setter path only creates the link when it is missing. It also writes the
            // Autostart setting and flushes settings.
            if (_isAutostart)
                setAutostartLink(true);

            if (colorcontrol.Length == 0)
            {
                _log.Debug("Discovering Device...");
                if (DiscoverDevice())
                    ipaddress = _ccd.DeviceInfo.ipAddress.ToString();
            }
            else
            {
                _log.Debug("Device from INI");
                DeviceType dt;
                // The ColorControl value must parse as a DeviceType, and the same text names the
                // settings section holding Comport and IPAddress. An unparsable name leaves _ccd
                // null.
                if (Enum.TryParse(colorcontrol, out dt))
                {
                    string comport = s.Read(colorcontrol, "Comport", "");
                    ipaddress = s.Read(colorcontrol, "IPAddress", "");
                    _ccd = ColorControlDevicesCollection.getColorControlDevice(dt, comport, ipaddress);  
                }
            }

            if (_ccd != null)
            {
                _log.Debug("ccd NOT null");
                
                // Only a missing native library is caught here: it is logged, shown, and then
                // isInitialized decides whether to connect. Any other exception leaves InitCCD and
                // reaches Init's handler.
                try
                {  
                    _ccd.Initialize(ipaddress);
                }
                catch (System.DllNotFoundException dllex)
                {
                    _log.Error(dllex.Message);
                    MessageBox.Show(dllex.Message);
                }

                if(_ccd.isInitialized)
                    _ccd.Connect(0);

                // Full brightness and black RGB are assumed locally; nothing is sent for them.
                _brightness = 255;
                this._rgb = new byte[3];
                // Groups are restored only on a live connection. SaveCurrentGroup applies the same
                // condition, so an unrestored selection is never written back empty.
                if (_ccd.isConnected)
                {
                    GetGroups(s.Read<string>("SyreTra", "Group", ""));


                    if (IsDTCycleEnabled)
                    {
                        // Second cct-setting to enforce 1st scene settings
                        (_ccd as BelvaBex.IColorControl).IsFirstScene = true;                        
                        // The cct setter sends to the groups just restored: CCT mode when the
                        // value lies within 2500–7000 K, XY mode otherwise.
                        cct = _dtCycle.getCCT();
                        if (followMonitor)
                        {                            
                            MyMonitor.SetCCTBrightness(_cct, 255);
                        }                        
                    }
                    else
                    {                        
                        // Without the cycle the lights start at a fixed 4000 K, which is inside
                        // the CCT-mode range.
                        cct = 4000;                        
                    }
                    (_ccd as BelvaBex.ColorControlDeviceGroups).OnPermitJoin += this.PermitJoin;
                    (_ccd as BelvaBex.ColorControlDeviceGroups).OnNewData += this.NewDataAvailable;
                    (_ccd as BelvaBex.ColorControlDeviceGroups).OnDeviceAnnounced += this.DeviceAnnounced;
                    (_ccd as BelvaBex.ColorControlDeviceGroups).OnDeviceLeave += this.DeviceLeave;

                }
            }
            else
            {
                _log.Debug("ccd is null");
            }
        }

        /// <summary>
        /// Only additions raise the groupids notification; removals and clears do not.
        /// </summary>
        private void OnGroupIdsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if(e.Action == NotifyCollectionChangedAction.Add)
                this.RaisePropertyChanged(nameof(groupids));

		}
        /// <summary>
        /// Splits on commas and keeps IDs that parse as ushort and exist in the device's Groups.
        /// For example, "3,7,99," with groups 3 and 7 on the device adds 3 and 7; 99 is unknown and
        /// the trailing empty piece fails to parse.
        /// </summary>
        private void GetGroups(string fromIni)
        {
            string[] gsplit = fromIni.Split(new char[] { ',' });
            foreach (string gid in gsplit)
            {
                ushort i;
                if (ushort.TryParse(gid, out i))
                {
                    if ((_ccd as BelvaBex.ColorControlDeviceGroups).Groups.ContainsKey(i))
                        groupids.Add(i);
                }
            }
        }
        /// <summary>
        /// Tries Pelralin, then UDP, and keeps the first whose Discover returns OK. If
        /// none answers, _ccd is null and the result is false.
        /// </summary>
        public bool DiscoverDevice()
        {
            // d is the result, while found only ends the loop once the device list is exhausted.
            bool d = false;
            bool found = false;
            
            int i = 0;
            ColorControlDevice ccd = null;
            try
            {
                while (!found)
                {
                    // After case 1 the default ends the loop; ccd still holds the UDP device then,
                    // so its Discover runs a second time before the loop exits.
                    switch (i++)
                    {
                        case 0: 
                            {
                                ccd = ColorControlDevicesCollection.getColorControlDevice(DeviceType.PELRALIN_USB_STICK, "", "");
                                break;
                            }
                        case 1:
                            {
                                ccd = ColorControlDevicesCollection.getColorControlDevice(DeviceType.NEOLINK_UDP, "", IPAddress.None.ToString());
                                break;
                            }
                        default: found = true;
                            break;
                    }
                    if (ccd != null)
                    {
                        if (ccd.Discover() == DeviceDiscoverResult.FOUND)
                        {
                            this._ccd = ccd;
                            d = true;
                            break;
                        }
                        else
                        {
                            // _ccd is cleared on every miss, so it keeps a device only when
                            // Discover reported FOUND.
                            this._ccd = null;
                        }
                    }
                }
            }
            catch(DllNotFoundException dlle)
            {
                // A missing native library ends the search, and the method returns false.
                _log.Error(dlle.Message);
            }
            return d;
        }
        /// <summary>
        /// Adds deltaB and clamps to 0–255, then sends through the brightness setter. For example,
        /// 240 + 25.5 = 265.5 becomes 255; 10 − 25.5 becomes 0; 100 + 25.5 = 125.5 truncates to
        /// 125. The field is written before the send, so it keeps the new value even if no device
        /// is connected.
        /// </summary>
        private void UpdateBrightness(float deltaB)
        {
            var f = _brightness + deltaB;
            if (f < 0.0f)
                _brightness = 0;
            else
            if (f > 255.0f)
                _brightness = 255;
            else
                _brightness = (byte)f;
            brightness = _brightness;
        }
        /// <summary>
        /// Adds deltaCCT to the current cct and clamps to MIN_CCT–MAX_CCT. For example, 6950 + 100
        /// becomes 7000 and 2550 − 100 becomes 2500. The result is always in range, so the cct
        /// setter sends it in CCT mode.
        /// </summary>
        private void UpdateCCT(int deltaCCT)
        {
            int f = (cct + deltaCCT);
            if (f < MIN_CCT)
                _cct = MIN_CCT;
            else
            if (f > MAX_CCT)
                _cct = MAX_CCT;
            else
                _cct = f;

            cct = _cct;
        }

        /// <summary>
        /// Callback from the daytime cycle, also called directly when the cycle is enabled.
        /// </summary>
        private void NewCCTfromCTCycle(object sender, int NewCCT, DateTime ActualTime, DaySpecialEvent DayEvent)
        {
            // A NOON event sends nothing and only refreshes notifications and the first-scene flag
            // below.
            if (DayEvent != DaySpecialEvent.NOON)
            {
                // 0 special case for pelralin devices for CT cyclus -> different EndPoint 11 is assigned
                if (_ccd == null)
                    return;
                // Pelralin devices take the cycle CCT on endpoint 0x0b and bypass the cct setter.
                if (_ccd is ZenriRa)
                {
                    IList<int> groups = new System.Collections.Generic.List<int>(1);
                    _cct = NewCCT;
                    _duv = 0.0;

                    CIECoords xy = Photometric.CCT2xy(_cct);
                    _xy[0] = (float)xy.x;
                    _xy[1] = (float)xy.y;
                
                    foreach (int id in groupids)
                    {
                        if (id == ZenriRa.BroadcastAddress)
                            groups.Add(id);
                        else
                            groups.Add(id + ZenriRa.GROUPID_STD_OFFSET);
                    }
                    // Sent in CCT mode on the standard endpoint. _cct, _duv and _xy are updated
                    // here by hand because the cct setter is not used on this path.
                    SendValue(new float[] { NewCCT }, groupids, RALTETRAMode.CCT, ZenriRa.ZIGBEE_STANDARD_ENDPOINT);
                }
                else
                {
                    cct = NewCCT;
                }
                // Both branches have set _cct to NewCCT by now, so the monitor follows the same
                // value as the lights.
                if (followMonitor)
                {                    
                    MyMonitor.SetCCTBrightness(cct, 255);
                }
                // The direct and indirect pair goes out after the main CCT send.
                if (IsDirectIndirectEnabled)
                {
                    SendDirectIndirect(ActualTime, NewCCT);
                }
                    
            }

            // Raised for every event, NOON included, so bindings refresh even when nothing was
            // sent.
            RaisePropertyChanged("cct");
            RaisePropertyChanged("duv");            
            RaisePropertyChanged("x");
            RaisePropertyChanged("y");
            // Reset after every callback. The true value set by InitCCD or by the IsDTCycleEnabled
            // setter therefore applies only until the first callback finishes.
            if (_ccd != null)
                (_ccd as BelvaBex.IColorControl).IsFirstScene = false;
        }
        /// <summary>
        /// Takes the cycle's current direct CCT (index 0) and indirect CCT (index 1) and converts
        /// each to xy. On Pelralin devices it sends them in XY mode to the down and up endpoints.
        /// Group IDs are shifted by the matching offset, while the broadcast address passes
        /// unchanged; group 5 becomes 5 + GROUPID_DOWN_OFFSET for the direct light. Other device
        /// types receive nothing.
        /// </summary>
        private void SendDirectIndirect(DateTime actDT, int directCCT)
        {
            if (_ccd == null)
                return;
            if (!_ccd.isConnected)
                return;
            int[] dicct = new int[2];
            double[] suncol = new double[2];
            _dtCycle.getDirectIndirect(ref dicct, ref suncol);
            IList<int> groups = new System.Collections.Generic.List<int>(1);
            CIECoords xy = Photometric.CCT2xy(dicct[0]);   // from DIcct,Suncol = direct
            
            if (_ccd is BelvaBex.ZenriRa)
            {
                foreach (int id in groupids)
                {
                    if (id == ZenriRa.BroadcastAddress)
                        groups.Add(id);
                    else
                        groups.Add(id + ZenriRa.GROUPID_DOWN_OFFSET);        // direct mode

                }
                SendValue(new float[] { (float)xy.x, (float)xy.y }, groups, RALTETRAMode.XY, ZenriRa.ZIGBEE_DOWN_ENDPOINT); // 0x0c, direct light
            }
            xy = Photometric.CCT2xy(dicct[1]); // indirect
            if (_ccd is BelvaBex.ZenriRa)
            {
                // The list is reused, so it is emptied before the indirect IDs are added.
                groups.Clear();
                foreach (int id in groupids)
                {
                    if (id == ZenriRa.BroadcastAddress)
                        groups.Add(id);
                    else
                        groups.Add(id + ZenriRa.GROUPID_UP_OFFSET);

                }                
                SendValue(new float[] { (float)xy.x, (float)xy.y }, groups, RALTETRAMode.XY, ZenriRa.ZIGBEE_UP_ENDPOINT); // 0x0e, indirect light

            }
        }

        const int GROUP_DIRECT = 899;
        const int GROUP_INDIRECT = 999;

        /// <summary>
        /// Hotkeys and the mouse wheel move CCT by 100 K per step. Brightness moves by 25.5, a
        /// tenth of the 0–255 range, so ten steps cover it.
        /// </summary>
        public const int CCT_STEP = 100;
        public const float BRIGHTNESS_STEP = 25.5f;

        /// <summary>
        /// Wraps a single value in a three-element array whose other two elements are zero. The cct
        /// and brightness setters use this overload.
        /// </summary>
        public bool SendValue(float val, RALTETRAMode mode)
        {
            float[] f = new float[3];
            f[0] = val;
            return this.SendValue(f, mode);
        }
        /// <summary>
        /// Sends to the current groupids on the default endpoint 0.
        /// </summary>
        public bool SendValue(float[] val, RALTETRAMode _mode)
        {
            return SendValue(val, groupids, _mode);
        }

        /// <summary>
        /// Recomputed per group inside SendValue: GROUP normally, BROADCAST for the device's
        /// broadcast address.
        /// </summary>
        private DestinationMode _destMode;
        private DateTime _lastSend;

        /// <summary>
        /// Returns false only when there is no device or no connection; otherwise it returns true
        /// whatever each per-group call did. val must hold one value for BRIGHTNESS and CCT, two
        /// for XY and three for RGB. For example, {4000} in CCT mode with groups {1, 2} calls
        /// setCCT twice.
        /// </summary>
        public bool SendValue(float[] val, ICollection<int> lclGroups, RALTETRAMode _mode, byte EndPoint = 0x00)

        {
            if (_ccd == null)
                return false;
            if (!_ccd.isConnected)
                return false;

            // The public mode records the last mode sent; scene settings also overwrite it.
            this.mode = _mode;
            byte[] rgb;

            // With the cycle off, the first-scene flag is cleared to null, so manual sends carry
            // no first-scene marking.
            if (!IsDTCycleEnabled)
                (_ccd as IColorControl).IsFirstScene = null;
            

            foreach (int group in lclGroups)
            {

                // IDs outside 0–65535, such as -1, are skipped without error.
                if (group >= 0 && group <= ushort.MaxValue)
                {
                     
                    _destMode = DestinationMode.GROUP;
                    
                    if (group == _ccd.Broadcast_Address)
                    {
                        _destMode = DestinationMode.BROADCAST;
                    }
                    
                    switch (mode)
                    {
                        // val[0] is cast to byte, so a brightness of 125.0f is sent as 125.
                        case RALTETRAMode.BRIGHTNESS:
                            (_ccd as IColorControl).setBrightness((uint)group, (byte)val[0], (ushort)_fadetime, _destMode);
                            break;
                        case RALTETRAMode.CCT:
                            // EndPoint 0 is the default for normal sends; only a nonzero endpoint
                            // on a Pelralin device uses the endpoint-specific call.
                            if (_ccd is ZenriRa && EndPoint > 0)
                                (_ccd as ZenriRa).setCCT((uint)group, val[0], (ushort)_fadetime, _destMode, EndPoint);
                            else
                                (_ccd as IColorControl).setCCT((uint)group, val[0], (ushort)_fadetime, _destMode);
                            break;
                        case RALTETRAMode.RGB:
                            rgb = new byte[] { (byte)val[0], (byte)val[1], (byte)val[2] };
                            (_ccd as IColorControl).setRGB((uint)group, rgb, (ushort)_fadetime, _destMode);
                            break;
                        case RALTETRAMode.XY:
                            CIECoords cie = new CIECoords(val[0], val[1]);
                            if (_ccd is ZenriRa && EndPoint > 0)
                                (_ccd as ZenriRa).setXy((uint)group, cie, (ushort)_fadetime, _destMode, EndPoint);
                            else
                                (_ccd as IColorControl).setXy((uint)group, cie, (ushort)_fadetime, _destMode);
                            break;
                        // Any other mode, such as CCT_BRIGHTNESS, sends nothing but still counts
                        // as success.
                        default:
                            break;

                    }
                }
            }
            _lastSend = DateTime.Now;
            return true;
        }
        /// <summary>
        /// Writes the selected group IDs, each followed by a comma, so the list ends with a comma
        /// that GetGroups drops on load. Like GetGroups it needs a connected device, so a saved
        /// selection that was never restored is not overwritten.
        /// </summary>
        private void SaveCurrentGroup()
        {
            if (_ccd != null && _ccd.isConnected)
            {
                Settings s = Settings.GetInstance();
                StringBuilder sb = new StringBuilder(100);
                foreach (Group g in SelectedGroups)
                {
                    sb.Append(g.ID + ",");
                }
                s.Write<string>("SyreTra", "Group", sb.ToString());
            }
        }

        /// <summary>
        /// Works only for devices implementing IScene. Each selected group stores the scene, and
        /// the broadcast address uses broadcast mode. sceneid is cast to byte, so only 0–255 pass
        /// unchanged.
        /// </summary>
        public void StoreCurrentSettingAsScene(int sceneid)
        {
            if (_ccd is IScene)
            {
                foreach (Group g in SelectedGroups)
                {
                    if (g.ID == _ccd.Broadcast_Address)
                    {
                        (_ccd as IScene).StoreScene(g.ID, 0, (byte)sceneid, DestinationMode.BROADCAST);
                    }
                    else
                    {
                        (_ccd as IScene).StoreScene(g.ID, 0, (byte)sceneid, DestinationMode.GROUP);
                    }
                }
            }
        }
        /// <summary>
        /// Mirrors StoreCurrentSettingAsScene but recalls the scene, with the same byte range for
        /// sceneid.
        /// </summary>
        public void RecallScene(int sceneid)
        {
            if (_ccd is IScene)
            {
                foreach (Group g in SelectedGroups)
                {
                    if (g.ID == _ccd.Broadcast_Address)
                    {
                        (_ccd as IScene).RecallScene(g.ID, 0, (byte)sceneid, DestinationMode.BROADCAST);
                    }
                    else
                    {
                        (_ccd as IScene).RecallScene(g.ID, 0, (byte)sceneid, DestinationMode.GROUP);
                    }
                }
            }
        }

        /// <summary>
        /// Setting it always updates _cct, resets duv to 0 and recomputes _xy from the CCT. It
        /// sends CCT mode for 2500–7000 K and XY mode otherwise; 2000 K, for example, goes out as
        /// the xy from CCT2xy(2000). Fields and notifications change even when no device is
        /// connected.
        /// </summary>
        public int cct
        {
            get
            {
                return _cct;
            }

            set
            {
                _cct = value;

                this._duv = 0.0;
                CIECoords xy = Photometric.CCT2xy(_cct);
                _xy[0] = (float)xy.x;
                _xy[1] = (float)xy.y;
                if (value >= MIN_CCT && value <= MAX_CCT)
                {
                    SendValue(value, RALTETRAMode.CCT);
                } 
                else
                {
                    this.SendValue(_xy, RALTETRAMode.XY);
                }


                RaisePropertyChanged("x");
                RaisePropertyChanged("y");
                RaisePropertyChanged("duv");
                RaisePropertyChanged("cct");
            }
        }

        /// <summary>
        /// Unlike cct, the field and the notification change only when the send succeeds.
        /// </summary>
        public byte brightness
        {
            get
            {
                return _brightness;
            }

            set
            {
                if (this.SendValue(value, RALTETRAMode.BRIGHTNESS))
                {
                    _brightness = value;
                    RaisePropertyChanged("brightness");
                }
                
            }
        }

        /// <summary>
        /// Both coordinates must lie within 0–1, and the array needs at least two elements. On a
        /// successful send the caller's array becomes _xy, and CCT and duv are recalculated from
        /// it.
        /// </summary>
        public float[] xy
        {
            set
            {
                if (value[0] >= 0.0f && value[0] <= 1.0f && value[1] >= 0.0f && value[1] <= 1.0f)
                {
                    if(SendValue(value, RALTETRAMode.XY))
                    {
                        _xy = value;
                        RaisePropertyChanged("x");
                        RaisePropertyChanged("y");
                        CalcCCTDuv();
                    }

                }
            }

            get
            {
                return _xy;
            }
        }

        /// <summary>
        /// _xy[0] is written before sending, so without a device the new value stays stored but no
        /// notification or CCT recalculation follows.
        /// </summary>
        public float x
        {
            set
            {
                if(value >= 0.0f && value <= 1.0f)
                {
                    _xy[0] = value;
                    if(SendValue(_xy, RALTETRAMode.XY))
                    {
                        RaisePropertyChanged("x");
                        CalcCCTDuv();
                    }

                }

            }

            get { return _xy[0]; }
        }

        /// <summary>
        /// Same as x, for _xy[1].
        /// </summary>
        public float y
        {
            set
            {
                if (value >= 0.0f && value <= 1.0f)
                {
                    _xy[1] = value;
                    if(SendValue(_xy, RALTETRAMode.XY))
                    {
                        RaisePropertyChanged("y");
                        CalcCCTDuv();
                    }
                }
            }

            get { return _xy[1]; }
        }
        /// <summary>
        /// Set only by CalcCCTDuv; it is reset to 0 whenever cct is set or a cycle CCT is applied
        /// on a Pelralin device.
        /// </summary>
        public double duv
        {
            get { return _duv; }
        }
        /// <summary>
        /// Sends the three bytes as RGB. On success it keeps the caller's array and notifies r, g
        /// and b; brightness is left untouched.
        /// </summary>
        public byte[] rgb
        {
            set
            {
                float[] f = new float[3];
                f[0] = value[0];
                f[1] = value[1];
                f[2] = value[2];
                if(SendValue(f, RALTETRAMode.RGB))
                {
                    _rgb = value;
                    RaisePropertyChanged("r");
                    RaisePropertyChanged("g");
                    RaisePropertyChanged("b");
                }
 
                
            }
            get { return _rgb; }
        }
        
        /// <summary>
        /// Changes the component in place and then sends the whole array through rgb. Because rgb
        /// receives _rgb itself, the change stays stored even if the send fails.
        /// </summary>
        public byte r
        {
            set 
            {
                _rgb[0] = value;
                this.rgb = _rgb; 
            }
            get { return _rgb[0]; }
        }
        public byte g
        {
            set
            {
                _rgb[1] = value;
                this.rgb = _rgb;
            }
            get { return _rgb[1]; }
        }
        public byte b
        {
            set 
            {
                _rgb[2] = value;
                this.rgb = _rgb;
            }
            get { return _rgb[2]; }
        }
        /// <summary>
        /// Not range-checked; it is used by each following send and cast to ushort there.
        /// </summary>
        public int fadetime
        {
            set 
            {
                _fadetime = value;
                RaisePropertyChanged("fadetime");
            }
            get { return _fadetime; }
        }
        /// <summary>
        /// The configured default fade time from FadeTimeMilliSeconds, kept separate from the
        /// adjustable fadetime.
        /// </summary>
        public int stdfadetime
        {
            get { return _stdfadetime; }
        }

        public RALTETRAMode mode;
        private int _cct, _fadetime, _stdfadetime;
        private byte _brightness;
        private double _duv;
        private bool _isAutostart;
        private bool _isAudioEnabled;
        private string _errorText;
        public bool isConnected
        {
            get
            {
                if (_ccd != null && _ccd.isConnected)
                    return true;
                return false;
            }


        }
        /// <summary>
        /// The shortcut is created or deleted, and the setting persisted, before the field changes.
        /// Assigning the current value does nothing.
        /// </summary>
        public bool isAutostart
        {
            get { return _isAutostart; }
            set
            {
                if (value != _isAutostart)
                {
                    setAutostartLink(value);
                    _isAutostart = value;
                    RaisePropertyChanged("isAutostart");
                }
            }
        }

        public SequencePlayer Player
        {
            get { return _player; }
        }
        public Sequences Sequences
        {
            get { return _player.Sequences; }
        }

        /// <summary>
        /// The first running sequence, or null when none is running.
        /// </summary>
        public Sequence RunningSequence
        {
            get { return this._player.Sequences.ListRunning.FirstOrDefault(); }
        }
        
        public Scenes Scenes
        {
            get { return _player.Scenes; }
        }

        public bool useSphero { get; private set; }



        
 
        public bool isNewVersionAvailable {
            get { return versionHelper.isNewVersionAvailable; }
        }

        public ColorControlDevice AssignedColorControlDevice
        {
            get { return _ccd; }
        }
        /// <summary>
        /// Returns a new, empty DeviceInfo when there is no device, so callers never receive null.
        /// </summary>
        public DeviceInfo deviceInfo
        {
            get
            {
                if (_ccd != null)
                    return _ccd.DeviceInfo;
                return new DeviceInfo();
            }
        }
        /// <summary>
        /// False without a device; otherwise it reads the device's own flag, whose changes arrive
        /// through PermitJoin.
        /// </summary>
        public bool AssociationPermit
        {
            get
            {
                if (_ccd == null)
                    return false;
                return (_ccd as ColorControlDeviceGroups).AssociationPermit;
            }
        }
        /// <summary>
        /// Every assignment opens a modal error box and blocks until the user closes it.
        /// </summary>
        public string ErrorText
        {
            get { return _errorText; }
            set { 
                _errorText = value;
                MessageBox.Show(_errorText, "Error", MessageBoxButton.OK,MessageBoxImage.Error);        
            }
        }


        private Logger _log;

        /// <summary>
        /// Converts _xy back to CCT and duv using the 2° observer without sending anything. When
        /// the conversion yields NaN, cct becomes 0; otherwise it is truncated, so 4321.9 becomes
        /// 4321.
        /// </summary>
        private void CalcCCTDuv()
        {
            CCTDuv cdv =  Photometric.xy2CCTDuv(new CIECoords(_xy[0], _xy[1]),Observer.O2deg);
            if (double.IsNaN(cdv.CCT))
                _cct = 0;
            else
                _cct = (int)cdv.CCT;
            _duv = cdv.duv;
            RaisePropertyChanged("cct");
            RaisePropertyChanged("duv");
        }


        /// <summary>
        /// Manages a shortcut to the running assembly in the user's Startup folder. An existing
        /// shortcut is left as it is. In every case the Autostart setting is written and flushed.
        /// </summary>
        private void setAutostartLink(bool val)
        {
            string autostartlink = System.IO.Path.Combine(
                                            Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                                            "SyreTra.lnk"
                                            );

            _log.Debug(string.Format("setAutostartLink:{0}",val));
                                            
            if (val)
            {
                if(!File.Exists(autostartlink))
                {
                    IShellLink newShortcut = (IShellLink)new ShellLink();
                    string path = Assembly.GetExecutingAssembly().Location;
                    newShortcut.SetDescription("RALTETRA Client");
                    newShortcut.SetPath(path);
                    IPersistFile newFile = (IPersistFile)newShortcut;
                    newFile.Save(autostartlink, false);
                }
            }
            else
            {
                if (File.Exists(autostartlink))
                {
                    File.Delete(autostartlink);
                }
            }

            Settings s = Settings.GetInstance();
            s.Write<bool>("SyreTra", "Autostart", val);
            s.Flush();

        }

        /// <summary>
        /// Active only when UseHotKeys is set. Each key comes from its own setting string, and an
        /// empty or unparsable entry leaves that key null. An exception stops creation of the keys
        /// that follow and is only logged.
        /// </summary>
        private void InitHotKeys()
        {
            try
            {
                _log.Debug("InitHotKeys");
                Settings s = Settings.GetInstance();
                _useHotKeys = s.Read<bool>("SyreTra", "UseHotKeys", false);
                if (_useHotKeys)
                {
                    KeyModifier km;
                    Key k;
                    

                    if (HotKey.TryParse(s.Read<string>("SyreTra", "HotKey_BrightnessUp", ""), out km, out k))
                    {
                        _keyBrightnessUp = new HotKey(k, km, OnHotKeyHandler);
                    }
                    if (HotKey.TryParse(s.Read<string>("SyreTra", "HotKey_BrightnessDown", ""), out km, out k))
                    {
                        _keyBrightnessDown = new HotKey(k, km, OnHotKeyHandler);
                    }
                    if (HotKey.TryParse(s.Read<string>("SyreTra", "HotKey_CCTUp", ""), out km, out k))
                    {
                        _keyCCTUp = new HotKey(k, km, OnHotKeyHandler);
                    }
                    if (HotKey.TryParse(s.Read<string>("SyreTra", "HotKey_CCTDown", ""), out km, out k))
                    {
                        _keyCCTDown = new HotKey(k, km, OnHotKeyHandler);
                    }
                    if (HotKey.TryParse(s.Read<string>("SyreTra", "HotKey_PauseSequence", ""), out km, out k))
                    {
                        _keyPauseSequence = new HotKey(k, km, OnHotKeyHandler);
                    }
                    if (HotKey.TryParse(s.Read<string>("SyreTra", "HotKey_StopSequence", ""), out km, out k))
                    {
                        _keyStopSequence = new HotKey(k, km, OnHotKeyHandler);
                    }
                    if (HotKey.TryParse(s.Read<string>("SyreTra", "HotKey_SequenceLog", ""), out km, out k))
                    {
                        _keySequenceLog = new HotKey(k, km, OnHotKeyHandler);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }
        }
        
        /// <summary>
        /// Matches the pressed key by Id. The CCT keys do nothing while the cycle is enabled, so
        /// manual steps cannot fight the cycle. The pause key toggles: a running sequence pauses,
        /// any other restarts.
        /// </summary>
        private void OnHotKeyHandler(HotKey hotKey)
        {
            if (_keyBrightnessUp != null && _keyBrightnessUp.Id == hotKey.Id)
            {
                this.UpdateBrightness(SyreTra.BRIGHTNESS_STEP);
            }
            if (_keyBrightnessDown != null && _keyBrightnessDown.Id == hotKey.Id)
            {
                this.UpdateBrightness(-BRIGHTNESS_STEP);
            }
            if (_keyCCTUp != null && _keyCCTUp.Id == hotKey.Id)
            {
                if (!this.IsDTCycleEnabled)
                    this.UpdateCCT(CCT_STEP);
                return;
            }
            if (_keyCCTDown != null && _keyCCTDown.Id == hotKey.Id)
            {
                if (!this.IsDTCycleEnabled)
                    this.UpdateCCT(-CCT_STEP);
                return;
            }
            if (_keySequenceLog != null && _keySequenceLog.Id == hotKey.Id)
            {
                this.CreateLogWindow();
                return;
            }
            if(_keyPauseSequence != null && _keyPauseSequence.Id == hotKey.Id)
            {
                if (this.RunningSequence != null)
                {
                    if (this.RunningSequence.isRunning)
                        this.RunningSequence.Pause();
                    else
                        this.RunningSequence.Restart();
                    RaisePropertyChanged(nameof(RunningSequence));
                }
                return;
            }
            if(_keyStopSequence != null && _keyStopSequence.Id == hotKey.Id)
            {
                if (this.RunningSequence != null)
                {
                    this.RunningSequence.Stop();
                }
                return;
            }
            // A key's position in _keyScenes equals its scene index because the keys are built in
            // order from 0. The count check guards against a scene list that has shrunk since.
            int i = 0;
            foreach (HotKey key in _keyScenes)
            {
                if (key.Id == hotKey.Id)
                {
                    if(i < this._player.Scenes.Count())
                        CallScene(i);
                    break;
                }
                i++;
            }
            i = 0;
            foreach (HotKey key in _keySequences)
            {
                if (key.Id == hotKey.Id)
                {
                    if(i < this._player.Sequences.Count())
                        StartSequence(i);
                    break;
                }
                i++;
            }
               

        }
        /// <summary>
        /// Same pattern as InitHotKeys, for the mouse gestures named in MouseHookup_Brightness and
        /// MouseHookup_CCT.
        /// </summary>
        private void InitMouseHookup()
        {
            try
            {
                _log.Debug("InitMouseHookup");
                Settings s = Settings.GetInstance();
                _useMouseHookup = s.Read<bool>("SyreTra", "UseMouseHookup", false);
                if (_useMouseHookup)
                {
                    KeyModifier km;
                    MouseMessages mm;

                    if (MouseHook.TryParse(s.Read<string>("SyreTra", "MouseHookup_Brightness", ""), out km, out mm))
                    {
                        _mouseBrightness = new MouseHook(mm, km, OnMouseHookupHandler);
                    }
                    if (MouseHook.TryParse(s.Read<string>("SyreTra", "MouseHookup_CCT", ""), out km, out mm))
                    {
                        _mouseCCT = new MouseHook(mm, km, OnMouseHookupHandler);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }
        }
        /// <summary>
        /// Delta is integral here, so the division by 120 counts whole wheel notches and drops the
        /// remainder. For example, 240 gives two steps (+51 brightness or +200 K), while 60 gives
        /// none.
        /// </summary>
        private void OnMouseHookupHandler(MouseHook mouseHook)
        {
            if (_mouseBrightness != null && _mouseBrightness.Id == mouseHook.Id)
            {
                this.UpdateBrightness((mouseHook.Delta / 120) * SyreTra.BRIGHTNESS_STEP);
            }
            if (_mouseCCT != null && _mouseCCT.Id == mouseHook.Id)
            {
                if(!this.IsDTCycleEnabled)
                    this.UpdateCCT(mouseHook.Delta / 120 * CCT_STEP);
            }
        }

        private SequencePlayer _player;
        private bool _useHotKeys = false;
        /// <summary>
        /// Index i holds the Ctrl+digit key for scene i; it is rebuilt after every reload.
        /// </summary>
        private List<HotKey> _keyScenes;
        /// <summary>
        /// Index i holds the Alt+digit key for sequence i; it is rebuilt after every reload.
        /// </summary>
        private List<HotKey> _keySequences;
        private HotKey _keyBrightnessUp, _keyBrightnessDown, _keyCCTUp, _keyCCTDown, _keyPauseSequence, _keySequenceLog, _keyStopSequence;
        private bool _useMouseHookup = false;
        private MouseHook _mouseBrightness, _mouseCCT;
        private SpheroControl _spheroCtrl;
        /// <summary>
        /// Set from the player during InitSequencePlayer and thrown at the end of Init.
        /// </summary>
        private Exception _sequencePlayerParseException;
        /// <summary>
        /// From UseFadetimeFlagsForSequences. When true, sequences start with IsFirstScene true,
        /// and the flag is cleared after each scene.
        /// </summary>
        private bool _useFadetimeFlagsForSequences = false;
        public const Observer obs = Observer.O2deg;
        /// <summary>
        /// Assigning the opposite of the current state connects or disconnects the controller.
        /// _spheroCtrl exists only when UseSphero was set.
        /// </summary>
        public bool SpheroConnected {
            get 
            {
                return _spheroCtrl.isConnected;
            }
            set
            {
                if (_spheroCtrl.isConnected != value)
                {
                    if (_spheroCtrl.isConnected)
                    {
                        _spheroCtrl.Disconnect();
                    }
                    else
                    {
                        _spheroCtrl.Connect();
                    }
                    RaisePropertyChanged("SpheroConnected");
                }
            }
        }        
        public bool IsInitialized { get; private set; }
        /// <summary>
        /// The scene most recently announced by the player through BeforeNextScene.
        /// </summary>
        public Scene scene { get; private set; }
        private bool InitSequencePlayer()
        {
            bool loaded = true;
            _log.Debug("InitSequencePlayer");
            _sequencePlayerParseException = null;
            // The player is built with the device, so every (re)load hands it to the scenes and
            // sequences; _ccd may be null here when no device was found.
            _player = (_ccd != null) ? new SequencePlayer((IColorControl)_ccd) : new SequencePlayer();
            Settings settings = Settings.GetInstance(true);
            string seqpath = settings.Read("SyreTra", "SequenceFile", "");
            // Load reads scenes and sequences and starts the watcher that reloads them; a parse
            // error is kept by the player and reported at the end of Init.
            loaded = _player.Load(seqpath);
            _sequencePlayerParseException = _player.SequencePlayerParseException;
            
            // All handlers are attached before Autostart, so a sequence started there already
            // reaches them.
            _player.DoAfterNextScene += AfterNextScene;
            _player.DoBeforeNextScene += BeforeNextScene;
            _player.DoOnStart += SequenceStarted;
            _player.DoOnStop += SequenceStopped;
            
            _player.OnSequencesReloaded += OnSequencesReloadedHandler;
            _player.OnBeforeNextSceneSetting += OnBeforeNextSceneSettingHandler;
            _player.Autostart();
            return loaded;
        }
        /// <summary>
        /// Gives scene i the key Ctrl+(i+1) for the first nine scenes, since the WPF digit keys
        /// D1–D9 are consecutive. Without _useHotKeys the list stays empty, so the scene loop in
        /// OnHotKeyHandler finds nothing.
        /// </summary>
        private void InitSceneHotKeys()
        {
            try
            {
                _log.Debug("InitSceneHotKeys");
                Key k;
                if (_keyScenes != null)
                {
                    foreach (HotKey key in _keyScenes)
                    {
                        // Old scene keys are unregistered before new Ctrl+1..9 keys are built.
                        // Scenes beyond nine get no key.
                        key.Unregister();
                    }
                }
                _keyScenes = new List<HotKey>(this._player.Scenes.Count());
                if (_useHotKeys)
                {

                    for (int i = 0; i < _player.Scenes.Count; i++)
                    {
                        if (i < 9)
                        {
                            k = (Key)((int)Key.D1 + i);
                            _keyScenes.Add(new HotKey(k, KeyModifier.Ctrl, OnHotKeyHandler));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }

        }
        /// <summary>
        /// Like InitSceneHotKeys, but uses Alt+1..9 for sequences, and old keys are disposed rather
        /// than unregistered.
        /// </summary>
        private void InitSequenceHotKeys()
        {
            try
            {
                _log.Debug("InitSequenceHotKeys");
                Key k;
                
                if(_keySequences != null)
                {
                    foreach(HotKey key in _keySequences)
                    {
                        key.Dispose();
                    }
                }
                _keySequences = new List<HotKey>(this._player.Sequences.Count());
                if (_useHotKeys)
                {
                    
                    for (int i = 0; i < this._player.Sequences.Count(); i++)
                    {
                        if(i < 9)
                        {
                            k = (Key)((int)Key.D1 + i);
                            _keySequences.Add(new HotKey(k, KeyModifier.Alt, OnHotKeyHandler));
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                _log.Error(ex.Message);
            }
        }
        
  
        /// <summary>
        /// When raised off the UI thread, it re-runs itself on the application dispatcher with a
        /// blocking Invoke. It then rebuilds both hotkey lists so their indices match the reloaded
        /// scenes and sequences.
        /// </summary>
        public void OnSequencesReloadedHandler(object o)
        {
            if(!Application.Current.CheckAccess())
            {
                Application.Current.Dispatcher.Invoke(
                    () =>
                    {
                        this.OnSequencesReloadedHandler(o);
                    }
                );
                return;
            }
            this.InitSceneHotKeys();
            this.InitSequenceHotKeys();
            RaisePropertyChanged(nameof(Sequences));
        }
        /// <summary>
        /// Null entries in the device list are skipped. val may be true, false or null.
        /// </summary>
        private void SetIsFirstScene(IList<IColorControl> ccdList, Nullable<bool> val)
        {
            foreach(IColorControl ccd in ccdList)
            {
                if (ccd != null)
                    ccd.IsFirstScene = val;
            }
        }
        /// <summary>
        /// Mirrors an upcoming scene's values into the local fields and notifies bindings, without
        /// sending anything itself. A negative brightness or a CCT of 0 or below keeps the current
        /// value. duv is notified but not recalculated. Any exception is discarded.
        /// </summary>
        public void OnBeforeNextSceneSettingHandler(Scene sc, SceneSettings s, IList<int> groups)
        {
            try
            {
                this.mode = s.pimode;
                if (s.pimode == RALTETRAMode.CCT || s.pimode == RALTETRAMode.CCT_BRIGHTNESS || s.pimode == RALTETRAMode.XY)
                {
                    _xy[0] = (float)s.cie.x;
                    _xy[1] = (float)s.cie.y;
                    if (s.brightness >= 0)
                    {
                        _brightness = (byte)s.brightness;
                    }
                    if (s.CCT > 0)
                    {
                        _cct = s.CCT;
                    }
                    RaisePropertyChanged("x");
                    RaisePropertyChanged("y");
                    RaisePropertyChanged("cct");
                    RaisePropertyChanged("duv");
                    RaisePropertyChanged("brightness");
                }
                else if (s.pimode == RALTETRAMode.BRIGHTNESS)
                {
                    if (s.brightness >= 0)
                    {
                        _brightness = (byte)s.brightness;
                    }
                    RaisePropertyChanged("brightness");
                }
                else if (s.pimode == RALTETRAMode.RGB)
                {
                    this._rgb[0] = s.rgb[0];
                    this._rgb[1] = s.rgb[1];
                    this._rgb[2] = s.rgb[2];
                    if (s.brightness >= 0)
                    {
                        _brightness = (byte)s.brightness;
                    }
                    RaisePropertyChanged("r");
                    RaisePropertyChanged("g");
                    RaisePropertyChanged("b");
                    RaisePropertyChanged("brightness");
                }
            }
            catch { };
        }
        /// <summary>
        /// id must be a valid scene index; the hotkey path checks this before calling. The
        /// first-scene flag is cleared on every device of the scene list first.
        /// </summary>
        public void CallScene(int id)
        {
            // FadeTimeFlags (invalid,first,last) have to be substituted by IsFirstScene flag            
            SetIsFirstScene(_player.Scenes.ccdList, null);
            _player.Scenes[id].Call(_player.Scenes.ccdList);                   
        }
        /// <summary>
        /// Stops all sequences before starting one. The flag is set to true when fade flags are
        /// used for sequences, and AfterNextScene clears it after the first scene. Errors are
        /// logged and shown.
        /// </summary>
        public void StartSequence(int id)
        {
            try
            {                
                _player.StopAll();
                if (_useFadetimeFlagsForSequences)
                    SetIsFirstScene(_player.Scenes.ccdList, true);
                else
                    SetIsFirstScene(_player.Scenes.ccdList, null);
                _player.Start((uint)id, DateTime.Now, false, _isAudioEnabled);
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
                this.ErrorText = ex.Message;
            }
        }
        public void StopAllSequences()
        {
            try
            {
                if (_player.Sequences.isSequenceRunning)
                    _player.StopAll();
            }
            catch(Exception ex)
            {
                _log.Error(ex.Message);
                this.ErrorText = ex.Message;
            }
        }
        /// <summary>
        /// Clears the first-scene flag once a scene has run, so only the first scene of a sequence
        /// carries it.
        /// </summary>
        void AfterNextScene(Scene s)
        {
            try
            {
                if(_useFadetimeFlagsForSequences)
                    SetIsFirstScene(_player.Scenes.ccdList, false);
                AddLogEntry(s.InfoString);
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
                this.ErrorText = ex.Message;
            }
        }
        /// <summary>
        /// Entries arriving while the log window is absent or hidden are dropped.
        /// </summary>
        private void AddLogEntry(string LogString)
        {
            if (_sequenceLogWindow != null && _sequenceLogWindow.Visibility == Visibility.Visible)
            {
                this._sequenceLogWindow.AddLogEntry(LogString);
            }
        }
        /// <summary>
        /// Stores the scene, broadcasts it over UDP when a port is configured, and then notifies.
        /// </summary>
        void BeforeNextScene(Scene s)
        {
            scene = s;
            SendScene(s);
            RaisePropertyChanged("scene");
        }
        void SequenceStarted(SequencePlayer player, Sequence s)
        {
            if (s != null)
            {
                AddLogEntry("----- Sequence started:" + s.Name);
                RaisePropertyChanged(nameof(this.RunningSequence));
            }
        }
        void SequenceStopped(SequencePlayer player, Sequence s)
        {
            if (s != null)
            {
                AddLogEntry("----- Sequence stopped:" + s.Name);
                RaisePropertyChanged(nameof(this.RunningSequence));
            }
        }
        SequenceLogWindow _sequenceLogWindow;
        
        /// <summary>
        /// Keeps a single log window that is created on first use and reshown afterwards, with this
        /// object as its data context.
        /// </summary>
        private void CreateLogWindow()
        {
         
            try
            {
                if (_sequenceLogWindow == null)
                {
                    _sequenceLogWindow = new SequenceLogWindow();                    
                    _sequenceLogWindow.DataContext = this;

                }
                _sequenceLogWindow.Show();
                Application.Current.MainWindow = null;
            }
            catch(Exception ex)
            {
                _log.Error(ex.Message);
                ErrorText = ex.Message;
            }
        }

        private void InitVersionUpdate()
        {
            _log.Debug("InitVersionUpdate");
            versionHelper = new VersionHelper(true);            
            versionHelper.OnNewVersionAvailable += NewVersionAvaiable;
        }
        private void NewVersionAvaiable(VersionHelper v)
        {
            RaisePropertyChanged("isNewVersionAvailable");
        }

        /// <summary>
        /// The range in which the cct setter uses CCT mode and to which UpdateCCT clamps.
        /// </summary>
        public const int MIN_CCT = 2500;
        public const int MAX_CCT = 7000;
        private bool _disposed;
        private int _udpPort;
        private UdpClient _udpClient;

        /// <summary>
        /// Exceptions are discarded, so a failed Sphero setup only leaves SpheroConnected false.
        /// </summary>
        private void InitSphero()
        {
            try
            {
                _log.Debug("InitSphero");
                Settings s = Settings.GetInstance(true);
                this.useSphero = s.Read<bool>("Sphero", "UseSphero", false);
                string spheroname = s.Read<string>("Sphero", "SpheroName", "Sphero-???");

                if (this.useSphero)
                {
                    _spheroCtrl = new SpheroControl(spheroname);
                    _spheroCtrl.OnNewStreamingData += NewStreamingData;
                    _spheroCtrl.OnControllerDisconnected += this.ControllerDisconnected;
                    _spheroCtrl.Connect();
                }
            }
            catch(Exception)
            { 
            }
        }
        /// <summary>
        /// Applies the controller's brightness and CCT deltas through the clamping update methods.
        /// A shake toggles between off and full: any brightness above 0 goes to 0, and 0 goes to
        /// 255.
        /// </summary>
        private void NewStreamingData(SpheroStreamingLightData d)
        {
            int deltaB = d.ToDeltaBrigthness();
            int deltacct = d.toDeltaCCT();
            if (deltaB != 0)
                UpdateBrightness(d.ToDeltaBrigthness());
            if (deltacct != 0)
                UpdateCCT(d.toDeltaCCT());
            if(d.isShaked)
            {
                if (this._brightness > 0)
                    this.brightness = 0;
                else
                    this.brightness = 255;
            }
        }
        private void ControllerDisconnected()
        {
            RaisePropertyChanged("SpheroConnected");
        }

        public bool showBalloon { get; private set; }
        /// <summary>
        /// A port of 0 or below, including the -1 default, disables scene broadcasting because no
        /// client is created.
        /// </summary>
        private void InitUDPClient()
        {
            Settings s = Settings.GetInstance();
            showBalloon = s.Read<bool>("SyreTra", "ShowBallon", true);
            _udpPort = s.Read<int>("SyreTra", "BroadcastScenesViaUDPPort", -1);
            if(_udpPort > 0)
            {
                _udpClient = new UdpClient();
            }
        }
        /// <summary>
        /// Sends the serialized scene to the broadcast address on the configured port. Only Length
        /// bytes go out, because GetBuffer can return a larger array. Any failure is discarded.
        /// </summary>
        private void SendScene(Scene s)
        {
            try
            {
                if (_udpClient != null)
                {
                    IPEndPoint ep = new IPEndPoint(IPAddress.Broadcast, _udpPort);
                    MemoryStream m = Scene.SerializeToStream(s);
                    if (m != null)
                    {
                        _udpClient.Send(m.GetBuffer(), (int)m.Length, ep);

                    }
                }
            }
            catch (Exception)
            { }
        }
        private void PermitJoin(bool AssociationPermit)
        {
            RaisePropertyChanged("AssociationPermit");
        }
        /// <summary>
        /// Data from address 1 is ignored; every other update raises LightsChanged.
        /// </summary>
        private void NewDataAvailable(ushort wAddress, DeviceData data)
        {
            if (wAddress == 1)
                return;
            this.RaisePropertyChanged(nameof(LightsChanged));
            

        }
        private void DeviceAnnounced(ushort wAddress, DeviceData data, int cnt)
        {
            this.RaisePropertyChanged(nameof(LightsChanged));
        }

        private void DeviceLeave(ushort wAddress, DeviceData data, int cnt)
        {
            this.RaisePropertyChanged(nameof(LightsChanged));
        }
        private bool _lightsChanged;
        /// <summary>
        /// Works as a pulse: it reads true only while the setter's own notification is being
        /// handled. The device handlers above raise the notification without setting it, so their
        /// listeners read false.
        /// </summary>
        public bool LightsChanged
        {
            get { return _lightsChanged; }
            private set
            {
                _lightsChanged = value;
                this.RaisePropertyChanged(nameof(LightsChanged));
                _lightsChanged = false;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs once. Ordering: the group selection is saved while the device is still connected,
        /// because SaveCurrentGroup needs the connection. Devices and hooks are released next, a
        /// monitor the app changed is restored, and settings are saved last so the group write is
        /// persisted.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _log.Debug("Disposing...");
                    // Free any other managed objects here.

                    SaveCurrentGroup();
     
                    if(_ccd != null)
                        _ccd.Disconnect();
                    if(_spheroCtrl != null)
                        _spheroCtrl.Disconnect();

                    if(_mouseBrightness != null)
                        _mouseBrightness.Dispose();
                    if(_mouseCCT != null)
                        _mouseCCT.Dispose();
                    
                    if(_keyBrightnessUp != null)
                        _keyBrightnessUp.Dispose();
                    if(_keyBrightnessDown != null)
                        _keyBrightnessDown.Dispose();
                    if(_keyCCTUp != null)
                        _keyCCTUp.Dispose();
                    if(_keyCCTDown != null)
                        _keyCCTDown.Dispose();
                    if(_keyScenes != null)
                    {
                        foreach(HotKey key in _keyScenes)
                        {
                            key.Dispose();
                        }
                    }
                    if(_keySequences != null)
                    {
                        foreach (HotKey key in _keySequences)
                        {
                            key.Dispose();
                        }
                    }

                    if (MyMonitor.isActive)
                    {
                        MyMonitor.Restore();                        
                    }
                    Settings.GetInstance().Save();
                    _log.Debug("Disposed");
                }
                _disposed = true;
            }
        }

    }
}
