/*
 * Runs a step-by-step window for setting up a lighting network: opening it for joining, refreshing
 * and identifying lights, creating and deleting groups, and assigning lights to groups by command
 * or by drag and drop. Nothing works until the syreTra property is set; its setter stores the
 * assigned ColorControlDeviceGroups in _ccd, subscribes to the owner's PropertyChanged and
 * refreshes every binding. Commands call private methods that act on _ccd with the current device
 * and group, then raise notifications so the list properties query and sort _ccd's collections
 * again. Long operations run on the thread pool, toggle IsBusy, and stop early once CloseWindow
 * sets _isClosing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using MvvmFoundation.Wpf;
using System.ComponentModel;
using BelvaBex;
using System.Windows.Controls;
using GongSolutions.Wpf.DragDrop;
using System.Threading.Tasks;
using System.Threading;



namespace SyreTra
{
    /// <summary>
    /// Implements IDropTarget so the GongSolutions drag-and-drop library sends DragOver and Drop
    /// from the bound list controls to this view model.
    /// </summary>
    class NetworkSetupViewModel : ObservableObject, IDropTarget
    {
        #region Fields
        String _viewName;
        /// <summary>
        /// Step titles, filled from resources in the constructor; their count sets the upper bound
        /// ChangeStep accepts.
        /// </summary>
        public List<String> _stepSource;
        /// <summary>
        /// Index of the visible step; the five isColNVisible flags compare it with 0 to 4.
        /// </summary>
        int _selectedStepIndex;
        public int _windowHeight;
        DeviceData _currentDevice;  
        /// <summary>
        /// Subset chosen in the advanced selection window; null makes SelectedLights fall back to
        /// every device.
        /// </summary>
        ObservableConcurrentDictionary<ushort, DeviceData> _selectedLights;
        /// <summary>
        /// Group the membership commands and drops act on; set by the binding or by CreateGroup.
        /// </summary>
        Group _currentGroup;
        /// <summary>
        /// status that is set when I am busy, for instance during serach
        /// </summary>
        private Boolean _isBusy;

        private Evvarix.Helpers.Logger _log;
        private Double _fontSize;
        /// <summary>
        /// Assigned only in the syreTra setter and null until then; Lights, Groups,
        /// GroupsWithoutBroadcast and IsNetworkOpen read it without a null check, so syreTra must
        /// be set before they are bound.
        /// </summary>
        private ColorControlDeviceGroups _ccd;
        private Evvarix.SyreTra _syreTra;
        /// <summary>
        /// Volatile because CloseWindow writes it on the UI thread while the loops in GetGroups and
        /// RefreshLights read it from thread-pool tasks; once true those loops return.
        /// </summary>
        private volatile Boolean _isClosing;



        #endregion


        /// <summary>
        /// View Name for the View
        /// </summary>
        public String ViewName
        {
            get { return _viewName; }
            set
            {
                // Skipping equal values avoids raising PropertyChanged when nothing changed.
                if (_viewName == value)
                    return;
                _viewName = value;
                RaisePropertyChanged("ViewName");
            }
        }

        public List<String> StepSource
        {
            get
            {
                return _stepSource;
            }
        }

        public int SelectedStepIndex
        {
            get
            {
                return _selectedStepIndex;
            }
            set
            {
                // The binding's value is stored, then ChangeStep raises the five column flags and
                // SelectedStepIndex when the value is between 0 and the last step.
                _selectedStepIndex = value;
                ChangeStep(value);
            }
        }

        public bool IsShowNetworkVisible
        {
            get
            {
                // True only for a ZenriRa device, the same test IsZigbee uses.
                return _ccd is ZenriRa;
            }
        }

        public bool isCol1Visible
        {
            get
            {                                
                // Each column flag is true for exactly one index, so only one column shows at a
                // time; index 0 shows column 1, index 4 shows column 5.
                return SelectedStepIndex == 0;
            }
        }

        public bool isCol2Visible
        {
            get
            {                
                return SelectedStepIndex == 1;
            }
        }

        public bool isCol3Visible
        {
            get
            {                
                return SelectedStepIndex == 2;
            }
        }

        public bool isCol4Visible
        {
            get
            {                
                return SelectedStepIndex == 3;
            }
        }

        public bool isCol5Visible
        {
            get
            {
                return SelectedStepIndex == 4;
            }
        }

        public int WindowHeight
        {
            get
            {
                return _windowHeight;
            }
            set
            {
                _windowHeight = value;
                // Raised on every set, even when the height is unchanged.
                RaisePropertyChanged("WindowHeight");
            }
        }

        ///<summary>
        ///The currently selected light
        /// </summary>
        public DeviceData CurrentDevice
        {
            get { return _currentDevice; }

            set
            {
                _currentDevice = value;
                RaisePropertyChanged("CurrentDevice");
                // DeviceInfo is computed from the current device, so it is notified together with
                // it.
                RaisePropertyChanged("DeviceInfo");
            }
        }

        public string DeviceInfo
        {
            get
            {
                if (_currentDevice != null)
                {
                    return _currentDevice.Info;
                }
                // An empty string when no device is selected clears the bound text.
                return String.Empty;
            }
        }
        public IEnumerable<KeyValuePair<UInt16, DeviceData>> Lights
        {
            get
            {
                // Ordered by each device's Nr, not by address key; a new sequence is built on
                // every read, so the view sees changes only when "Lights" is raised.
                return _ccd.Devices.OrderBy(d => d.Value.Nr);                
            }
        }
        public IEnumerable<KeyValuePair<UInt16, Group>> Groups
        {
            get
            {
                return _ccd.Groups.OrderBy(g => g.Key);
            }
        }
        public IEnumerable<KeyValuePair<UInt16, DeviceData>> SelectedLights
        {
            get
            {
                if (_selectedLights != null)
                {
                    // After the advanced selection returns three lights, only those three show,
                    // sorted by Nr; after it is cancelled, all devices show again.
                    return _selectedLights.OrderBy(d => d.Value.Nr);                    
                }
                return _ccd.Devices.OrderBy(d => d.Value.Nr);
            }                       
        }

        public IEnumerable<KeyValuePair<UInt16, DeviceData>> LightsInGroup
        {
            get
            {
                if (_currentGroup != null)
                {
                    // Devices whose Groups list contains the current group's ID, sorted by address
                    // key; null when no group is selected.
                    return _ccd.Devices.Where(d => (d.Value.Groups.Contains(_currentGroup.ID))).OrderBy(d => d.Key);
                }
                return null;
            }
        }
        public IEnumerable<KeyValuePair<UInt16, Group>> GroupsWithoutBroadcast
        {
            get
            {
                // Drops the groups with key 0 and key 65535 (UInt16.MaxValue) and keeps the rest
                // in ascending key order.
                return _ccd.Groups.Where(d => (d.Key > 0 && d.Key < UInt16.MaxValue)).OrderBy(d => d.Key);
            }
        }


        public Group CurrentGroup
        {
            get
            {
                return _currentGroup;
            }
            set
            {
                _currentGroup = value;
                // LightsInGroup and SelectedLights depend on the group, so RaiseGroupChanged
                // refreshes them along with the group and device.
                RaiseGroupChanged();
            }
        }

        public UInt16 NewGroupID
        {
            // Plain auto-properties with no notification; CreateGroup reads them when its command
            // runs.
            get;set;
        }

        public String NewGroupName
        {
            get;set;
        }

        public Boolean IsNetworkOpen
        {
            get
            {
                // Reads the device's AssociationPermit on every access.
                return _ccd.AssociationPermit;
            }
        }

        public String TextButtonOpenNetwork
        {
            get
            {
                // With the network closed the button offers to open it, and the other way round;
                // PropertyChangedHandler raises this when the permit changes.
                if (!_ccd.AssociationPermit)
                {
                    return Properties.Resources.OpenNetwork;
                }
                else
                {
                    return Properties.Resources.CloseNetwork;
                }
            }
        }

        /// <summary>
        /// Indicate if I am busy (for instance doing a search)
        /// </summary>
        public bool IsBusy
        {
            get { return _isBusy; }
            // Only this class sets it, both on the UI thread and inside Task.Run bodies.
            private set
            {
                _isBusy = value;
                RaisePropertyChanged("IsBusy");
            }
        }

        public double FontSize
        {
            get
            {
                return _fontSize;
            }
            set
            {
                // Raised only on change; the starting value comes from the settings read in the
                // constructor.
                if (_fontSize != value)
                {
                    _fontSize = value;
                    RaisePropertyChanged("FontSize");
                }
            }
        }

        public UInt16 NetworkShortAddress
        {
            get
            {
                // The PAN ID of a ZenriRa device, 0 for any other kind; DisplayZigbeeNetworks
                // raises it after the network may have changed.
                if (_ccd is ZenriRa)
                {
                    return (_ccd as ZenriRa).PANID;
                }
                return 0;
            }
        }

        public Boolean IsZigbee
        {
            get
            {
                return _ccd is ZenriRa;
            }
        }

        public Evvarix.SyreTra syreTra
        {
            get
            {
                return _syreTra;
            }
            set
            {
                // Setting null unsubscribes the handler from the current owner before the
                // reference is cleared; CloseWindow uses this to detach.
                if (value == null)
                {
                    _syreTra.PropertyChanged -= PropertyChangedHandler;
                }
                _syreTra = value;
                if (_syreTra != null)
                {             
                    // A device that is not a ColorControlDeviceGroups leaves _ccd as it was and
                    // attaches no handler.
                    if (_syreTra.AssignedColorControlDevice is ColorControlDeviceGroups)
                    {
                        _ccd = _syreTra.AssignedColorControlDevice as ColorControlDeviceGroups;
                        _syreTra.PropertyChanged += PropertyChangedHandler;
                        // The window was bound before the device was known: read every value again.
                        RaisePropertyChanged(String.Empty);
                    }
                }
            }
        }

        #region Constructor
        public NetworkSetupViewModel()
        {
            // Nothing here touches _ccd; the owner must set syreTra after construction. The font
            // size falls back to 14.0 when the setting is absent.
            _log = Evvarix.Helpers.Logger.GetInstance();
            _log.Debug("Starting Network Setup");
            _fontSize = Evvarix.Helpers.Settings.GetInstance().Read("SyreTra", "FontSize", 14.0);            
            _stepSource = new List<string>(4);
            _stepSource.Add(Properties.Resources.Step1);
            _stepSource.Add(Properties.Resources.Step2);
            _stepSource.Add(Properties.Resources.Step3);
            _stepSource.Add(Properties.Resources.Step4);
            _stepSource.Add(Properties.Resources.Step5);
            _selectedStepIndex = 0;
            // Five step titles are added, the window starts on step 0 at height 490, and it is
            // neither busy nor closing.
            _windowHeight = 490;
            _isClosing = false;
            _isBusy = false;
        }
        #endregion

        void PropertyChangedHandler(Object sender, PropertyChangedEventArgs args)
        {
            // The handler reads _ccd rather than sender; an AssociationPermit change makes IsBusy
            // follow the permit, so the view shows busy while the network is open for joining.
            if (args.PropertyName == "AssociationPermit")
            {
                if (_ccd.AssociationPermit)
                {
                    IsBusy = true;
                }
                else
                {
                    IsBusy = false;
                }
                _log.Debug(string.Format("Association Permit:{0}",_ccd.AssociationPermit));
                RaisePropertyChanged("TextButtonOpenNetwork");
            }
            else if (args.PropertyName == "LightsChanged")
            {
                // A "LightsChanged" notice from the owner refreshes all four list properties.
                this.RaiseLightsChanged();
            }
        }
        public void ChangeStep(int index)
        {
            // Valid indices are 0 to Count-1, 0 to 4 with five titles; -1 or 5 is ignored and no
            // notification is raised.
            if (index >= 0 && index <= _stepSource.Count - 1)
            {
                _selectedStepIndex = index;                
                RaisePropertyChanged("isCol1Visible");
                RaisePropertyChanged("isCol2Visible");
                RaisePropertyChanged("isCol3Visible");
                RaisePropertyChanged("isCol4Visible");
                RaisePropertyChanged("isCol5Visible");
                // SelectedStepIndex is raised last so the step selector follows steps changed by
                // NextCommand.
                RaisePropertyChanged("SelectedStepIndex");
            }
        }

        #region Commands

        public ICommand CancelCommand
        {
            get
            {
                // Each command getter returns a new RelayCommand built without a CanExecute
                // predicate, whose action calls the matching private method.
                return new RelayCommand(() =>
                {
                    // CloseWindow saves devices and groups whenever _ccd is set, so cancelling
                    // also saves.
                    CloseWindow(false);
                }

                );
            }
        }

        public ICommand NextCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    // ChangeStep sets the index only when it is a valid step, so Next on the last
                    // step stays there.
                    ChangeStep(_selectedStepIndex + 1);
                }

                );


            }
        }

        public ICommand OpenNetworkCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    OpenNetwork();
                }

                );


            }
        }

        public ICommand CreateGroupCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    CreateGroup();
                }

                );
            }
        }

        public ICommand DeleteGroupCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    DeleteGroup();
                }

                );


            }
        }

        public ICommand FinishCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    FinishSetup();
                }

                );
            }
        }

        public ICommand IdentifyGroupCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    IdentifyGroup();
                }

                );
            }
        }

        public ICommand IdentifyLightCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    IdentifyLight();
                }

                );
            }
        }

        public ICommand LightDblClickCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    // A double-click on a light does the same as IdentifyLightCommand.
                    IdentifyLight();
                }

                );
            }
        }

        public ICommand AddLightToGroupCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    AddLighttoGroup();
                }

                );
            }
        }

        public ICommand DeleteLightfromGroupCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    DeleteLightfromGroup();
                }

                );
            }
        }

        public ICommand DeleteLightCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    DeleteLight();
                }

                );
            }
        }

        public ICommand DeleteLightfromGroupForcedCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    DeleteLightfromGroupForced();
                }

                );
            }
        }

        public ICommand RefreshLightsCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    RefreshLights();
                }

                );
            }
        }

        public ICommand GetGroupsCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    GetGroups();
                }

                );
            }
        }

        public ICommand ReleaseLightfromNetworkCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    ReleaseLightfromNetwork();
                }

                );
            }
        }

        public ICommand ReleaseAllLightsCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    ReleaseAllLights();
                }

                );
            }
        }

        public ICommand DisplayPropertiesCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    DisplayPropertiesWindow();
                }

                );
            }
        }

        public ICommand ShowNetworkCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    DisplayZigbeeNetworks();
                }

                );
            }
        }

        public ICommand AdvancedSelectionCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    AdvancedSelection();
                }

                );
            }
        }

        public ICommand ShowAttributesCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    ShowAttributes();
                }

                );
            }
        }

        #endregion

        private void CloseWindow(Boolean saveSettings)
        {
            // The flag is set first so running background loops stop before saving and closing.
            _isClosing = true;
            if (_ccd != null)
            {
                _ccd.SaveDevices();
                _ccd.SaveGroups();
            }
            if (System.Windows.Application.Current.MainWindow != null)
            {
                // Clearing syreTra unsubscribes from the owner before the main window closes; this
                // happens only when there is a main window.
                syreTra = null;
                System.Windows.Application.Current.MainWindow.Close();
            }            
        }

        void OpenNetwork()
        {
        if (_ccd != null)
            {
                // Toggles the permit by asking PermitJoin for the opposite of its current state;
                // IsBusy and the button text change when the owner raises AssociationPermit.
                if (!_ccd.AssociationPermit)
                {
                    _ccd.PermitJoin(true);
                }
                else
                {
                    _ccd.PermitJoin(false);
                }
            }
        }

        void CreateGroup()
        {           
            try
            {
                // An existing ID only renames the local group, with no call to CreateGroup; for
                // example, NewGroupID 5 already present just gets NewGroupName.
                if (_ccd.Groups.ContainsKey(NewGroupID))
                {
                    _ccd.Groups[NewGroupID].Name = NewGroupName;
                }
                else
                {
                    var result = _ccd.CreateGroup(NewGroupID, NewGroupName);
                    if (result)
                    {
                        // The new group is written straight to the field, so RaiseGroupChanged
                        // does not run; the three notifications below cover the group and the
                        // group lists.
                        _ccd.Groups.TryGetValue(NewGroupID,out _currentGroup);
                    }
                    else
                    {
                        MessageBox.Show(Properties.Resources.CouldNotCreateGroup, Properties.Resources.Error, MessageBoxButton.OKCancel, MessageBoxImage.Error);
                    }
                }
                // Raised after a rename, a creation or a failed creation alike.
                RaisePropertyChanged("CurrentGroup");
                RaisePropertyChanged("Groups");
                RaisePropertyChanged("GroupsWithoutBroadcast");
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, Properties.Resources.Error, MessageBoxButton.OKCancel, MessageBoxImage.Error);
            }

        }

        void DeleteGroup()
        {
            try
            {
                if (_currentGroup != null)
                {
                    var result = MessageBox.Show(Properties.Resources.ReallyDeleteGroup, Properties.Resources.Confirmation, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                    // Only Yes deletes; No and Cancel leave everything as it was.
                    if (result == MessageBoxResult.Yes)
                    {
                        var success = _ccd.RemoveGroup(_currentGroup.ID);
                        if (!success)
                        {
                            MessageBox.Show(Properties.Resources.CouldNotDeleteGroup, Properties.Resources.Error, MessageBoxButton.OKCancel, MessageBoxImage.Error);
                        }
                        // The group lists are refreshed even when RemoveGroup reports failure.
                        this.RaisePropertyChanged("Groups");
                        this.RaisePropertyChanged("GroupsWithoutBroadcast");
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, Properties.Resources.Error, MessageBoxButton.OKCancel, MessageBoxImage.Error);
            }
        }

        public void IdentifyGroup()
        {
            // Needs a device that implements IIdentify and a selected group.
            if (_ccd != null && _ccd is IIdentify && _currentGroup != null)
            {
                var groupid = _currentGroup.ID;
                // The broadcast group is addressed with DestinationMode.GROUP explicitly; any
                // other group uses the two-argument overload. Both ask the device to identify for
                // 3.
                if (groupid == _ccd.Broadcast_Address)
                {
                    ((_ccd as IIdentify)).Identify(groupid, 3, DestinationMode.GROUP);
                }
                else
                {
                    ((_ccd as IIdentify)).Identify(groupid, 3);
                }
            }
        }

        public void IdentifyLight()
        {
            // A single light is addressed by its address with DestinationMode.ADDRESS.
            if (_ccd != null && _ccd is IIdentify && _currentDevice != null)
            {
                (_ccd as IIdentify).Identify(_currentDevice.Address, 3, DestinationMode.ADDRESS);
            }
        }

        void DeleteLightfromGroup()
        {
            if (_currentGroup != null && _currentDevice!=null)
            {
                // The removal goes through _ccd; when RemoveFromGroup returns false, nothing is
                // refreshed.
                var success = _ccd.RemoveFromGroup(_currentDevice.Address, _currentGroup.ID);
                if (success)
                {
                    // delay a little bit, because we need to be sure that the data is up to date
                    Task.Delay(500).ContinueWith(t => this.RaisePropertyChanged("LightsInGroup"));
                }
            }
        }

        void AddLighttoGroup()
        {
            if (_currentGroup != null && _currentDevice != null)
            {
                // Adding to the group whose ID equals the broadcast address is skipped; for other
                // groups the group's ShortName is passed along with its ID.
                if (_currentGroup.ID != _ccd.Broadcast_Address)
                {
                    var success = _ccd.AddToGroup(_currentDevice.Address, _currentGroup.ID, _currentGroup.ShortName);
                    if (success)
                    {
                        // delay a little bit, because we need to be sure that the data is up to date
                        Task.Delay(500).ContinueWith(t => this.RaisePropertyChanged("LightsInGroup"));
                    }
                }
            }
        }

        void DeleteLightfromGroupForced()
        {
            if (_currentGroup != null && _currentDevice != null)
            {
                // Only Yes removes the membership.
                var result = MessageBox.Show(Properties.Resources.ReallyDeleteDeviceFromGroup, Properties.Resources.Confirmation, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    // Removes the membership locally only; nothing is sent to the device.
                    var success = _currentDevice.Groups.Remove(_currentGroup.ID);
                    // Both sides of the membership are edited, but only the result of removing
                    // from the device's list decides whether LightsInGroup is refreshed.
                    _currentGroup.Devices.Remove(_currentDevice.Address);
                    if (success)
                    {
                        // delay a little bit, because we need to be sure that the data is up to date
                        Task.Delay(500).ContinueWith(t => this.RaisePropertyChanged("LightsInGroup"));
                    }
                }
            }
        }

        void GetGroups()
        {
            // Runs on the thread pool; for each device it sets CurrentDevice so the view shows
            // which one is being queried, waits 200 ms and then asks for its groups, so ten
            // devices take at least two seconds.
            Task.Run(() =>
            {
                IsBusy = true;
                foreach (KeyValuePair<UInt16, DeviceData> d in _ccd.Devices)
                {                    
                    CurrentDevice = d.Value;
                    // Checked before each request, so closing the window ends the loop at the next
                    // device.
                    if (_isClosing) return;
                    Thread.Sleep(200);
                    _ccd.GetGroups(d.Key);                    
                }
                IsBusy = false;
            });
        }

        void doGetGroups()
        {

        }
        void DeleteLight()
        {
            if (_currentDevice != null)
            {
                var result = MessageBox.Show(Properties.Resources.ReallyDeleteLight, Properties.Resources.Confirmation, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {                    
                    DeviceData value;
                    // Only local collections change here: the device leaves _ccd.Devices and then
                    // every group's device list, and only when TryRemove found it.
                    var success = _ccd.Devices.TryRemove(_currentDevice.Address, out value);
                    if (success)
                    {
                        foreach (KeyValuePair<UInt16,Group> kvPair in _ccd.Groups)
                        {
                            kvPair.Value.Devices.Remove(_currentDevice.Address);
                        }

                        // delay a little bit, because we need to be sure that the data is up to date
                        Task.Delay(500).ContinueWith(t => this.RaiseLightsChanged());
                    }
                }
            }
        }

        void RefreshLights()
        {
            Task.Run(() =>
            {
                IsBusy = true;
                // A ZenriRa scans its neighbours and then reads the listed BASIC cluster
                // attributes of each known device; NeoLink and LTLunatone query their network
                // state; other device types skip straight to saving.
                if (_ccd is ZenriRa)
                {
                    (_ccd as ZenriRa).ScanAllNeighbours();
                    foreach (KeyValuePair<UInt16, DeviceData> d in _ccd.Devices)
                    {
                        // Checked before each attribute read, so closing the window ends the loop
                        // at the next device.
                        if (_isClosing) return;
                        (_ccd as ZenriRa).ReadAttributes(d.Key, Pelralin.CLUSTER_ID.BASIC, new List<int>() { 5 });
                    }
                }
                else if (_ccd is NeoLink)
                {
                    (_ccd as NeoLink).GetNetworkState();
                }
                else if (_ccd is LTLunatone)
                {
                    (_ccd as LTLunatone).GetNetworkState(-1);
                }
                // Whatever the scan changed is saved before the lists are refreshed and the
                // current device is cleared.
                _ccd.SaveDevices();
                _ccd.SaveGroups();
                // delay a little bit, because we need to be sure that the data is up to date
                Task.Delay(500).ContinueWith(t => this.RaiseLightsChanged());
                CurrentDevice = null;
                IsBusy = false;
            });
        }

        async void ReleaseLightfromNetwork()
        {
            // Needs an assigned device and a selected light.
            if (_ccd != null && _currentDevice!=null)
            {
                var result = MessageBox.Show(Properties.Resources.ReleaseOne, Properties.Resources.Confirmation, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    IsBusy = true;
                    // The confirmation dialog runs on the UI thread and only the release itself is
                    // awaited in the background. Because the method is async void, an exception
                    // from the release is caught and shown here.
                    try
                    {
                        // _currentDevice is read when the background lambda runs, not when Yes is
                        // clicked.
                        await Task.Run(()=>_ccd.ReleaseDevice(_currentDevice.Address));                                         
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show(e.Message, Properties.Resources.Error, MessageBoxButton.OKCancel, MessageBoxImage.Error);
                    }
                    IsBusy = false;
                }
            }
        }

        async void ReleaseAllLights()
        {
            // Releases every device after a single confirmation.
            if (_ccd != null)
            {
                var result = MessageBox.Show(Properties.Resources.ReleaseALL2, Properties.Resources.Confirmation, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    IsBusy = true;
                    try
                    {
                        await Task.Run(() => _ccd.ReleaseAllDevices());
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show(e.Message, Properties.Resources.Error, MessageBoxButton.OKCancel, MessageBoxImage.Error);
                    }
                    // The error is caught above, so IsBusy is reset and the lists refreshed
                    // whether or not the release failed; after the await this code continues on
                    // the UI thread.
                    IsBusy = false;
                    RaiseLightsChanged();
                }
            }
        }

        void FinishSetup()
        {
            if (_ccd != null)
            {                
                if (_currentGroup != null)
                {
                    // The current group becomes the only entry in the owner's groupids; with no
                    // group selected, the list is left unchanged.
                    this._syreTra.groupids.Clear();
                    this._syreTra.groupids.Add(_currentGroup.ID);
                }
                _ccd.SaveDevices();
                _ccd.SaveGroups();
            }
            // The window is closed even when no device is assigned; CloseWindow then saves again
            // through _ccd when there is one.
            this.CloseWindow(true);
        }

        public void DisplayPropertiesWindow()
        {
            try
            {
                if (_currentDevice != null)
                {
                    // The dialog is modal and edits the current device through _ccd; its font size
                    // is read from settings again rather than taken from FontSize.
                    LightPropertyWindow win = new LightPropertyWindow(_currentDevice, _ccd);
                    win.FontSize = Evvarix.Helpers.Settings.GetInstance().Read("SyreTra", "FontSize", 14.0);
                    win.ShowDialog();
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, Properties.Resources.Error, MessageBoxButton.OKCancel, MessageBoxImage.Error);
            }
        }

        void DisplayZigbeeNetworks()
        {
            try
            {
                if (_ccd != null && _ccd is ZenriRa)
                {
                    ZigbeeNetworksWindow win = new ZigbeeNetworksWindow((_ccd as ZenriRa));
                    win.ShowDialog();
                    // After the dialog closes, the address and the light list are refreshed when
                    // the network changed or the extended PAN ID is still 0; RefreshLights then
                    // runs in the background.
                    if (win.HasNetworkChanged || (_ccd as ZenriRa).ExtendedPANID == 0)
                    {
                        RaisePropertyChanged("NetworkShortAddress");
                        RefreshLights();
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message,Properties.Resources.Error,MessageBoxButton.OKCancel, MessageBoxImage.Error);
            }
        }

        void AdvancedSelection()
        {
            try
            {
                
                // The owner object is passed to the dialog, which is modal and uses this window's
                // font size.
                ExtendedGroupWindow win = new ExtendedGroupWindow(_syreTra);
                win.FontSize = FontSize;
                win.ShowDialog();
                // The dialog's view model decides: Result true takes its SelectedLights as the
                // filter, false clears the filter so every device shows.
                if ((win.DataContext as ExtendedGroupViewModel).Result)
                {
                    _selectedLights = (win.DataContext as ExtendedGroupViewModel).SelectedLights;
                }
                else
                {
                    _selectedLights = null;
                }
                RaisePropertyChanged("SelectedLights");
                
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, Properties.Resources.Error, MessageBoxButton.OKCancel, MessageBoxImage.Error);
            }
        }

        void ShowAttributes()
        {
            try
            {                
                Boolean alreadyOpened = false;
                // Only ZenriRa devices have an attributes window, and a light must be selected.
                if (_ccd is ZenriRa && _currentDevice != null)
                {                    
                    foreach (System.Windows.Window win in Application.Current.Windows)
                    {
                        if (win is ZigbeeAttributesWindow)
                        {
                            // An open window for the same address is refreshed instead of opening
                            // another; windows for other addresses stay open alongside.
                            if ((win as ZigbeeAttributesWindow).ShortAddress == _currentDevice.Address)
                            {
                                ((win as ZigbeeAttributesWindow).DataContext as ZigbeeAttributesViewModel).RefreshAttributes();
                                alreadyOpened = true;
                            }                            
                        }
                    }
                    if (!alreadyOpened)
                    {
                        ZigbeeAttributesWindow win = new ZigbeeAttributesWindow((_ccd as ZenriRa), _currentDevice.Address);
                        win.FontSize = 12.0;
                        // Shown without blocking, so the user can keep working in this window.
                        win.Show();
                    }
                    // delay a little bit, because we need to be sure that the data is up to date
                    Task.Delay(500).ContinueWith(t => this.RaiseLightsChanged());
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, Properties.Resources.Error, MessageBoxButton.OKCancel, MessageBoxImage.Error);
            }
        }

        #region IDropTarget

        public void DragOver(IDropInfo dropInfo)
        {
            try
            {
                // Without a selected group no drop effect is set here.
                if (dropInfo != null && _currentGroup !=null)
                {
                    dropInfo.DestinationText = "???";
                    // The library's default handler runs first, and the effect it sets is then
                    // overridden by target name.
                    GongSolutions.Wpf.DragDrop.DragDrop.DefaultDropHandler.DragOver(dropInfo);
                    if ((dropInfo.VisualTarget as System.Windows.Controls.ListBox).Name == "lbLightsInGroup")
                    {
                        // Group 0 refuses copies into the group list, so lights cannot be added to
                        // it by drag and drop.
                        if (_currentGroup.ID > 0)
                        {
                            dropInfo.Effects = DragDropEffects.Copy;
                        }
                        else
                        {
                            dropInfo.Effects = DragDropEffects.None;
                        }
                    }
                    else if ((dropInfo.VisualTarget as System.Windows.Controls.ListBox).Name == "lvLights4")
                    {
                        // Dragging onto the light list is shown as a move, which Drop turns into
                        // removal from the group.
                        dropInfo.Effects = DragDropEffects.Move;                        
                    }
                }
            }
            catch (Exception e)
            {                
                MessageBox.Show(e.Message, Properties.Resources.Error, MessageBoxButton.OKCancel, MessageBoxImage.Error);
            }
        }

        public void Drop(IDropInfo dropInfo)
        {
            try
            {
                if (dropInfo != null)
                {
                    // Dropping onto lbLightsInGroup adds the dragged lights to the current group.
                    if ((dropInfo.VisualTarget as System.Windows.Controls.ListBox).Name == "lbLightsInGroup")
                    {
                        if (_currentGroup != null)
                        {
                            if (dropInfo.Data is KeyValuePair<UInt16, DeviceData>)
                            {
                                // _currentDevice is written directly, with no notification, and
                                // after a drop it holds the last dropped light.
                                _currentDevice = ((KeyValuePair<UInt16, DeviceData>)dropInfo.Data).Value;
                                AddLighttoGroup();
                            }
                            else if (dropInfo.Data is List<KeyValuePair<UInt16, DeviceData>>)
                            {
                                // A multiple selection arrives as a list; for example, three
                                // dropped lights call AddLighttoGroup three times, each scheduling
                                // its own refresh.
                                foreach (KeyValuePair<UInt16, DeviceData> d in (dropInfo.Data as List<KeyValuePair<UInt16, DeviceData>>))
                                {
                                    _currentDevice = d.Value;
                                    AddLighttoGroup();
                                }
                            }
                        }
                        else
                        {
                            return;
                        }
                    }
                    else if ((dropInfo.VisualTarget as System.Windows.Controls.ListView).Name == "lvLights4")
                    {
                        if (_currentGroup != null)
                        {
                            if (dropInfo.Data is KeyValuePair<UInt16, DeviceData>)
                            {
                                _currentDevice = ((KeyValuePair<UInt16, DeviceData>)dropInfo.Data).Value;
                                DeleteLightfromGroup();
                            }
                            else if (dropInfo.Data is List<KeyValuePair<UInt16, DeviceData>>)
                            {
                                foreach (KeyValuePair<UInt16, DeviceData> d in (dropInfo.Data as List<KeyValuePair<UInt16, DeviceData>>))
                                {
                                    _currentDevice = d.Value;
                                    DeleteLightfromGroup();
                                }
                            }
                        }
                        else
                        {
                            return;
                        }
                    }
                }
            }
            catch (Exception e)
            {                
                MessageBox.Show(e.Message, Properties.Resources.Error, MessageBoxButton.OKCancel, MessageBoxImage.Error);
            }
        }
        #endregion

        /// <summary>
        /// Group-dependent notifications: the current group, the current device and both light
        /// lists that filter by group or selection.
        /// </summary>
        private void RaiseGroupChanged()
        {
            this.RaisePropertyChanged("CurrentGroup");
            this.RaisePropertyChanged("CurrentDevice");
            this.RaisePropertyChanged("SelectedLights");
            this.RaisePropertyChanged("LightsInGroup");
        }

        /// <summary>
        /// Refreshes the four list properties; used by the owner's "LightsChanged" notice, by
        /// delayed refreshes after edits and after releasing all lights.
        /// </summary>
        private void RaiseLightsChanged()
        {
            this.RaisePropertyChanged("Lights");
            this.RaisePropertyChanged("SelectedLights");
            this.RaisePropertyChanged("Groups");
            this.RaisePropertyChanged("GroupsWithoutBroadcast");
        }
    }
}
