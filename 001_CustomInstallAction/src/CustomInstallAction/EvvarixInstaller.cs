/*
 * Runs as an installer custom action: after the install is committed it reads the install folder
 * and a launch flag from the installer context, creates a shared data folder under ProgramData,
 * copies XML and music files into it, runs the bundled USB driver installer when WMI finds no
 * device of a given name, and optionally starts the application. GetParameters must run first
 * because every later step reads targetdir, AppPath or startup from it. Each step appends a
 * timestamped line to a log file in the user's documents folder. Rollback and Uninstall only log.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using ExecuteCommand;
using System.Management;
using System.Security.Principal;
using System.Security.AccessControl;

namespace CustomInstallAction
{
    /// <summary>
    /// Installer tooling that scans this assembly creates and runs this class because of
    /// RunInstaller(true).
    /// </summary>
    [RunInstaller(true)]
    public class EvvarixInstaller : System.Configuration.Install.Installer
    {
        /// <summary>
        /// Used both as the launch target and, without its extension, as the name of the
        /// ProgramData folder.
        /// </summary>
        const string EXE_NAME = "SyreTra.exe";

        /// <summary>
        /// AppPath, targetdir and startup stay at their defaults until GetParameters fills them in
        /// the Committed handler.
        /// </summary>
        string AppPath;
        string LogFile;
        string targetdir;
        int startup;

        /// <summary>
        /// HINF ファイルを使用して、システム上にデバイスドライバサービスをインストールします。
        /// </summary>
        /// <param name="hwnd"></param>
        /// <param name="ModuleHandle"></param>
        /// <param name="CmdLineBuffer"></param>
        /// <param name="nCmdShow"></param>
        [DllImport("Setupapi.dll", EntryPoint = "InstallHinfSection", CallingConvention = CallingConvention.StdCall)]
        public static extern void InstallHinfSection([In] IntPtr hwnd, [In] IntPtr ModuleHandle, [In, MarshalAs(UnmanagedType.LPWStr)] string CmdLineBuffer, int nCmdShow);

        public EvvarixInstaller()
        {
            // Personal is the documents folder of the account the installer runs under, so the log
            // lands in that user's profile.
            LogFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "SyreTra_Install.log");
            targetdir = string.Empty;
            startup = 0;
            // All real work is hung on Committed, which fires only after Install and Commit have
            // both finished.
            this.Committed += new InstallEventHandler(MyInstaller_Committed);
            this.Committing += new InstallEventHandler(MyInstaller_Committing);
            this.AfterInstall += new InstallEventHandler(MyInstaller_AfterInstall);
        }

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
            Log(string.Format("Installing..({0})", AppPath));
        }

        private void MyInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
        }

        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);
        }
        private void MyInstaller_Committing(object sender, InstallEventArgs e)
        {
        }

        private void MyInstaller_Committed(object sender, InstallEventArgs e)
        {
            // Any exception is logged and swallowed so the commit does not fail, but it skips
            // every step after the one that threw.
            try
            {
                Log("Committed!");
                GetParameters();
                CreateApplicationFolder();

                if (!IsUSBDriverAlredayInstalled())
                {
                    InstallUSBDriver();
                }

                if (startup == 1)
                {
                    RunApplication();
                }
            }
            catch (Exception ex)
            {
                Log(ex.Message);
            }
        }

        private void GetParameters()
        {
            //get the targetdir param
            AppPath = EXE_NAME;
            if (Context.Parameters.ContainsKey("targetdir"))
            {
                var path = Context.Parameters["targetdir"];
                // Drops the last character, which expects a trailing separator: "C:\Apps\Tool\"
                // becomes "C:\Apps\Tool". An empty value throws ArgumentOutOfRangeException, which
                // ends the Committed handler.
                targetdir = path.Substring(0, path.Length - 1);
                Log(String.Format("targetdir:{0}", targetdir));
                // Without a targetdir parameter AppPath stays the bare file name and targetdir
                // stays empty.
                AppPath = Path.Combine(targetdir, EXE_NAME);
            }
            else
            {
                Log("ERROR: No targetdir");
            }

            //get the startup param
            if (Context.Parameters.ContainsKey("startup"))
            {
                Log(String.Format("startup:{0}", Context.Parameters["startup"]));
                // Only a value that parses to exactly 1 launches the application later; "yes",
                // "true" or an empty value all leave startup at 0.
                if (!Int32.TryParse(Context.Parameters["startup"], out startup ))
                {
                    startup = 0;
                }
            }
            else
            {
                Log("ERROR: startup not defined");
            }
        }

        private bool IsUSBDriverAlredayInstalled()
        {
            // Matches the PnP device's Name exactly; any count above zero counts as already
            // installed.
            SelectQuery query = new SelectQuery("Win32_PnPEntity");
            query.Condition = "Name = 'pelralin USB/Zigbee Gateway'";
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
            ManagementObjectCollection collection = searcher.Get();
            Log(String.Format("IsUSBDriverAlredayInstalled:{0}", collection.Count));
            if (collection.Count > 0) return true;
            return false;
        }

        /// <summary>
        /// Zigbee Gateway の USB ドライバを Windows にインストールする
        /// </summary>
        private void InstallUSBDriver()
        {

            var driverpath = Path.Combine(targetdir, "Driver");
            
            Log(String.Format("Install USB Driver...({0})", driverpath));
            StringBuilder commandtxt = new StringBuilder();
            // The driver installer is chosen by the bitness of the operating system, not of the
            // installer process.
            if (Environment.Is64BitOperatingSystem)
            {
                commandtxt.Append(Path.Combine(driverpath, "dpinst64.exe"));
            }
            else
            {
                commandtxt.Append(Path.Combine(driverpath, "dpinst.exe"));
            }

            // If the Driver folder is missing, the step is skipped with no log line saying so.
            if (System.IO.Directory.Exists(driverpath))
            {
                Log(String.Format("Execute...({0})", commandtxt.ToString()));
                // Blocks until the driver installer closes its output or the 10 second wait ends;
                // ExecuteCmd's result, error and exception are not checked here.
                ExecuteCmd.Sync(commandtxt.ToString(), string.Empty);
            }
        }

        /// <summary>
        /// ProgramData 内にアプリケーションフォルダを作成する
        /// </summary>
        private void CreateApplicationFolder()
        {
            var ProgramData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),Path.GetFileNameWithoutExtension(EXE_NAME));
            // The permission change and XML copy happen only when the folder is first created, so
            // a reinstall leaves existing XML files in place.
            if (!System.IO.Directory.Exists(ProgramData))
            {
                Log(String.Format("Create Directory:{0}", ProgramData));
                var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                DirectoryInfo dinfo = System.IO.Directory.CreateDirectory(ProgramData);
                DirectorySecurity dSecurity = dinfo.GetAccessControl();
                // Grants Modify to the built-in Users group for subfolders and files; InheritOnly
                // means the rule applies to children and not to the folder itself.
                FileSystemAccessRule usersAccessRule = new FileSystemAccessRule(
                    users, FileSystemRights.Modify, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.InheritOnly, AccessControlType.Allow);
                bool isModified;
                dSecurity.ModifyAccessRule(AccessControlModification.Add, usersAccessRule, out isModified);
                dinfo.SetAccessControl(dSecurity);

                Log("Copy *.xml Files");
                DirectoryInfo di = new DirectoryInfo(targetdir);
                FileInfo[] miscfiles = di.GetFiles("*.xml");
                foreach (var miscfile in miscfiles)
                {
                    // true overwrites a file of the same name; only XML files at the top level of
                    // the install folder are copied.
                    miscfile.CopyTo(Path.Combine(ProgramData, miscfile.Name), true);
                }

              
            }

            // The music copy has its own try, so a failure here is logged and the caller still
            // goes on to the driver check.
            try
            {
                {
                    var musicfolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Path.GetFileNameWithoutExtension(EXE_NAME), "music");
                    if (!System.IO.Directory.Exists(musicfolder))
                    {
                        Log(String.Format("Create Directory:{0}", musicfolder));
                        System.IO.Directory.CreateDirectory(musicfolder);
                    }
                    Log("Copy *.mp3 Files");
                    var org_musicfolder = Path.Combine(targetdir, "music");
                    if (System.IO.Directory.Exists(org_musicfolder))
                    {
                        DirectoryInfo di = new DirectoryInfo(org_musicfolder);
                        // Copies every file at the top level of the music folder on each run,
                        // replacing same-named files; subfolders are not copied.
                        FileInfo[] musicfiles = di.GetFiles("*.*");
                        foreach (var musicfile in musicfiles)
                        {
                            musicfile.CopyTo(Path.Combine(musicfolder, musicfile.Name), true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log(ex.Message);
            }
        }

        /// <summary>
        /// アプリケーションを実行する
        /// </summary>
        private void RunApplication()
        {
            Log(String.Format("Run Application...({0})", AppPath));
            // Starts the application and returns without waiting for it.
            System.Diagnostics.Process.Start(AppPath);
        }

        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);
            try
            {
                Log("Rolling back..");
            }
            catch (Exception ex)
            {
                Log(ex.Message);
            }
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
            try
            {
                Log("Uninstalling..");
                // assemblypath is the location of the installer assembly, so its directory is
                // taken as the install folder; the value is only logged.
                if (Context.Parameters.ContainsKey("assemblypath"))
                {
                    targetdir = Path.GetDirectoryName(Context.Parameters["assemblypath"]);
                    Log(String.Format("targetdir:{0}", targetdir));
                }
            }
            catch (Exception ex)
            {
                Log(ex.Message);
            }
        }

        private void Log(string msg)
        {
            // Each call opens, appends and closes the file; an error opening it is outside the try
            // and reaches the caller.
            using (StreamWriter log = File.AppendText(LogFile))
            {
                try
                {
                    // Lines look like the general date/time format, a tab, then the message.
                    string strLog = string.Format("{0:G}\t{1} ", System.DateTime.Now, msg);
                    log.WriteLine(strLog);
                    log.Flush();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Copies a folder's files and, when copySubDirs is true, recurses into each subfolder;
        /// throws DirectoryNotFoundException if the source is missing.
        /// </summary>
        private static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
        {
            // Get the subdirectories for the specified directory.
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: "
                    + sourceDirName);
            }

            // Subfolders are listed before the destination is created, so a destination inside the
            // source is not copied into itself.
            DirectoryInfo[] dirs = dir.GetDirectories();
            // If the destination directory doesn't exist, create it.
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            // Get the files in the directory and copy them to the new location.
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string temppath = Path.Combine(destDirName, file.Name);
                // false makes CopyTo throw IOException when the destination file already exists.
                file.CopyTo(temppath, false);
            }

            // If copying subdirectories, copy them and their contents to new location.
            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    string temppath = Path.Combine(destDirName, subdir.Name);
                    DirectoryCopy(subdir.FullName, temppath, copySubDirs);
                }
            }
        }
    }

}
