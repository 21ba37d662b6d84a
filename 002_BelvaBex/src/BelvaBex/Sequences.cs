using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Evvarix.Helpers;
using System.IO;
using Newtonsoft.Json;
using static BelvaBex.Scene;

namespace BelvaBex
{
    public class Sequences : IEnumerable<Sequence>, IDisposable
    {

        #region properties
        private ObservableCollection<Sequence> _SequenceList = null;
        private string _FileName;
        private XmlNode _root;
        private XmlNode _sequencesNode;
        #region Access Operators
        /// <summary>
        /// An index out of range throws ArgumentNullException.
        /// </summary>
        public Sequence this[int index] { get { if (index >= 0 && index < _SequenceList.Count) { return _SequenceList[index]; } else { throw new ArgumentNullException("Sequence Index"); } } }
        public Sequence this[string scenename]
        {
            get
            {
                for (int snr = 0; snr < _SequenceList.Count; snr++)
                {
                    // Exact, case-sensitive match; the first sequence with that name wins, and
                    // none found throws ArgumentNullException.
                    if (_SequenceList[snr].Name == scenename)
                    {
                        return _SequenceList[snr];
                    }
                }
                throw new ArgumentNullException("Sequence Name");
            }
        }
        #endregion

        public IList<IColorControl> ccdList { get; private set; }

        public ObservableCollection<Sequence> List { get { return _SequenceList; } }
        public IEnumerable<Sequence> ListVisible { get { return _SequenceList.Where(s => s.isVisible == true); } }
        public IEnumerable<Sequence> ListRunning { get { return _SequenceList.Where(s => (s.isRunning || s.isPaused)); } }
        public Sequence Current { get { return ListRunning.FirstOrDefault(); } }
        public int Count { get { return _SequenceList.Count(); } }
        /// <summary>
        /// A paused sequence counts as running, both here and in ListRunning.
        /// </summary>
        public bool isSequenceRunning { get { return _SequenceList.FirstOrDefault(s => (s.isRunning || s.isPaused)) != null; } }
        public string FileName { get { return _FileName; } }
        /// <summary>
        /// Empty after a load that parsed; SequencePlayer.Load sets the message of a failed one.
        /// </summary>
        public string ErrorText { get; set; } = String.Empty;
        public string ImagePath { get; private set; }
        public string AudioPath { get; private set; }
        private XmlDocument _doc;
        public XmlDocument LastDoc { get { return _lastdoc; } }
        private XmlDocument _lastdoc;
        protected Logger _log;
        protected Settings _ini;

        /// <summary>
        /// Called, if a sequence is (re-)started
        /// </summary>
        public OnSequenceStoppedDelegate DoSequenceStarted;
        /// <summary>
        /// Called, if a sequence is about to go to the next scene
        /// </summary>
        public OnBeforeNextSceneDelegate DoBeforeNextScene;
        /// <summary>
        /// Called, if a sequence is just after going to the next scene
        /// </summary>
        public OnBeforeNextSceneDelegate DoAfterNextScene;
        /// <summary>
        /// Called, if a sequence is stopped
        /// </summary>
        public OnSequenceStoppedDelegate DoSequenceStopped;
        /// <summary>
        /// Called, if a sequence(-file) is reloaded
        /// </summary>
        public OnReloadDelegate OnSequenceReloaded;


        /// <summary>
        /// Indicates that the contents has been loaded successfully
        /// </summary>
        public bool IsSuccessFullyParsed { get { return _isSuccessFullyParsed; } }
        bool _isSuccessFullyParsed;

        private object lockObject = new object();
        #endregion

        #region constructor
        public Sequences()
        {
            _isSuccessFullyParsed = false;
            _SequenceList = new ObservableCollection<Sequence>();
            _log = Logger.GetInstance();
            _ini = Settings.GetInstance();
            ccdList = new List<IColorControl>();
            _FileName = String.Empty;
            ImagePath = Path.Combine(Scenes.GetAppFolderPath(), "images");
            AudioPath = Path.Combine(Scenes.GetAppFolderPath(), "music");
        }


