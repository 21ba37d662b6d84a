/*
 * Keeps a table of device scenes keyed by integer in a JSON file and reloads it whenever that file
 * changes on disk. The constructor first resolves the file path. If no file exists it writes
 * sixteen default scenes; otherwise it reads the existing file. Only after that does it start a
 * FileSystemWatcher on that one file. Each change event reloads the table and then calls
 * OnFileChanged with this collection, and Dispose writes the current table back to the file and
 * switches the watcher's events off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;


namespace BelvaBex
{
    #region DEVICESCENES
    public class DeviceSceneCollection : IDisposable
    {
        private string _fullPath;
        private FileSystemWatcher _watcher;
        public delegate void OnFileChangedDelegate(DeviceSceneCollection d);
        /// <summary>
        /// Invoked on the watcher's thread after a successful reload, with this collection as
        /// argument; when null, nothing is called.
        /// </summary>
        public OnFileChangedDelegate OnFileChanged;
        private bool _disposed = false;
        /// <summary>
        /// Replaced as a whole on each successful reload, so a reference taken earlier keeps the
        /// old contents.
        /// </summary>
        public Dictionary<int, DeviceScene> List { get; private set; }

        /// <summary>
        /// A bare file name, so GetFilePath places it under the common application data folder
        /// rather than using it as given.
        /// </summary>
        private string _deviceScenesFilename = "DeviceScenes.json";
        public DeviceSceneCollection()
        {
            _fullPath = GetFilePath(_deviceScenesFilename);
            List = new Dictionary<int, DeviceScene>(16);

            // A read failure here is rethrown by Deserialize and escapes the constructor, so no
            // watcher is created in that case.
            if (!File.Exists(_fullPath))
            {
                DoInitDeviceScenes();
                Serialize();
            }
            else
            {
                Deserialize();
            }
            // The watcher is started only after the first load, so writing the defaults above
            // raises no change event for this instance.
            _watcher = new FileSystemWatcher(Path.GetDirectoryName(_fullPath), Path.GetFileName(_fullPath));
            _watcher.Changed += new FileSystemEventHandler(OnChanged);
            _watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Fills keys 0 to 15 with scenes named "Scene 0" to "Scene 15", dropping any entries
        /// already present.
        /// </summary>
        private void DoInitDeviceScenes()
        {
            List.Clear();
            for (int i = 0; i < 16; i++)
            {
                List.Add(i, new DeviceScene(i, "Scene " + i));
            }
        }

        /// <summary>
        /// Writes the whole table as indented JSON, creating the folder first; any exception from
        /// this is caught and dropped, so callers get no sign of a failed write.
        /// </summary>
        public void Serialize()
        {
            try
            {
                string output = JsonConvert.SerializeObject(List, Formatting.Indented);
                Directory.CreateDirectory(Path.GetDirectoryName(_fullPath));
                File.WriteAllText(_fullPath, output);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A name with a directory part is returned unchanged. A bare name goes into a folder named
        /// after the entry assembly's file under CommonApplicationData; for example, an entry
        /// assembly App.exe gives CommonApplicationData\App\DeviceScenes.json. With no entry
        /// assembly, the name is placed next to the calling assembly.
        /// </summary>
        private string GetFilePath(string filename)
        {
            string dir = Path.GetDirectoryName(filename);
            string ret = filename;
            if (dir == string.Empty)
            {
                if (Assembly.GetEntryAssembly() != null)
                {
                    string appName = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
                    ret = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), appName, filename);
                }
                else if (Assembly.GetCallingAssembly() != null)
                {
                    ret = Path.Combine(Path.GetDirectoryName(Assembly.GetCallingAssembly().Location), filename);
                }
            }
            return ret;
        }

        private void Deserialize()
        {
            try
            {
                // List is replaced only by a complete read, so a failed parse (or a file emptied
                // by a write under way) leaves it as it was, and readers never see it emptied.
                using (StreamReader sr = File.OpenText(_fullPath))
                {
                    JsonSerializer j = new JsonSerializer();
                    List = (Dictionary<int, DeviceScene>)j.Deserialize(sr, typeof(Dictionary<int, DeviceScene>)) ?? throw new InvalidDataException(_fullPath + " is empty!");
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Events are switched off while reloading, so the several Changed events a single save can
        /// raise do not trigger repeated reloads; the 200 ms pause gives the writer time to finish.
        /// A failed read or a throwing callback lands in the catch, which still switches events
        /// back on.
        /// </summary>
        private void OnChanged(object source, FileSystemEventArgs e)
        {
            try
            {
                _watcher.EnableRaisingEvents = false;
                Thread.Sleep(200);
                Deserialize();
                if (OnFileChanged != null)
                {
                    OnFileChanged(this);
                }
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception)
            {
                _watcher.EnableRaisingEvents = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the first call does work; with disposing true it saves the table before stopping
        /// the watcher's events.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    Serialize();
                    if (_watcher != null)
                    {
                        _watcher.EnableRaisingEvents = false;
                    }
                }
                _disposed = true;
            }
        }
    }

    #endregion
}
