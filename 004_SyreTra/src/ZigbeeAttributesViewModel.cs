/*
 * Backs a window that shows and edits the Zigbee attributes of one device, identified by its short
 * address, through a ZenriRa instance. A refresh reads the attributes on a worker thread, takes
 * the device's attribute table and asks the view to display it. Edits to a DataItem's Value in
 * listItems are written back to the device. ZCL errors raised by ZenriRa and caught exceptions are
 * shown as message boxes through ErrorText. CloseWindow detaches the error handler, clears the
 * items and then runs CloseAction.
 */
using Evvarix.Helpers;
using BelvaBex;
using MvvmFoundation.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Pelralin;

namespace SyreTra
{
    class ZigbeeAttributesViewModel : ObservableObject
    {
        private ZenriRa _ccd;
        private ushort _address;
        /// <summary>
        /// Stays null until a refresh finds a non-null attribute table; it is keyed by cluster,
        /// then by an int attribute key.
        /// </summary>
        private ReadOnlyDictionary<CLUSTER_ID, Dictionary<int, ZB_Attribute>> _attributes = null;
        private bool _isBusy;
        private string _errorText;

        public ushort Address
        {
            get
            {
                return _address;
            }
        }

        /// <summary>
        /// Its ItemChanged event passes the changed item as sender along with the property name,
        /// which is how edits reach WriteAttribute.
        /// </summary>
        public ItemsChangeObservableCollection<DataItem> listItems { get; set; }

        public ReadOnlyDictionary<CLUSTER_ID, Dictionary<int, ZB_Attribute>> Attributes
        {
            get
            {
                return _attributes;
            }
        }

        public Action CloseAction { get; set; }
        public Action DisplayAttributesAction { get; set; }

        public ZigbeeAttributesViewModel(ZenriRa ccd, ushort wAddress)
        {
            _ccd = ccd;
            _address = wAddress;
            listItems = new ItemsChangeObservableCollection<DataItem>();
            listItems.ItemChanged += ItemChanged;
            // The subscription lasts until CloseWindow removes it.
            _ccd.OnZCLError += OnZCLError;
        }

        private void ItemChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only a change of Value causes a write: editing an item's Value to "10" calls
            // WriteAttribute with that item's attr and "10", while changes to any other property
            // are ignored.
            if (e.PropertyName == "Value")
            {
                if (sender != null && sender is DataItem)
                    WriteAttribute((sender as DataItem).attr, (sender as DataItem).Value);
            }
        }

        #region UI Properties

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
                // Every assignment, even of the same text, opens a modal error box, so setting
                // ErrorText both stores and reports the message.
                MessageBox.Show(_errorText, SyreTra.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        #endregion

        #region OnZCLError

        void OnZCLError(ushort ClusterID, ushort SourceAddress, byte Cmd, byte Status, string Msg)
        {
            // Shows the addresses in hex and looks up the cluster name in CLUSTER_ID, which comes
            // out empty when the value is not a member. The status text is followed by its hex
            // code.
            ErrorText = $"Src:0x{SourceAddress:x4} Cluster:{Enum.GetName(typeof(CLUSTER_ID), ClusterID)} ({ClusterID:X4}), Cmd=0x{Cmd:x2},  Status={Msg} (0x{Status:x2})";
        }
        #endregion

        #region Commands

        /// <summary>
        /// Each read of this property creates a new RelayCommand that starts a refresh.
        /// </summary>
        public ICommand RefreshAttributesCommand => new RelayCommand(() =>
        {
            RefreshAttributes();
        });
       
        public void CloseWindow()
        {
            // Detaches first so that no further ZCL error reaches this view model once it is
            // closed.
            _ccd.OnZCLError -= OnZCLError;
            listItems.Clear();
            CloseAction();
        }

        public async void RefreshAttributes()
        {
            try
            {
                IsBusy = true;
                if (_ccd != null)
                {
                    // ReadAttributes runs on the thread pool. When the refresh starts on the UI
                    // thread, the code after the await resumes there.
                    await Task.Run(new Action(ReadAttributes));
                    if (_ccd.Devices[_address].Attributes != null)
                    {
                        // Takes the device's attribute table as it stands after the read, looking
                        // the device up by _address in _ccd.Devices.
                        _attributes = _ccd.Devices[_address].Attributes;
                        Thread.Sleep(500);
                        // The view must assign DisplayAttributesAction before a refresh gets here;
                        // it runs after a half-second pause on the current thread.
                        DisplayAttributesAction();
                        // A device with an empty name takes the string value of attribute key 5 in
                        // the BASIC cluster.
                        if (_ccd.Devices[_address].Name == string.Empty)
                            _ccd.Devices[_address].Name = Attributes[CLUSTER_ID.BASIC][5].StringVal;
                    }
                }
                // The exception path also resets IsBusy, so the busy indicator clears even when
                // the read throws.
                IsBusy = false;
            }
            catch (Exception ex)
            {
                IsBusy = false;
                ErrorText = ex.Message;
            }
        }
        #endregion

        private void WriteAttribute(ZB_Attribute attr, string Value)
        {
            try
            {
                if (_ccd != null && attr != null)
                {
                    // Read-only attributes are skipped without a message; failures from the write
                    // are reported through ErrorText.
                    if (attr.ReadOnly == false)
                        _ccd.WriteAttribute(_address, attr, Value);
                }
            }
            catch (Exception ex)
            {
                ErrorText = ex.Message;
            }
        }

        private void ReadAttributes()
        {
            _ccd.ReadAttributes(_address);
        }

    }
}