        /// <summary>
        /// Load the Sequence List from an Sequence File (xml format)
        /// </summary>
        /// <param name="filename">File to read</param>
        /// <param name="reload">Should the reload callback be called after loading?</param>
        public int Load(string filename, bool reload = false)
        {
            // Reset first so that a failed load blocks SaveAs until a later load succeeds.
            _isSuccessFullyParsed = false;
            ErrorText = String.Empty;

            string path = Path.GetDirectoryName(filename);
            _FileName = filename;
            // A bare file name is resolved against the app folder; a path with a directory is used
            // as given.
            if (path == String.Empty)
            {
                _FileName = Path.Combine(Scenes.GetAppFolderPath(), filename);
            }
            
            if (!File.Exists(_FileName))
            {
                throw new ArgumentOutOfRangeException("Sequencefile " + _FileName + " does not exist!");
            }
            XmlReaderSettings s = new XmlReaderSettings();
            s.IgnoreComments = true;
            s.IgnoreWhitespace = true;
            using (var reader = XmlReader.Create(_FileName, s))
            {
                // 读取源XML文档
                _doc = new XmlDocument();
                _doc.Load(reader);
                XmlNode n = _doc.DocumentElement;
                // The root element must be "Evvarix" and must contain a "Sequences" child.
                if (!n.Name.Equals("Evvarix"))
                {
                    throw new ArgumentException("XML parsing error (1)!");
                }
                _sequencesNode = n.SelectSingleNode("Sequences");
                if (_sequencesNode == null || !_sequencesNode.Name.Equals("Sequences"))
                {
                    throw new ArgumentException("XML parsing error (2)!");
                }
                Parse(_sequencesNode);
                _isSuccessFullyParsed = true;
                // Cloned only on the first successful load, so LastDoc keeps that first document
                // across later reloads.
                if (_lastdoc == null)
                {
                    _lastdoc = (XmlDocument)_doc.Clone();
                }
                // The reload callback fires only after a successful parse and only when requested.
                if (reload && OnSequenceReloaded != null)
                {
                    OnSequenceReloaded(this);
                }
            }
            return List.Count;
        }

