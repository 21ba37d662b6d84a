/*
 * Backs the scene setup window. The constructor fills the choice lists and copies the tray's
 * current colour values into the fields, and Go turns the chosen action into one call of the
 * assigned device's IScene implementation. The destination lists come from the assigned device
 * only when it is a ColorControlDeviceGroups, and the Go command is enabled only while that device
 * implements IScene. The fields are plain properties with no change notification, except that
 * ShowScene raises it for the values it reads back from a light.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using BelvaBex;
using Evvarix.Helpers;
using MvvmFoundation.Wpf;

namespace SyreTra.ViewModel
{
    /// <summary>
    /// Actions of the scene setup window; each ends in one IScene call of the device.
    /// </summary>
    public enum SceneAction
    {
        Add,
        Store,
        Recall,
        Remove,
        RemoveAll,
        View,
        Membership
    }

    /// <summary>
    /// View model of the scene setup window: programs the scenes stored in the lights. The
    /// address type chooses the destination (all lights, the selected group or one light); the
    /// selected group is also the group the scene belongs to (0 when none is selected).
    /// </summary>
    internal class SceneSetupViewModel : ObservableObject
    {
        private Evvarix.SyreTra _syreTra;
        private Logger _log = Logger.GetInstance();

        public List<DestinationMode> AddressTypes { get; private set; }
        public DestinationMode SelectedAddressType { get; set; }
        public IEnumerable<DeviceData> Addresses { get { return Device == null ? null : Device.Devices.Values.OrderBy(d => d.Address); } }
        public DeviceData SelectedAddress { get; set; }
        public IEnumerable<Group> Groups { get { return Device == null ? null : Device.Groups.Values.OrderBy(g => g.ID); } }
        public Group SelectedGroup { get; set; }
        public List<ColorStatus> SceneTypes { get; private set; }
        public ColorStatus SelectedSceneType { get; set; }
        public List<int> SceneNumbers { get; private set; }
        public int SelectedSceneNr { get; set; }
        public List<SceneAction> Actions { get; private set; }
        public SceneAction SelectedAction { get; set; }

        public int Brightness { get; set; }
        public int CCT { get; set; }
        public int Red { get; set; }
        public int Green { get; set; }
        public int Blue { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        /// <summary>Fade time in ms.</summary>
        public int FadeTime { get; set; }

        /// <summary>
        /// Null when the assigned device is not a ColorControlDeviceGroups; Addresses and Groups
        /// are then null as well.
        /// </summary>
        private ColorControlDeviceGroups Device { get { return _syreTra.AssignedColorControlDevice as ColorControlDeviceGroups; } }

        public SceneSetupViewModel(Evvarix.SyreTra syreTra)
        {
            _log.Debug("SceneSetupViewModel");
            _syreTra = syreTra;
            AddressTypes = new List<DestinationMode> { DestinationMode.BROADCAST, DestinationMode.GROUP, DestinationMode.ADDRESS };
            SceneTypes = new List<ColorStatus> { ColorStatus.CCT, ColorStatus.XY, ColorStatus.PRIMARY_RGB };
            Actions = Enum.GetValues(typeof(SceneAction)).Cast<SceneAction>().ToList();
            // Offers scene numbers 0 to 15 for the window's list.
            SceneNumbers = Enumerable.Range(0, 16).ToList();

            // The fields start from the values the tray currently sends.
            SelectedGroup = _syreTra.SelectedGroups == null ? null : _syreTra.SelectedGroups.FirstOrDefault();
            // The first of the tray's selected groups becomes the scene's group, and the
            // destination starts as that group, or as broadcast when there is none.
            SelectedAddressType = SelectedGroup == null ? DestinationMode.BROADCAST : DestinationMode.GROUP;
            SelectedSceneType = ColorStatus.CCT;
            SelectedAction = SceneAction.Add;
            Brightness = _syreTra.brightness;
            CCT = _syreTra.cct;
            Red = _syreTra.r;
            Green = _syreTra.g;
            Blue = _syreTra.b;
            X = _syreTra.x;
            Y = _syreTra.y;
            FadeTime = _syreTra.stdfadetime;
        }

        public ICommand GoCommand
        {
            // A new command is made on each read, and its CanExecute checks the assigned device
            // anew each time it is asked.
            get { return new RelayCommand(() => Go(), () => _syreTra.AssignedColorControlDevice is IScene); }
        }

        public void Go()
        {
            try
            {
                IScene sc = _syreTra.AssignedColorControlDevice as IScene;
                if (sc == null)
                    return;
                uint grpid = SelectedGroup == null ? 0u : SelectedGroup.ID;
                // Broadcast is the fallback: GROUP sends to the group id (0 when no group is
                // selected), and ADDRESS with no light selected stays on the broadcast address.
                uint address = _syreTra.AssignedColorControlDevice.Broadcast_Address;
                if (SelectedAddressType == DestinationMode.GROUP)
                    address = grpid;
                else if (SelectedAddressType == DestinationMode.ADDRESS && SelectedAddress != null)
                    address = SelectedAddress.Address;
                // SelectedSceneNr comes from SceneNumbers, 0 to 15, so the byte cast keeps its
                // value.
                byte nr = (byte)SelectedSceneNr;
                DestinationMode m = SelectedAddressType;
                bool ok = true;

                switch (SelectedAction)
                {
                    case SceneAction.Add:
                        DT8LampState state = new DT8LampState(address);
                        state.state = SelectedSceneType;
                        state.Level = Brightness;
                        state.CCT = CCT;
                        // x and y go to the lamp scaled by 65535 and truncated, so X = 0.3127
                        // gives 20492.
                        state.x = (int)(X * 65535);
                        state.y = (int)(Y * 65535);
                        state.r = Red;
                        state.g = Green;
                        state.b = Blue;
                        state.fadetime = FadeTime;
                        ok = sc.AddScene(address, grpid, nr, state, m);
                        break;
                    case SceneAction.Store:
                        ok = sc.StoreScene(address, grpid, nr, m);
                        break;
                    case SceneAction.Recall:
                        ok = sc.RecallScene(address, grpid, nr, m);
                        break;
                    case SceneAction.Remove:
                        ok = sc.RemoveScene(address, grpid, nr, m);
                        break;
                    case SceneAction.RemoveAll:
                        // Nothing is sent unless the user confirms; ok then keeps its starting
                        // value, true.
                        if (MessageBox.Show(Properties.Resources.ReallyDeleteAllScenes, Properties.Resources.Confirmation, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                            ok = sc.RemoveAllScenes(address, grpid, m);
                        break;
                    case SceneAction.View:
                        // The scene read back replaces the field values shown in the window.
                        ShowScene(sc.ViewScene(address, grpid, nr, m));
                        break;
                    case SceneAction.Membership:
                        ok = sc.GetSceneMembership(address, grpid, nr, m);
                        break;
                }
                _log.Debug(string.Format("Scene {0} {1} to {2} {3} group {4}: {5}", SelectedAction, nr, m, address, grpid, ok));
            }
            catch (Exception ex)
            {
                // Any exception from a device call is logged and shown to the user instead of
                // leaving Go.
                _log.Error(ex.Message);
                MessageBox.Show(ex.Message, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Puts a scene read back from a light into the fields.
        /// </summary>
        private void ShowScene(DT8LampState s)
        {
            // A scene that reports no colour type keeps the current choice of type.
            if (s.state != ColorStatus.NONE)
                SelectedSceneType = s.state;
            Brightness = s.Level;
            CCT = s.CCT;
            // This reverses the scaling in Go: 20492 / 65535 gives about 0.3127.
            X = s.x / 65535.0;
            Y = s.y / 65535.0;
            Red = s.r;
            Green = s.g;
            Blue = s.b;
            FadeTime = s.fadetime;
            // The properties raise no change themselves, so each name is raised here for the
            // bindings to read the new values; the names must match the properties.
            foreach (string name in new[] { "SelectedSceneType", "Brightness", "CCT", "X", "Y", "Red", "Green", "Blue", "FadeTime" })
                RaisePropertyChanged(name);
        }
    }
}
