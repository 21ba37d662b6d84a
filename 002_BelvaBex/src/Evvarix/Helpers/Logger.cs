using System;
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace Evvarix.Helpers
{
    /// <summary>
    /// Process-wide log, a rolling file &lt;program name&gt;.log in the program's data folder
    /// (see Settings), written through log4net. Safe to call from any thread.
    /// </summary>
    public class Logger
    {
        private static Logger _instance;
        private static readonly object _lock = new object();
        private readonly ILog _log;

        private Logger()
        {
            string folder = Settings.GetDataFolder();
            Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository(typeof(Logger).Assembly);
            PatternLayout layout = new PatternLayout("%date [%thread] %-5level %message%newline");
            layout.ActivateOptions();
            // The file is named after the data folder's last part, e.g. a folder ending in Evvarix
            // gives Evvarix.log. At 5 MB it rolls over and 5 old files are kept, about 30 MB in
            // all. MinimalLock holds the file open only while writing.
            RollingFileAppender appender = new RollingFileAppender
            {
                File = Path.Combine(folder, Path.GetFileName(folder) + ".log"),
                AppendToFile = true,
                RollingStyle = RollingFileAppender.RollingMode.Size,
                MaxSizeRollBackups = 5,
                MaximumFileSize = "5MB",
                StaticLogFileName = true,
                LockingModel = new FileAppender.MinimalLock(),
                Layout = layout
            };
            appender.ActivateOptions();
            hierarchy.Root.AddAppender(appender);
            hierarchy.Root.Level = log4net.Core.Level.Debug;
            hierarchy.Configured = true;
            _log = LogManager.GetLogger(typeof(Logger).Assembly, "Evvarix");
        }

        public static Logger GetInstance()
        {
            // The lock lets only one Logger be built. Each one adds an appender to the root, and
            // two would write every line twice.
            lock (_lock)
            {
                if (_instance == null)
                    _instance = new Logger();
                return _instance;
            }
        }

        public void Debug(string message)
        {
            _log.Debug(message);
        }

        public void Info(string message)
        {
            _log.Info(message);
        }

        public void Error(string message)
        {
            _log.Error(message);
        }
    }
}