        public void SaveAs(string filename)
        {
            try
            {
                // Without a successfully parsed document nothing is written and no error is
                // raised.
                if (_doc != null && _isSuccessFullyParsed)
                {
                    ToXML();
                    _doc.Save(filename);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        public void Save()
        {
            try
            {
                // With no file name nothing is saved. Errors, such as an UnauthorizedAccessException
                // for a read-only file, reach the caller.
                if (_FileName != string.Empty)
                {
                    SaveAs(_FileName);
                }
            }
            catch (UnauthorizedAccessException)
            {
                throw;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>Checks the seqeunce file for validity
        /// </summary>
        /// <param name="filename">Sequence file to open</param>
        /// <param name="throwExceptions">Shall an exception be thrown?</param>
        /// <returns>True, if the file is valid</returns>
        public static bool isValidXML(string filename, bool throwExceptions, out string ErrorMessage)
        {
            bool isValid = false;
            ErrorMessage = String.Empty;
            try
            {
                string path = Path.GetDirectoryName(filename);
                // A bare name is resolved against the AppDomain base directory, not through
                // GetAppFolderPath as in Load.
                if (path == String.Empty)
                {
                    filename = AppDomain.CurrentDomain.BaseDirectory + filename;
                }
                
                if (!File.Exists(filename))
                {
                    throw new ArgumentOutOfRangeException("Sequencefile " + filename + " does not exist!");
                }
                XmlReaderSettings s = new XmlReaderSettings();
                s.IgnoreComments = true;
                s.IgnoreWhitespace = true;
                using (var reader = XmlReader.Create(filename, s))
                {
                    // 读取源XML文档
                    XmlDocument doc = new XmlDocument();
                    doc.Load(reader);
                    XmlElement root = doc.DocumentElement;
                    if (!root.Name.Equals("Evvarix"))
                    {
                        throw new ArgumentException("XML parsing error (1)!");
                    }
                    XmlNode s2 = root.SelectSingleNode("Sequences");
                    if (s2 == null || !s2.Name.Equals("Sequences"))
                    {
                        throw new ArgumentException("XML parsing error (2)!");
                    }
                    // Unlike Load, a valid file must also contain a "Scenes" element.
                    XmlNode sc2 = root.SelectSingleNode("Scenes");
                    if (sc2 == null || !sc2.Name.Equals("Scenes"))
                    {
                        throw new ArgumentException("XML parsing error (3)!");
                    }
                    isValid = true;
                }
            }
            catch (Exception e)
            {
                isValid = false;
                ErrorMessage = e.Message;
                // Any failure is reported through ErrorMessage and false; it is rethrown only when
                // requested.
                if (throwExceptions)
                {
                    throw;
                }
            }
            return isValid;
        }

        private void Parse(XmlNode n)
        {
            _root = n;
            int snr = _root.ChildNodes.Count;
            // A reload replaces all sequences. Each child node of Sequences becomes one sequence,
            // numbered by its position.
            if (_SequenceList.Count > 0)
            {
                _SequenceList.Clear();
            }
            for (int s = 0; s < snr; s++)
            {
                Sequence seq = new Sequence(s, _root.ChildNodes[s], this);
                if (seq != null)
                {
                    _SequenceList.Add(seq);
                }
                else
                {
                    throw new ArgumentNullException("Sequence parsing error!");
                }
                // Sequence events are forwarded through this object's delegates, so subscribers
                // only need to attach here.
                _SequenceList[s].DoBeforeNextScene += DoBeforeNextSceneHandler;
                _SequenceList[s].DoAfterNextScene += DoAfterNextSceneHandler;
                _SequenceList[s].DoSequenceStarted += SequenceStartedHandler;
                _SequenceList[s].DoSequenceStopped += SequenceStoppedHandler;
            }
        }
        /// <summary>
        /// Formats this sequence list into a XMLNode
        /// </summary>
        /// <param name="doc">XMLDocument parent</param>
        /// <returns>XMLNode of this Sequences object</returns>
        public XmlNode ToXML(XmlDocument doc)
        {
            XmlElement sequencesRoot = doc.CreateElement("Sequences");
            foreach (Sequence s in _SequenceList)
            {
                sequencesRoot.AppendChild(s.ToXML(doc));
            }
            // _root now points at the newly built element, not the loaded one.
            _root = sequencesRoot;
            return sequencesRoot;
        }

        /// <summary>
        /// Creates this sequence list into the XMLDocument
        /// </summary>
        public void ToXML()
        {
            if (this._doc == null)
            {
                return;
            }
            // The old Sequences node is removed before the new one is appended, so the rest of the
            // document is kept and Sequences becomes the root's last child.
            if (_sequencesNode != null)
            {
                _doc.DocumentElement.RemoveChild(_sequencesNode);
            }
            _sequencesNode = ToXML(_doc);
            _doc.DocumentElement.AppendChild(_sequencesNode);
        }

        private void StopAll()
        {
            for (int snr = 0; snr < _SequenceList.Count; snr++)
            {
                _SequenceList[snr].Stop();
            }
        }

        /// <summary>
        /// Start all autostartable sequences
        /// </summary>
        public void Autostart()
        {
            // Every autostart sequence starts at the current wall-clock time.
            for (int snr = 0; snr < _SequenceList.Count(); snr++)
            {
                if (_SequenceList[snr].isAutostart)
                {
                    _SequenceList[snr].Start(DateTime.Now, false);
                }
            }
        }

        /// <summary>Checks, if a scene exists, and returns the index
        /// </summary>
        /// <param name="sname">Scene's name</param>
        /// <param name="snr">Scene Index</param>
        public bool Exist(string sname, out int snr)
        {
            bool found = false;
            // Searches sequences, not scenes. Returns the first match, and snr stays -1 when
            // nothing matches.
            snr = -1;
            for (int s = 0; s < _SequenceList.Count; s++)
            {
                if (_SequenceList[s].Name == sname)
                {
                    snr = s;
                    found = true;
                    break;
                }
            }
            return found;
        }

        /// <summary>
        /// Register the CCD to this Monitor.
        /// </summary>
        /// <param name="newCCD">CCD to register to this Monitor</param>
        public void AddCCD(IColorControl newCCD)
        {
            // Null and duplicate devices are ignored. A new device is handed to every sequence
            // already loaded.
            if (!ccdList.Contains(newCCD) && newCCD != null)
            {
                // set up callbacks in the CCD
                ccdList.Add(newCCD);
                foreach (Sequence seq in _SequenceList)
                {
                    seq.AddCCD(newCCD);
                }
            }
        }

        /// <summary>
        /// Unregister the CCD to /from this Monitor.
        /// </summary>
        /// <param name="newCCD"></param>
        public void RemoveCCD(IColorControl newCCD)
        {
            // Only devices registered here are removed from the sequences.
            if (ccdList.Contains(newCCD))
            {
                ccdList.Remove(newCCD);
                foreach (Sequence seq in _SequenceList)
                {
                    seq.RemoveCCD(newCCD);
                }
            }
        }

        private void DoBeforeNextSceneHandler(Scene sc)
        {
            // Having no subscriber is allowed; the event is then dropped.
            if (DoBeforeNextScene != null)
            {
                DoBeforeNextScene(sc);
            }
        }
        private void DoAfterNextSceneHandler(Scene sc)
        {
            if (DoAfterNextScene != null)
            {
                DoAfterNextScene(sc);
            }
        }

        private void SequenceStartedHandler(Sequence seq)
        {
            if (DoSequenceStarted != null)
            {
                DoSequenceStarted(seq);
            }
        }
        private void SequenceStoppedHandler(Sequence seq)
        {
            if (DoSequenceStopped != null)
            {
                DoSequenceStopped(seq);
            }
        }

        public void Add(Sequence sc)
        {
            // set up callbacks in the sequences
            sc.DoBeforeNextScene += DoBeforeNextSceneHandler;
            sc.DoAfterNextScene += DoAfterNextSceneHandler;
            sc.DoSequenceStarted += SequenceStartedHandler;
            sc.DoSequenceStopped += SequenceStoppedHandler;
            // do the sequence adding
            _SequenceList.Add(sc);
        }

        public bool Remove(int index)
        {
            bool found = false;
            // An index at or beyond Count returns false and changes nothing.
            if (index < _SequenceList.Count)
            {
                // reset callbacks in the sequences
                _SequenceList[index].DoBeforeNextScene -= DoBeforeNextSceneHandler;
                _SequenceList[index].DoAfterNextScene -= DoAfterNextSceneHandler;
                _SequenceList[index].DoSequenceStarted -= SequenceStartedHandler;
                _SequenceList[index].DoSequenceStopped -= SequenceStoppedHandler;
                // do the sequence removing
                _SequenceList.RemoveAt(index);
                found = true;
            }
            return found;
        }

        public bool Remove(string name)
        {
            bool found = false;
            // Iterates over a snapshot so removing is allowed inside the loop. Every sequence with
            // that name is removed, not just the first.
            foreach (Sequence sc in _SequenceList.ToList())
            {
                if (sc.Name == name)
                {
                    // reset callbacks in the sequences
                    sc.DoBeforeNextScene -= DoBeforeNextSceneHandler;
                    sc.DoAfterNextScene -= DoAfterNextSceneHandler;
                    sc.DoSequenceStarted -= SequenceStartedHandler;
                    sc.DoSequenceStopped -= SequenceStoppedHandler;
                    // do the sequence removing
                    _SequenceList.Remove(sc);
                    found = true;
                }
            }
            return found;
        }
        #endregion

        #region IEnumerable<Sequence>

        public IEnumerator<Sequence> GetEnumerator()
        {
            return _SequenceList.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion

        #region IDisposable

        //Implement IDisposable.
        //Do not make this method virtual.
        //A derived class should not be able to override this method.
        public void Dispose()
        {
            Dispose(true);
            // This object will be cleaned up by the Dispose method.
            // Therefore, you should call GC.SupressFinalize to
            // take this object off the finalization queue
            // and prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only marks this object disposed; no resources are released.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!_disposed)
            {
                _disposed = true;
            }
        }

        // Track whether Dispose has been called.
        private bool _disposed = false;
        #endregion
    } // end of class Sequences


    public class TimeLapse : IDisposable
    {
        /// <summary>
        /// 1 == 1 timer/second -> internal timer resolution in Hz
        /// </summary>
        public const int TIMER_PER_SECOND = 1; //  --> internal timer resolution in Hz

        #region properties
        public DateTime StartTime { get; set; }
        public DateTime ActualTime { get; private set; }
        private int _oneHourInSeconds;

        public int OneHourInSeconds { get { return _oneHourInSeconds; } set { _oneHourInSeconds = value; } }

        private System.Timers.Timer _secondTimer;
        public LapseTimeElapsedDelegate OnTimeLapse;

        public bool IsStarted { get { return _secondTimer.Enabled; } }
        #endregion

        #region constructor
        public TimeLapse()
        {
            StartTime = DateTime.Now;
            ActualTime = StartTime;
            OneHourInSeconds = 3600;

            _secondTimer = new System.Timers.Timer();
            // The interval is 1000 / TIMER_PER_SECOND ms with integer division, so 1000 ms at the
            // current resolution. The step in OnTimer divides by the same constant, so both stay
            // consistent if it changes.
            _secondTimer.Interval = (1000 / TIMER_PER_SECOND);
            _secondTimer.Elapsed += OnTimer;
            _secondTimer.AutoReset = true;
            _secondTimer.Enabled = false;

        }
        #endregion

        #region methods
        /// <summary>
        /// Start the timelapse with the prior set start time
        /// </summary>
        public void Start()
        {
            ActualTime = StartTime;
            _secondTimer.Start();
        }
        /// <summary>
        /// Start the timelapse with a new start time
        /// </summary>
        /// <param name="startTime">New Start time</param>
        public void Start(DateTime startTime)
        {
            StartTime = startTime;
            ActualTime = StartTime;
            _secondTimer.Start();
        }

        /// <summary>
        /// Restart the TimeLapse with the last timer value!
        /// </summary>
        public void Restart()
        {
            // Restart does not reset ActualTime, so the clock resumes from the last simulated
            // time. Start and Start(DateTime) both reset it to StartTime.
            _secondTimer.Start();
        }

        /// <summary>
        /// Pause the TimeLapse without resetting to start time
        /// </summary>
        public void Pause()
        {
            Stop();
        }

        /// <summary>
        /// Stop the TimeLapse without resetting to start time
        /// </summary>
        public void Stop()
        {
            _secondTimer.Stop();
        }

        private void OnTimer(object myObject, EventArgs e)
        {
            // System.Timers.Timer raises Elapsed on a thread-pool thread, and a tick already
            // queued can still arrive after Stop or Pause. This check drops such a tick, so a
            // paused clock does not advance.
            if(_secondTimer.Enabled == false)
            {
                return;
            }
            // Each tick advances the simulated clock by 3600 / OneHourInSeconds seconds. At the
            // default 3600 that is 1 s per tick (real time); at 60 it is 60 s per tick, so one
            // simulated hour passes in one real minute. OneHourInSeconds must be positive: zero
            // makes the step infinite and AddSeconds throws inside the timer callback, and a
            // negative value runs the clock backwards.
            double addTime = 3600.0 / _oneHourInSeconds / TIMER_PER_SECOND;
            ActualTime = ActualTime.AddSeconds(addTime);
            if (OnTimeLapse != null)
            {
                // OnTimeLapse runs on the timer's thread-pool thread, not the UI thread.
                // Subscribers must marshal UI updates themselves.
                OnTimeLapse(this, ActualTime);
            }
        }
        #endregion

        /// <summary>
        /// Clean up used ressources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // This object will be cleaned up by the Dispose method.
            // Therefore, you should call GC.SupressFinalize to
            // take this object off the finalization queue
            // and prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Clean up all managed resources.
                    _secondTimer.Dispose();
                }
                _disposed = true;
            }
        }

        private bool _disposed;
    } // End of class TimeLapse

    /// <summary>
    /// The source node and parent are not serialized, so a deserialized copy has neither.
    /// </summary>
    [Serializable]
    public class SceneSettings : INotifyPropertyChanged
    {
        #region variables
        /// <summary>Absolute minimal CCT value, the LED can support
        /// With M Revision this can change!
        /// </summary>
        public const int ABS_MIN_CCT = 1500;
        /// <summary>Absolute maximum CCT value, the LED can support
        /// With M Revision this can change!
        /// </summary>
        public const int ABS_MAX_CCT = 15000;

        /// <summary>Minimum CCT value, the LED can support
        /// With M Revision this can change!
        /// </summary>
        public const int MIN_CCT = 2500;
        /// <summary>Maximum CCT value, the LED can support
        /// With M Revision this can change!
        /// </summary>
        public const int MAX_CCT = 7000;
        /// <summary>Maximum CCT value, the LED can support
        /// With M Revision this can change!
        /// </summary>
        public const int MAX_CCT_MIRED_BACKWARDS = 7042;

        /// <summary> Groups to be set own group settings</summary>
        private readonly List<int> _groups;

        // color setting properties
        /// <summary>Scene brightness 0..255, default = -1 means no change</summary>
        private int _brightness;
        /// <summary>Scene CCT value -1 means no change</summary>
        private int _CCT;
        /// <summary>Scene RGB value</summary>
        private RGB _rgb;
        /// <summary>Scene CIE value. No default value</summary>
        private CIECoords _cie;

        /// <summary>Scene Fading Time in milliseconds.
        /// Time including sending and being actually done</summary>
        private int _fadetime;

        private string _deviceExpression;

        /// <summary>Endpoint number on special devices</summary>
        private byte _endpoint;
        /// <summary>
        /// The RalteTraJuraMode of the Settings
        /// </summary>
        private RALTETRAMode _pimode;

        /// <summary>The src xml node for this sceneSetting</summary>
        [NonSerialized]
        private XmlNode _node;

        /// <summary>The parent Scene object</summary>
        [NonSerialized]
        private Scene _parent;

        /// <summary>Delay for this SceneSetting</summary>
        private Int32 _delayMS;
        #endregion

        #region properties
        /// <summary> Groups to be set own group settings</summary>
        [System.ComponentModel.DisplayName("Groups")]
        [System.ComponentModel.Description("Enter groups")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(0)]
        public List<int> Groups { get { return _groups; } set { } }
        /// <summary>
        /// Example: groups 1 and 3 give "Group 1,3".
        /// </summary>
        public string GroupString { get { return "Group " + String.Join(",", _groups.ToArray()); } }

        /// <summary>Scene brightness 0..255, default = -1 means no change</summary>
        [System.ComponentModel.DisplayName("Brightness")]
        [System.ComponentModel.Description("Range from 0 to 255\r\n -1 means no brightness setting")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(2)]
        public int brightness
        {
            get { return _brightness; }
            set
            {
                // 0..255 is stored and switches the mode to BRIGHTNESS, replacing any colour mode.
                // -1 means "no change" and leaves the mode alone. Any other value is ignored.
                if (value >= 0 && value <= 255)
                {
                    _brightness = value;
                    pimode = RALTETRAMode.BRIGHTNESS;
                }
                else if (value == -1) // no change in brightness
                {
                    _brightness = value;
                }
            }
        }

        /// <summary>Scene CCT value -1 means no change</summary>
        [System.ComponentModel.DisplayName("Color Temperature")]
        [System.ComponentModel.Description("Range from 2500K to 7000K")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(3)]
        public int CCT
        {
            get { return _CCT; }
            set
            {
                // Accepts the absolute LED range 1500..15000 K, wider than the 2500..7000 K named
                // in the description. Other values are ignored without notice.
                if (value >= ABS_MIN_CCT && value <= ABS_MAX_CCT) // as specified in M-Revision
                {
                    // make sure we don't mix different color settings
                    this.setColorProps0();
                    _CCT = value;
                    // RGB and xy are cleared first, and xy is then derived from the CCT, so cie
                    // always matches the CCT in this mode. "cie" is raised because that property
                    // changed too.
                    _cie = Evvarix.Helpers.Photometric.CCT2xy((double)value, 5, Observer.O2deg);
                    pimode = RALTETRAMode.CCT;
                    OnPropertyChanged("cie");
                }
            }
        }

        /// <summary>Scene RGB value</summary>
        [System.ComponentModel.DisplayName("RGB")]
        [System.ComponentModel.Description("Range from 0 to 255")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject()]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(4)]
        public RGB rgb
        {
            get { return _rgb; }
            set
            {
                // setColorProps0 below zeroes CCT and xy, so after this only the RGB value is
                // non-zero.
                if (_rgb.r >= 0 && _rgb.r <= 255 && _rgb.g >= 0 && _rgb.g <= 255 && _rgb.b >= 0 && _rgb.b <= 255)
                {
                    // make sure we don't mix different color settings
                    this.setColorProps0();
                    _rgb = value;
                    pimode = RALTETRAMode.RGB;
                }
            }
        }

        /// <summary>Scene CIE value. No default value</summary>
        [System.ComponentModel.DisplayName("CIE Coords")]
        [System.ComponentModel.Description("Range from 0.0 to 1.0")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject()]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(5)]
        public CIECoords cie
        {
            get { return _cie; }
            set
            {
                if (value.x >= 0.0 && value.x <= 1.0 && value.y >= 0.0 && value.y <= 1.0)
                {
                    _cie = value;
                    pimode = RALTETRAMode.XY;
                    OnPropertyChanged("cie");
                }
            }
        }

        /// <summary>Scene Fading Time in milliseconds.
        /// -1 means no change</summary>
        [System.ComponentModel.DisplayName("Fading Time")]
        [System.ComponentModel.Description("Fading Time in milliseconds(ms)\n-1 means 'no change'")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(1)]
        public int fadetime
        {
            get { return _fadetime; }
            // Only positive values are accepted; zero and negatives are ignored and the old value
            // stays.
            set { if (value > 0) { _fadetime = value; } }
        }

        public string DeviceExpression
        {
            get
            {
                return _deviceExpression;
            }
        }

        /// <summary>
        /// The Endpoint value, either 11,12, or 14 or default 255=0xFF
        /// </summary>
        [System.ComponentModel.DisplayName("Endpoint")]
        [System.ComponentModel.Description("Only relevant for Zigbee Broadcast\r\nEither 11,12, 14 or default 0xFF")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(7)]
        public byte EndPoint
        {
            get { return _endpoint; }
            // Only 255 (default), 11, 12 and 14 are accepted; other values are ignored.
            set { if (value == 255 || value == 0x0B || value == 0x0C || value == 0x0E) { _endpoint = value; } }
        }

        /// <summary>
        /// The mode in which the RGB Mixer should run.
        /// </summary>
        [System.ComponentModel.DisplayName("RALTETRA Mode")]
        [System.ComponentModel.Description("Is automatically set from properties specified")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(6)]
        public RALTETRAMode pimode { get { return _pimode; } private set { _pimode = value; OnPropertyChanged("pimode"); } }

        /// <summary>
        /// The parent Scene
        /// </summary>
        public Scene Parent
        {
            get { return _parent; }
            set { _parent = value; }
        }

        /// <summary>
        /// The delay for this SceneSetting
        /// source value is in milliseconds
        /// </summary>
        public Int32 Delay { get { return _delayMS; } }

        /// <summary>
        /// Get of set the remark for this setting
        /// </summary>
        [System.ComponentModel.DisplayName("Remark")]
        [System.ComponentModel.Description("A remark for the setting")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(8)]
        public string Remark { get; set; }
        #endregion

        #region constructor
        /// <summary>Constructor</summary>
        /// <param name="xml">Node with Scene Attributes</param>
        public SceneSettings(XmlNode xml, Scene parent)
        {
            _node = xml;
            _groups = new List<int>();
            _deviceExpression = String.Empty;
            Remark = String.Empty;
            _cie = new CIECoords(0.0, 0.0);
            _rgb = new RGB(0, 0, 0);
            // Defaults: -1 brightness and -1 fade time mean "no change", CCT 0 means none set, and
            // endpoint 0xFF is the default endpoint.
            _brightness = -1;
            _CCT = 0;
            _fadetime = -1;
            _pimode = RALTETRAMode.NONE;
            _parent = parent;
            _delayMS = 0;
            _endpoint = 0xff;
            // Without a node, the setting keeps these defaults and the groups stay empty until
            // InterpreteDeviceExpression or the caller fills them.
            if (_node != null)
            {
                Parse();
            }
        }

        /// <summary>Copyconstructor</summary>
        /// <param name="s">SceneSettings to copy</param>
        public SceneSettings(SceneSettings s)
        {
            // Fields are copied directly rather than through the setters, so pimode is kept as is
            // and no PropertyChanged is raised. The groups list is a new copy, while Parent is
            // shared with the source.
            _node = null;
            _groups = new List<int>(s.Groups);
            _deviceExpression = s.DeviceExpression;
            Remark = s.Remark;
            _cie = new CIECoords(s.cie.x, s.cie.y);
            _rgb = new RGB(s.rgb.r, s.rgb.g, s.rgb.b);
            _brightness = s.brightness;
            _CCT = s.CCT;
            _fadetime = s.fadetime;
            _pimode = s.pimode;
            _parent = s.Parent;
            _delayMS = s.Delay;
            _endpoint = s.EndPoint;
        }

        #endregion

        #region methods
        /// <summary>
        /// Parse the Scene Attributes
        /// </summary>
        private void Parse()
        {
            // Attributes are read in a fixed order and each colour attribute overwrites pimode. If
            // a node holds several, the last one read wins: xy, then rgb, then cct. brightness
            // followed by cct gives CCT_BRIGHTNESS, but brightness followed by only xy or rgb
            // gives XY or RGB.
            this.pimode = RALTETRAMode.NONE;
            string val;
            string[] att;

            // get the groups
            if (getAttributeArray(_node, out att, "groups") && att.Length >= 1)
            {
                int gr;
                for (int i = 0; i < att.Length; i++)
                {
                    if (Int32.TryParse(att[i], out gr))
                    {
                        _groups.Add(gr);
                    }
                }
            }

            // get brightness
            if (getAttribute(_node, out val, "brightness"))
            {
                // The mode is set as soon as the attribute exists. A value outside 0..255 or not
                // numeric leaves _brightness at -1 while the mode is still BRIGHTNESS.
                pimode = RALTETRAMode.BRIGHTNESS;
                byte b;
                if (Byte.TryParse(val, out b)) { _brightness = b; }
            }

            // get color-XY
            if (getAttributeArray(_node, out att, "xy") && att.Length == 2)
            {
                // Parsed with the invariant culture, so "0.3127,0.3290" reads the same on any
                // locale. A component that fails to parse becomes 0.0.
                Double.TryParse(att[0], System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out _cie.x);
                Double.TryParse(att[1], System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out _cie.y);
                pimode = RALTETRAMode.XY;
            }

            // get rgb
            if (getAttributeArray(_node, out att, "rgb") && att.Length == 3)
            {
                // Byte.TryParse sets a component that fails to parse, or lies outside 0..255, to
                // 0.
                Byte.TryParse(att[0], out _rgb.r);
                Byte.TryParse(att[1], out _rgb.g);
                Byte.TryParse(att[2], out _rgb.b);
                pimode = RALTETRAMode.RGB;
            }

            // get color-temp
            if (getAttribute(_node, out val, "cct") && Int32.TryParse(val, out _CCT))
            {
                // A failed parse also writes 0 into _CCT but skips this block, so the mode stays
                // as it was. On success the xy coordinates are recomputed from the CCT and
                // overwrite any xy attribute read before.
                if (pimode == RALTETRAMode.BRIGHTNESS)
                {
                    pimode = RALTETRAMode.CCT_BRIGHTNESS;
                }
                else
                {
                    pimode = RALTETRAMode.CCT;
                }
                _cie = Photometric.CCT2xy((double)_CCT, Observer.O2deg);
            }

            // get fading time
            if (getAttribute(_node, out val, "fadetime"))
            {
                // The source is in seconds and is stored in ms, e.g. "3" becomes 3000. Zero,
                // negative or non-numeric values become -1, meaning no fade time.
                Int32.TryParse(val, out _fadetime);
                if (_fadetime > 0)
                {
                    _fadetime *= 1000;  // use ms (source in seconds)
                }
                else
                {
                    _fadetime = -1;
                }
            }

            // get delay
            if (getAttribute(_node, out val, "delay"))
            {
                // The delay attribute is already in ms and is not converted. A value that fails to
                // parse leaves 0.
                Int32.TryParse(val, out _delayMS);
            }

            // get the endpoint (for special purposes)
            if (getAttribute(_node, out val, "endpoint"))
            {
                // Written straight to the field, bypassing the value set checked by the EndPoint
                // setter. A value that fails to parse leaves 0.
                Byte.TryParse(val, out _endpoint);
            }

            // get remark
            this.Remark = "";
            if (getAttribute(_node, out val, "remark"))
            {
                this.Remark = val;
            }

            getAttribute(_node, out _deviceExpression, "DeviceExpression");

            // Runs last, so the groups read above are the fallback when the expression matches
            // nothing.
            this.InterpreteDeviceExpression();
        }

        /// <summary>
        /// Parses the DeviceExpression property (if set) to get all Devices ID's (Addresses)
        /// matching the expression
        /// </summary>
        public void InterpreteDeviceExpression()
        {
            // if we have an explicit filter parameter in our expression: try to use it
            try
            {
                // Without a parent scene there is neither a device list nor fallback groups, so
                // groups stay as parsed.
                if (_parent == null)
                {
                    return;
                }

                if (_parent.ScenesParent != null && _parent.ScenesParent.ccdList != null && _parent.ScenesParent.ccdList.Count > 0)
                {
                    if (_deviceExpression.Length > 0)
                    {
                        // The expression is compiled by the DynamicExpresso interpreter into a
                        // predicate over DeviceData. Syntax errors throw and end up in the empty
                        // catch below, leaving the groups unchanged.
                        Func<DeviceData, bool> evalExpression = interpreter.ParseAsDelegate<Func<DeviceData, bool>>(DeviceExpression);
                        // Only the first registered ccd is searched, and it must be a
                        // ColorControlDeviceGroups. Otherwise the cast yields null and the
                        // resulting exception is swallowed below.
                        var devs = (_parent.ScenesParent.ccdList[0] as ColorControlDeviceGroups).Devices.Values.Where(evalExpression);

                        // Groups are replaced only when at least one device matches, so an
                        // expression matching nothing keeps the parsed groups. Matches store
                        // device addresses, not group numbers, in _groups.
                        if (devs.Count() > 0)
                        {
                            _groups.Clear();
                        }
                        foreach (var d in devs)
                        {
                            _groups.Add(d.Address);
                        }
                    }
                }
                // A setting with no groups of its own inherits its parent scene's groups. This is
                // what lets ToXML omit groups that equal the parent's.
                if (_groups.Count == 0)
                {
                    for (int i = 0; i < _parent.Groups.Count; i++)
                    {
                        _groups.Add(_parent.Groups[i]);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Formats the SceneSetting into a node
        /// </summary>
        /// <param name="doc">XMLDocument to add the node to</param>
        /// <returns>XMLNode to the SceneSetting</returns>
        public XmlElement ToXML(XmlDocument doc)
        {
            XmlElement sceneSetting = doc.CreateElement("Setting");
            // Only the attributes belonging to the current pimode are written. NONE writes no
            // colour or brightness at all. Brightness is added to the colour modes only when it
            // lies in 0..255, so the -1 "no change" value is never saved there.
            switch (this.pimode)
            {
                case RALTETRAMode.BRIGHTNESS:
                    sceneSetting.SetAttribute("brightness", this._brightness.ToString());
                    break;
                case RALTETRAMode.CCT:
                    sceneSetting.SetAttribute("cct", this._CCT.ToString());
                    if (this._brightness >= 0 && this._brightness <= 255)
                    {
                        sceneSetting.SetAttribute("brightness", this._brightness.ToString());
                    }
                    break;
                case RALTETRAMode.CCT_BRIGHTNESS:
                    sceneSetting.SetAttribute("cct", this._CCT.ToString());
                    sceneSetting.SetAttribute("brightness", this._brightness.ToString());
                    break;
                case RALTETRAMode.XY:
                    sceneSetting.SetAttribute("xy", String.Format(System.Globalization.CultureInfo.InvariantCulture,
                                                                  "{0:0.0000},{1:0.0000}", this._cie.x, this._cie.y));
                    if (this._brightness >= 0 && this._brightness <= 255)
                    {
                        sceneSetting.SetAttribute("brightness", this._brightness.ToString());
                    }
                    break;
                case RALTETRAMode.RGB:
                    sceneSetting.SetAttribute("rgb", String.Join(",", this._rgb.r, this._rgb.g, this._rgb.b));
                    if (this._brightness >= 0 && this._brightness <= 255)
                    {
                        sceneSetting.SetAttribute("brightness", this._brightness.ToString());
                    }
                    break;
                default:
                    break;
            }

            // Groups are written only when they differ from the parent scene's groups.
            // SequenceEqual is order-sensitive, so the same groups in a different order are still
            // written. Omitted groups are filled back from the parent on load by
            // InterpreteDeviceExpression.
            if (this._groups.Count > 0 && this._parent != null && !this._parent.Groups.SequenceEqual(this._groups))
            {
                sceneSetting.SetAttribute("groups", String.Join(",", this._groups));
            }
            if (this._fadetime > -1)
            {
                // Stored in ms but saved in seconds with integer division, e.g. 2500 ms becomes
                // "2". Sub-second parts are lost on a save/load cycle.
                sceneSetting.SetAttribute("fadetime", (this._fadetime / 1000).ToString());
            }
            if (this._delayMS > 0)
            {
                sceneSetting.SetAttribute("delay", this._delayMS.ToString());
            }
            if (this._endpoint != 0xff)
            {
                sceneSetting.SetAttribute("endpoint", this._endpoint.ToString());
            }
            if (this._deviceExpression.Length > 0)
            {
                sceneSetting.SetAttribute("DeviceExpression", this._deviceExpression);
            }
            if (this.Remark.Length > 0)
            {
                sceneSetting.SetAttribute("remark", this.Remark);
            }
            // The new element replaces the source node, so later work on this setting refers to
            // what was last saved.
            this._node = sceneSetting;      // make sure, parsing is right
            return sceneSetting;
        }

        private void setColorProps0()
        {
            // Clears every colour representation so only the one set next is non-zero. Brightness
            // is not touched.
            this._rgb.r = 0;
            this._rgb.g = 0;
            this._rgb.b = 0;
            this._CCT = 0;
            this._cie.x = 0.0;
            this._cie.y = 0.0;
        }

        #endregion
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
