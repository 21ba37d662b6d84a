using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;

namespace Evvarix.Helpers
{
    /// <summary>
    /// The program's settings.ini in CommonApplicationData\&lt;program name&gt;, one instance per
    /// process. Section and key names are case-insensitive; values are written with the invariant
    /// culture. Every Write goes to the file at once.
    /// </summary>
    public class Settings
    {
        private static Settings _instance;
        private static readonly object _lock = new object();

        private readonly string _fileName;
        // section -> (key -> value), in the order they were read or added
        private readonly Dictionary<string, Dictionary<string, string>> _sections =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        private Settings()
        {
            _fileName = Path.Combine(GetDataFolder(), "settings.ini");
            Load();
        }

        /// <summary>
        /// CommonApplicationData plus the entry executable's name without extension (the folder the
        /// installer prepares); the log file goes there too.
        /// </summary>
        internal static string GetDataFolder()
        {
            Assembly exe = Assembly.GetEntryAssembly() ?? typeof(Settings).Assembly;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                Path.GetFileNameWithoutExtension(exe.Location));
        }

        public static Settings GetInstance()
        {
            return GetInstance(false);
        }

        /// <summary>
        /// With reload the file is read again from disk.
        /// </summary>
        public static Settings GetInstance(bool reload)
        {
            lock (_lock)
            {
                if (_instance == null)
                    _instance = new Settings();
                else if (reload)
                    _instance.Load();
                return _instance;
            }
        }

        /// <summary>
        /// Returns defaultValue when the key is missing or its value does not parse as T.
        /// </summary>
        public T Read<T>(string section, string key, T defaultValue)
        {
            string value;
            lock (_lock)
            {
                Dictionary<string, string> keys;
                if (!_sections.TryGetValue(section, out keys) || !keys.TryGetValue(key, out value))
                    return defaultValue;
            }
            try
            {
                if (typeof(T) == typeof(IPAddress))
                {
                    IPAddress address;
                    return IPAddress.TryParse(value, out address) ? (T)(object)address : defaultValue;
                }
                return (T)Convert.ChangeType(value.Trim(), typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public void Write<T>(string section, string key, T value)
        {
            lock (_lock)
            {
                Section(section)[key] = value == null ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
                WriteFile();
            }
        }

        /// <summary>
        /// Writes the file now.
        /// </summary>
        public void Flush()
        {
            lock (_lock)
                WriteFile();
        }

        /// <summary>
        /// Writes the file (on exit).
        /// </summary>
        public void Save()
        {
            Flush();
        }

        private void Load()
        {
            _sections.Clear();
            if (!File.Exists(_fileName))
                return;
            Dictionary<string, string> keys = null;
            foreach (string raw in File.ReadAllLines(_fileName, Encoding.UTF8))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#')
                    continue;
                if (line[0] == '[' && line.EndsWith("]"))
                {
                    keys = Section(line.Substring(1, line.Length - 2).Trim());
                    continue;
                }
                int eq = line.IndexOf('=');
                if (keys != null && eq > 0)
                    keys[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>
        /// The keys of a section, which is added when it is not there yet.
        /// </summary>
        private Dictionary<string, string> Section(string name)
        {
            Dictionary<string, string> keys;
            if (!_sections.TryGetValue(name, out keys))
            {
                keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                _sections.Add(name, keys);
            }
            return keys;
        }

        private void WriteFile()
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, Dictionary<string, string>> section in _sections)
            {
                sb.AppendLine("[" + section.Key + "]");
                foreach (KeyValuePair<string, string> kv in section.Value)
                    sb.AppendLine(kv.Key + "=" + kv.Value);
                sb.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_fileName));
            File.WriteAllText(_fileName, sb.ToString(), Encoding.UTF8);
        }
    }
}
