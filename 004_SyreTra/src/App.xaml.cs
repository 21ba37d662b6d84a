/*
 * Starts and stops a tray-only WPF application. OnStartup runs a fixed chain of steps; a failed
 * instance or company check calls Shutdown and returns, so no tray icon, view model or NeoLinkBox
 * server is created. CreateNotifyIcon takes the view model from the tray icon's DataContext into
 * dc, and CreateNeoLinkBox then uses dc to wire the server, so the icon must come first.
 * RestartApp and IsAlreadyRunning share the IsRestarting user setting so that a new instance can
 * start while the old one is still exiting. OnExit releases whatever was created.
 */
using System;
using System.Windows;
using System.Diagnostics;
using Evvarix.Helpers;
using NeoLinkBox;
using System.Threading;
using System.Globalization;
using Hardcodet.Wpf.TaskbarNotification;
using System.Windows.Media.Imaging;


namespace SyreTra
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    /// 
    public partial class App : Application
    {
        /// <summary>
        /// Created from the "NotifyIcon" resource in CreateNotifyIcon; it stays null when startup
        /// stops early, hence the null check in OnExit.
        /// </summary>
        public TaskbarIcon notifyIcon;
        /// <summary>
        /// Filled by IsCompanyKnown from the settings and read by SetCompanyIcon to pick the
        /// branding.
        /// </summary>
        public CompanyType Company;

        /// <summary>
        /// View model behind the tray icon; it also supplies the device, cycle and player handed to
        /// the NeoLinkBox server.
        /// </summary>
        private ViewModel.SyreTraViewModel dc;
        private Logger _log;
        private NeoLinkBox.NeoLinkBoxServer _NLBox;

        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            base.OnStartup(e);
            _log = Logger.GetInstance();
            _log.Info("---------------- Starting ----------------");

            // Both checks call Shutdown themselves; the return only skips the remaining setup.
            if (IsAlreadyRunning())
                return;

            if (!IsCompanyKnown())
                return;

            GetLanguageSetting();

            Evvarix.Helpers.Photometric.Init();

            CreateNotifyIcon();

            CreateNeoLinkBox();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                // These guards exist because startup may end before either object is created; an
                // exception from either call is only logged, so the icon below is still disposed.
                if (_NLBox != null)
                    _NLBox.Stop();

                if (dc != null)
                    dc.Shutdown();
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }

            if (notifyIcon != null)
                notifyIcon.Dispose();

            base.OnExit(e);
            _log.Info("---------------- Stopped ----------------");

        }

        private bool IsAlreadyRunning()
        {
            bool isRunning = false;

            // RestartApp sets this flag in the old instance. The flag is cleared first, so only
            // the first start after a restart waits, and the wait gives the old process time to
            // exit before the process count is taken.
            if (SyreTra.Properties.Settings.Default.IsRestarting)
            {
                SyreTra.Properties.Settings.Default.IsRestarting = false;
                SyreTra.Properties.Settings.Default.Save();
                System.Threading.Thread.Sleep(3000);
            }
            Process current = Process.GetCurrentProcess();

            Process[] processes = Process.GetProcessesByName(current.ProcessName);

            // The list includes this process, so any count above one means another process with
            // the same name is running.
            if(processes.Length>1) 
            {
                _log.Error("Application already running!");
                MessageBox.Show(SyreTra.Properties.Resources.ApplicationAlreadyRunning, SyreTra.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                Current.Shutdown();
                isRunning = true;
            }
            return isRunning;
        }

        private bool IsCompanyKnown()
        {
            bool isCompanyKnown = true;
            string company = Settings.GetInstance().Read<string>("SyreTra", "Company", "Unknown");
            // A missing key yields "Unknown", and text that matches no member fails TryParse; both
            // cases end as Unknown.
            if (!Enum.TryParse<CompanyType>(company, out Company))
                Company = CompanyType.Unknown;

            // TryParse also accepts numeric text, so "42" parses without error into a value with
            // no named member; IsDefined rejects that case.
            if (!Enum.IsDefined(typeof(CompanyType), Company) || Company == CompanyType.Unknown)
            {
				_log.Error("Company unknwon --> Shutting down!!");
                MessageBox.Show(SyreTra.Properties.Resources.CompanyUnknown, SyreTra.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
				Current.Shutdown();
                isCompanyKnown = false;
            }
            return isCompanyKnown;
        }

        private static void GetLanguageSetting()
        {

            string language = Settings.GetInstance().Read("SyreTra", "Language", "");
            // Only the UI culture of the startup thread changes, so resource strings follow the
            // setting while number parsing and formatting keep the current culture.
            System.Threading.Thread.CurrentThread.CurrentUICulture = new CultureInfo(language);
        }

        private void CreateNotifyIcon()
        {
            notifyIcon = (TaskbarIcon)FindResource("NotifyIcon");
            // An icon kept in the resources is not shown until it is created.
            notifyIcon.ForceCreate(false);
            dc = notifyIcon.DataContext as ViewModel.SyreTraViewModel;

            SetCompanyIcon();
            SetFontSize();

            // prepare the context menu
            dc.SetupContextMenu();


            // The balloon is shown once, at startup, when the view model reports no connection.
            if (!dc.isConnected)
            {
                notifyIcon.ShowBalloonTip("SyreTra", SyreTra.Properties.Resources.NotConnected, BalloonIcon.Error);
            }
        }

        private void SetFontSize()
        {
            double fontsize = Settings.GetInstance().Read<double>("SyreTra", "FontSize", 14);
            dc.FontSize = fontsize;
        }

        /// <summary>
        /// Any company other than Rendavex gets the Evvarix branding, including values added to the
        /// enum later.
        /// </summary>
        private void SetCompanyIcon()
        {
            // Each branch sets the tray icon plus four application-wide resources, looked up by
            // key elsewhere.
            if (Company == CompanyType.Rendavex)
            {
                Uri iconUri = new Uri("pack://application:,,,/Images/rendavexK.ico", UriKind.RelativeOrAbsolute);
                notifyIcon.IconSource = BitmapFrame.Create(iconUri);
                Current.Resources["CompanyBackground"] = Current.Resources["RendavexBrush"];
                Current.Resources["CompanyTextColor"] = Current.Resources["RendavexTextColor"];
                Current.Resources["CompanyIconPath"] = @"/Images/RendavexK.ico";
                Current.Resources["CompanyLogoPath"] = @"pack://application:,,,/Images/Rendavex.jpg";
            }
            else if (Company == CompanyType.Evvarix)
            {
                Uri iconUri = new Uri("pack://application:,,,/Images/Evvarix.ico", UriKind.RelativeOrAbsolute);
                notifyIcon.IconSource = BitmapFrame.Create(iconUri);
                Current.Resources["CompanyBackground"] = Current.Resources["EvvarixBrush"];
                Current.Resources["CompanyTextColor"] = Current.Resources["EvvarixTextColor"];
                Current.Resources["CompanyIconPath"] = @"/Images/Evvarix.ico";
                Current.Resources["CompanyLogoPath"] = @"pack://application:,,,/Images/Evvarix.jpg";
            }
            else
            {
                Uri iconUri = new Uri("pack://application:,,,/Images/Evvarix.ico", UriKind.RelativeOrAbsolute);
                notifyIcon.IconSource = BitmapFrame.Create(iconUri);
                Current.Resources["CompanyBackground"] = Current.Resources["EvvarixBrush"];
                Current.Resources["CompanyTextColor"] = Current.Resources["EvvarixTextColor"];
                Current.Resources["CompanyIconPath"] = @"/Images/Evvarix.ico";
                Current.Resources["CompanyLogoPath"] = @"pack://application:,,,/Images/Evvarix.jpg";
            }
        }

        public void RestartApp()
        {
            // The flag is saved before the new process starts, so IsAlreadyRunning in the new
            // instance reads it and waits for this one to exit.
            SyreTra.Properties.Settings.Default.IsRestarting = true;
            SyreTra.Properties.Settings.Default.Save();

            Process.Start(ResourceAssembly.Location);
            Current.Shutdown();
        }

        #region NeoLinkBox

        private void CreateNeoLinkBox()
        {
            // The server stays off unless the setting is true; the UDP port defaults to 1025.
            bool enable = Settings.GetInstance().Read<bool>("NeoLinkBox", "Enable", false);

            if (enable)
            {

                int UdpPort = Settings.GetInstance().Read<int>("NeoLinkBox", "UdpPort", 1025);

                _NLBox = new NeoLinkBox.NeoLinkBoxServer(UdpPort);
                if (_NLBox != null)
                {
                    _NLBox.Start();
                    // The server is started even without a view model or device, but the observer,
                    // cycle and player are passed only when both exist.
                    if (dc != null && dc.CcdDevice != null)
                    {
                        _NLBox.AddObserver(dc.CcdDevice);
                        _NLBox.DTCycle = dc.DTCycle;
                        _NLBox.Player = dc.Player;
                    }
                }

            }
        }
        #endregion

        #region DummyUSBWindow
        private void CreateDummyUSBWindow()
        {

        }
        #endregion

    }
}
