/*
 * Holds the scenes of one Evvarix XML file together with its group list, brightness unit, sendAsXY
 * flag and device expression, and relays each scene's before-next-setting event to its own
 * OnBeforeNextSceneSetting. Load reads the file into a kept XmlDocument and calls Parse, which
 * rebuilds all of this state from the "Scenes" element. ToXML and Save write the current state
 * back into that same document. Colour controls added with AddCCD feed InterpreteDeviceExpression,
 * which can replace Groups from the device expression and lets each scene update itself. The
 * parsed flag set by Load gates SaveAs, so a copy or a failed load writes nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Collections.ObjectModel;
using System.Reflection;
using System.IO;
using Evvarix.Helpers;
using Newtonsoft.Json;
using DynamicExpresso;
using System.Security.Cryptography;

namespace BelvaBex
{

  /// <summary>
  /// Ordered set of scenes read from the "Scenes" element of an "Evvarix" XML file. The loaded
  /// XmlDocument is kept, so Save rewrites only this element and leaves the rest of the file as it
  /// was.
  /// </summary>
  public class Scenes : IEnumerable<Scene>, IDisposable
  {
  #region Members

    /// <summary>
    /// Scenes enter through Parse or Add, and both attach DoOnBeforeNextSceneSettingHandler to the
    /// scene.
    /// </summary>
    ObservableCollection<BelvaBex.Scene> _list;
    string _FileName;
    /// <summary>
    /// Element last parsed or last built by ToXML(XmlDocument); Parse reads its attributes and
    /// child nodes.
    /// </summary>
    XmlNode _root;
    /// <summary>
    /// Document read by Load; while it is null, ToXML() and SaveAs do nothing.
    /// </summary>
    XmlDocument _doc;
    protected Logger _log;
    protected Settings _ini;
    string _deviceExpression;
    private bool _sendAsXY;  // used for Color Temperature Control
    /// <summary>
    /// The Scenes element inside _doc; ToXML() swaps it for a newly built one.
    /// </summary>
    private XmlNode _scenesNode = null;
    /// <summary>
    /// Set true only at the end of a successful Load; the copy constructor and the XmlNode
    /// constructor leave it false.
    /// </summary>
    private bool _isSuccessFullyParsed = false;
 
    public OnReloadDelegate OnSceneReloaded;
    public OnBeforeNextSceneSettingDelegate OnBeforeNextSceneSetting;

  #endregion

  #region Properties
    public Sequence SequenceParent
    {
      get;
      private set;
    }

    /// <summary>
    /// An out-of-range index returns null instead of throwing.
    /// </summary>
    public Scene this[int index]
    {
      get
      {
        if (index >= 0 && index < _list.Count)
          return _list[index];
        return null;
      }
    }
    /// <summary>
    /// Linear search that returns the first scene with exactly this name, or null.
    /// </summary>
    public Scene this[String scenename]
    {
      get
      {
        for (int i = 0; i < _list.Count; i++)
        {
          if (_list[i].Name == scenename)
            return _list[i];
        }
        return null;
      }
    }

    /// <summary>
    /// Filled through AddCCD; InterpreteDeviceExpression reads only the first entry, cast to
    /// ColorControlDeviceGroups.
    /// </summary>
    public IList<IColorControl> ccdList { get; private set; }
    public int Count { get { return _list.Count(); } }
    public ObservableCollection<BelvaBex.Scene> List { get { return _list; } }
    /// <summary>
    /// Lazy filter over _list, evaluated again on each enumeration.
    /// </summary>
    public IEnumerable<BelvaBex.Scene> ListVisible { get { return _list.Where(s => s.isVisible); } }

    public string FileName { get { return _FileName; } }
    public List<int> Groups { get; set; }

    public string UnitOfBrightness { get; private set; }
    public string DeviceExpression { get { return _deviceExpression; } }

    public bool sendAsXY { get { return _sendAsXY; } set { _sendAsXY = value; } }

    public string ImagePath { get; private set; }
    public bool IsSuccessFullyParsed { get { return _isSuccessFullyParsed; } }

  #endregion

  #region Constructor, Load, Save, I/O

    public Scenes(Sequence _parent)
    {
      _list = new ObservableCollection<BelvaBex.Scene>();
      _log = Logger.GetInstance();
      _ini = Settings.GetInstance();

      _FileName = string.Empty;
      ccdList = new List<IColorControl>();
      Groups = new List<int>();
      UnitOfBrightness = string.Empty;

      this.SequenceParent = _parent;
      _sendAsXY = false;
      _deviceExpression = string.Empty;
      ImagePath = Path.Combine(GetAppFolderPath(), "images");
      _isSuccessFullyParsed = false;
    }

    /// <summary>
    /// Copies the collections, but the Scene objects are shared with the source. The copy has no
    /// XmlDocument and counts as not parsed, so Save and SaveAs do nothing on it.
    /// </summary>
    public Scenes(Scenes from)
    {
      _list = new ObservableCollection<BelvaBex.Scene>(from.List);
      _log = Logger.GetInstance();
      _ini = Settings.GetInstance();

      _FileName = from.FileName;
      ccdList = new List<IColorControl>(from.ccdList);
      Groups = new List<int>(from.Groups);
      UnitOfBrightness = from.UnitOfBrightness;

      this.SequenceParent = from.SequenceParent;
      _sendAsXY = from.sendAsXY;
      _deviceExpression = from.DeviceExpression;
      ImagePath = from.ImagePath;
      _isSuccessFullyParsed = false;
    }

    /// <summary>
    /// With an entry assembly, the result is the common application data folder plus the
    /// executable's name without extension, so Player.exe gives a folder named Player there.
    /// Otherwise it is the calling assembly's directory, or an empty string if there is neither.
    /// The folder is not created.
    /// </summary>
    public static string GetAppFolderPath()
    {
      string _tempFolder = string.Empty;

      if (Assembly.GetEntryAssembly() != null)
      {
        string _filename = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
        _tempFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), _filename);
      }
      else if (Assembly.GetCallingAssembly() != null)
        _tempFolder = Path.GetDirectoryName(System.Reflection.Assembly.GetCallingAssembly().Location);

      return _tempFolder;
    }

    /// <summary>
    /// Parses the node at once; with null the set stays empty and unparsed.
    /// </summary>
    public Scenes(XmlNode xmlNode, Sequence _parent) : 
    this (_parent)
    {
      if (xmlNode != null)
        Parse(xmlNode);
    }

    /// <summary>
    /// A bare file name is resolved against GetAppFolderPath. A missing file throws
    /// ArgumentOutOfRangeException, and a root other than "Evvarix" throws ArgumentException.
    /// Returns the number of scenes, and raises OnSceneReloaded only when reload is true.
    /// </summary>
    public int Load(string filename, bool reload = false)
    {
      // Cleared first, so a load that throws leaves the set unsaveable.
      _isSuccessFullyParsed = false;

      string path = Path.GetDirectoryName(filename);
      // Stored before the checks, so FileName reports the requested path even when Load then
      // throws.
      _FileName = filename;
      //nur Dateinamen ohne Verzeichnis angegeben?
      if (path == string.Empty)
        _FileName = Path.Combine(GetAppFolderPath(), filename);

      //doch kein gültiges File?
      if (!File.Exists(_FileName))
        throw new ArgumentOutOfRangeException("Scenefile " + _FileName + " does not exist!");

      // Comments are dropped from _doc, so a later Save writes the file without them.
      XmlReaderSettings settings = new XmlReaderSettings();
      settings.IgnoreComments = true;
      settings.IgnoreWhitespace = true;

      using (XmlReader reader = XmlReader.Create(_FileName, settings))
      {
        _doc = new XmlDocument();
        // Load the contents into XML document.
        _doc.Load(reader);
        // Get root element.
        XmlNode XMLroot = _doc.DocumentElement;

        if (!XMLroot.Name.Equals("Evvarix"))
          throw new ArgumentException("XML parsing error (1)!");

        // Finds only the first direct child of the root named Scenes.
        _scenesNode = XMLroot.SelectSingleNode("Scenes");
        if (_scenesNode == null || !_scenesNode.Name.Equals("Scenes"))
          throw new ArgumentException("XML parsing error (2)!");

        Parse(_scenesNode);

        _isSuccessFullyParsed = true;
        // Only a reload notifies listeners; a first load reports through its return value.
        if (reload && OnSceneReloaded != null)
          OnSceneReloaded(this);
      } 
      return Count;
    }

    /// <summary>
    /// Writes silently nothing unless a document was loaded and parsed. Otherwise it rebuilds the
    /// Scenes element inside _doc first, so the file gets the current scenes together with every
    /// other element of the loaded file.
    /// </summary>
    public void SaveAs(string filename)
    {
      try
      {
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

    /// <summary>
    /// Does nothing when no file has been loaded. Errors, such as an UnauthorizedAccessException
    /// for a read-only file, propagate.
    /// </summary>
    public void Save()
    {
      try
      {
        if (_FileName != string.Empty)
          SaveAs(_FileName);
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

    /// <summary>
    /// Removing and then appending moves the Scenes element to the end of the root element, after
    /// any siblings it had in the file.
    /// </summary>
    public void ToXML()
    {
      if (_doc != null)
      {
        if (_scenesNode != null)
          _doc.DocumentElement.RemoveChild(_scenesNode);

        _scenesNode = ToXML(_doc);
        _doc.DocumentElement.AppendChild(_scenesNode);
      }
    }

    /// <summary>
    /// Builds an element for doc without inserting it. Attributes are written only when they differ
    /// from the defaults Parse falls back to, so a file that lacks them still lacks them after
    /// saving. sendAsXY is written as "True", which Boolean.TryParse reads back.
    /// </summary>
    public XmlNode ToXML(XmlDocument doc)
    {
      XmlElement scenes = doc.CreateElement("Scenes");

      if (Groups.Count > 0)
        scenes.SetAttribute("groups", string.Join(",", Groups));

      if (UnitOfBrightness.Length > 0)
        scenes.SetAttribute("unitbrightness", UnitOfBrightness);

      if (_sendAsXY == true)
        scenes.SetAttribute("sendAsXY", _sendAsXY.ToString());

      if (_deviceExpression.Length > 0)
        scenes.SetAttribute("DeviceExpression", _deviceExpression);

      foreach (Scene s in _list)
      {
        scenes.AppendChild(s.ToXML(doc));
      }

      // From here _root refers to the element last written rather than the one parsed.
      _root = scenes;
      return scenes;
    }

    /// <summary>
    /// Clears the list and groups, reads the attributes, applies the device expression, then wraps
    /// each child node in a Scene, passing its position as the first argument.
    /// </summary>
    private void Parse(XmlNode n)
    {
      _root = n;

      // Counted once; every child node becomes a scene, whatever its element name.
      int cnt = _root.ChildNodes.Count;

      //Anmerkung: keine Abfrage nach Anzahl Kanaelen
      // Groups
      if (_list.Count > 0)
        _list.Clear();
      Groups.Clear();
      // A file without these attributes does not keep the values of the one loaded before.
      UnitOfBrightness = string.Empty;
      _sendAsXY = false;

      string[] colorMixerGroupIDs;
      string str;
      // Entries that do not parse as Int32 are skipped, so the entries "1", "x", "3" give groups 1
      // and 3.
      if (Scene.getAttributeArray(_root, out colorMixerGroupIDs, "groups") && colorMixerGroupIDs.Length >= 1)
      {
        int tmp;
        for (int i = 0; i < colorMixerGroupIDs.Length; i++)
        {
          if (Int32.TryParse(colorMixerGroupIDs[i], out tmp))
            Groups.Add(tmp);
        }
      }

      if (Scene.getAttribute(_root, out str, "unitbrightness"))
        UnitOfBrightness = str;

      // Check if node has the "sendAsXY" attribute
      if (Scene.getAttribute(_root, out str, "sendAsXY"))
      {
        // A value that is not a Boolean, such as "yes", leaves sendAsXY false.
        if (Boolean.TryParse(str, out _sendAsXY) == false)
          _sendAsXY = false;
      }

      // Check if node has the "DeviceExpression" attribute
      Scene.getAttribute(_root, out _deviceExpression, "DeviceExpression");
      // Runs before any scene exists, so here it can only change Groups. On a first load ccdList
      // is empty and nothing happens until AddCCD. A reload with controls already present applies
      // the expression directly.
      InterpreteDeviceExpression();

      // Read scenes
      for (int i = 0; i < cnt; i++)
      {
        Scene s = new Scene(i, _root.ChildNodes[i], this);
        s.OnBeforeNextSceneSetting += new OnBeforeNextSceneSettingDelegate(DoOnBeforeNextSceneSettingHandler);
        _list.Add(s);
      }
    }

    /// <summary>
    /// Acts only when at least one colour control is present. The expression is compiled as a
    /// predicate over DeviceData and run on the first control's devices. If it matches devices with
    /// addresses 3 and 7, Groups becomes 3 and 7; if it matches none, the existing groups stay.
    /// Each scene then updates itself. Any exception, for example from parsing the expression, is
    /// swallowed, and whatever was done up to that point remains.
    /// </summary>
    public void InterpreteDeviceExpression()
    {
      try
      {
        if (this.ccdList.Count > 0)
        {
          // Set Groups according to DeviceExpression
          if (_deviceExpression.Length > 0)
          {
            var interpreter = Scene.interpreter;

            Func<DeviceData, Boolean> myFunc = interpreter.ParseAsDelegate<Func<DeviceData, Boolean>>(this.DeviceExpression);
            var tempDevices = (this.ccdList[0] as ColorControlDeviceGroups).Devices.Values.Where(myFunc);
            if (tempDevices.Count() > 0)
              Groups.Clear();

            foreach (var dev in tempDevices)
              Groups.Add(dev.Address);
          }

          // Set visibility of scenes
          foreach (var s in _list)
          {
            s.InterpreteDeviceExpression();
          }
        }
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// Decrementing i after RemoveAt re-checks the slot the next scene moved into, so every scene
    /// with that ID is removed, not just the first.
    /// </summary>
    public void Delete(int Id)
    {
      for (int i = 0; i < _list.Count; i++)
      {
        if (_list[i].ID == Id)
          _list.RemoveAt(i--);
      }
    }

    /// <summary>
    /// Same scan as the ID overload, so every scene with this name is removed.
    /// </summary>
    public void Delete(string Name)
    {
      for (int i = 0; i < _list.Count; i++)
      {
        if (_list[i].Name == Name)
          _list.RemoveAt(i--);
      }
    }

    /// <summary>
    /// Ignores null and controls already present; each newly added control re-runs
    /// InterpreteDeviceExpression.
    /// </summary>
    public void AddCCD(IColorControl newCCD)
    {
      if (ccdList.Contains(newCCD) == false && newCCD != null)
      {
        ccdList.Add(newCCD);
        this.InterpreteDeviceExpression();
      }
    }

    /// <summary>
    /// Does not re-run the expression, so Groups and the scenes keep what the removed control
    /// produced.
    /// </summary>
    public void RemoveCCD(IColorControl newCCD)
    {
      if (ccdList.Contains(newCCD) == true)
      {
        ccdList.Remove(newCCD);
      }
    }

    private void DoOnBeforeNextSceneSettingHandler(Scene sc, SceneSettings s, IList<int> groups)
    {
      if (OnBeforeNextSceneSetting != null)
        OnBeforeNextSceneSetting(sc, s, groups);
    }

    public void Add(Scene sc)
    {
      // enables check on current scene, e.g. when changing expression on-the-fly
      sc.OnBeforeNextSceneSetting += new OnBeforeNextSceneSettingDelegate(DoOnBeforeNextSceneSettingHandler);
      _list.Add(sc);
    }

    /// <summary>
    /// An index at or past Count returns false. A new delegate with the same target and method
    /// compares equal, so the handler is detached.
    /// </summary>
    public bool Remove(int index)
    {
      bool ret = false;
      if (index < _list.Count)
      {
        _list[index].OnBeforeNextSceneSetting -= new OnBeforeNextSceneSettingDelegate(DoOnBeforeNextSceneSettingHandler);
        _list.RemoveAt(index);
        ret = true;
      }
      return ret;
    }

    public bool Remove(string name)
    {
      bool ret = false;
      // Iterates over a snapshot so scenes can be removed from _list inside the loop; every scene
      // with the name is removed.
      foreach (Scene s in _list.ToList())
      {
        if (s.Name == name)
        {
          s.OnBeforeNextSceneSetting -= new OnBeforeNextSceneSettingDelegate(DoOnBeforeNextSceneSettingHandler);
          _list.Remove(s);
          ret = true;
        }
      }
      return ret;
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    public IEnumerator<Scene> GetEnumerator()
    {
      return _list.GetEnumerator();
    }
    #endregion

   #region Dispose

    private bool _disposed = false;

    public void Dispose()
    {
      // Dispose of unmanaged resources.
      Dispose(true);
      // Suppress finalization.
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Only sets the flag; the set holds nothing here that needs releasing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (!_disposed)
      {
        _disposed = true;
      }
    }
   #endregion
  }
}
