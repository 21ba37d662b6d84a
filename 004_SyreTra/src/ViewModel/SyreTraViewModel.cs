/*
 * Connects the tray icon's WPF bindings, context menu and windows to one Evvarix.SyreTra client
 * held in _syreTra. Values set through the properties go to the client. The client's
 * PropertyChanged events come back through PropertyChangedHandler, which renames them for bindings
 * and, depending on the name, rebuilds or re-checks menu parts, updates the tooltip and balloon,
 * and refreshes an open CIE chart. Methods that touch WPF objects move themselves to the UI thread
 * with a blocking Dispatcher.Invoke. The control, settings, network and image windows share
 * Application.Current.MainWindow as their single slot, while the two scene windows are tracked in
 * their own fields. The menu-check methods read submenu fields that SetupContextMenu fills, so it
 * must have run first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using BelvaBex;
using System.Security.Principal;
using Hardcodet.Wpf.TaskbarNotification;
using MvvmFoundation.Wpf;
using Evvarix;
using Evvarix.Helpers;
using SyreTra.Properties;
using System.Windows.Threading;

namespace SyreTra.ViewModel
{
    /// <summary>
    /// View model behind the tray icon. It forwards colour values to the Evvarix.SyreTra
    /// instance it owns in _syreTra and mirrors that object's change notifications as its own. It also
    /// builds the tray context menu and opens the control, setup, image and settings windows
    /// through Application.Current.MainWindow.
    /// </summary>
    internal class SyreTraViewModel : ObservableObject
    {
        #region Member
        /// <summary>
        /// Backing value of ErrorText; it holds the last error shown, not a pending one.
        /// </summary>
        private string _errorText;
        /// <summary>
        /// Set to the new value on every real change of DTCycleEnabled, so it is true only when the
        /// latest change switched the cycle on.
        /// </summary>
        private bool _DTCycleHasChangedNowToTrue;
        /// <summary>
        /// Decides which control window ShowControlWindow builds: EXPERT gives the XY chart window,
        /// RGB and CCT give the CCT/RGB window.
        /// </summary>
        private SyreTraMode _syreTraMode;
        private Evvarix.SyreTra _syreTra;
        /// <summary>
        /// Copied into the context menu and into each window opened from here when they are
        /// created.
        /// </summary>
        private double _fontSize = 14;

        /// <summary>
        /// Context menu of the App's notifyIcon, fetched again on each SetupContextMenu run.
        /// </summary>
        ContextMenu _Menu;
        /// <summary>
        /// Submenu handles are found by name or created in the Add*MenuItems methods.
        /// CheckSequenceInMenu and CheckGroupInMenu read them, so the menu must have been built
        /// before those run.
        /// </summary>
        MenuItem _miScenes;
        MenuItem _miSequences;
        MenuItem _miGroups;
        MenuItem _miGroupsExtended;
        MenuItem _miGroupsNone;
        MenuItem _miDTCycle;

        /// <summary>
        /// Last scene reported by the client. getBalloonText(Scene) reads its remark while a
        /// sequence runs, and CheckSequenceInMenu clears it when no sequence is current.
        /// </summary>
        Scene ActualScene;
        /// <summary>
        /// Filled by the getBalloonText overloads and shown by SetBallonAndToolTipText. The message
        /// is only non-empty for scene text, where it carries the scene remark.
        /// </summary>
        string BalloonTipTitle;
        string BalloonTipMessage;

        /// <summary>
        /// Non-modal windows kept in fields, so a second request reuses the open window instead of
        /// creating another; CloseAWindow clears them.
        /// </summary>
        SceneDefinitionWindow _sceneDefWindow;
        SceneSetupWindow _sceneSetupWindow;

        Evvarix.Helpers.Logger _log;

        /// <summary>
        /// Brightness saved by ToggleBrightness on switching off and written back on switching on.
        /// It starts at 0, so switching on before any switch-off writes 0.
        /// </summary>
        byte _lastBrigthness;

        /// <summary>
        /// Scene numbers 0 to 15 for the scene ComboBox; the selected index is passed to
        /// RecallScene.
        /// </summary>
        List<int> _sceneNr;
        int _currentSceneNr;

        #endregion

        #region Property

        /// <summary>
        /// Assigning this shows the text at once in a modal error box, so the assignment blocks
        /// until the box is dismissed; the Show* error paths use it as their error display.
        /// </summary>
        public string ErrorText
        {
            get { return _errorText; }
            set
            {
                _errorText = value;
                MessageBox.Show(_errorText, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Pass-through to the client. This setter raises no event; bindings learn of the change
        /// only when the client's "cct" notification is mapped to "CCT" in PropertyChangedHandler.
        /// </summary>
        public int CCT
        {
            get { return _syreTra.cct; }
            set { _syreTra.cct = value; }
        }

        public double duv
        {
            get { return _syreTra.duv; }
        }

        /// <summary>
        /// The int is cast to byte. In the default unchecked context only the low 8 bits survive,
        /// so 256 becomes 0; callers must stay within 0 to 255. Both names are raised because they
        /// show the same value.
        /// </summary>
        public int Brightness
        {
            get { return _syreTra.brightness; }
            set
            {
                _syreTra.brightness = (byte)value;
                RaisePropertyChanged("Brightness");
                RaisePropertyChanged("BrightnessPercent");
            }
        }

        /// <summary>
        /// Getter example: brightness 128 gives 128 / 255 * 100 = 50.19, truncated to 50. Setter
        /// example: 50 gives 0.5 * 255 = 127.5, truncated to 127, which then reads back as 49. A
        /// round trip through percent can therefore lose a step.
        /// </summary>
        public int BrightnessPercent
        {
            get { return (int)((_syreTra.brightness / 255.0) * 100.0); }
            set
            {
                _syreTra.brightness = (byte)((value / 100.0) * 255.0);
                RaisePropertyChanged("BrightnessPercent");
                RaisePropertyChanged("Brightness");
            }
        }

        /// <summary>
        /// Reads from the client's rgb array at index 0, but writes through its separate r
        /// property; G and B use indices 1 and 2 in the same way.
        /// </summary>
        public byte R
        {
            get { return _syreTra.rgb[0]; }
            set { _syreTra.r = value; }
        }

        public byte G
        {
            get { return _syreTra.rgb[1]; }
            set { _syreTra.g = value; }
        }

        public byte B
        {
            get { return _syreTra.rgb[2]; }
            set { _syreTra.b = value; }
        }

        public float[] XY
        {
            get { return _syreTra.xy; }
            set { _syreTra.xy = value; }
        }

        public float X
        {
            get { return _syreTra.x; }
            set { _syreTra.x = value; }
        }

        public float Y
        {
            get { return _syreTra.y; }
            set { _syreTra.y = value; }
        }

        /// <summary>
        /// ShowControlWindow puts this back to the client's stdfadetime when the control window
        /// closes.
        /// </summary>
        public int fadetime
        {
            get { return _syreTra.fadetime; }
            set { _syreTra.fadetime = value; }
        }

        /// <summary>
        /// Acts only on an actual change, so setting the same value raises nothing. The CCT/RGB
        /// window is resized first, then events go out for this flag and for two properties that
        /// read or depend on it.
        /// </summary>
        public bool DTCycleEnabled
        {
            get { return _syreTra.IsDTCycleEnabled; }
            set
            {
                if (_syreTra.IsDTCycleEnabled != value)
                {
                    _syreTra.IsDTCycleEnabled = value;
                    _DTCycleHasChangedNowToTrue = value;
                    ResizeApplicationWindow();
                    RaisePropertyChanged("DTCycleEnabled");
                    RaisePropertyChanged("CCTModeEnabled");
                    RaisePropertyChanged("IsDTCycleTimeLapseEnabled");
                }
            }

        }

        public DaytimeCCT DTCycle
        {
            get { return _syreTra.DTCycle; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [is daytime cicle time lapse enabled].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [is daytime cicle time lapse enabled]; otherwise, <c>false</c>.
        /// </value>
        public bool IsDTCycleTimeLapseEnabled
        {
            get
            {
                return _syreTra.IsTimeLapseEnabled;
            }
            // Raises no event of its own; bindings are told to refresh it when DTCycleEnabled
            // changes.
            set
            {
                _syreTra.IsTimeLapseEnabled = value;
            }
        }
        /// <summary>
        /// Pass-through that raises its own change event, unlike most other client pass-throughs
        /// here.
        /// </summary>
        public bool isAutostart
        {
            get { return _syreTra.isAutostart; }
            set { _syreTra.isAutostart = value; RaisePropertyChanged("isAutostart"); }
        }
        /// <summary>
        /// Every real mode change turns the daytime cycle off and closes whatever window sits in
        /// MainWindow, so the next ShowControlWindow builds the window for the new mode.
        /// </summary>
        public SyreTraMode SyreTraMode
        {
            get { return _syreTraMode; }
            set
            {
                if (_syreTraMode != value)
                {
                    // switch off DTCycle by switch mode
                    _syreTraMode = value;
                    DTCycleEnabled = false;
                    RaisePropertyChanged("RGBModeEnabled");
                    RaisePropertyChanged("CCTModeEnabled");
                    RaisePropertyChanged("ExpertModeEnabled");
                    if (Application.Current.MainWindow != null)
                    {
                        Application.Current.MainWindow.Close();
                    }
                }
            }
        }

        /// <summary>
        /// The assigned value is ignored; any assignment goes through ToggleRALTETRAMode, so each
        /// set flips the mode.
        /// </summary>
        public bool RGBModeEnabled
        {
            get { return _syreTraMode == SyreTraMode.RGB; }
            set { ToggleRALTETRAMode(SyreTraMode.RGB); }
        }
        public bool ExpertModeEnabled
        {
            get { return _syreTraMode == SyreTraMode.EXPERT; }
            set { ToggleRALTETRAMode(SyreTraMode.EXPERT); }
        }
        public bool CCTModeEnabled
        {
            get { return _syreTraMode == SyreTraMode.CCT; }
            set { ToggleRALTETRAMode(SyreTraMode.CCT); }
        }
        /// <summary>
        /// Each flag toggles between its own mode and a fallback: RGB and EXPERT fall back to CCT,
        /// and CCT falls back to RGB. Example: in EXPERT, a CCT request gives CCT; a second CCT
        /// request gives RGB. A mode value other than these three changes nothing.
        /// </summary>
        private void ToggleRALTETRAMode(SyreTraMode p)
        {
            if (p == SyreTraMode.RGB)
            {
                if (_syreTraMode == SyreTraMode.RGB)
                {
                    SyreTraMode = SyreTraMode.CCT;
                }
                else
                {
                    SyreTraMode = SyreTraMode.RGB;
                }


            }
            else if (p == SyreTraMode.CCT)
            {
                if (_syreTraMode == SyreTraMode.CCT)
                {
                    SyreTraMode = SyreTraMode.RGB;
                }
                else
                {
                    SyreTraMode = SyreTraMode.CCT;
                }
            }
            else if (p == SyreTraMode.EXPERT)
            {
                if (_syreTraMode == SyreTraMode.EXPERT)
                {
                    SyreTraMode = SyreTraMode.CCT;
                }
                else
                {
                    SyreTraMode = SyreTraMode.EXPERT;
                }
            }
        }
        /// <summary>
        /// Filled by GetVersionAndType during each menu build, and null before the first build.
        /// </summary>
        public string ExitAndVersion { get; private set; }
        /// <summary>
        /// Used as the CanExecute condition for the control and network window commands.
        /// </summary>
        public bool isConnected
        {
            get { return _syreTra.isConnected; }
        }
        public ColorControlDevice CcdDevice
        {
            get { return _syreTra.AssignedColorControlDevice; }
        }
        public SequencePlayer Player
        {
            get
            {
                return _syreTra.Player;
            }
        }
        /// <summary>
        /// Evaluated anew on each read by checking the current Windows identity for the built-in
        /// Administrators role. Under UAC an unelevated process reports false here. It gates the
        /// setup menu items and the broadcast group entry.
        /// </summary>
        public bool IsUserAdministrator
        {
            get
            {
                WindowsPrincipal pricipal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                bool hasAdministrativeRight = pricipal.IsInRole(WindowsBuiltInRole.Administrator);
                return hasAdministrativeRight;
            }
        }
        /// <summary>
        /// Raises its event only on an actual change. The menu and windows take the value when
        /// SetupContextMenu or a Show* method creates them.
        /// </summary>
        public double FontSize
        {
            get { return _fontSize; }
            set
            {
                if (_fontSize != value)
                {
                    _fontSize = value;
                    RaisePropertyChanged("FontSize");
                }
            }
        }

        /// <summary>
        /// Written by the getBalloonText overloads and copied to the tray icon tooltip when
        /// non-empty.
        /// </summary>
        public string ToolTipText { get; private set; }
        /// <summary>
        /// Label of the on/off action. PropertyChangedHandler sets it from the brightness once the
        /// client is initialized.
        /// </summary>
        public string OnOffString { get; private set; }
        public List<int> SceneNr
        {
            get { return _sceneNr; }
        }

        /// <summary>
        /// Raises its event on every set, even when the value is unchanged.
        /// </summary>
        public int CurrentSceneNr
        {
            get { return _currentSceneNr; }
            set { _currentSceneNr = value; RaisePropertyChanged("CurrentSceneNr"); }
        }
        #endregion Property

        #region Constructor
        /// <summary>
        /// _syreTra.Init runs after the handler is attached, so notifications raised during Init reach
        /// PropertyChangedHandler, which ignores them until _syreTra.IsInitialized becomes true.
        /// </summary>
        public SyreTraViewModel()
        {
            _log = Logger.GetInstance();
            _log.Debug("Starting SyreTraViewModel");
            // CCT is the starting mode, so the first ShowControlWindow opens the CCT/RGB window.
            _syreTraMode = SyreTraMode.CCT;
            _syreTra = new Evvarix.SyreTra();
            _syreTra.PropertyChanged += PropertyChangedHandler;
            _syreTra.Init();
            // Starting label. It is only replaced when a brightness notification arrives after
            // initialization.
            OnOffString = SyreTra.Properties.Resources.Off;
            ToolTipText = string.Empty;
            _DTCycleHasChangedNowToTrue = false;
            // Sixteen entries, 0 through 15; the list grows past its starting capacity as needed.
            _sceneNr = new List<int>(15);
            for (int i = 0; i < 16; i++)
            {
                _sceneNr.Add(i);
            }
            // Assigned through the setter, so a change event is raised from the constructor.
            CurrentSceneNr = 0;
        }


        #endregion Constructor

        #region Private Methods

        /// <summary>
        /// Maps client property names to the names bindings use and refreshes the menu parts that
        /// depend on them. Branches that end in return skip the shared tail: the tooltip/balloon
        /// refresh and the CIE chart update. All other branches, the empty fadetime branch, and
        /// names not listed here fall through to that tail.
        /// </summary>
        private void PropertyChangedHandler(object sender, PropertyChangedEventArgs args)
        {
            // Changes raised before _syreTra finishes initializing are dropped, so no menu or balloon
            // work runs against a half-built client.
            if (_syreTra.IsInitialized == false)
            {
                return;
            }

            if (args.PropertyName == "cct")
            {
                RaisePropertyChanged("CCT");
            }
            else if (args.PropertyName == "brightness")
            {
                RaisePropertyChanged("Brightness");
                RaisePropertyChanged("BrightnessPercent");
                // The label is the reverse of the state: brightness above 0 gives the Off text and
                // 0 gives the On text, matching what ToggleBrightness would do next.
                if (_syreTra.brightness > 0)
                {
                    OnOffString = SyreTra.Properties.Resources.Off;
                }
                else
                {
                    OnOffString = SyreTra.Properties.Resources.On;
                }
                RaisePropertyChanged("OnOffString");
            }
            else if (args.PropertyName == "r" || args.PropertyName == "g" || args.PropertyName == "b")
            {
                RaisePropertyChanged("R");
                RaisePropertyChanged("G");
                RaisePropertyChanged("B");
            }
            else if (args.PropertyName == "x" || args.PropertyName == "y")
            {
                RaisePropertyChanged("X");
                RaisePropertyChanged("Y");

            }
            else if (args.PropertyName == "duv")
            {
                RaisePropertyChanged("duv");

            }
            else if (args.PropertyName == "fadetime")
            {

            }
            else if (args.PropertyName == "SpheroConnected")
            {
                setSpheroConnectText();
            }

            else if (args.PropertyName == "isNewVersionAvailable")
            {
                AddNewVersionItem(true);
                return;
            }
            else if (args.PropertyName == "RunningSequence")
            {
                CheckSequenceInMenu();
                return;
            }
            else if (args.PropertyName == "IsDTCycleEnabled")
            {
                CheckSequenceInMenu();
            }
            else if (args.PropertyName == "Sequences")
            {
                if (_syreTra.Sequences.ErrorText.Length > 0)
                {
                    _log.Error(_syreTra.Sequences.ErrorText);
                    MessageBox.Show(_syreTra.Sequences.ErrorText, SyreTra.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    SetupContextMenu();
                }
                return;
            }
            else if (args.PropertyName == "groupids")
            {
                CheckGroupInMenu();
            }
            else if (args.PropertyName == "GroupsWithoutBroadcast")
            {
                SetupContextMenu();
                return;
            }
            else if (args.PropertyName == "scene")
            {
                // scene changed
                ActualScene = _syreTra.scene;
            }

            // The balloon and tooltip are refreshed only when _syreTra.showBalloon is set. The CIE chart
            // refresh below runs in both cases.
            if (_syreTra.showBalloon)
            {
                SetBallonAndToolTipText();
            }
            UpdateCIEChart();
        }

        /// <summary>
        /// The daytime cycle is switched off before _syreTra is disposed, so the change still reaches a
        /// live client. Application.Current.Shutdown comes last.
        /// </summary>
        public void Shutdown()
        {
            // capsule DT Cycle off
            
            if (this.DTCycleEnabled == true)
            {
                // Only a NeoLink device gets the extra CallScene(2, false) call; for any device
                // the flag is cleared on the next step.
                if (_syreTra.AssignedColorControlDevice is NeoLink)
                {
                    // teraminate the DTCycle on NeoLink
                    (_syreTra.AssignedColorControlDevice as NeoLink).CallScene(2, false);
                }
            }
            // Cleared even when it is already false; the setter then does nothing.
            DTCycleEnabled = false;
            this._syreTra.Dispose();
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Switching off stops all running sequences before saving the level and writing 0.
        /// Example: at 200, off stores 200 and sets 0; the next call writes 200 back.
        /// </summary>
        public void ToggleBrightness()
        {
            if (_syreTra.brightness > 0)
            {
                // off
                _syreTra.StopAllSequences();
                _lastBrigthness = _syreTra.brightness;
                _syreTra.brightness = 0;
            }
            else
            {
                // on
                _syreTra.brightness = _lastBrigthness;
            }
        }

        /// <summary>
        /// Rebuilds the scene, sequence and group submenus, applies visibility, sets the version
        /// label and re-adds a pending update entry, all from the client's current state. Each
        /// Add*MenuItems clears its submenu before refilling, so calling this again does not double
        /// the entries.
        /// </summary>
        public void SetupContextMenu()
        {
            // The menu can be rebuilt from _syreTra's notifications on another thread. WPF controls may
            // only be touched on the UI thread, so the call is marshalled over and waits there.
            if (Application.Current.CheckAccess() == false)
            {
                Application.Current.Dispatcher.Invoke(() => SetupContextMenu());
                return;
            }

            // Any failure shows a plain message box and skips the remaining build steps.
            try
            {
                // Application.Current must be an App, because its notifyIcon menu is used; a
                // missing menu skips the build.
                _Menu = (Application.Current as App).notifyIcon.ContextMenu;
                if (_Menu != null)
                {
                    _Menu.FontSize = FontSize;
                    AddScenesMenuItems(_Menu);
                    AddSeqeuncesMenuItems(_Menu);
                    SetMenuItemsVisibility(_Menu);
                    // Groups need a connected client. Without one, most top-level items are
                    // disabled instead, and group entries from an earlier build are left as they
                    // were.
                    if (_syreTra.isConnected)
                    {
                        AddGroupsMenuItems(_Menu);
                    }
                    else
                    {
                        DisableNearlyAllMenuItems(_Menu);
                    }
                    GetVersionAndType();
                    // a new version reported before Init had finished
                    if (_syreTra.versionHelper.isNewVersionAvailable)
                        AddNewVersionItem(true);
                    _Menu.UpdateLayout();
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }

        /// <summary>
        /// The "MenuItemsVisible" setting under "SyreTra" controls the top-level items. "ALL"
        /// leaves them, "NONE" hides everything except miExit, and any other string hides each item
        /// whose Name is not a substring of it. Example: "miScenes;miExit" keeps miScenes and
        /// miExit, and would also keep an item named "miScene". Items are only collapsed here,
        /// never shown again.
        /// </summary>
        private void SetMenuItemsVisibility(ContextMenu Menu)
        {
            // Visibility of MenuItems on the GUI
            string s = Evvarix.Helpers.Settings.GetInstance().Read<string>("SyreTra", "MenuItemsVisible", "ALL");
            if (s.Equals("NONE"))
            {
                foreach (var i in Menu.Items) (i as Control).Visibility = Visibility.Collapsed;
                this.setMenuItemsVisibility("miExit", Menu, Visibility.Visible);
            }
            else
                if (!s.Equals("ALL"))
                {
                    foreach (var i in Menu.Items)
                    {
                        // hide all items not included inside visible items list
                        // do a simple contains which include sub string
                        if (s.Contains((i as Control).Name) == false)
                        {
                            (i as Control).Visibility = Visibility.Collapsed;
                        }
                    }
                }

            // Sphero Icon set?
            if (_syreTra.useSphero)
            {
                // With Sphero in use, the entry stays and its child is labelled Connect or
                // Disconnect.
                setSpheroConnectText();
            }
            else
            {
                this.setMenuItemsVisibility("miSphero", Menu, Visibility.Collapsed);

            }

            // Non-administrators still see these entries, but disabled. The name lookup also
            // searches submenus.
            if (IsUserAdministrator == false)
            {
                // only for admins
                MenuItem m = this.getMenuItemByName("miNetworkSetup", Menu.Items);
                if (m != null) m.IsEnabled = false;
                m = this.getMenuItemByName("miSceneSetup", Menu.Items);
                if (m != null) m.IsEnabled = false;
            }
        }

        /// <summary>
        /// The assigned device must be a ColorControlDeviceGroups, since the cast result is used
        /// directly. Each group becomes a checkable entry tagged with its ID, in ascending ID
        /// order. GroupClick and CheckGroupInMenu match these tags against the client's groupids.
        /// </summary>
        private void AddGroupsMenuItems(ContextMenu Menu)
        {
            _miGroups = getMenuItemByName("miGroups", Menu.Items);
            if (_miGroups != null)
            {
                _miGroups.Items.Clear();

                foreach (var p in ((_syreTra.AssignedColorControlDevice as ColorControlDeviceGroups).Groups.Values).OrderBy(g => g.ID))
                {
                    MenuItem m = new MenuItem();
                    m.Header = p.Name;
                    m.Name = "miGroup" + p.ID;
                    m.Click += GroupClick;
                    m.IsCheckable = true;
                    m.Tag = (int)p.ID;
                    // The broadcast group is listed only for administrators; every other group is
                    // listed for everyone.
                    if (p.ID != (_syreTra.AssignedColorControlDevice as ColorControlDeviceGroups).Broadcast_Address || IsUserAdministrator == true)
                    {
                        _miGroups.Items.Add(m);
                    }
                }
                // "AllowExtendedGroupSelection" is off by default. When on, an (Extended) entry
                // opens a multi-select window instead of selecting one group.
                bool allowE = Evvarix.Helpers.Settings.GetInstance().Read<bool>("SyreTra", "AllowExtendedGroupSelection", false);
                if (allowE == true)
                {

                    {
                        _miGroupsExtended = new MenuItem();
                        _miGroupsExtended.Header = "(Extended)";
                        _miGroupsExtended.Name = "miGroupExtended";
                        _miGroupsExtended.Click += GroupExtendedClick;
                        _miGroupsExtended.IsCheckable = true;
                        // Fixed tags keep this entry and (None) apart from the group IDs when
                        // check marks are set.
                        _miGroupsExtended.Tag = int.MaxValue - 1;

                        _miGroups.Items.Add(_miGroupsExtended);
                    }
                }

                {
                    // Clicking (None) runs GroupClick like a group entry: when checked, groupids
                    // becomes just int.MaxValue; when unchecked, that value is removed.
                    _miGroupsNone = new MenuItem();
                    _miGroupsNone = new MenuItem();
                    _miGroupsNone.Header = "(None)";
                    _miGroupsNone.Name = "miGroupNone";
                    _miGroupsNone.Click += GroupClick;
                    _miGroupsNone.IsCheckable = true;
                    _miGroupsNone.Tag = int.MaxValue;

                    _miGroups.Items.Add(_miGroupsNone);
                }
                // The new entries start unchecked, so check marks and the header are set straight
                // after the rebuild.
                this.CheckGroupInMenu();
            }
        }

        /// <summary>
        /// The daytime cycle entry comes first with tag -1, then one checkable entry per client
        /// sequence tagged with its ID. SequenceClick uses the -1 tag to tell the cycle apart from
        /// sequences.
        /// </summary>
        private void AddSeqeuncesMenuItems(ContextMenu Menu)
        {

            _miSequences = getMenuItemByName("miSequences", Menu.Items);
            if (_miSequences != null)
            {
                _miSequences.Items.Clear();
                _miDTCycle = new MenuItem();
                _miDTCycle.Header = SyreTra.Properties.Resources.DaytimeCycle;
                _miDTCycle.Name = "miDaytimeCycle";
                _miDTCycle.Click += SequenceClick;
                // The image is an application resource loaded through the pack URI scheme.
                _miDTCycle.Icon = new Image() { Source = new BitmapImage(new Uri("pack://application:,,,/Images/DTCycle.png")) };
                _miDTCycle.IsCheckable = true;
                _miDTCycle.Tag = -1;
                _miSequences.Items.Add(_miDTCycle);
                foreach (var s in _syreTra.Sequences)
                {
                    MenuItem m = new MenuItem();
                    m.Header = s.Name;
                    m.Name = "miSequence" + s.ID;
                    m.Click += SequenceClick;
                    m.IsCheckable = true;
                    m.Tag = s.ID;
                    _miSequences.Items.Add(m);
                }
                // Sets check marks, the header and the icon for the rebuilt entries.
                CheckSequenceInMenu();
            }
        }

        /// <summary>
        /// A read-only ComboBox of scene numbers 0 to 15 heads the submenu, followed by one entry
        /// per client scene tagged with its ID for SceneClick. The ComboBox is new on each build,
        /// so it starts with no selection.
        /// </summary>
        private void AddScenesMenuItems(ContextMenu Menu)
        {
            _miScenes = getMenuItemByName("miScenes", Menu.Items);
            if (_miScenes != null)
            {
                _miScenes.Items.Clear();

                ComboBox b = new ComboBox();
                b.IsReadOnly = true;
                b.Width = 50;
                b.ItemsSource = SceneNr;

                b.SelectionChanged += b_SelectionChanged;
                _miScenes.Items.Add(b);

                foreach (var s in _syreTra.Scenes)
                {
                    MenuItem m = new MenuItem();
                    m.Header = s.Name;
                    m.Name = "miScence" + s.ID;
                    m.Click += SceneClick;
                    m.Tag = s.ID;
                    _miScenes.Items.Add(m);
                }
                _miScenes.UpdateLayout();
            }

        }
        /// <summary>
        /// The index equals the scene number because SceneNr lists 0 to 15 in order; example:
        /// choosing 7 recalls scene 7.
        /// </summary>
        void b_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _syreTra.RecallScene((sender as ComboBox).SelectedIndex);
        }
        /// <summary>
        /// Gets the Version and the Device Type
        /// </summary>
        private void GetVersionAndType()
        {
            Assembly asm = Assembly.GetEntryAssembly();
            var name = asm.GetName();
            var version = name.Version;
            string vString = version.Major.ToString() + "." + version.Minor.ToString() + "." + version.Build.ToString();
            string type = string.Empty;
            // Device types other than the three named leave the type empty, so the label ends in
            // "/ ". Example: "<Exit text> (V 2.3.1) / Stick".
            if (_syreTra.deviceInfo.deviceType == DeviceType.PELRALIN_USB_STICK)
            {
                type = "Stick";
            }
            else if (_syreTra.deviceInfo.deviceType == DeviceType.NEOLINK_UDP)
            {
                type = "Box";
            }
            else if (this._syreTra.deviceInfo.deviceType == DeviceType.LUNATONE_DALI_MOUSE)
            {
                type = "Mouse";
            }
            ExitAndVersion = Properties.Resources.Exit + " (V " + vString + ") / " + type;
            RaisePropertyChanged("ExitAndVersion");
        }

        /// <summary>
        /// When the entry already exists, the method returns before the balloon, so the balloon
        /// shows once per entry added. If miSettings cannot be found, the balloon still shows but
        /// no entry is added.
        /// </summary>
        private void AddNewVersionItem(bool add)
        {
            if (Application.Current.CheckAccess() == false)
            {
                Application.Current.Dispatcher.Invoke(() => AddNewVersionItem(add));
                return;
            }

            // A true call adds the update entry under Settings once: the new version is reported
            // by the version check and again by each menu build. The removal branch searches the
            // top-level Items.
            ContextMenu Menu = (Application.Current as App).notifyIcon.ContextMenu;
            if (Menu != null)
            {
                if (add)
                {
                    if (getMenuItemByName("miUpdateNewVersion", Menu.Items) != null)
                        return;
                    var miSettings = getMenuItemByName("miSettings", Menu.Items);
                    if (miSettings != null)
                    {
                        var miUpdateNewVersion = new MenuItem();
                        miUpdateNewVersion.Header = ("Update to " + _syreTra.versionHelper.NewVersion.ToString());
                        miUpdateNewVersion.Name = "miUpdateNewVersion";
                        miUpdateNewVersion.Click += UpdatetoNewVersionClick;
                        miSettings.Items.Add(miUpdateNewVersion);
                        miSettings.UpdateLayout();
                    }
                    (Application.Current as App).notifyIcon.ShowBalloonTip("SyreTra", string.Format("New Version ({0}) available!", _syreTra.versionHelper.NewVersion), BalloonIcon.Info);
                }
                else
                {
                    var existingItem = this.getMenuItemByName("miUpdateNewVersion", Menu.Items);
                    if (existingItem != null)
                    {
                        Menu.Items.Remove(existingItem);
                        existingItem.UpdateLayout();
                    }
                }
            }
        }

        /// <summary>
        /// SetupContextMenu calls this when the client is not connected. Only miImage, miExit and
        /// miSettings stay enabled; other top-level MenuItems are disabled and entries that are not
        /// MenuItems are left alone. Submenu items keep their state, and any exception is
        /// swallowed.
        /// </summary>
        public void DisableNearlyAllMenuItems(ContextMenu Menu)
        {
            try
            {
                if (Menu != null)
                {
                    foreach (var i in Menu.Items)
                    {
                        if (i is MenuItem)
                        {
                            switch ((i as MenuItem).Name)
                            {
                                case "miImage":
                                case "miExit":
                                case "miSettings":
                                    (i as MenuItem).IsEnabled = true;
                                    break;
                                default:
                                    (i as MenuItem).IsEnabled = false;
                                    break;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// The first child of miSphero is the connect entry. Its header names the action the next
        /// ConnectSphero call would take: Disconnect while connected, Connect otherwise.
        /// </summary>
        private void setSpheroConnectText()
        {
            if (Application.Current.CheckAccess() == false)
            {
                Application.Current.Dispatcher.Invoke(() => setSpheroConnectText());
                return;
            }

            ContextMenu Menu = (Application.Current as App).notifyIcon.ContextMenu;
            var i = this.getMenuItemByName("miSphero", Menu.Items);
            if (i != null)
            {
                if (_syreTra.SpheroConnected)
                {
                    (i.Items[0] as MenuItem).Header = Properties.Resources.Disconnect;
                }
                else
                {
                    (i.Items[0] as MenuItem).Header = Properties.Resources.Connect;
                }
            }

        }

        /// <summary>
        /// Finds the item at any depth and does nothing when it is missing. This is separate from
        /// SetMenuItemsVisibility, which reads the settings.
        /// </summary>
        private void setMenuItemsVisibility(string name, ContextMenu Menu, Visibility v)
        {
            var i = getMenuItemByName(name, Menu.Items);
            if (i != null) i.Visibility = v;
        }


        /// <summary>
        /// allow a recursive run inside the menu
        /// </summary>
        /// <param name="name">name of the menu item</param>
        /// <param name="Items">items to search in</param>
        /// <returns>the found menu item or null</returns>
        private MenuItem getMenuItemByName(string name, ItemCollection Items)
        {
            MenuItem result = null;

            // Depth-first: each item is compared before its children are searched, and the first
            // match in that order wins. Entries that are not MenuItems, such as the scene
            // ComboBox, are skipped along with anything below them.
            for (int i = 0; i < Items.Count; i++)
            {
                if (Items.GetItemAt(i) is MenuItem)
                {
                    string itemName = (Items.GetItemAt(i) as MenuItem).Name;
                    if (itemName != null && itemName == name)
                    {
                        result = Items.GetItemAt(i) as MenuItem;
                    }
                    if (result != null)
                        break;
                    // no Break, run recursive into sub items 
                    if ((Items.GetItemAt(i) as MenuItem).HasItems)
                    {
                        result = this.getMenuItemByName(name, (Items.GetItemAt(i) as MenuItem).Items);
                    }
                    if (result != null)
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Triggered to start the XY or the CCT/RGB Window
        /// </summary>
        private void ShowControlWindow()
        {
            try
            {
                // Whatever window occupies MainWindow is closed first, so only one control window
                // exists at a time.
                if (Application.Current.MainWindow != null)
                {
                    Application.Current.MainWindow.Close();
                }

                if (_syreTraMode == SyreTraMode.EXPERT)
                {
                    CreateCIEChartWindow();
                }
                else
                {
                    CreateCCTAndRGBWindow();
                }

                // ShowDialog blocks until the window closes; the fade time is then set back to the
                // client's standard value.
                Application.Current.MainWindow.ShowDialog();
                _syreTra.fadetime = _syreTra.stdfadetime;
            }
            catch (Exception e)
            {
                _log.Error(e.Message);
                // A window that was never assigned is not closed; the error is shown either way.
                if (Application.Current != null)
                {
                    if (Application.Current.MainWindow != null)
                        Application.Current.MainWindow.Close();
                    ErrorText = e.Message;
                }
            }
        }
        /// <summary>
        /// The window binds to this view model. UpdateCIEChart later calls its Update method while
        /// it is the MainWindow.
        /// </summary>
        private void CreateCIEChartWindow()
        {
            _log.Debug("CreateCIEChartWindow");
            Application.Current.MainWindow = new XYWindow();
            Application.Current.MainWindow.DataContext = this;
            Application.Current.MainWindow.FontSize = FontSize;
            SetCompanyStyle();
        }

        /// <summary>
        /// The window binds to this view model. ResizeApplicationWindow acts only on this window
        /// type.
        /// </summary>
        private void CreateCCTAndRGBWindow()
        {
            _log.Debug("CreateCCTAndRGBWindow");
            Application.Current.MainWindow = new MainWindow();
            Application.Current.MainWindow.DataContext = this;
            Application.Current.MainWindow.FontSize = FontSize;
            SetCompanyStyle();
        }

        /// <summary>
        /// Uses the tray icon image as the window icon and picks the title from App.Company.
        /// </summary>
        private static void SetCompanyStyle()
        {
            Application.Current.MainWindow.Icon = (Application.Current as App).notifyIcon.IconSource;
            if ((Application.Current as App).Company == CompanyType.Rendavex)
            {
                Application.Current.MainWindow.Title = "Rendavex";
            }
            else
            {
                Application.Current.MainWindow.Title = "Evvarix";
            }
        }
        /// <summary>
        /// Triggered to start the Settings Window
        /// </summary>
        private void ShowSettingsWindow()
        {
            // Opens only while no MainWindow exists; otherwise the request does nothing. The
            // window's DataContext must be a SettingsViewModel, because it is cast and used
            // straight away.
            try
            {
                if (Application.Current.MainWindow == null)
                {
                    // show window
                    Application.Current.MainWindow = new SettingsWindow();
                    Application.Current.MainWindow.FontSize = this.FontSize;
                    (Application.Current.MainWindow.DataContext as SettingsViewModel).syreTra = _syreTra;
                    (Application.Current.MainWindow.DataContext as SettingsViewModel).getSerialNr();
                    Application.Current.MainWindow.ShowDialog();
                }
            }
            catch (Exception e)
            {
                _log.Error(e.Message);
                if (Application.Current.MainWindow != null)
                {
                    Application.Current.MainWindow.Close();
                }
                ErrorText = e.Message;
            }
        }

        private void ShowNetworkSetupWindow()
        {
            // Opens only when MainWindow is free and passes the first selected group. The context
            // menu is rebuilt after the dialog closes, so it reflects the state after setup.
            try
            {
                if (Application.Current.MainWindow == null)
                {
                    // show window
                    Application.Current.MainWindow = new NetworkSetupWindow();
                    (Application.Current.MainWindow.DataContext as SyreTra.NetworkSetupViewModel).syreTra = _syreTra;
                    if (_syreTra.SelectedGroups != null)
                    {
                        (Application.Current.MainWindow.DataContext as SyreTra.NetworkSetupViewModel).CurrentGroup = _syreTra.SelectedGroups.FirstOrDefault();
                    }
                    Application.Current.MainWindow.FontSize = this.FontSize;
                    Application.Current.MainWindow.ShowDialog();
                    SetupContextMenu();
                }
            }
            catch (Exception e)
            {
                // The error is logged and shown only while a MainWindow is still set; otherwise it
                // is dropped.
                if (Application.Current != null && Application.Current.MainWindow != null)
                {
                    _log.Error(e.Message);
                    Application.Current.MainWindow.Close();
                    ErrorText = e.Message;
                }
            }
        }

        private void ShowLoadImageWindow()
        {
            // Works like the network setup window, but the menu is not rebuilt afterwards.
            try
            {
                if (Application.Current.MainWindow == null)
                {
                    // show window
                    Application.Current.MainWindow = new LoadImageWindow();
                    (Application.Current.MainWindow.DataContext as SyreTra.ViewModel.LoadImageViewModel).syreTra = _syreTra;
                    if (_syreTra.SelectedGroups != null)
                    {
                        (Application.Current.MainWindow.DataContext as SyreTra.ViewModel.LoadImageViewModel).CurrentGroup = _syreTra.SelectedGroups.FirstOrDefault();
                    }
                    Application.Current.MainWindow.FontSize = this.FontSize;
                    Application.Current.MainWindow.ShowDialog();
                }
            }
            catch (Exception e)
            {
                if (Application.Current != null && Application.Current.MainWindow != null)
                {
                    _log.Error(e.Message);
                    Application.Current.MainWindow.Close();
                    ErrorText = e.Message;
                }
            }
        }
        /// <summary>
        /// Only the CCT/RGB window resizes; the XY window and other windows are left as they are.
        /// </summary>
        private void ResizeApplicationWindow()
        {
            if (Application.Current.MainWindow != null && Application.Current.MainWindow is MainWindow)
            {
                (Application.Current.MainWindow as MainWindow).SetWindowSizeAndPos();
            }
        }

        /// <summary>
        /// First call creates and shows the non-modal window; later calls only call BringIntoView
        /// on the existing one until CloseAWindow clears the field. The sequence file path comes
        /// from the "SequenceFile" setting, which defaults to an empty string.
        /// </summary>
        private void ShowSceneDefinitionWindow()
        {
            try
            {
                if (_sceneDefWindow == null)
                {
                    // show window
                    _sceneDefWindow = new SceneDefinitionWindow(_syreTra.AssignedColorControlDevice as ColorControlDeviceGroups, Evvarix.Helpers.Settings.GetInstance().Read<string>("SyreTra", "SequenceFile", ""));

                    // closed event handler
                    _sceneDefWindow.Closed += CloseAWindow;
                    _sceneDefWindow.FontSize = this.FontSize;
                    _sceneDefWindow.Show();
                }
                _sceneDefWindow.BringIntoView();
            }
            catch (Exception e)
            {
                _log.Error(e.Message);
                ErrorText = e.Message;
            }
        }

        private void ShowSceneSetupWindow()
        {
            // Same reuse pattern as the scene definition window, tracked in _sceneSetupWindow.
            try
            {
                if (_sceneSetupWindow == null)
                {
                    _sceneSetupWindow = new SceneSetupWindow(_syreTra);
                    // closed event handler
                    _sceneSetupWindow.Closed += CloseAWindow;
                    _sceneSetupWindow.FontSize = this.FontSize;
                    _sceneSetupWindow.Show();
                }
                _sceneSetupWindow.BringIntoView();
            }
            catch (Exception e)
            {
                _log.Error(e.Message);
                ErrorText = e.Message;
            }
        }
        /// <summary>
        /// closed event for scene defintion window
        /// </summary>
        private void CloseAWindow(object Sender, EventArgs args)
        {
            (Sender as Window).Closed -= CloseAWindow;
            // Only the field of the window that closed is cleared; the other one stays open.
            if (Sender == _sceneDefWindow)
                _sceneDefWindow = null;
            // The handler is removed first, so a closed window holds no reference back to this
            // view model through the event.
            if (Sender == _sceneSetupWindow)
                _sceneSetupWindow = null;
        }
        #endregion Methods

        #region Commands

        /// <summary>
        /// Each getter returns a new RelayCommand. The CanExecute lambdas read isConnected and
        /// useSphero each time they are asked, so the control and network commands are disabled
        /// while not connected.
        /// </summary>
        public ICommand ShowWindowCommand { get { return new RelayCommand(() => ShowControlWindow(), () => this.isConnected == true); } }
        public ICommand ShowSettingsCommand { get { return new RelayCommand(() => ShowSettingsWindow(), () => true); } }
        public ICommand ShowNetworkSetupCommand { get { return new RelayCommand(() => ShowNetworkSetupWindow(), () => this.isConnected == true); } }
        public ICommand SpheroConnectCommand { get { return new RelayCommand(() => ConnectSphero(), () => this._syreTra.useSphero == true); } }
        public ICommand ExitApplicationCommand { get { return new RelayCommand(() => this.Shutdown()); } }
        public ICommand TurnOnOffCommand { get { return new RelayCommand(() => ToggleBrightness()); } }
        /// <summary>
        /// Executable only while a MainWindow exists, so Close is never called on null through this
        /// command.
        /// </summary>
        public ICommand HideWindowCommand { get { return new RelayCommand(() => Application.Current.MainWindow.Close(), () => Application.Current.MainWindow != null); } }
        public ICommand ManageScenesCommand { get { return new RelayCommand(() => ShowSceneDefinitionWindow(), () => true); } }
        public ICommand LoadImageCommand { get { return new RelayCommand(() => ShowLoadImageWindow()); } }

        public ICommand ShowSceneSetupCommand { get { return new RelayCommand(() => ShowSceneSetupWindow()); } }

        /// <summary>
        /// The scene ID arrives as the command parameter and must convert to int.
        /// </summary>
        public ICommand SaveAsSceneCommand { get { return new RelayCommand<int>(sceneid => this._syreTra.StoreCurrentSettingAsScene(sceneid)); } }
        public ICommand RecallSceneCommand { get { return new RelayCommand<int>(sceneid => this._syreTra.RecallScene(sceneid)); } }

        #endregion  Commands

        #region Upadate Routines
        /// <summary>
        /// Runs in the shared tail of most notifications. Only an open XYWindow is refreshed, and
        /// the call is moved to the UI thread with a blocking Invoke.
        /// </summary>
        private void UpdateCIEChart()
        {
            if (Application.Current.CheckAccess() == false)
            {
                Application.Current.Dispatcher.Invoke(() => UpdateCIEChart());
                return;
            }
            if (Application.Current.MainWindow != null && Application.Current.MainWindow is XYWindow)
            {
                (Application.Current.MainWindow as XYWindow).Update();
            }
        }

        /// <summary>
        /// Builds the tooltip from live client values; the title copies it and the message stays
        /// empty. Example: CCT_BRIGHTNESS at brightness 128 and 3000 K gives "50 % / 3000 K ". A
        /// mode not listed leaves the earlier ToolTipText, which the title then copies.
        /// </summary>
        private void getBalloonText(RALTETRAMode p)
        {
            BalloonTipTitle = string.Empty;
            BalloonTipMessage = string.Empty;
            switch (p)
            {
                case RALTETRAMode.CCT_BRIGHTNESS:
                    ToolTipText = string.Format("{0:0} % / {1:0} K ", BrightnessPercent, _syreTra.cct);
                    break;
                case RALTETRAMode.BRIGHTNESS:
                    ToolTipText = string.Format("{0:0} %", BrightnessPercent);
                    break;
                case RALTETRAMode.CCT:
                    ToolTipText = string.Format("{0:0} % / {1:0} K ", BrightnessPercent, _syreTra.cct);
                    break;
                case RALTETRAMode.RGB:
                    ToolTipText = string.Format("{0} / {1}  / {2} ", _syreTra.r, _syreTra.g, _syreTra.b);
                    break;
                case RALTETRAMode.XY:
                    ToolTipText = string.Format("XY {0:0.000} / {1:0.000}  ", _syreTra.x, _syreTra.y);
                    break;
            }
            BalloonTipTitle = ToolTipText;
        }

        /// <summary>
        /// Uses only the first entry of s.SettingsList. The percent is a double formatted with no
        /// decimals, so brightness 200 gives 78.43, shown as "78 %". The message comes from
        /// ActualScene's remark, not from s.
        /// </summary>
        private void getBalloonText(Scene s)
        {
            BalloonTipTitle = string.Empty;
            BalloonTipMessage = string.Empty;
            ToolTipText = string.Empty;

            int i = 0;
            switch (s.SettingsList[i].pimode)
            {
                case RALTETRAMode.CCT_BRIGHTNESS:
                    ToolTipText = string.Format("{0:0} % / {1:0} K ", (s.SettingsList[i].brightness / 255.0) * 100.0, s.SettingsList[i].CCT);
                    break;
                case RALTETRAMode.BRIGHTNESS:
                    ToolTipText = string.Format("{0:0} %", (s.SettingsList[i].brightness / 255.0) * 100.0);
                    break;
                case RALTETRAMode.CCT:
                    ToolTipText = string.Format("{0:0} K ", s.SettingsList[i].CCT);
                    break;
                case RALTETRAMode.RGB:
                    ToolTipText = string.Format("{0} / {1}  / {2} ", s.SettingsList[i].rgb[0], s.SettingsList[i].rgb[1], s.SettingsList[i].rgb[2]);
                    break;
                case RALTETRAMode.XY:
                    ToolTipText = string.Format("XY {0:0.000} / {1:0.000}  ", s.SettingsList[i].cie.x, s.SettingsList[i].cie.y);
                    break;
            }
            BalloonTipTitle = ToolTipText;
            BalloonTipMessage = ActualScene.Remark;
        }

        /// <summary>
        /// Uses the live-mode text unless a sequence is running, in which case the scene text is
        /// used. The tooltip changes only when the text is non-empty. A balloon needs no open
        /// MainWindow and a non-empty title. CloseBalloon runs even while the daytime cycle is on,
        /// but no new balloon follows then.
        /// </summary>
        private void SetBallonAndToolTipText()
        {
            if (Application.Current.CheckAccess() == false)
            {
                Application.Current.Dispatcher.Invoke(() => SetBallonAndToolTipText());
                return;
            }
            if (_syreTra.Sequences.isSequenceRunning == false)
            {
                getBalloonText(_syreTra.mode);
            }
            else
            {
                getBalloonText(ActualScene);
            }

            if ((Application.Current as App).notifyIcon != null)
            {
                if (ToolTipText.Length > 0)
                {
                    (Application.Current as App).notifyIcon.ToolTipText = ToolTipText;
                }
            }
            if ((Application.Current as App).MainWindow == null)
            {
                if (BalloonTipTitle.Length > 0)
                {
                    (Application.Current as App).notifyIcon.CloseBalloon();
                    // show balloon tool tip
                    if (DTCycleEnabled == false)
                    {
                        FancyBalloon b = new FancyBalloon();
                        b.BalloonTitle = BalloonTipTitle;
                        b.BalloonText = BalloonTipMessage;
                        if (BalloonTipMessage.Length == 0)
                        {
                            // A balloon without a message is shrunk to 60 units high; the custom
                            // balloon fades out after 4000 ms.
                            b.Height = 60;
                        }
                        (Application.Current as App).notifyIcon.ShowCustomBalloon(b, System.Windows.Controls.Primitives.PopupAnimation.Fade, 4000);
                    }
                }
            }
        }

        #endregion Upadate Routines

        #region Menu event handler code

        /// <summary>
        /// Scene call event handler
        /// </summary>
        private void SceneClick(object sender, RoutedEventArgs e)
        {
            // The tag holds the scene ID set in AddScenesMenuItems; the unboxing cast needs an int
            // tag.
            int s = (int)(sender as MenuItem).Tag;
            _log.Debug(string.Format("Call Scene:{0}", s));

            _syreTra.CallScene(s);
        }   
        /// <summary>
        /// Sequence call event handler according to the sender RALTETRAScene ID
        /// </summary>
        private void SequenceClick(object sender, RoutedEventArgs e)
        {

            // For a checkable MenuItem, WPF toggles IsChecked before Click fires, so bIsChecked is
            // the new state.
            int s = (int)(sender as MenuItem).Tag;
            bool bIsChecked = (sender as MenuItem).IsChecked;
            _log.Debug(string.Format("Call Sequence:{0}", s));
            // Everything is stopped first. A newly checked entry then starts: tag -1 turns the
            // daytime cycle on, and any other tag starts that sequence. Unchecking leaves
            // everything stopped.
            this.DTCycleEnabled = false;
            _syreTra.StopAllSequences();
            this._miSequences.IsChecked = false;
            if (bIsChecked)
            {
                if (s == -1)
                {
                    this.DTCycleEnabled = true;
                }
                else _syreTra.StartSequence(s);
            }
        }

        /// <summary>
        /// Checks the entry whose tag equals the running sequence's ID and appends its name to the
        /// header; example: a running "Sunset" gives "&lt;Sequences&gt; (Sunset)". The cycle entry
        /// is checked again while the daytime cycle is on. The icon shows play or pause, and stays
        /// as it was for a current sequence that is neither.
        /// </summary>
        private void CheckSequenceInMenu()
        {
            if (Application.Current.CheckAccess() == false)
            {
                Application.Current.Dispatcher.Invoke(() => CheckSequenceInMenu());
                return;
            }

            var s = Properties.Resources.Sequences;
            foreach (var i in _miSequences.Items)
            {
                // The cast needs every submenu item to be a MenuItem with an int tag, as
                // AddSeqeuncesMenuItems builds them.
                if (_syreTra.RunningSequence != null && _syreTra.RunningSequence.ID == (int)(i as MenuItem).Tag)
                {
                    (i as MenuItem).IsChecked = true;
                    s += " (" + _syreTra.RunningSequence.Name + ")";
                }
                else
                    (i as MenuItem).IsChecked = false;
            }
            if (_syreTra.IsDTCycleEnabled == true)
            {
                s += " (" + SyreTra.Properties.Resources.DaytimeCycle + ")";

                if (_miDTCycle != null)
                {
                    _miDTCycle.IsChecked = true;
                }
            }

            if (_syreTra.Sequences.Current != null)
            {
                if (_syreTra.Sequences.Current.isRunning)
                {
                    _miSequences.Icon = new Image() { Source = new BitmapImage(new Uri("pack://application:,,,/Images/Play.png")) };
                }
                else if (_syreTra.Sequences.Current.isPaused)
                {
                    _miSequences.Icon = new Image() { Source = new BitmapImage(new Uri("pack://application:,,,/Images/Pause.png")) };
                }
            }
            else
            {
                // With no current sequence, the plain icon returns and ActualScene is cleared, so
                // later balloons use the live mode.
                _miSequences.Icon = new Image() { Source = new BitmapImage(new Uri("pack://application:,,,/Images/Sequence.png")) };
                ActualScene = null;
            }
            _miSequences.Header = s;
            _miSequences.UpdateLayout();
        }
        /// <summary>
        /// Group Click
        /// Single Group can be selected only
        /// </summary>
        private void GroupClick(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem && (sender as MenuItem).Tag != null)
            {
                int s = (int)(sender as MenuItem).Tag;

                // Checking replaces the whole selection with this one ID; unchecking removes only
                // this ID. Other entries' check marks change only when CheckGroupInMenu runs after
                // the client reports "groupids".
                if ((sender as MenuItem).IsChecked == true)
                {
                    _syreTra.groupids.Clear();
                    _syreTra.groupids.Add(s);
                }
                else
                {
                    _syreTra.groupids.Remove(s);
                }
            }
        }
        /// <summary>
        /// Extende Group Select handler
        /// This group allow the Multi Group selection
        /// </summary>
        private void GroupExtendedClick(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem && (sender as MenuItem).Tag != null)
            {
                ExtendedGroupWindow f = new ExtendedGroupWindow(_syreTra);
                f.FontSize = this.FontSize;
                f.ShowDialog();
                _miGroupsExtended.IsChecked = (f.DataContext as ExtendedGroupViewModel).Result;
                if (_miGroupsExtended.IsChecked == true)
                {
                    _syreTra.groupids.Clear();
                    foreach (int s in (f.DataContext as ExtendedGroupViewModel).SelectedDevices)
                    {
                        _syreTra.groupids.Add(s);
                    }
                    _miGroupsExtended.IsChecked = true;
                }
            }
        }
        /// <summary>
        /// Header examples: no IDs gives the plain Groups text with (None) checked. One ID with a
        /// selected group "Hall" gives "&lt;Groups&gt; (Hall)". Several IDs give "&lt;Groups&gt;
        /// (Hall,...)". When SelectedGroups is empty the suffix is " (...)".
        /// </summary>
        private void CheckGroupInMenu()
        {

            if (Application.Current.CheckAccess() == false)
            {
                Application.Current.Dispatcher.Invoke(() => CheckGroupInMenu());
                return;
            }

            var s = Properties.Resources.Groups;
            foreach (var i in _miGroups.Items)
            {
                // (Extended) and (None) are matched by their fixed tags too. Example: after (None)
                // is checked, groupids holds int.MaxValue and that entry stays checked.
                if (_syreTra.groupids.Contains((int)(i as MenuItem).Tag))
                {
                    // current group
                    (i as MenuItem).IsChecked = true;
                }
                else
                    (i as MenuItem).IsChecked = false;
            }

            int count = _syreTra.groupids.Count();
            int groups = _syreTra.SelectedGroups.Count();

            if (count == 0)
            {
                if (_miGroupsNone != null)
                {
                    _miGroupsNone.IsChecked = true;
                }
            }
            else if (count == 1)
            {
                if (groups > 0)
                {
                    s += " (" + _syreTra.SelectedGroups.First().Name + ")";
                }
                else
                {
                    s += " (" + "...)";
                }
            }
            else
            {
                if (groups > 0)
                {
                    s += " (" + _syreTra.SelectedGroups.First().Name + ",..." + ")";
                }
                else
                {
                    s += " (" + "...)";
                }
            }

            _miGroups.Header = s;
            _miGroups.UpdateLayout();
        }
        /// <summary>
        /// Flips the client's connection flag, relabels the menu entry, then reports the new state
        /// in a standard balloon.
        /// </summary>
        private void ConnectSphero()
        {
            _syreTra.SpheroConnected = !_syreTra.SpheroConnected;
            setSpheroConnectText();

            if (_syreTra.SpheroConnected)
            {
                (Application.Current as App).notifyIcon.ShowBalloonTip(SyreTra.Properties.Resources.Sphero, Properties.Resources.Connected + "!", BalloonIcon.Info);
            }
            else
            {
                (Application.Current as App).notifyIcon.ShowBalloonTip(SyreTra.Properties.Resources.Sphero, Properties.Resources.Disconnected + "!", BalloonIcon.Info);
            }
        }
        private void UpdatetoNewVersionClick(object sender, RoutedEventArgs e)
        {
            // Download errors are shown in a box and do not leave the click handler.
            try
            {
                _log.Info("Update to New Version...");
                _syreTra.versionHelper.DownloadNewVersion();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion Menu event handler code
    }
}
