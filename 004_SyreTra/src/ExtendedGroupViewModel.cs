/*
 * Lets the user type a boolean expression over DeviceData, evaluates it against every device of
 * the assigned color control device, and collects the matching addresses for identification.
 * Setting SelectedExpression runs CheckExpression, which fills SelectedDevices and SelectedLights
 * and remembers matching expressions in SavedItems. SavedItems is loaded from a text file in the
 * common application data folder when the view model is built. It is written back only when the
 * dialog closes through OK. The window has to assign CloseAction before OK or Cancel runs.
 */
using MvvmFoundation.Wpf;
using System;
using BelvaBex;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows;
using System.Linq;
using System.IO;
using Evvarix.Helpers;
using System.Collections.Concurrent;

namespace SyreTra
{
    class ExtendedGroupViewModel : ObservableObject
    {
        /// <summary>
        /// Expressions that matched at least one device, one per line of the saved file;
        /// CheckExpression adds an entry only if it is not already present.
        /// </summary>
        public List<string> SavedItems { get; private set; }

        private const string ExtendedGroupsFile = "ExtendedGroups.txt";
        private string ExtendedGroupsFileAndPath;
        private Evvarix.SyreTra _syreTra;

        public Action CloseAction { get; set; }
        /// <summary>
        /// Holds whether the last checked expression matched something; after closing, it holds
        /// whether OK was chosen.
        /// </summary>
        public bool Result { get; private set; }

        /// <summary>
        /// Addresses matched by the last expression, cleared at the start of every check, so an
        /// empty or failing expression leaves it empty.
        /// </summary>
        public List<int> SelectedDevices;
        /// <summary>
        /// Rebuilt by each check that reaches the device query; an empty expression or no assigned
        /// device leaves the previous dictionary in place.
        /// </summary>
        public ObservableConcurrentDictionary<ushort, DeviceData> SelectedLights;

        private string _errorText;
        public string ErrorText
        {
            get { return _errorText; }

            // Assigning a message shows it at once in a modal error box, so the setter blocks
            // until the user confirms.
            set { _errorText = value; MessageBox.Show(_errorText, "Error", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        DynamicExpresso.Interpreter interpreter;

        private string _selectedExpression;
        public string SelectedExpression
        {
            get { return _selectedExpression; }
            // A value is stored only when it matches at least one device; otherwise the previous
            // expression stays, but both notifications still fire so bindings reread Result and
            // the stored text.
            set
            {
                this.Result = this.CheckExpression(value);
                if (this.Result)
                {
                    this._selectedExpression = value;
                }
                this.RaisePropertyChanged("SelectedExpression");
                this.RaisePropertyChanged("Result");
            }
        }

        Logger _log = Logger.GetInstance();

        public ExtendedGroupViewModel(Evvarix.SyreTra syreTra)
        {
            _log.Debug("ExtendedGroupViewModel");
            _syreTra = syreTra;
            this.Result = false;
            interpreter = new DynamicExpresso.Interpreter();
            _selectedExpression = string.Empty;

            SelectedDevices = new List<int>(5);
            SavedItems = new List<string>(5);
            // The file sits in the machine-wide common application data folder, so it is shared by
            // all users.
            ExtendedGroupsFileAndPath = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), ExtendedGroupsFile);
            ReadSavedItems();
        }

        /// <summary>
        /// Appends each line of the file to SavedItems; a missing file leaves the list empty.
        /// </summary>
        private void ReadSavedItems()
        {
            if (File.Exists(ExtendedGroupsFileAndPath))
            {
                string line;
                using (StreamReader reader = new StreamReader(ExtendedGroupsFileAndPath))
                {

                    while ((line = reader.ReadLine()) != null)
                    {
                        SavedItems.Add(line);
                    }
                }
            }
        }

        /// <summary>
        /// Overwrites the whole file with the current list, one entry per line.
        /// </summary>
        private void WriteSavedItems()
        {
            using (StreamWriter writer = new StreamWriter(ExtendedGroupsFileAndPath))
            {

                foreach (var item in SavedItems)
                {
                    writer.WriteLine(item);
                }
            }
        }

        /// <summary>
        /// Each getter returns a new command whose CanExecute is always true.
        /// </summary>
        public ICommand IdentifyLightCommand { get { return new RelayCommand(() => this.IdentifyLight()); } }
        public ICommand OKCommand { get { return new RelayCommand(() => this.CloseWindow(true)); } }
        public ICommand CancelCommand { get { return new RelayCommand(() => this.CloseWindow(false)); } }

        private void CloseWindow(bool ok)
        {
            this.Result = ok;
            // Expressions added during this dialog reach the file only on OK; Cancel keeps them
            // out of the file but not out of the in-memory list.
            if (this.Result)
            {
                WriteSavedItems();
            }
            this.CloseAction();
        }

        private void IdentifyLight()
        {
            // Nothing is sent when no device is assigned or it does not implement IIdentify.
            if (_syreTra.AssignedColorControlDevice != null && _syreTra.AssignedColorControlDevice is BelvaBex.IIdentify)
            {
                // Each selected address is sent with DestinationMode.ADDRESS and 3 as n.
                foreach (int i in this.SelectedDevices)
                {
                    (_syreTra.AssignedColorControlDevice as BelvaBex.IIdentify).Identify((uint)i, 3, DestinationMode.ADDRESS);
                }
            }
        }
        // this function checks, if the function in the textbox returns true or false
        // if true => expression is matched for a device
        private bool CheckExpression(string val)
        {
            try
            {
                // Example: if three devices satisfy the expression, their three addresses fill
                // SelectedDevices and SelectedLights, the text is added to SavedItems if new, and
                // true is returned; with zero matches false is returned and nothing is saved.
                SelectedDevices.Clear();
                if (val.Length > 0)
                {
                    _log.Debug(val);
                    if (_syreTra.AssignedColorControlDevice != null)
                    {
                        // The text is compiled into a predicate taking one DeviceData; a parse
                        // error or an exception during filtering goes to the catch, which logs it,
                        // shows it through ErrorText and returns false.
                        var filter = interpreter.ParseAsDelegate<Func<DeviceData, bool>>(val);
                        var s = (_syreTra.AssignedColorControlDevice as ColorControlDeviceGroups).Devices.Values.Where(filter);                        
                        SelectedLights = new ObservableConcurrentDictionary<ushort, DeviceData>();
                        foreach (var e in s)
                        {
                            SelectedDevices.Add(e.Address);
                            SelectedLights.Add(e.Address, e);
                        }
                    }
                }
                if (SelectedDevices.Count > 0)
                {
                    if (!SavedItems.Contains(val))
                    {
                        SavedItems.Add(val);
                    }
                    return true;
                }
                return false;
            }
            catch(Exception e)
            {
                _log.Error(e.Message);
                ErrorText = e.Message;
                return false;
            }
        }
    }
}
