/*
 * Lets the user discover Zigbee networks through a ZenriRa instance, pick one, and either join it
 * or leave the stick's own network. RefreshNetworks runs discovery and rebuilds ZigbeeNetworks
 * from ZenriRa's NetworkList. Selecting an entry works out whether it permits joining and whether
 * it is the first entry of that list, then notifies the bound flags. A join or leave marks the
 * network as changed and starts a new discovery. Errors are shown as message boxes through
 * ErrorText, and OKCommand closes the window through CloseAction.
 */
using Evvarix.Helpers;
using BelvaBex;
using MvvmFoundation.Wpf;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Pelralin;

namespace SyreTra
{
    class ZigbeeNetworksViewModel : ObservableObject
    {
        private ZenriRa _ccd;
        private ZigbeeNetwork _selectedNetwork;
        private bool _isNetworkOpen = false;
        private bool _isOwnNetwork = false;
        /// <summary>
        /// Set once a join or leave request returns without throwing. It is never reset and raises
        /// no change notification.
        /// </summary>
        private bool _hasNetworkChanged;
        private bool _isBusy;
        private string _errorText;

        /// <summary>
        /// Read from the SyreTra settings section in the constructor, with 14 as the default. The
        /// constructor sets the field directly, so no notification is raised for that first value.
        /// </summary>
        private double _fontSize;

        public ObservableCollection<ZigbeeNetwork> ZigbeeNetworks { get; private set; }

        public ZigbeeNetwork SelectedNetwork
        {
            get
            {
                return _selectedNetwork;
            }

            set
            {
                // Both flags are cleared before being recomputed, so setting the selection to null
                // turns them off.
                _selectedNetwork = value;
                _isNetworkOpen = false;
                _isOwnNetwork = false;
                if (_selectedNetwork != null)
                {
                    if (_selectedNetwork.PermitJoining == true)
                        _isNetworkOpen = true;
                    // An entry counts as the own network when its extended PAN ID equals the key
                    // of the first pair in NetworkList. First() throws InvalidOperationException
                    // if NetworkList is empty.
                    if (_selectedNetwork.ExtendedPANID == _ccd.NetworkList.First().Key)
                        _isOwnNetwork = true;
                }
                // All three names are raised because the two flags have no setters and change only
                // here.
                RaisePropertyChanged(nameof(SelectedNetwork));
                RaisePropertyChanged(nameof(IsNetworkOpen));
                RaisePropertyChanged(nameof(IsOwnNetwork));
            }
        }

        public bool IsNetworkOpen
        {
            get
            {
                return _isNetworkOpen;
            }
        }

        public bool IsOwnNetwork
        {
            get
            {
                return _isOwnNetwork;
            }
        }

        public bool HasNetworkChanged
        {
            get
            {
                return _hasNetworkChanged;
            }
        }

        public Action CloseAction { get; set; }

        public bool IsBusy
        {
            get
            {
                return _isBusy;
            }

            private set
            {
                _isBusy = value;
                RaisePropertyChanged(nameof(IsBusy));
            }
        }

        public string ErrorText
        {
            get
            {
                return _errorText;
            }

            set
            {
                _errorText = value;
                MessageBox.Show(_errorText, SyreTra.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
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
                // Notifies only on a real change; assigning the current size does nothing.
                if (_fontSize != value)
                {
                    _fontSize = value;
                    RaisePropertyChanged(nameof(FontSize));
                }
            }
        }

        public ZigbeeNetworksViewModel(ZenriRa ccd)
        {
            _ccd = ccd;
            ZigbeeNetworks = new ObservableCollection<ZigbeeNetwork>();
            _fontSize = Settings.GetInstance().Read<double>("SyreTra", "FontSize", 14);
            _hasNetworkChanged = false;
        }


        /// <summary>
        /// Each read of a command property creates a new RelayCommand.
        /// </summary>
        public ICommand RefreshNetworksCommand => new RelayCommand(() =>
        {
            RefreshNetworks();
        });
        public ICommand JoinNetworkCommand => new RelayCommand(() =>
        {
            JoinNetwork(true);
        });
        public ICommand LeaveNetworkCommand => new RelayCommand(() =>
        {
            JoinNetwork(false);
        });
        public ICommand OKCommand => new RelayCommand(() =>
        {
            CloseWindow();
        });
        private void CloseWindow()
        {
            CloseAction();
        }

        public async void RefreshNetworks()
        {
            IsBusy = true;
            try
            {
                // The list is cleared only after discovery returns, so if discovery throws, the
                // previous entries stay visible.
                await _ccd.RequestNetworkDiscoveryAsync(0);
                ZigbeeNetworks.Clear();
                // Builds one ZigbeeNetwork per descriptor, copying its extended PAN ID, logical
                // channel and permit-joining flag.
                foreach (CZigBeeNetworkDescriptor nwt in _ccd.NetworkList.Values)
                {
                    ZigbeeNetworks.Add(new ZigbeeNetwork(nwt.m_qwExtendedPANID, nwt.m_nLogicalChannel, nwt.m_bPermitJoining));
                }
            }
            catch (Exception ex)
            {
                ErrorText = ex.Message;
            }
            // Reached both on success and after a caught exception, so the busy flag clears on
            // either path.
            IsBusy = false;
        }

        private void JoinNetwork(bool join)
        {
            try
            {
                // With nothing selected, neither join nor leave runs and nothing is marked as
                // changed.
                if (_selectedNetwork == null)
                    return;
        
                if (join)
                {
                    _ccd.JoinNetwork(_selectedNetwork.ExtendedPANID);
                }
                else
                {
                    // LeaveNetwork takes no id and leaves the stick's own network, so it is
                    // called only when that one is selected.
                    if (_isOwnNetwork)
                        _ccd.LeaveNetwork();
                }
                // Set after either branch, including a leave request on a network that is not the
                // own one, where no call was made.
                _hasNetworkChanged = true;
                // RefreshNetworks is async void, so this call returns once discovery has started,
                // and the list updates later.
                RefreshNetworks();
            }
            catch (Exception ex)
            {
                ErrorText = ex.Message;
            }
        }
    }
}
