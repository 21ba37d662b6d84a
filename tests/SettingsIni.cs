using System;
using System.IO;
using System.Reflection;
using Evvarix.Helpers;

namespace SyreTra.Tests
{
    /// <summary>
    /// Writes keys into the real settings.ini and puts the file back as it was on Dispose.
    /// Tests that use it join the collection "settings.ini", so they never run at the same time.
    /// </summary>
    internal sealed class SettingsIni : IDisposable
    {
        private readonly byte[] _saved;

        /// <summary>Where Settings keeps its files: CommonApplicationData\&lt;entry exe&gt;.</summary>
        public static string DataFolder
        {
            get
            {
                Assembly exe = Assembly.GetEntryAssembly() ?? typeof(Settings).Assembly;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                    Path.GetFileNameWithoutExtension(exe.Location));
            }
        }

        public string FilePath { get; } = Path.Combine(DataFolder, "settings.ini");

        public SettingsIni()
        {
            _saved = File.Exists(FilePath) ? File.ReadAllBytes(FilePath) : null;
        }

        public void Write(string section, string key, string value)
        {
            Settings.GetInstance().Write<string>(section, key, value);
        }

        public void Dispose()
        {
            if (_saved != null) File.WriteAllBytes(FilePath, _saved); else File.Delete(FilePath);
            Settings.GetInstance(true);
        }
    }
}
