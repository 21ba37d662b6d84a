/*
 * Plays light sequences and their scenes, both read from one Evvarix file, on a collection of
 * colour control devices. Load fills the Scenes and Sequences objects from the file, hands each
 * device to both, and points a FileSystemWatcher at the file so outside edits trigger a reload.
 * Start, pause, restart and stop calls go to the sequences and to one shared TimeLapse timer,
 * whose speed SetTimer chooses. Events from scenes, sequences and the timer are relayed through
 * this class's delegates. Save builds a new document from both parts and writes it, after rotating
 * backups, only when it differs from Sequences.LastDoc.
 */
using System;
using System.Linq;
using System.Xml;
using System.Collections.Generic;
using Evvarix.Helpers;
using System.IO;
using System.Reflection;
using System.Threading;

namespace BelvaBex
{

  public class SequencePlayer : IDisposable
  {
    private ColorControlDevicesCollection _devices;
    private Settings _ini;
    private Scenes _scenes;
    private Sequences _sequences;
    private TimeLapse tmLapse;
    public IDictionary<int, string> Groups;
    private FileSystemWatcher _fsWatcher;
    /// <summary>
    /// Exception from the last Load, or null after a successful one.
    /// </summary>
    private Exception _sequencePlayerParseException;

    public OnBeforeNextSceneDelegate DoAfterNextScene;
    public OnBeforeNextSceneDelegate DoBeforeNextScene;
    public OnNewScenesDelegate DoOnNewScenes;
    public OnNewSequencesDelegate DoOnNewSequences;
    public OnStartDelegate DoOnStart;
    public OnStopDelegate DoOnStop;
    public OnStopDelegate DoOnPause;
    public LapseTimeElapsedDelegate OnTimer;
    public OnBeforeNextSceneSettingDelegate OnBeforeNextSceneSetting;

    public OnReloadDelegate OnScenesReloaded;
    public OnReloadDelegate OnSequencesReloaded;

    public ColorControlDevicesCollection Devices { get { return _devices; } }
    public Scenes Scenes { get { return _scenes; } }
    public Sequences Sequences { get { return _sequences; } }

    public bool isConnected { get { return getIsConnected(); } }
    public string SequenceFile { get { return _sequences.FileName; } }

    public bool IsFileSystemWatcherEnabled
    {
      get { return _fsWatcher.EnableRaisingEvents; }
      set { if (_fsWatcher != null) _fsWatcher.EnableRaisingEvents = value; }
    }

    public Exception SequencePlayerParseException { get { return _sequencePlayerParseException; } }

    /// <summary>
    /// Replaces the collection made by the default constructor with one that holds just this
    /// device.
    /// </summary>
    public SequencePlayer(IColorControl Ccd) : this()
    {
      _devices = new ColorControlDevicesCollection(false);
      _devices.Devices.Add(Ccd as ColorControlDevice);
    }

    public SequencePlayer(string deviceTypes) : this()
    {
      _devices = new ColorControlDevicesCollection(deviceTypes);
    }

    /// <summary>
    /// Serializes the loading inside Load, which runs both on callers' threads and on the watcher's
    /// event thread.
    /// </summary>
    object thisLock = new object();
    /// <summary>
    /// Creates empty scenes with no parent sequence and empty sequences, both reporting reloads to
    /// OnReloadedHandler. The watcher has no path yet and raises nothing until Load points it at an
    /// existing file.
    /// </summary>
    public SequencePlayer()
    {
      _ini = Settings.GetInstance();
      _devices = new ColorControlDevicesCollection(false);
      Sequence seq = null;
      _scenes = new Scenes(seq);
      _scenes.OnSceneReloaded += OnReloadedHandler;
      _scenes.OnBeforeNextSceneSetting += DoBeforeNextSceneSetting;
      _sequences = new Sequences();
      _sequences.OnSequenceReloaded += OnReloadedHandler;

      tmLapse = new TimeLapse();
      tmLapse.OnTimeLapse += OnTimeLapse;
      tmLapse.OneHourInSeconds = 3600;

      _fsWatcher = new FileSystemWatcher();
      _fsWatcher.Changed += OnFileChanged;
    }

