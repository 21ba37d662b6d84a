using System;
using System.IO;
using System.Reflection;
using Evvarix.Helpers;

namespace SyreTra.Tests.Web
{
    /// <summary>
    /// Writes keys into the real settings.ini and puts the file back as it was on Dispose.
    /// </summary>
    internal sealed class SettingsIni : IDisposable
    {
        private readonly string _path;
        private readonly byte[] _saved;

        public SettingsIni()
        {
            Assembly exe = Assembly.GetEntryAssembly() ?? typeof(Settings).Assembly;
            _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                 Path.GetFileNameWithoutExtension(exe.Location), "settings.ini");
            _saved = File.Exists(_path) ? File.ReadAllBytes(_path) : null;
        }

        public void Write(string section, string key, string value)
        {
            Settings.GetInstance().Write<string>(section, key, value);
        }

        public void Dispose()
        {
            if (_saved != null) File.WriteAllBytes(_path, _saved); else File.Delete(_path);
            Settings.GetInstance(true);
        }
    }
}
