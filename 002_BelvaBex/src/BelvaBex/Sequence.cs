/*
 * Holds one sequence of scenes read from an XML element and plays it on a timer, optionally with
 * an audio file through Windows Media Player. The constructor stores the element and the parent
 * Sequences, then Parse reads the attributes and builds the Scenes from the first child; ToXML
 * writes them back, leaving out values equal to the defaults. Start calls the first scene at once
 * and starts the timer, whose OnTimedEvent picks each following scene, under a lock, either by
 * time of day or in list order across repeat passes. CallScene runs a scene, sets the next timer
 * interval and counts finished passes, while Stop, Pause and Restart drive the timer and the
 * player together.
 */
using Evvarix.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Timers;
using System.Xml;
using WMPLib;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace BelvaBex
{
    #region SEQUENCE
    public class Sequence : IDisposable
    {
        /// <summary>
        /// Held by OnTimedEvent so that timer callbacks, which can arrive on pool threads, run one
        /// at a time.
        /// </summary>
        private object thisLock = new object();
        private int _ID;
        public int ID
        {
            get { return _ID; }
        }

        [DisplayName("Name")]
        [Description("A name for the sequence")]
        [PropertyOrder(0)]
        public string Name { get; set; }
        private Scenes _Scenes;
        /// <summary>
        /// Reads 0 until Parse has built the scenes.
        /// </summary>
        public int Count { get { return _Scenes == null ? 0 : _Scenes.Count; } }
        public Scenes Scenes { get { return _Scenes; } }
        public bool isRunning { get; private set; }
        public bool isPaused { get; private set; }
        public string Tag { get; private set; }
        /// <summary>
        /// Index of the last called or skipped scene; the starting value -1 makes the next ordered
        /// scene index 0.
        /// </summary>
        private int _ActualSceneId = -1;
        /// <summary>
        /// Completed passes. It is raised when the last scene is called or skipped and compared
        /// with _RepeatCnt.
        /// </summary>
        private int _ActualCnt = 0;
        /// <summary>
        /// Number of passes to play, with -1 meaning forever. For example, 2 ends the run once
        /// _ActualCnt reaches 2, that is, after two full passes.
        /// </summary>
        private int _RepeatCnt = 1;

        [DisplayName("Repeat Count")]
        [Description("How often the squence is repeated.\r\n-1 means forever")]
        [PropertyOrder(3)]
        public int RepeatCnt { get { return _RepeatCnt; } set { _RepeatCnt = value; } }
        private bool _isAutostart = false;

        [DisplayName("Autostart")]
        [Description("Shall the sequence be started on application startup?")]
        [PropertyOrder(4)]
        public bool isAutostart { get { return _isAutostart; } set { _isAutostart = value; } }
        private bool _isVisible = true;
        public bool isVisible { get { return _isVisible; } }
        private FileInfo _audioInfo;
        /// <summary>
        /// A bare file name is taken to live in the parent's AudioPath; null or empty clears the
        /// audio.
        /// </summary>
        public string AudioFile
        {
            get
            {
                return _audioInfo != null ? _audioInfo.FullName : string.Empty;
            }
            set
            {
                if (value != null && value != string.Empty)
                {
                    string p = value;
                    if (Path.GetDirectoryName(value) == string.Empty)
                    {
                        p = Path.Combine(_sequencesParent.AudioPath, value);
                    }
                    AudioInfo = new FileInfo(p);
                }
                else
                {
                    AudioInfo = null;
                }
            }
        }
        [DisplayName("AudioFile")]
        [Description("The audiofile which is played when the sequence is started")]
        [PropertyOrder(2)]
        public FileInfo AudioInfo
        {
            get { return _audioInfo; }
            // An existing file is copied, overwriting, into the parent's AudioPath under its own
            // name unless it already is that file, and the stored info points at the file there. A
            // missing file or null clears it, and copy errors are caught and ignored.
            set
            {
                if (value != null && value.Exists)
                {
                    try
                    {
                        _audioInfo = new FileInfo(Path.Combine(_sequencesParent.AudioPath, value.Name));
                        if (value.FullName != _audioInfo.FullName)
                        {
                            value.CopyTo(Path.Combine(_sequencesParent.AudioPath, value.Name), true);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                else
                {
                    _audioInfo = null;
                }
            }
        }

        private bool _syncAudio = false;
        [DisplayName("Sync Audio")]
        [Description("If true, audio file will be played from start each cycle of the sequence, otherwise audio and sequence have their own time length")]
        [PropertyOrder(5)]
        public bool SyncAudio
        {
            get { return _syncAudio; }
            set { _syncAudio = value; }
        }
        private FileInfo _imageInfo;
        /// <summary>
        /// Works like AudioFile, but resolves bare names against the parent's ImagePath.
        /// </summary>
        public string ImageFile
        {
            get
            {
                return _imageInfo != null? _imageInfo.FullName:string.Empty;
            }
            set
            {
                if (value != null && value != string.Empty)
                {
                    string p = value;
                    if (Path.GetDirectoryName(value) == string.Empty)
                    {
                        p = Path.Combine(_sequencesParent.ImagePath, value);
                    }
                    ImageInfo = new FileInfo(p);
                }
                else
                {
                    ImageInfo = null;
                }
            }
        }
        [DisplayName("Image")]
        [Description("The image which is used in the CoverFlow window")]
        [PropertyOrder(1)]
        public FileInfo ImageInfo
        {
            get { return _imageInfo; }
            // Follows the same copy rule as AudioInfo, into the parent's ImagePath.
            set
            {
                if (value!=null && value.Exists)
                {
                    try
                    {
                        _imageInfo = new FileInfo(Path.Combine(_sequencesParent.ImagePath, value.Name));
                        if (value.FullName != _imageInfo.FullName)
                        {
                            value.CopyTo(Path.Combine(_sequencesParent.ImagePath, value.Name), true);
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
        /// The XML element the sequence was read from; ToXML replaces it with the newly written
        /// element.
        /// </summary>
        System.Xml.XmlNode _root;
        private System.Timers.Timer myTimer;
        public delegate void OnBeforeNextSceneDelegate(Scene scene);
        /// <summary>
        /// Called with the scene just before and just after CallScene calls it, on the timer's
        /// thread when the timer drives the run.
        /// </summary>
        public OnBeforeNextSceneDelegate DoBeforeNextScene = null;
        public OnBeforeNextSceneDelegate DoAfterNextScene = null;
        public delegate void OnSequenceStoppedDelegate(Sequence s);
        public OnSequenceStoppedDelegate DoSequenceStarted = null;
        /// <summary>
        /// Raised at the end of Start, and in Stop only when the sequence was running or paused.
        /// </summary>
        public OnSequenceStoppedDelegate DoSequenceStopped = null;
        public OnBeforeNextSceneSettingDelegate OnBeforeNextSceneSetting = null;
        /// <summary>
        /// The scene called last; Stop sets it back to null.
        /// </summary>
        public Scene ActualScene = null;
        /// <summary>
        /// Set only through the Start overload taking a TimeLapse and cleared by Stop; while it is
        /// set, ordered scenes advance every 250 ms.
        /// </summary>
        private TimeLapse tmLapse = null;

        private Logger _log;
        private DateTime _startDay;
        /// <summary>
        /// Timer interval in milliseconds for the next tick; CallScene sets it and OnTimedEvent
        /// applies it after each call.
        /// </summary>
        private int _newInterval = 10000;
        private WindowsMediaPlayer wplayer = null;
        private bool _withAudio;
        [NonSerialized]
        public Sequences _sequencesParent;
        public Sequences SequencesParent
        {
            get
            {
                return _sequencesParent;
            }
            set
            {
                _sequencesParent = value;
            }
        }
        private string _lastMusic;

        /// <summary>
        /// Reads the sequence from its XML element. The parent is set first, because Parse resolves
        /// AudioFile and ImageFile against the parent's folders.
        /// </summary>
        public Sequence(int id, XmlNode xml, Sequences parent)
        {
            _ID = id;
            _root = xml;
            _sequencesParent = parent;
            _log = Logger.GetInstance();
            Tag = "";
            // AutoReset keeps the timer firing; each tick then resets Interval from _newInterval.
            myTimer = new System.Timers.Timer(_newInterval) { AutoReset = true };
            myTimer.Elapsed += OnTimedEvent;
            wplayer = new WindowsMediaPlayer();
            wplayer.PlayStateChange += wplayer_PlayStateChange;
            Parse();
        }
        
        /// <summary>
        /// Missing attributes keep the field defaults. An unparsable repeat becomes 1, and an
        /// unparsable autostart, isVisible or syncaudio becomes false, which turns isVisible's
        /// default of true into false.
        /// </summary>
        private void Parse()
        {
            int cnt = _root.ChildNodes.Count;
            string val;
            if (Scene.getAttribute(_root, out val, "repeat"))
            {
                if (!int.TryParse(val, out _RepeatCnt))
                {
                    _RepeatCnt = 1;
                }
            }
            if (Scene.getAttribute(_root, out val, "autostart"))
            {
                if (!bool.TryParse(val, out _isAutostart))
                {
                    _isAutostart = false;
                }
            }
            if (Scene.getAttribute(_root, out val, "name"))
            {
                Name = val;
            }
            else
            {
                Name = "Sequence " + ID.ToString();
            }
            if (Scene.getAttribute(_root, out val, "tag"))
            {
                Tag = val;
            }
            if (Scene.getAttribute(_root, out val, "isVisible"))
            {
                if (!bool.TryParse(val, out _isVisible))
                {
                    _isVisible = false;
                }
            }
            if (Scene.getAttribute(_root, out val, "audio"))
            {
                if (val != string.Empty)
                {
                    AudioFile = val;
                }
            }
            if (Scene.getAttribute(_root, out val, "syncaudio"))
            {
                if (!bool.TryParse(val, out _syncAudio))
                {
                    _syncAudio = false;
                }
            }
            if (Scene.getAttribute(_root, out val, "image"))
            {
                if (val != string.Empty)
                {
                    ImageFile = val;
                }
            }

            // Scenes come only from the first child node of the element.
            _Scenes = new Scenes(_root.ChildNodes[0], this);
            // Scene setting notifications from the Scenes are passed on through
            // OnBeforeNextSceneSetting.
            _Scenes.OnBeforeNextSceneSetting += DoOnBeforeNextSceneSettingHandler;
        }

        /// <summary>
        /// Writes each attribute only when it differs from what Parse falls back to, so writing and
        /// reading back gives the same values. Audio and image are stored by file name alone, and
        /// Parse resolves them against the parent's folders.
        /// </summary>
        public XmlNode ToXML(XmlDocument doc)
        {
            XmlElement seq = doc.CreateElement("Sequence");
            // The default name "Sequence " plus the ID is left out, since reading back gives it
            // again.
            if (Name.Length > 0 && Name != "Sequence " + ID.ToString())
            {
                seq.SetAttribute("name", Name);
            }
            if (_RepeatCnt != 1)
            {
                seq.SetAttribute("repeat", _RepeatCnt.ToString());
            }
            if (_isAutostart)
            {
                seq.SetAttribute("autostart", _isAutostart.ToString());
            }
            if (_audioInfo != null)
            {
                seq.SetAttribute("audio", _audioInfo.Name);
                // syncaudio is written only alongside an audio file.
                if (_syncAudio)
                {
                    seq.SetAttribute("syncaudio", _syncAudio.ToString());
                }
            }
            if (Tag.Length > 0)
            {
                seq.SetAttribute("tag", Tag);
            }
            if (!_isVisible)
            {
                seq.SetAttribute("isVisible", _isVisible.ToString());
            }
            if(_imageInfo != null)
            {
                seq.SetAttribute("image", _imageInfo.Name);
            }
            seq.AppendChild(_Scenes.ToXML(doc));
            _root = seq;
            return seq;
        }
        private void DoOnBeforeNextSceneSettingHandler(Scene sc, SceneSettings s, IList<int> groups = null)
        {
            if (OnBeforeNextSceneSetting != null)
            {
                OnBeforeNextSceneSetting(sc, s, groups);
            }
        }

        /// <summary>
        /// Stores the time lapse before the normal start, so the first CallScene already uses the
        /// lapse timing.
        /// </summary>
        public void Start(DateTime Startzeit, TimeLapse Lapse, bool withAudio = false)
        {
            tmLapse = Lapse;
            Start(Startzeit, withAudio);
        }
        /// <summary>
        /// Resets the pass and scene counters, so every start begins at pass 0 before scene 0.
        /// </summary>
        public void Start(DateTime Startzeit, bool withAudio = false)
        {
            isPaused = false;
            _ActualCnt = 0;
            _ActualSceneId = -1;
            _startDay = Startzeit;
            _withAudio = withAudio;
            // isRunning must be true before the direct OnTimedEvent call, which otherwise returns
            // at once.
            isRunning = true;
            // Calls the first scene right away; that call sets _newInterval, which the timer then
            // uses for its first tick.
            OnTimedEvent(null, null);
            myTimer.Interval = _newInterval;
            myTimer.Start();

            // AudioFile is never null (it is an empty string when unset), so the File.Exists check
            // is what skips playback when there is no audio.
            if (withAudio && wplayer != null && AudioFile != null)
            {
                string proc = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
                _lastMusic = AudioFile;
                if (File.Exists(_lastMusic))
                {
                    // Cleared so that the player's stopped event can start the audio again in
                    // forever mode.
                    WantToStop = false;
                    wplayer.URL = _lastMusic;
                    wplayer.controls.play();
                }
            }

            if (DoSequenceStarted != null)
            {
                DoSequenceStarted(this);
            }
        }

        /// <summary>
        /// Steps back one scene, never below 0, so from the initial -1 it calls scene 0. Reaching
        /// the last scene this way still counts a pass in CallScene.
        /// </summary>
        public void PrevScene()
        {
            int prevScene = _ActualSceneId - 1;
            if (prevScene < 0)
            {
                prevScene = 0;
            }
            CallScene(prevScene);
        }

        /// <summary>
        /// Acts only while running or paused, so DoSequenceStopped fires once per run.
        /// </summary>
        public void Stop()
        {
            if (isRunning || isPaused)
            {
                if (wplayer != null)
                {
                    if (wplayer.playState == WMPPlayState.wmppsPlaying || wplayer.playState == WMPPlayState.wmppsPaused)
                    {
                        // Set before stopping so the player's stopped event does not start the
                        // audio again.
                        WantToStop = true;
                        wplayer.controls.stop();
                    }
                }
                myTimer.Stop();
                isPaused = false;
                isRunning = false;
                tmLapse = null;
                ActualScene = null;
                if (DoSequenceStopped != null)
                {
                    DoSequenceStopped(this);
                }
            }
        }

        /// <summary>
        /// While isRunning is false, any tick that still fires returns at once in OnTimedEvent. The
        /// counters and the current scene are kept for Restart.
        /// </summary>
        public void Pause()
        {
            if (isRunning)
            {
                if (wplayer != null)
                {
                    if (wplayer.playState == WMPPlayState.wmppsPlaying)
                    {
                        wplayer.controls.pause();
                    }
                }
                myTimer.Stop();
                isPaused = true;
                isRunning = !isPaused;
            }
        }

        /// <summary>
        /// Resumes a paused run where it left off, without the reset that Start does.
        /// </summary>
        public void Restart()
        {
            if (isPaused)
            {
                if (wplayer != null)
                {
                    if (wplayer.playState == WMPPlayState.wmppsPaused)
                    {
                        wplayer.controls.play();
                    }
                }
                myTimer.Start();
                isPaused = false;
                isRunning = !isPaused;
            }
        }

        private bool WantToStop = false;
        /// <summary>
        /// State 1 is WMPPlayState's stopped state. With repeat -1 and no Stop request the audio is
        /// played again, looping it for an endless sequence; every other state is ignored.
        /// </summary>
        private void wplayer_PlayStateChange(int newState)
        {
            switch (newState)
            {
                case 0:
                    break; 
                case 1:
                    if (_RepeatCnt == -1 && WantToStop == false)
                    {
                        wplayer.controls.play();
                    }
                    break; 
                case 2:
                    break; 
                case 3:
                    break; 
                case 4:
                    break; 
                case 5:
                    break; 
                case 6:
                    break; 
                case 7:
                    break; 
                case 8:
                    break; 
                case 9:
                    break; 
                case 10:
                    break; 
                case 11:
                    break; 
                case 12:
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Returns null only when there are no scenes, since getSceneAtTime otherwise falls back to
        /// the last scene.
        /// </summary>
        public Scene PeekSceneAtTime(DateTime Zeit)
        {
            Scene ret = null;

            int idx = getSceneAtTime(Zeit);
            if (idx >= 0)
            {
                ret = _Scenes[idx];
            }

            return ret;
        }
        /// <summary>
        /// getNextSceneID also moves _ActualSceneId and _ActualCnt past the scenes it skips, so
        /// peeking can advance the run state. A null result means the repeats are used up.
        /// </summary>
        public Scene PeekNextScene()
        {
            Scene ret = null;
            int from = getNextSceneID();
            if (from >= 0)
            {
                ret = _Scenes[from];
            }
            return ret;
        }

        private int _prevDuration = 10000;
        /// <summary>
        /// The whole sequence counts as time-based when its first scene is sorted by time, and then
        /// the current clock, not the start time, picks the scene. Otherwise the next scene in
        /// order is taken, and -1, meaning all passes are done, stops the sequence.
        /// </summary>
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            lock (thisLock)
            {
                if (isRunning == false)
                {
                    return;
                }
                int sceneId = 0;

                if (_Scenes[0].SortedBy == SceneSort.byTime)
                {
                    sceneId = getSceneAtTime(System.DateTime.Now);
                }
                else
                {
                    sceneId = getNextSceneID();
                }

                if (sceneId < 0)
                {
                    Stop();
                }
                else
                {
                    CallScene(sceneId);
                }
                // Picks up the interval CallScene just set, so each scene's length governs the
                // next tick.
                myTimer.Interval = _newInterval;
            }
        }

        /// <summary>
        /// Looks for the next scene after _ActualSceneId, wrapping to 0 while passes remain, and
        /// returns -1 when all passes are done. A scene with an empty DisplayAtRunCount is shown in
        /// every pass; otherwise the text, with a comma put in front, must contain the pass number
        /// between commas. For example, "0,2," on pass 2 gives ",0,2,", which contains ",2,". After
        /// more than 1000 skips it returns 0.
        /// </summary>
        private int getNextSceneID()
        {
            int loop = 0;
            int from;
            while (true)
            {
                from = _ActualSceneId + 1;
                if (loop > 1000)
                {
                    return 0;
                }
                // Past the end, the index wraps to 0 while repeats remain. With RepeatCnt 2,
                // _ActualCnt is 2 after the second pass, so -1 is returned.
                if (from >= _Scenes.Count)
                {
                    if (_RepeatCnt == -1 || _ActualCnt < _RepeatCnt)
                    {
                        from = 0;
                    }
                    else
                    {
                        from = -1;
                        return from;
                    }
                }
                if (_Scenes[from].DisplayAtRunCount.Length <= 0 || ("," + _Scenes[from].DisplayAtRunCount).Contains("," + _ActualCnt.ToString() + ","))
                {
                    break;
                }
                else
                {
                    // A skipped scene becomes the current one, so the next loop looks one scene
                    // further.
                    _ActualSceneId = from;
                    // Skipping the last scene completes a pass, as calling it does.
                    if (from == _Scenes.Count - 1)
                    {
                        _ActualCnt++;
                    }
                }
                loop++;
            }
            return from;
        }

        /// <summary>
        /// Converts the time to minutes since midnight and takes the last scene, in list order,
        /// whose MinuteStart is not later; its ID is used as the index. With no match it returns
        /// the last index, or -1 when there are no scenes. For example, with starts 360, 480 and
        /// 1200, at 09:15 (555) the scene at 480 is chosen, and at 03:00 (180) the last scene is.
        /// </summary>
        private int getSceneAtTime(DateTime Zeit)
        {
            int ret = _Scenes.Count - 1;
            int MinuteNow = (Zeit.Hour * 60) + Zeit.Minute;
            Scene sc = _Scenes.Where(s => MinuteNow >= s.MinuteStart).LastOrDefault();
            if (sc != null)
            {
                ret = sc.ID;
            }
            return ret;
        }

        /// <summary>
        /// For time-sorted scenes the next interval is the scene's duration, or the previous
        /// interval when the duration is 0 or less. Ordered scenes tick every 10000 ms, or every
        /// 250 ms while a time lapse is set.
        /// </summary>
        private void CallScene(int sceneid)
        {
            if (_Scenes[sceneid].SortedBy == SceneSort.byTime)
            {
                if (_Scenes[sceneid].duration > 0)
                {
                    _newInterval = _Scenes[sceneid].duration;
                }
                else
                {
                    _newInterval = _prevDuration;
                }
            }
            else
            {
                _newInterval = 10000;
                if (tmLapse != null)
                {
                    _newInterval = 250;
                }
            }
            if (DoBeforeNextScene != null)
            {
                DoBeforeNextScene(_Scenes[sceneid]);
            }
            if (tmLapse != null)
            {
                // Passes true when a lapse hour lasts fewer than 3600 real seconds.
                _Scenes[sceneid].Call(_Scenes.ccdList, (tmLapse.OneHourInSeconds < 3600));
            }
            else
            {
                _Scenes[sceneid].Call(_Scenes.ccdList);
            }
            ActualScene = _Scenes[sceneid];
            _ActualSceneId = sceneid;
            if (_ActualSceneId == _Scenes.Count - 1)
            {
                _ActualCnt++;
            }
            if (DoAfterNextScene != null)
            {
                DoAfterNextScene(_Scenes[sceneid]);
            }
            // Remembered for a later time-sorted scene that has no duration.
            _prevDuration = _newInterval;
        }
        /// <summary>
        /// Both forward to the Scenes, whose ccdList is passed to each scene call.
        /// </summary>
        public void AddCCD(IColorControl newCCD)
        {
            _Scenes.AddCCD(newCCD);
        }
        public void RemoveCCD(IColorControl newCCD)
        {
            _Scenes.RemoveCCD(newCCD);
        }

        #region IDispose
        private bool _disposed = false;
        

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the first call does work; with disposing true it disposes the timer and the scenes.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    if (myTimer != null)
                    {
                        myTimer.Dispose();
                    }
                    if (_Scenes != null)
                    {
                        _Scenes.Dispose();
                    }
                }
                _disposed = true;
            }
        }
        #endregion
    }
    #endregion

    
}