    /// <summary>
    /// Returns false instead of throwing. A bare file name is looked up in a folder named after the
    /// entry executable under the common application data folder.
    /// </summary>
    public bool Load(string file, bool reload = false)
    {
      bool ok = false;
      try
      {
        _sequencePlayerParseException = null;
        if (Path.GetDirectoryName(file).Length == 0)
        {
          string _filename = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
          file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), _filename, file);
        }

        // A reload comes from OnFileChanged, which switches the watcher back on after it.
        if (File.Exists(file) && !reload)
        {
          _fsWatcher.Path = Path.GetDirectoryName(file);
          _fsWatcher.Filter = Path.GetFileName(file);
          _fsWatcher.EnableRaisingEvents = true;
        }

        // Scenes load first; if that throws, the sequences keep their previous content.
        lock (thisLock)
        {
          LoadScenes(file, reload);
          LoadSequences(file, reload);
        }
        ok = true;
      }
      catch (Exception e)
      {
        // The message goes into ErrorText and OnSequencesReloaded is raised, so listeners learn of
        // a failed load through the same event as a good reload.
        _sequencePlayerParseException = e;
        _sequences.ErrorText = e.Message;
        ok = false;

        OnReloadedHandler(this._sequences);
      }

      return ok;
    }

    private void OnTimeLapse(object myObject, DateTime d)
    {
      if (OnTimer != null)
        OnTimer(myObject, d);
    }

    private void OnReloadedHandler(Object o)
    {
      if (o is Scenes)
      {
        if (OnScenesReloaded != null)
        {
          OnScenesReloaded(o);
        }
      }
      else if (o is Sequences)
      {
        if (OnSequencesReloaded != null)
          OnSequencesReloaded(o);
      }
    }

    /// <summary>
    /// Only content changes trigger a reload. Watching is switched off so the reload cannot
    /// retrigger itself, and the 200 ms pause gives a writer time to finish before the file is
    /// read. Load catches its own errors, so watching is always switched back on.
    /// </summary>
    private void OnFileChanged(object source, FileSystemEventArgs e)
    {
      if (e.ChangeType == WatcherChangeTypes.Changed)
      {
        _fsWatcher.EnableRaisingEvents = false;
        Thread.Sleep(200);
        Load(e.FullPath, true);
        _fsWatcher.EnableRaisingEvents = true;
      }
    }

    public void LoadSequences(string filenamePath, bool reload = false)
    {
      // Compared before Load replaces the file name, so DoOnNewSequences fires only for a
      // different file.
      bool bNewSequencesLoaded = filenamePath != this._sequences.FileName;
      // Running sequences are stopped before their list is replaced.
      if (this.Sequences.isSequenceRunning == true)    // new
        StopAll();

      // Devices added from outside through Sequences.AddCCD are handed to the new sequences too.
      List<IColorControl> ccds = new List<IColorControl>(_sequences.ccdList);
      _sequences.ccdList.Clear();   // muss vor Load() stehen
      _sequences.Load(filenamePath, reload);

      // muss nach _sequences.Load() stehen!
      for (int i = 0; i < _devices.Devices.Count; i++)
        _sequences.AddCCD(_devices[i] as IColorControl);  // übergibt Referenz auf das zu steuernde Gerät an das Sequence-Objekt
      foreach (IColorControl ccd in ccds)
        _sequences.AddCCD(ccd);

      if (bNewSequencesLoaded == true && this.DoOnNewSequences != null)
      {
        DoOnNewSequences(this._sequences);
      }

      // Attaches this player's relay handlers to every sequence after each load.
      for (int i = 0; i < _sequences.List.Count; i++)
        SetHandlers(i);
    }

    public void LoadScenes(string filenamePath, bool reload = false)
    {
      // Compared before Load replaces the file name, so DoOnNewScenes fires only for a different
      // file.
      bool bNewScenesLoaded = filenamePath != this._scenes.FileName;
      // On a reload, Scenes.Load raises OnSceneReloaded, which reaches OnScenesReloaded through
      // OnReloadedHandler. AddCCD below skips devices already held, so reloading the same Scenes
      // object adds only new devices.
      _scenes.Load(filenamePath, reload);

      // muss nach LoadScenes stehen!
      for (int i = 0; i < _devices.Devices.Count; i++)
        _scenes.AddCCD(_devices[i] as IColorControl);  // übergibt Referenz auf das zu steuernde Gerät an das Sequence-Objekt

      if (bNewScenesLoaded == true && this.DoOnNewScenes != null)
      {
        DoOnNewScenes(this._scenes);
      }
    }
    
    /// <summary>
    /// True only when both parts parsed, Sequences.LastDoc exists, and the rebuilt document's XML
    /// text differs from it.
    /// </summary>
    public bool HasChanged
    {
      get { return HasXMLDocChanged(); }
    }

    private bool HasXMLDocChanged()
    {
      XmlDocument newDoc = CreateXMLDoc();

      return newDoc != null && Sequences.LastDoc != null && !(newDoc.InnerXml.Equals(Sequences.LastDoc.InnerXml));
    }

    public void Save()
    {
      try
      {
        // Switched off so this program's own write does not trigger a reload.
        if(_fsWatcher != null)
          _fsWatcher.EnableRaisingEvents = false;
        
        XmlDocument doc = CreateXMLDoc();

        // Unchanged content skips both the backup and the write.
        if (doc != null && Sequences.LastDoc != null && !doc.InnerXml.Equals(Sequences.LastDoc.InnerXml))
        {
          BackupFile(SequenceFile);
          doc.Save(SequenceFile);
        }
      }
      finally
      {
        // Switched back on only when Load has given the watcher a path, which happens only if the
        // file existed then.
        if(_fsWatcher != null  && _fsWatcher.Path.Length > 0)
          _fsWatcher.EnableRaisingEvents = true;
      }
    }

    /// <summary>
    /// Null unless both parts parsed; the sequences element comes before the scenes element under
    /// the root.
    /// </summary>
    private XmlDocument CreateXMLDoc()
    {
      XmlDocument doc = null;
      if (_sequences.IsSuccessFullyParsed == true && _scenes.IsSuccessFullyParsed == true)
      {
        doc = CreateEvvarixXMLDoc();
        doc.DocumentElement.AppendChild(_sequences.ToXML(doc));
        doc.DocumentElement.AppendChild(_scenes.ToXML(doc));
      }
      return doc;
    }

    /// <summary>
    /// Unlike Save, does no comparison, makes no backup and leaves the watcher alone; it writes
    /// whenever both parts parsed.
    /// </summary>
    public void SaveAs(string fileNamePath)
    {
      XmlDocument doc = CreateXMLDoc();

      if (doc != null)
        doc.Save(fileNamePath);
    }

    private XmlDocument CreateEvvarixXMLDoc()
    {
      XmlDocument xmlDoc = new XmlDocument();
      XmlDeclaration xmldecl;
      // The document has no element yet, so InsertBefore with a null reference appends the
      // declaration, and the Evvarix root follows it.
      xmldecl = xmlDoc.CreateXmlDeclaration("1.0", "ISO-8859-1", null);
      XmlElement root = xmlDoc.DocumentElement;
      xmlDoc.InsertBefore(xmldecl, root);
      XmlElement element1 = xmlDoc.CreateElement(string.Empty, "Evvarix", string.Empty);
      xmlDoc.AppendChild(element1);

      return xmlDoc;
    }

    /// <summary>
    /// Recurses from cnt down to 0, moving each existing fileNamePath+cnt to +cnt+1 and deleting
    /// whatever was there. Working downward frees each target before it is needed. With cnt 5 the
    /// moves are bak5 to bak6, bak4 to bak5, and so on down to bak0 to bak1.
    /// </summary>
    private void ShiftBackupFiles(string fileNamePath, int cnt)
    {
      if (cnt < 0)
        return;

      string fileNameBak = fileNamePath + cnt.ToString();

      if (File.Exists(fileNameBak))
      {
        if (File.Exists(fileNamePath + (cnt + 1).ToString()))
          File.Delete(fileNamePath + (cnt + 1).ToString());

        File.Move(fileNameBak, fileNamePath + (cnt + 1).ToString());
      }

      ShiftBackupFiles(fileNamePath, cnt = cnt - 1);
    }

    /// <summary>
    /// For show.xml, the backups are show.bak0 to show.bak6 beside it, with bak0 the newest copy.
    /// Any error is swallowed, so a failed backup never stops Save from writing.
    /// </summary>
    private void BackupFile(string fileNamePath)
    {
      try
      {
        string bakFileNameNoPath = Path.GetFileNameWithoutExtension(fileNamePath) + ".bak";
        string bakFileName = Path.Combine(Path.GetDirectoryName(fileNamePath), bakFileNameNoPath);

        const int cntFiles = 5;
        ShiftBackupFiles(bakFileName, cntFiles);

        bakFileName = bakFileName + "0";
        if (File.Exists(bakFileName))
          File.Delete(bakFileName);

        File.Copy(fileNamePath, bakFileName);
      }
      catch (Exception)
      {
      }
    }

    #region public functions

    /// <summary>
    /// Initialises each device that needs it. Each initialised, unconnected device gets the current
    /// count for its device type, which is then incremented, so two new devices of one type get 0
    /// and 1.
    /// </summary>
    public void Connect()
    {
      for (int i = 0; i < _devices.Devices.Count; i++)
      {
        if (!_devices[i].isInitialized)
          _devices[i].Initialize("does not matter");
        if (_devices[i].isInitialized && !_devices[i].isConnected)
          _devices[i].Connect(_devices.cntDeviceType[_devices[i].DeviceInfo.deviceType]++);
      }
    }

    /// <summary>
    /// True when there are no devices; false as soon as one device is not connected.
    /// </summary>
    private bool getIsConnected()
    {
      bool ret = true;
      for (int i = 0; i < _devices.Devices.Count; i++)
      {
        if (_devices[i].isConnected == false)
          return false;
      }
      return ret;
    }

    /// <summary>
    /// Mirrors Connect by decrementing the per-type count for each device it disconnects, and shuts
    /// down each initialised device.
    /// </summary>
    public void Disconnect()
    {
      for (int i = 0; i < _devices.Devices.Count; i++)
      {
        if (_devices[i].isConnected == true)
        {
          _devices[i].Disconnect();
          _devices.cntDeviceType[_devices[i].DeviceInfo.deviceType]--;
        }
        if (_devices[i].isInitialized)
          _devices[i].Shutdown();
      }
    }

    /// <summary>
    /// Every sequence gets the shared timer whatever bZeitraffer is, and DoOnStart receives null to
    /// mean all sequences.
    /// </summary>
    public void StartAll(DateTime Startzeit, bool bZeitraffer = false)
    {
      SetTimer(Startzeit, bZeitraffer);

      for (int i = 0; i < _sequences.List.Count; i++)
      {
        _sequences[i].Start(Startzeit, tmLapse, false);
      }

      if (DoOnStart != null)
        DoOnStart(this, null);
    }

    public void RestartAll()
    {
      for (int i = 0; i < this._sequences.List.Count; i++)
      {
        _sequences[i].Restart();
      }
      this.tmLapse.Restart();
    }

    /// <summary>
    /// The timer is restarted even when i is out of range. The sequence gets the timer only in
    /// time-lapse mode, otherwise null.
    /// </summary>
    public void Start(UInt32 i, DateTime Startzeit, Boolean bZeitraffer = false, Boolean withAudio = false)
    {
      SetTimer(Startzeit, bZeitraffer);

      if (i < this._sequences.List.Count)
      {
        if (bZeitraffer == true)
          _sequences[(int)i].Start(Startzeit, tmLapse, withAudio);
        else
          _sequences[(int)i].Start(Startzeit, null, withAudio);

        if (DoOnStart != null)
          DoOnStart(this, _sequences[(int)i]);
      }
    }

    /// <summary>
    /// An unknown name still restarts the timer but starts nothing and raises no event.
    /// </summary>
    public void Start(string sname, DateTime Startzeit, Boolean bZeitraffer = false, Boolean withAudio = false)
    {
      SetTimer(Startzeit, bZeitraffer);

      int seqIndex;
      if (_sequences.Exist(sname, out seqIndex))
      {
        if (bZeitraffer == true)
          _sequences[seqIndex].Start(Startzeit, tmLapse, withAudio);
        else
          _sequences[seqIndex].Start(Startzeit, null, withAudio);

        if (DoOnStart != null)
          DoOnStart(this, _sequences[seqIndex]);
      }
    }

    /// <summary>
    /// DoOnStart is raised once for each sequence running after Sequences.Autostart.
    /// </summary>
    public void Autostart()
    {
      SetTimer(DateTime.Now, false);

      _sequences.Autostart();

      if (DoOnStart != null)
      {
        foreach (Sequence s in _sequences)
        {
          if (s.isRunning == true)
            DoOnStart(this, s);
        }
      }
    }

    private void SetHandlers(int sequenceID)
    {
      _sequences[sequenceID].DoAfterNextScene += AfterNextScene;
      _sequences[sequenceID].DoBeforeNextScene += BeforeNextScene;
      _sequences[sequenceID].DoSequenceStopped += AfterSequenceStopped;
      _sequences[sequenceID].OnBeforeNextSceneSetting += DoBeforeNextSceneSetting;
    }

    /// <summary>
    /// Acts only on a running sequence, and it also pauses the shared timer that other sequences
    /// may use.
    /// </summary>
    public void Pause(UInt32 i)
    {
      if (i < this._sequences.List.Count && _sequences[(int)i].isRunning == true)
      {
        this.tmLapse.Pause();
        _sequences[(int)i].Pause();
        if (DoOnPause != null)
          DoOnPause(this, this._sequences[(int)i]);
      }
    }

    public void PauseAll()
    {
      this.tmLapse.Pause();
      for (int i = 0; i < this._sequences.List.Count; i++)
      {
        _sequences[i].Pause();
      }
      if (DoOnPause != null)
        DoOnPause(this, null);
    }

    /// <summary>
    /// Acts only on a paused sequence and also restarts the shared timer.
    /// </summary>
    public void Restart(UInt32 i)
    {
      if (i < this._sequences.List.Count && _sequences[(int)i].isPaused == true)
      {
        this.tmLapse.Restart();
        _sequences[(int)i].Restart();
      }
    }

    public void StopAll()
    {
      this.tmLapse.Stop();
      
      for (int i = 0; i < this._sequences.List.Count; i++)
      {
        _sequences[i].Stop();
      }

      if (DoOnStop != null)
        DoOnStop(this, null);
    }

    /// <summary>
    /// Time-lapse sets OneHourInSeconds to 4 instead of 3600, a factor of 900. The timer is stopped
    /// first so a running one starts again from the new start time.
    /// </summary>
    private void SetTimer(DateTime Startzeit, bool bZeitraffer)
    {
      if (bZeitraffer == true)
        tmLapse.OneHourInSeconds = 4;
      else
        tmLapse.OneHourInSeconds = 3600;

      tmLapse.Stop(); // stop, if timer is already running
      tmLapse.StartTime = Startzeit;
      tmLapse.Start();
    }

    private void AfterNextScene(Scene s)
    {
      if (DoAfterNextScene != null)
        DoAfterNextScene(s);
    }

    private void BeforeNextScene(Scene s)
    {
      if (DoBeforeNextScene != null)
        DoBeforeNextScene(s);
    }

    private void AfterSequenceStopped(Sequence s)
    {
      if (DoOnStop != null)
        DoOnStop(this, s);
    }

    private void DoBeforeNextSceneSetting(Scene sc, SceneSettings s, IList<int> groups)
    {
      if (OnBeforeNextSceneSetting != null)
        OnBeforeNextSceneSetting(sc, s, groups);
    }

    #endregion

    #region Dispose

    public void Dispose()
    {
      // Dispose of unmanaged resources.
      Dispose(true);
      // Suppress finalization.
      GC.SuppressFinalize(this);
    }

    private bool _disposed = false;
    /// <summary>
    /// Disposes the owned scenes, sequences, timer, devices and watcher once; later calls do
    /// nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (!_disposed)
      {
        if (disposing)
        {
          if (this._scenes != null)
            this._scenes.Dispose();
          if (this._sequences != null)
            this._sequences.Dispose();
          if (this.tmLapse != null)
            this.tmLapse.Dispose();
         
          if(this._devices != null)
            this._devices.Dispose();

          if(this._fsWatcher != null)
            this._fsWatcher.Dispose();
        }

        _disposed = true;
      }
    }

    #endregion
  }
}
