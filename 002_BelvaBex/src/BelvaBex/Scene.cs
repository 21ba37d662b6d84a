/*
 * Holds one scene: a named, ordered list of SceneSettings with a duration, optional daily start
 * and stop times, target groups, an image and a device filter expression. Parse builds the scene
 * from an XML node, with one SceneSettings per child node, and ToXML writes it back, leaving out
 * values that match the defaults. Every Call overload goes through SendToDevices, which loops over
 * devices, then settings, then groups, and sends each setting by its colour mode. The parent
 * Scenes object supplies the image folder, the fallback groups, the device lists and output
 * options, so it must be set before an image is assigned, the expression is evaluated or the scene
 * is called. Static helpers read XML attributes and copy objects through binary streams, and the
 * last transition time is a static shared by every Scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DynamicExpresso;
using System.Xml;
using System.ComponentModel;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using System.Text;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Collections.ObjectModel;
using System.Globalization;


namespace BelvaBex
{

    /// <summary>
    /// The binary stream helpers at the end of the file depend on this attribute. The XML node,
    /// parent, info builder, remark and callback are excluded, so they come back null after a round
    /// trip through those helpers.
    /// </summary>
    [Serializable]
    public class Scene
    {
        /// <summary> the id </summary>
        private int _ID;
        /// <summary> read-only property for Id </summary>
        public int ID { get { return _ID; } }
        /// <summary> the name </summary>
        [DisplayName("Name")]
        [Description("A name for the scene")]
        [PropertyOrder(0)]
        public string Name { get; set; }
        /// <summary> number of available setings within the scene </summary>
        public int Count { get { return SettingsList.Count(); } }
        /// <summary> create list of SceneSettings </summary>
        public ObservableCollection<SceneSettings> SettingsList { get; private set; }

        /// <summary> list of Allowed group numbers </summary>
        private readonly List<int> _groups;
        /// <summary>
        /// The list is filled from the "groups" attribute, from the addresses that DeviceExpression
        /// matches, or from the parent's groups. Assigning to the property has no effect; the list
        /// instance is only changed in place.
        /// </summary>
        [DisplayName("Groups")]
        [Description("Select available groups")]
        [PropertyOrder(2)]
        public List<int> Groups { get { return _groups; } set { } }

        /// <summary>
        /// Holds milliseconds. It is negative when the XML has no duration: Parse sets -1, then the
        /// missing unit multiplies it by 1000, giving -1000, which ToXML still skips.
        /// </summary>
        private int _durationMS;
        [DisplayName("Duration")]
        [Description("Duration in milli-seconds of scene(in sequence)\r\n<0 means 'no change'")]
        [PropertyOrder(3)]
        public int duration { get { return _durationMS; } set { _durationMS = value; } }

        /// <summary>
        /// It stays default(DateTime), with Ticks 0, unless "timestart" is given. ParseExact with
        /// only "HH:mm" fills the date part with the current date.
        /// </summary>
        private DateTime _timeStart;
        public DateTime timeStart { get { return _timeStart; } }
        /// <summary>
        /// Minutes since midnight, for example "14:35" gives 14*60+35 = 875.
        /// </summary>
        private int _minuteStart;
        /// <summary> Start Minute for Timer controlled Sequences </summary>
        public int MinuteStart { get { return _minuteStart; } }
        /// <summary>
        /// Parse switches this from byID to byTime only when a start time is present.
        /// </summary>
        private SceneSort _sortedBy;
        public SceneSort SortedBy { get { return _sortedBy; } }

        /// <summary>
        /// A stop of "00:00" is moved to the next day, so a scene ending at midnight stops after
        /// any start on the same day.
        /// </summary>
        private DateTime _timeStop;
        public DateTime timeStop { get { return _timeStop; } }

        /// <summary>
        /// Defaults to true, and ToXML writes it only when it is false.
        /// </summary>
        private bool _isVisible;
        public bool isVisible { get { return _isVisible; } set { _isVisible = value; } }

        private FileInfo _imageInfo;
        /// <summary>
        /// A string view of ImageInfo that gives the full path, or an empty string when no image is
        /// set.
        /// </summary>
        public string ImageFile
        {
            get
            {
                if (_imageInfo != null)
                {
                    return _imageInfo.FullName;
                }
                return string.Empty;
            }
            set
            {
                if (value != null && value != string.Empty)
                {
                    string fullImageFilePath = value;
                    // A bare file name such as "pic.png" has an empty directory part and is looked
                    // up in the parent's ImagePath, which needs _scenesParent to be set.
                    if (Path.GetDirectoryName(value) == string.Empty)
                    {
                        fullImageFilePath = Path.Combine(_scenesParent.ImagePath, value);
                    }
                    // Goes through the ImageInfo setter, so a path to a file that does not exist
                    // clears the image instead.
                    ImageInfo = new FileInfo(fullImageFilePath);
                }
                else
                {
                    ImageInfo = null;
                }
            }
        }

        /// <summary>
        /// The stored FileInfo always points into the parent's ImagePath. An existing file from
        /// another folder is copied there, overwriting any file of the same name. A null value or a
        /// missing file clears the image.
        /// </summary>
        [DisplayName("Image")]
        [Description("The image which is used in the CoverFlow window")]
        [PropertyOrder(1)]
        public FileInfo ImageInfo
        {
            get { return _imageInfo; }
            set
            {
                if (value != null && value.Exists)
                {
                    try
                    {
                        // Only the file name is kept, so ToXML can write the name alone and a
                        // reload resolves it against ImagePath again.
                        _imageInfo = new FileInfo(Path.Combine(_scenesParent.ImagePath, value.Name));

                        // The copy is skipped when the source already is the file in the image
                        // folder, so a file is not copied onto itself.
                        if (value.FullName != _imageInfo.FullName)
                        {
                            value.CopyTo(Path.Combine(_scenesParent.ImagePath, value.Name), true);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                else
                {
                    _imageInfo = null;
                }
            }
        }

        /// <summary>
        /// The node last parsed, or the element last built by ToXML. The copy constructor leaves it
        /// null.
        /// </summary>
        [field: NonSerializedAttribute()]
        private XmlNode _root;

        /// <summary>
        /// It can be reached both as this field and through ScenesParent, which reads and writes
        /// the same reference.
        /// </summary>
        [field: NonSerializedAttribute()]
        public Scenes _scenesParent;
        // the parent Scenes object needed for the group management
        /// <summary> Returns the scenes</summary>
        public Scenes ScenesParent { get { return _scenesParent; } set { _scenesParent = value; } }

        /// <summary> contains the log string </summary>
        public string LogString { get; private set; }

        /// <summary>
        /// SendToDevices clears and refills this for each device, so InfoString shows only the last
        /// non-null device handled.
        /// </summary>
        [field: NonSerializedAttribute()]
        private StringBuilder _infoString;
        /// <summary> contains an info the scene content </summary>
        public string InfoString { get { return _infoString.ToString(); } }

        /// <summary> A tag can take any string </summary>
        public string Tag { get; set; }

        /// <summary>
        /// The attribute applies to the backing field, so Remark is null after a binary round trip.
        /// </summary>
        [field: NonSerializedAttribute()]
        [DisplayName("Remark")]
        [Description("A remark for the scene")]
        [PropertyOrder(4)]
        public string Remark { get; set; }

        /// <summary>
        /// An expression over DeviceData, compiled by the shared interpreter. The addresses of the
        /// devices it matches replace the scene's groups. It is an empty string when the attribute
        /// is missing.
        /// </summary>
        private string _deviceExpression;
        public string DeviceExpression { get { return _deviceExpression; } }
        /// <summary>
        /// Read from and written back to XML unchanged; nothing in this class evaluates it.
        /// </summary>
        private string _displayAtRunCount;
        public string DisplayAtRunCount { get { return _displayAtRunCount; } }


        /// <summary>
        /// A single static interpreter used by every scene to compile device expressions.
        /// </summary>
        [NonSerializedAttribute()]
        public static Interpreter interpreter = new Interpreter();

        /// <summary>
        /// Called before each setting on each device with the group list that is about to be sent.
        /// That list is the same instance the send loop uses, so changes made by the handler take
        /// effect.
        /// </summary>
        [NonSerializedAttribute()]
        public OnBeforeNextSceneSettingDelegate OnBeforeNextSceneSetting = null;

        /// <summary>
        /// Shared across all Scene instances. It holds the last transition time sent and is used by
        /// any setting whose fadetime is negative.
        /// </summary>
        private static UInt16 _prevFadetime = 0;

        /// <summary>
        /// Fills every field with its default first, then parses only when a node is given. Parse
        /// throws when the node has no child settings, or when a time is not in "HH:mm" form.
        /// </summary>
        public Scene(
            int id,
            XmlNode xml,
            Scenes parent)
        {
            _ID = id;
            Name = @"Scene " + _ID.ToString();
            Remark = string.Empty;
            _deviceExpression = string.Empty;

            _groups = new List<int>();
            _root = xml;
            SettingsList = new ObservableCollection<SceneSettings>();
            _sortedBy = SceneSort.byID;
            _scenesParent = parent;
            Tag = string.Empty;
            _isVisible = true;
            LogString = string.Empty;
            _displayAtRunCount = string.Empty;
            _infoString = new StringBuilder(1000);
            _imageInfo = null;
            _durationMS = 0;

            // Parse must run after the defaults above, because it adds to _groups and SettingsList
            // and uses _scenesParent for images and device groups.
            if (xml != null)
                Parse();
        }

        /// <summary>
        /// A shallow copy: the groups list and settings collection are new, but the SceneSettings
        /// objects and ImageInfo are shared with the source. No XML node is kept, the log is reset
        /// and the callback is not copied.
        /// </summary>
        public Scene(Scene from)
        {
            _ID = from.ID;
            Name = from.Name;
            Remark = from.Remark;
            _deviceExpression = from.DeviceExpression;

            this._groups = new List<int>(from.Groups);
            this._root = null;
            this.SettingsList = new ObservableCollection<SceneSettings>(from.SettingsList);
            this._sortedBy = from.SortedBy;
            _scenesParent = from.ScenesParent;
            this.Tag = from.Tag;
            this._isVisible = from.isVisible;
            LogString = string.Empty;
            _displayAtRunCount = from.DisplayAtRunCount;
            this._infoString = new StringBuilder(1000);
            this._imageInfo = from.ImageInfo;
            this._durationMS = from.duration;
            this._timeStart = from.timeStart;
            this._timeStop = from.timeStop;
            this._minuteStart = from.MinuteStart;
        }

        // Parse XML - not necessary if SimpleJSON Deserialization is used.
        private void Parse()
        {
            // get all child nodes of selected card
            int max = _root.ChildNodes.Count;
            // A scene without any child setting nodes is rejected.
            if (max == 0)
                throw new ArgumentException("No childnodes found!");

            String txt;

            // Without a "name" attribute, the default "Scene <ID>" is used, which ToXML in turn
            // leaves out.
            if (getAttribute(_root, out txt, @"name")) Name = txt;
            else Name = @"Scene " + ID.ToString();

            // When the number fails to parse, TryParse sets the duration to 0. When the attribute
            // is missing, -1 marks the duration as not given.
            if (getAttribute(_root, out txt, @"duration"))
                int.TryParse(txt, out _durationMS);
            else
                _durationMS = -1;

            string[] sarr;
            // For example "1,3,5" adds 1, 3 and 5, and entries that are not numbers are skipped.
            // When the attribute is missing, the split returns a single empty entry and false.
            if (getAttributeArray(_root, out sarr, @"groups") && sarr.Length >= 1)
            {
                int g;
                for (int k = 0; k < sarr.Length; k++)
                {
                    if (int.TryParse(sarr[k], out g))
                        _groups.Add(g);
                }
            }

            // The unit is compared without case: "sek" or a missing unit means seconds (×1000),
            // "min" means minutes (×60000), and any other value keeps milliseconds. For example
            // duration="2" unit="min" gives 120000.
            getAttribute(_root, out txt, "unit");
            if (txt.ToLower() == "sek" || txt.Length == 0)
                _durationMS *= 1000;
            if (txt.ToLower() == "min")
                _durationMS *= 60000;

            if (getAttribute(_root, out txt, @"timestart"))       // eg "14:35"
            {
                // Any text other than exact "HH:mm" makes ParseExact throw, and the exception
                // leaves the constructor.
                _timeStart = DateTime.ParseExact(txt, @"HH:mm", CultureInfo.InvariantCulture);
                _minuteStart = _timeStart.Hour * 60 + _timeStart.Minute;
                _sortedBy = SceneSort.byTime;
            }

            if (getAttribute(_root, out txt, @"timestop"))
            {
                _timeStop = DateTime.ParseExact(txt, @"HH:mm", CultureInfo.InvariantCulture);
                if (_timeStop.Hour == 0 && _timeStop.Minute == 0)
                    _timeStop = _timeStop.AddDays(1);
            }
            // When the start is later than a given stop, the two are swapped and the duration
            // becomes the span between them. For example 22:00 and 06:00 become 06:00 to 22:00, so
            // 16 h = 57,600,000 ms. With no swap, the duration is not derived from the times.
            if (_timeStart > _timeStop && _timeStop > DateTime.MinValue)
            {
                DateTime tmp = _timeStop;
                _timeStop = _timeStart;
                _timeStart = tmp;
                _durationMS = (int)(_timeStop - _timeStart).TotalMilliseconds;
            }

            if (getAttribute(_root, out txt, "tag"))
                Tag = txt;

            if (getAttribute(_root, out txt, "isVisible"))
            {
                // A value that is not a boolean falls back to visible. A missing attribute keeps
                // the constructor default, which is also true.
                if (!bool.TryParse(txt, out _isVisible))
                    _isVisible = true;
            }
            Remark = string.Empty;
            if (getAttribute(_root, out txt, "remark"))
                Remark = txt;

            // getAttribute sets the output to an empty string when the attribute is missing, so
            // _deviceExpression is never null. At this point SettingsList still holds the old or
            // empty list, so only the scene's own groups are affected by the call that follows.
            getAttribute(_root, out _deviceExpression, "DeviceExpression");
            InterpreteDeviceExpression();

            getAttribute(_root, out _displayAtRunCount, "DisplayAtRunCount");

            // An empty "image" value leaves the image unset. Any other value is resolved and
            // copied through ImageFile.
            if (getAttribute(_root, out txt, "image"))
            {
                if (txt != string.Empty)
                {
                    ImageFile = txt;
                }
            }

            SettingsList.Clear();       // the setting list needs to be cleared to avoid doubles if the parsing is launched more than one time

            // parse indivdual scenes
            for (int i = 0; i < max; i++)
            {
                // Every child node becomes a setting in document order, with this scene as its
                // parent.
                SceneSettings setting = new SceneSettings(_root.ChildNodes[i], this);
                SettingsList.Add(setting);
            }
        }

        /// <summary>
        /// Returns at once without a parent. When devices exist and an expression is set, only the
        /// first device list entry is searched, and the addresses of its matching devices replace
        /// the groups. If no groups remain, the parent's groups are copied in, and then each
        /// setting evaluates its own expression. Any exception ends the method with whatever groups
        /// were gathered so far.
        /// </summary>
        public void InterpreteDeviceExpression()
        {
            try
            {
                if (this.ScenesParent == null)
                {
                    return;
                }
                if (ScenesParent.ccdList.Count > 0 && _deviceExpression.Length > 0)
                {
                    var sCCD = ScenesParent.ccdList[0] as ColorControlDeviceGroups;

                    // Compiles the expression into a predicate over a single DeviceData parameter.
                    Func<DeviceData, bool> expressionFuncDevice = interpreter.ParseAsDelegate<Func<DeviceData, bool>>(DeviceExpression);
                    var result = sCCD.Devices.Values.Where(expressionFuncDevice);
                    // The groups are cleared only when something matches, so an expression that
                    // matches no device keeps the previous groups. The Where query is lazy, so
                    // Count() and the foreach each run the predicate over the devices.
                    if (result.Count() > 0)
                        _groups.Clear();
                    foreach (var d in result)
                    {
                        _groups.Add(d.Address);
                    }
                }
                // Without a "groups" attribute and without matches, the scene falls back to every
                // group of the parent.
                if (_groups.Count == 0)
                {
                    for (int j = 0; j < ScenesParent.Groups.Count; j++)
                    {
                        _groups.Add(ScenesParent.Groups[j]);
                    }
                }
                // Settings are re-evaluated only when there are devices to match against.
                if (ScenesParent.ccdList.Count > 0)
                {
                    foreach (var s in SettingsList)
                    {
                        s.InterpreteDeviceExpression();
                    }
                }
            }
            catch (Exception )
            {
            }
        }

        // ***********************************************************************************
        // *******  creating xml-data from scene  ********************************************
        // ***********************************************************************************

        public XmlElement ToXML(XmlDocument doc)
        {
            // Each optional attribute is written only when it differs from what Parse would
            // assume, so a reload gives back the same scene.
            XmlElement nodeScene = doc.CreateElement("Scene");
            // the attribute Name is optional: the default name "Scene " plus the ID is left out
            if (Name.Length > 0 && Name != @"Scene " + ID.ToString())
                nodeScene.SetAttribute("name", Name);
            // Written in whole seconds by integer division, so 1500 ms is saved as "1" and reloads
            // as 1000 ms. A negative duration is left out and reloads as not given.
            if (_durationMS > -1)
            {
                nodeScene.SetAttribute("duration", (_durationMS / 1000).ToString());
                nodeScene.SetAttribute("unit", "sek");
            }

            // The groups are written only when they differ from the parent's list. SequenceEqual
            // depends on order, so [1,2] against a parent's [2,1] is still written.
            if (_groups.Count > 0 && this._scenesParent != null && !Groups.SequenceEqual(this._scenesParent.Groups))
            {
                nodeScene.SetAttribute("groups", String.Join(@",", _groups));
            }

            if (Remark.Length > 0)
            {
                nodeScene.SetAttribute("remark", Remark);
            }

            if (_displayAtRunCount.Length > 0)
            {
                nodeScene.SetAttribute("DisplayAtRunCount", _displayAtRunCount);
            }
            // Ticks 0 marks an unset time. A stop moved to the next midnight is written as "00:00"
            // and moves again on reload.
            if (_timeStart.Ticks > 0)
            {
                nodeScene.SetAttribute("timestart", _timeStart.ToString(@"HH:mm"));
            }
            if (_timeStop.Ticks > 0)
            {
                nodeScene.SetAttribute("timestop", _timeStop.ToString(@"HH:mm"));
            }
            if (Tag.Length > 0)
            {
                nodeScene.SetAttribute("tag", Tag);
            }
            if (!_isVisible)
            {
                // Only false is ever written here, as "False", which bool.TryParse reads back.
                nodeScene.SetAttribute("isVisible", this._isVisible.ToString());
            }
            if (_deviceExpression.Length > 0)
            {
                nodeScene.SetAttribute("DeviceExpression", _deviceExpression);
            }
            if (_imageInfo != null)
            {
                // Only the file name is stored, and the ImageFile setter resolves it against the
                // parent's ImagePath on reload.
                nodeScene.SetAttribute("image", this._imageInfo.Name);
            }

            // now iterate on child nodes
            foreach (var setting in SettingsList)
            {
                // Settings are appended in list order, so parsing the element keeps their
                // sequence.
                nodeScene.AppendChild(setting.ToXML(doc));
            }

            // at the end save *this* as new _root to reflect the actual settings
            this._root = nodeScene;

            // The element is created in doc but not attached. The caller must append it.
            return nodeScene;
        }

        // ***********************************************************************************
        // *******  calling of Scenes  ********************************************
        // ***********************************************************************************

        public void Call()
        {
            // Uses the parent's device list and sends each setting to its own groups. Passing a
            // groups list instead sends every setting to those groups.
            this.SendToDevices(this.ScenesParent.ccdList, null, false);
        }
        public void Call(IList<int> groups)
        {
            this.SendToDevices(this.ScenesParent.ccdList, groups, false);
        }
        public void Call(IList<IColorControl> ccdList, IList<int> groups)
        {
            this.SendToDevices(ccdList, groups, false);
        }
        /// <summary>
        /// isLapseTime forces every transition time to 0.
        /// </summary>
        public void Call(IList<IColorControl> ccdList, bool isLapseTime = false)
        {
            this.SendToDevices(ccdList, null, isLapseTime);
        }

        // set Color according to settings within scene
        // the call is necessary in case of if statements within the SceneSettings
        private void SendToDevices(IList<IColorControl> ccdList, IList<int> groups1, bool isLapseTime)
        {
            // Every setting is replayed for every device in turn, so delays add up once per
            // device.
            foreach (var ccd in ccdList)
            {
                if (ccd == null)        // entries of ccdList can be null in case of Test and TimerSequences
                    continue;

                // Reset for each device, so the text built in this loop covers only the current
                // device.
                _infoString.Clear();
                _infoString.AppendFormat("\r\n{0:HH:mm:ss} \t Scene \"{1}\": {2}\r\n", DateTime.Now, Name, Remark);

                for (int i = 0; i < SettingsList.Count; i++)
                {
                    _infoString.AppendFormat("{0}: ", i);

                    // go through all settings
                    SceneSettings setting = SettingsList[i];

                    // break, not continue. On a device that is not ZenriRa, the first setting
                    // with a specific endpoint stops all remaining settings for that device.
                    if ((ccd is ZenriRa) == false && (setting.EndPoint != EndPoints.ALL) && setting.EndPoint != EndPoints.RESTART)
                    {                           // only seating and ZenriRa has Endpoints
                        break;
                    }

                    // A caller's list is used as given, while a missing one is replaced by a fresh
                    // copy of the setting's groups for each setting.
                    IList<int> groups = groups1;
                    if (groups1 == null)
                        groups = new List<int>(setting.Groups);

                    if (OnBeforeNextSceneSetting != null)
                        OnBeforeNextSceneSetting(this, setting, groups);

                    for (int j = 0; j < groups.Count; j++)
                    {
                        if (j > 0)
                        {
                            _infoString.AppendFormat("   ");
                        }
                        // GROUP by default, ADDRESS when the setting has its own device
                        // expression, and BROADCAST for any group ≤ 0. BROADCAST overrides ADDRESS
                        // and writes 0 into the list, which is the caller's list when one was
                        // passed.
                        DestinationMode dm = DestinationMode.GROUP;
                        if (setting.DeviceExpression.Length > 0)
                            dm = DestinationMode.ADDRESS;
                        if (groups[j] <= 0)
                        {
                            dm = DestinationMode.BROADCAST;
                            groups[j] = 0;
                        }

                        // A negative fadetime is replaced by the last time sent. For example,
                        // after a setting with 5, a setting with -1 also uses 5. Because lapse
                        // mode forces 0 and that 0 is stored afterwards, a later negative fadetime
                        // also gets 0.
                        UInt16 transitiontimeS = (UInt16)setting.fadetime;

                        if (setting.fadetime < 0)
                            transitiontimeS = _prevFadetime; // no time change is setting, so use the last complete time

                        if (isLapseTime)
                            transitiontimeS = 0;


                        // When the parent's sendAsXY is set, both CCT modes are sent as XY using
                        // setting.cie.
                        RALTETRAMode pimode = setting.pimode;
                        if (setting.pimode == RALTETRAMode.CCT || setting.pimode == RALTETRAMode.CCT_BRIGHTNESS)
                        {
                            if (this.ScenesParent.sendAsXY == true)
                                pimode = RALTETRAMode.XY;
                        }

                        switch (pimode)
                        {
                            // Brightness goes out as text together with the parent's brightness
                            // unit, plus the name of the sequence that owns the parent when there
                            // is one.
                            case RALTETRAMode.CCT_BRIGHTNESS:
                                {
                                    string projectName = string.Empty;
                                    if (this.ScenesParent != null)
                                    {
                                        if (this.ScenesParent.SequenceParent != null)
                                        {
                                            projectName = this.ScenesParent.SequenceParent.Name;
                                        }
                                    }
                                    ccd.setCCTBrightness((uint)groups[j], setting.CCT, setting.brightness.ToString(), transitiontimeS,
                                        this.ScenesParent.UnitOfBrightness, projectName, dm, setting.EndPoint);
                                    // LogString is overwritten for each group and lists all
                                    // groups, so it holds only the last send.
                                    LogString = string.Format("Scene {0}: CCT={1} Brightness={2} Groups={3}  Remark={4} ft={5}", this.ID, setting.CCT, setting.brightness,
                                                string.Join(@",", groups.ToArray()), this.Remark, transitiontimeS);
                                    _infoString.AppendFormat("  CCT={0} \t br={1} \t Groups={2} \t Remark={3} \t ft={4}\r\n", setting.CCT, setting.brightness,
                                                groups[j], this.Remark, transitiontimeS);
                                }
                                break;

                            case RALTETRAMode.BRIGHTNESS:
                                {
                                    ccd.setBrightness((uint)groups[j], setting.brightness.ToString(), transitiontimeS,
                                        this.ScenesParent.UnitOfBrightness, dm, setting.EndPoint);
                                    LogString = string.Format("Scene {0}: Brightness={1} Groups={2}  Remark={3} ft={4}", this.ID, setting.brightness,
                                                string.Join(@",", groups.ToArray()), this.Remark, transitiontimeS);
                                    _infoString.AppendFormat("  br={0} \t Groups={1} \t Remark={2} \t ft={3}\r\n", setting.brightness,
                                                groups[j], this.Remark, transitiontimeS);
                                }
                                break;
                            case RALTETRAMode.CCT:
                                // A CCT outside [MIN_CCT, MAX_CCT] is sent as XY from setting.cie
                                // instead.
                                if (setting.CCT < SceneSettings.MIN_CCT || setting.CCT > SceneSettings.MAX_CCT)
                                    goto case RALTETRAMode.XY;
                                ccd.setCCT((uint)groups[j], setting.CCT, transitiontimeS, dm, setting.EndPoint);
                                // A negative brightness means no brightness is sent. Otherwise it
                                // is cast to byte and sent with EndPoints.ALL.
                                if (setting.brightness >= 0)
                                {
                                    ccd.setBrightness((uint)groups[j], (byte)setting.brightness, transitiontimeS, dm, EndPoints.ALL);
                                }
                                LogString = string.Format("Scene {0}: CCT={1} Groups={2}  Brightness:{3} Remark={4} ft={5}", this.ID, setting.CCT,
                                                string.Join(@",", groups.ToArray()), setting.brightness, this.Remark, transitiontimeS);
                                _infoString.AppendFormat("  CCT={0} \t Groups={1} \t Remark={2} \t ft={3}\r\n", setting.CCT,
                                               groups[j], this.Remark, transitiontimeS);
                                break;
                            case RALTETRAMode.XY:
                                ccd.setXy((uint)groups[j], setting.cie, transitiontimeS, dm, setting.EndPoint);
                                if (setting.brightness >= 0)
                                {
                                    ccd.setBrightness((uint)groups[j], (byte)setting.brightness, transitiontimeS, dm, EndPoints.ALL);
                                }
                                LogString = string.Format("Scene {0}: XY={1:0.000} / {2:0.000} Brightness:{3}  Groups={4}  Remark={5} ft={6}", this.ID, setting.cie.x, setting.cie.y, setting.brightness,
                                                string.Join(@",", groups.ToArray()), this.Remark, transitiontimeS);
                                _infoString.AppendFormat("  XY={0:0.000} / {1:0.000} \t br:{2} \t Groups={3} \t Remark={4} \t ft={5}\r\n", setting.cie.x, setting.cie.y, setting.brightness,
                                                  groups[j], this.Remark, transitiontimeS);
                                break;
                            case RALTETRAMode.RGB:
                                ccd.setRGB((uint)groups[j], setting.rgb.ToArray(), transitiontimeS, dm, setting.EndPoint);
                                if (setting.brightness >= 0)
                                {
                                    // Unlike the CCT and XY cases, the RGB brightness is sent to
                                    // the setting's own endpoint.
                                    ccd.setBrightness((uint)groups[j], (byte)setting.brightness, transitiontimeS, dm, setting.EndPoint);
                                }
                                LogString = string.Format("Scene {0}: RGB={1} / {2} / {3}   Groups={4} Remark={5} ft={6}", this.ID, setting.rgb.r, setting.rgb.g, setting.rgb.b,
                                                string.Join(@",", groups.ToArray()), this.Remark, transitiontimeS);
                                _infoString.AppendFormat("  RGB={0} / {1} / {2} t br:{3} \t Groups={4} \t Remark={5} \t ft={6}\r\n", setting.rgb.r, setting.rgb.g, setting.rgb.b, setting.brightness,
                                                  groups[j], this.Remark, transitiontimeS);
                                break;
                        }
                        // Stored after each group, including when the mode matches no case.
                        _prevFadetime = transitiontimeS;
                    }
                    // The Delay is applied once per setting after all its groups are sent.
                    // Thread.Sleep blocks the calling thread for that many milliseconds.
                    if (setting.Delay > 0)
                    {
                        _infoString.AppendFormat("delay\r\n");
                        System.Threading.Thread.Sleep(setting.Delay);
                    }
                }
            }
        }

        // fetch an attribute from a node
        // returns true or false depending on result;
        // The optional output variable name "attrVal" must have the out modifier.
        //
        // Example:
        //      // call routine with a string type variable
        //      string theString;
        //      if(getAttribute(_CurrentNode, out theString, "name"))
        //      {
        //          theList.Add(theString);
        //      }
        public static bool getAttribute(XmlNode _node, out String attrVal, string attrName = "value")
        {
            // The output is always set: it is an empty string when the node is null or the
            // attribute is missing.
            bool success = false;
            attrVal = "";

            if (null != _node)
            {
                XmlAttributeCollection attributeCollection = _node.Attributes;

                if (attributeCollection.GetNamedItem(attrName) != null)
                {
                    attrVal = attributeCollection.GetNamedItem(attrName).Value.ToString();
                    success = true;
                }
            }
            return success;
        }

        // fetch an attribute array from a node
        // returns true or false depending on result;
        // The optional output variable name "attrVal" must have the out modifier.
        //
        // Example:
        //      // call routine with a string type variable
        //      string[] theStringArray;
        //      if(getAttributeArray(_CurrentNode, out theStringArray, "name"))
        //      {
        //          theArray[1].Add(theStringArray[0]);
        //          theArray[2].Add(theStringArray[1]);
        //      }
        public static bool getAttributeArray(XmlNode _node, out String[] attrVal, string attrName = "value")
        {
            String str;
            bool isvalid = getAttribute(_node, out str, attrName);
            // A missing attribute gives a single empty entry and false. "a,b" gives ["a","b"].
            attrVal = str.Split(',');
            return isvalid;
        }

        // fetch an attribute from a subnode
        // returns true or false depending on result;
        // The optional output variable name "attrVal" must have the out modifier.
        //
        // Example:
        //      // call routine with a string type variable
        //      string subnodename = "element 2";
        //      string theAttributeString;
        //      if(getSubnodeAttribute(_CurrentNode, subnodename, out theAttributeString, "coprocessor"))
        //      {
        //          theArray[2].Add(theAttributeString);
        //      }
        public static bool getSubnodeAttribute(XmlNode _node, string subnodename,
                                out String attrVal, string attrName = "value")
        {
            // SelectSingleNode takes an XPath relative to _node. When nothing matches, the null
            // node makes getAttribute return false with an empty string.
            return getAttribute(_node.SelectSingleNode(subnodename), out attrVal, attrName);
        }
        // fetch an attribute array from a subnode
        // returns true or false depending on result;
        // The optional output variable name "attrVal" must have the out modifier.
        //
        // Example:
        //      // call routine with a string type variable
        //      string subnodename = "element 2";
        //      string[] theStringArray;
        //      if(getSubnodeAttributeArray(_CurrentNode, subnodename, out theStringArray, "name"))
        //      {
        //          theArray[1].Add(theStringArray[0]);
        //          theArray[2].Add(theStringArray[1]);
        //      }
        public static bool getSubnodeAttributeArray(XmlNode _node, string subnodename,
                                out String[] attrVal, string attrName = "value")
        {
            String str;
            bool isvalid = getAttribute(_node.SelectSingleNode(subnodename), out str, attrName);
            attrVal = str.Split(',');

            return isvalid;
        }

        // fetch an InnerText from a node
        // returns a string array which is the comma separated innertext of the node
        //
        // Example:
        //      string[] inrtext = getInnerText(n1.SelectSingleNode("TriggerMask"), "EventQueue");
        //      if(System.Convert.ToUInt32(inrtext[2]) > 0) ...

        public static String[] getInnerText(XmlNode _node, string nodename)
        {
            // Unlike the attribute helpers, a missing subnode throws, and the text goes in as the
            // exception's parameter name.
            XmlNode node1 = _node.SelectSingleNode(nodename);
            if (node1 == null)
                throw new ArgumentNullException(@"XML parsing error - Node:" + nodename);
            return node1.InnerText.Split(',');
        }

        /// <summary>
        /// Serializes the whole object graph with BinaryFormatter, so every referenced type must be
        /// serializable. The stream is left positioned at its end, and null is returned on any
        /// failure.
        /// </summary>
        public static MemoryStream SerializeToStream(object objectType)
        {
            try
            {
                MemoryStream stream = new MemoryStream();
                IFormatter formatter = new BinaryFormatter();
                formatter.Serialize(stream, objectType);
                return stream;
            }
            catch (Exception) { return null; }
        }
        public static object DeserializeFromStream(MemoryStream stream)
        {
            try
            {
                IFormatter formatter = new BinaryFormatter();
                // Rewinds first, so a stream from SerializeToStream can be passed straight in.
                // Together the two helpers make a deep copy that lacks the non-serialized fields.
                stream.Seek(0, SeekOrigin.Begin);
                object objectType = formatter.Deserialize(stream);
                return objectType;
            }
            catch (Exception) { return null; }
        }

    }
}
