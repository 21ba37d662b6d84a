/*
 * Backs the settings dialog. The constructor reads each group of options from _ini into fields
 * through its Init method, and bindings then edit them through properties that mostly raise change
 * notifications. ApplySettings writes every group back through the matching Apply method.
 * CloseWindow with true applies the settings, flushes _ini and offers a restart; with false it
 * closes the main window. Choosing a category only switches which column flag reports true, the
 * location group fills its list from GeoCode.Address, and the communication group reads device
 * details from a syreTra object assigned from outside.
 */
using MvvmFoundation.Wpf;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Input;
using Brushes = System.Windows.Media.Brushes;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using Evvarix.Helpers;
using System.Windows.Controls;
using BelvaBex;
using UnManaged;
using System.Net.Sockets;

namespace SyreTra.ViewModel
{
    /// <summary>
    /// Viewmodel für die Einstellungsdialog
    /// 
    /// ViewModel https://de.wikipedia.org/wiki/Model_View_ViewModel
    /// </summary>
    internal class SettingsViewModel : ObservableObject
    {
        /// <summary>
        /// Kategorienliste
        /// </summary>
        public List<string> _categorySource;

        /// <summary>
        /// Holds three entries in this order: General, DaytimeCycle, Communication. Their positions
        /// are the index values that SelectedCategoryIndex and the isCol flags work with.
        /// </summary>
        public List<string> CategorySource { get { return _categorySource; } }

        private int _selectedCategoryIndex;
        /// <summary>
        /// Setting the index calls ChangeCategory, which refreshes the column flags; this property
        /// raises no notification for itself.
        /// </summary>
        public int SelectedCategoryIndex
        {
            get
            {
                return this._selectedCategoryIndex;
            }

            set
            {
                this._selectedCategoryIndex = value;
                ChangeCategory(value);
            }
        }

        /// <summary>
        /// Eigenschaft um die erste Spalte der Benutzeroberfläche zu aktivieren/deaktivieren
        /// </summary>
        public bool isCol1Visible { get { return ActiveCategory == 0 ? true : false; } }
        /// <summary>
        /// Eigenschaft um die zweite Spalte der Benutzeroberfläche zu aktivieren/deaktivieren
        /// </summary>
        public bool isCol2Visible { get { return ActiveCategory == 1 ? true : false; } }
        /// <summary>
        /// Eigenschaft um die dritte Spalte der Benutzeroberfläche zu aktivieren/deaktivieren
        /// </summary>
        public bool isCol3Visible { get { return ActiveCategory == 2 ? true : false; } }

        /// <summary>
        /// Eigenschaft um die vierte Spalte der Benutzeroberfläche zu aktivieren/deaktivieren
        /// </summary>
        public bool isCol4Visible { get { return ActiveCategory == 3 ? true : false; } }

        /// <summary>
        /// Only the constructor and ChangeCategory change this. Each isColN flag is true exactly
        /// when this value equals N minus one, e.g. 1 makes only isCol2Visible true.
        /// </summary>
        private int ActiveCategory;

        public int _windowHeight;
        /// <summary>
        /// Starts at 490, which the constructor writes to the field before any binding listens, so
        /// no notification is needed there.
        /// </summary>
        public int WindowHeight
        {
            get
            {
                return _windowHeight;
            }
            set
            {
                _windowHeight = value;
                RaisePropertyChanged("WindowHeight");
            }
        }

        /// <summary>
        /// Evaluated on every read and never announced again, so a binding sees the state from the
        /// moment it read. The text is empty whenever MyMonitor.isfluxRunning returns false.
        /// </summary>
        public string FluxIsActive
        {
            get
            {
                return MyMonitor.isfluxRunning() ? "f.lux is active!" : String.Empty;
            }
        }

        private Logger _log;
        private Settings _ini;

        /// <summary>
        /// Konstruktor
        /// </summary>
        public SettingsViewModel()
        {
            _ini = Settings.GetInstance();
            _log = Evvarix.Helpers.Logger.GetInstance();
            _log.Debug("SettingsViewModel");

            _categorySource = new List<string>(4);
            _categorySource.Add(Properties.Resources.General);
            _categorySource.Add(Properties.Resources.DaytimeCycle);
            _categorySource.Add(Properties.Resources.Communication);
            ActiveCategory = 0;

            _windowHeight = 490;

            // Each Init reads its group from _ini, mostly straight into backing fields.
            // ApplySettings calls the matching Apply methods in this same order.
            InitLanguage();
            InitMouseHook();
            InitHotkeys();
            InitRedshift();
            InitSequence();
            InitDTCycle();
            InitLocation();
            InitCommunication();
            InitSphero();
        }

        /// <summary>
        /// Programmkategorie ändern
        /// </summary>
        /// <param name="index">Index der Kategorie</param>
        public void ChangeCategory(int index)
        {
            // All four flags are raised because each one depends on ActiveCategory. Raising only
            // the new one would leave the previously visible column shown.
            ActiveCategory = index;
            RaisePropertyChanged("isCol1Visible");
            RaisePropertyChanged("isCol2Visible");
            RaisePropertyChanged("isCol3Visible");
            RaisePropertyChanged("isCol4Visible");
        }

        /// <summary>
        /// Programmeinstellungen übernehmen
        /// </summary>
        public void ApplySettings()
        {
			try
			{
				// When called off the UI thread, the call runs again synchronously through the
				// dispatcher and this pass returns, so the Apply methods run on the UI thread.
				if(!Application.Current.CheckAccess())
				{
					Application.Current.Dispatcher.Invoke(() => ApplySettings());
					return;
				}

				// An exception in any Apply method stops the ones after it and is shown in a
				// message box. Groups written before the failure keep their new values.
				ApplyLanguage();
				ApplyMouseHook();
				ApplyHotkeys();
				ApplyRedshift();
				ApplySequence();
				ApplyDTCycle();
                ApplyLocation();
	            ApplyCommunication();
                ApplySphero();
            }
			catch (Exception ex)
			{
                MessageBox.Show(ex.Message);
			}
        }

		private void RestartApp()
		{
			(Application.Current as App).RestartApp();
		}

		#region OK / Cancel command

		public ICommand CancelCommand
        {
            get
            {
                return new RelayCommand(() => 
				{
					CloseWindow(false);  
                }
                 );
            }
        }


        public ICommand OKCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
					CloseWindow(true);
				});
            }
        }
		/// <summary>
		/// Schliesst das Fenster.
		/// Muss hier gemacht werden, da benötigter Code im Fenster ausgeführt wird.
		/// </summary>
		/// <param name="saveSettings">Wenn wahr, werden die Einstellungen gespeichert und ein Neustart angeboten, sonst wird das Fenster geschlossen</param>
		private void CloseWindow(bool saveSettings)
		{
			// With true the window stays open: settings are applied, _ini.Flush runs after all
			// groups are written, and the restart prompt decides whether RestartApp is called.
			// Only false closes the main window.
			if (saveSettings)
			{
				ApplySettings();

				_ini.Flush();

                if(MessageBox.Show(Properties.Resources.ApplicationNeedRestart, Properties.Resources.Question, MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
                {
					RestartApp();
				}
				return;
			}

			// MainWindow can be null, so it is checked before closing.
			if (Application.Current.MainWindow != null)
			{
				Application.Current.MainWindow.Close();
			}
		}

		#endregion

		#region Language

		public List<string> _languageSource;
		public List<string> LanguageSource { get { return _languageSource; } }

		private int _selectedLanguageIndex;
		public int SelectedLanguageIndex
		{
			get
			{
				return this._selectedLanguageIndex;
			}

			set
			{
				this._selectedLanguageIndex = value;
				// Maps the list index to a language code: 1 gives en, 2 gives de, and 0 or any
				// other index gives the empty string. It writes the field rather than the Language
				// property, so the reverse mapping does not run.
				switch(value)
				{
					case 0:
						_language = "";
						break;
					case 1:
						_language = "en";
						break;
					case 2:
						_language = "de";
						break;
					default:
						_language = "";
						break;
				}

                RaisePropertyChanged("SelectedLanguageIndex");
			}
		}

		private string _language;
		private string Language
		{
			get{ return _language; }
			set
			{
				_language = value;
				// Reverses the index mapping without regard to case, e.g. a stored DE selects
				// index 2. An unknown code selects index 0, while _language keeps the unknown
				// text.
				switch(_language.ToLower())
				{
					case "":     _selectedLanguageIndex = 0; break;
					case "en":   _selectedLanguageIndex = 1; break;
					case "de":   _selectedLanguageIndex = 2; break;
					default:     _selectedLanguageIndex = 0; break;
				}
                RaisePropertyChanged("SelectedLanguageIndex");
            }
		}

		private void InitLanguage()
		{
            _log.Debug("InitLanguage");
			_languageSource = new List<string>(4);
			// Entry order must match the index mapping in SelectedLanguageIndex and Language.
			_languageSource.Add("<default>");
			_languageSource.Add("English");
            _languageSource.Add("Deutsch");

			// Goes through the Language setter so the index is derived from the stored code.
			Language = _ini.Read<string>("SyreTra", "Language", "");

		}

		private void ApplyLanguage()
		{
			// Stores the code, not the index, e.g. index 1 is written as en.
			_ini.Write<string>("SyreTra", "Language", _language);
            _log.Debug("ApplyLanguage");
        }

        #endregion Language

        #region Mousehook
        #region Public Vars

        public List<KeyModifier> _hotkeyMouseHookSource;
		public List<KeyModifier> HotkeyMouseHookSource { get { return _hotkeyMouseHookSource; } }

		private bool _useMousehook;
		public bool useMousehook
		{
			get { return _useMousehook; }
			set
			{
				_useMousehook = value;
				RaisePropertyChanged("useMousehook");
			}
		}
	    private KeyModifier _mouseHookKeyCCT;
	    public KeyModifier MouseHookKeyCCT
	    {
		    get { return _mouseHookKeyCCT; }
		    set
		    {
			    _mouseHookKeyCCT = value; RaisePropertyChanged("MouseHookKeyCCT");
		    }
	    }
	    private KeyModifier _mouseHookKeyBrightness;
	    public KeyModifier MouseHookKeyBrightness
	    {
		    get { return _mouseHookKeyBrightness; }
		    set { _mouseHookKeyBrightness = value; RaisePropertyChanged("MouseHookKeyBrightness"); }
	    }

	    #endregion Public Vars

	    private void InitMouseHook()
	    {
            _log.Debug("InitMouseHook");
            _hotkeyMouseHookSource = new List<KeyModifier>(4);
		    // These three modifiers are the choices offered for both mouse hook keys.
		    _hotkeyMouseHookSource.AddRange(new[] {KeyModifier.Alt, KeyModifier.Ctrl, KeyModifier.Shift});
			
		    useMousehook = _ini.Read<bool>("SyreTra", "UseMouseHookup", false);

		    MouseMessages _mouseMessages;
		    // TryParse writes straight into the backing fields through out parameters and bypasses
		    // the setters, so the notifications are raised by hand afterwards. The parsed mouse
		    // message is not kept.
		    MouseHook.TryParse(_ini.Read<string>("SyreTra", "MouseHookup_Brightness", ""), out _mouseHookKeyBrightness, out _mouseMessages);
		    RaisePropertyChanged("MouseHookKeyBrightness");
		    MouseHook.TryParse(_ini.Read<string>("SyreTra", "MouseHookup_CCT", ""), out _mouseHookKeyCCT, out _mouseMessages);
		    RaisePropertyChanged("MouseHookKeyCCT");
	    }

	    private void ApplyMouseHook()
	    {
		    _ini.Write<bool>("SyreTra", "UseMouseHookup", _useMousehook);
		    // For each mouse hook key, only the modifier's ToString text is stored.
		    _ini.Write<string>("SyreTra", "MouseHookup_Brightness", _mouseHookKeyBrightness.ToString());
		    _ini.Write<string>("SyreTra", "MouseHookup_CCT", _mouseHookKeyCCT.ToString());
            _log.Debug("ApplyMouseHook");
        }
        #endregion Mousehook

        #region Hotkeys
        #region Public Vars
        public List<KeyModifier> _hotkeyHookupSource;
		public List<KeyModifier> HotkeyHookupSource { get { return _hotkeyHookupSource; } }

		public List<Key> _UpSource;
		public List<Key> UpSource { get { return _UpSource; } }

		public List<Key> _DownSource;
		public List<Key> DownSource { get { return _DownSource; } }

		private bool _useHotkeyHookup;
		public bool UseHotkeyHookup
		{
			get { return _useHotkeyHookup; }
			set
			{
				_useHotkeyHookup = value;
				RaisePropertyChanged("UseHotkeyHookup");
			}
		}

		private KeyModifier _HookKeyCCT;
		public KeyModifier HookKeyCCT
		{
			get { return _HookKeyCCT; }
			set { _HookKeyCCT = value; RaisePropertyChanged("HookKeyCCT"); }
		}

		private KeyModifier _HookKeyBrightness;
		public KeyModifier HookKeyBrightness
		{
			get { return _HookKeyBrightness; }
			set { _HookKeyBrightness = value; RaisePropertyChanged("HookKeyBrightness"); }
		}

        private Key _keyUp;
        public Key KeyUp
        {
            get { return _keyUp; }
            set
            {
                _keyUp = value;
                RaisePropertyChanged("KeyUp");
            }
        }

        private Key _keyDown;
        public Key KeyDown
        {
            get { return _keyDown; }
            set
            {
                _keyDown = value;
                RaisePropertyChanged("KeyDown");
            }
        }

        #endregion Public Vars

        private void InitHotkeys()
		{
            _log.Debug("InitHotkeys");
            _hotkeyHookupSource = new List<KeyModifier>(4);
			_hotkeyHookupSource.AddRange(new[] { KeyModifier.Alt, KeyModifier.Ctrl, KeyModifier.Shift});

			_UpSource = new List<Key>(4);
			// UpSource and DownSource pair up by position: Up with Down, Prior with Next (the page
			// keys), U with D, Left with Right.
			_UpSource.AddRange(new[] {Key.Up, Key.Prior, Key.U, Key.Left});

			_DownSource = new List<Key>(4);
			_DownSource.AddRange(new[] { Key.Down, Key.Next, Key.D, Key.Right});

			UseHotkeyHookup = _ini.Read<bool>("SyreTra", "UseHotKeys", false);

			// Each call fills one modifier field and one key field through out parameters.
			// Brightness and CCT share _keyUp and _keyDown, so a later call overwrites the key
			// that an earlier call filled.
			HotKey.TryParse(_ini.Read<string>("SyreTra", "HotKey_BrightnessUp", ""), out _HookKeyBrightness, out _keyUp);
			HotKey.TryParse(_ini.Read<string>("SyreTra", "HotKey_BrightnessDown", ""), out _HookKeyBrightness, out _keyDown);
			HotKey.TryParse(_ini.Read<string>("SyreTra", "HotKey_CCTUp", ""), out _HookKeyCCT, out _keyUp);

            // These are needed because the out parameters above bypassed the setters.
            RaisePropertyChanged("HookKeyCCT");
            RaisePropertyChanged("HookKeyBrightness");
            RaisePropertyChanged("KeyUp");
            RaisePropertyChanged("KeyDown");

        }

		private void ApplyHotkeys()
		{
			_ini.Write<bool>("SyreTra", "UseHotKeys", _useHotkeyHookup);
			// Each entry is the modifier text, a semicolon, then the Key name, e.g. a KeyUp of
			// Key.Up ends in ;Up. Brightness and CCT use the same two keys, each with its own
			// modifier.
			_ini.Write<string>("SyreTra", "HotKey_BrightnessUp", _HookKeyBrightness.ToString()+";"+ _keyUp.ToString());
			_ini.Write<string>("SyreTra", "HotKey_BrightnessDown", _HookKeyBrightness.ToString() + ";" + _keyDown.ToString());
			_ini.Write<string>("SyreTra", "HotKey_CCTUp", _HookKeyCCT.ToString() + ";" + _keyUp.ToString());
			_ini.Write<string>("SyreTra", "HotKey_CCTDown", _HookKeyCCT.ToString() + ";" + _keyDown.ToString());
            _log.Debug("ApplyHotkeys");
        }
        #endregion Hotkeys

        #region Redshift

        private bool _redshift;
        public bool Redshift
        {
            get { return _redshift; }
            set
            {
                _redshift = value;
                RaisePropertyChanged("Redshift");
            }
        }


        private void InitRedshift()
        {
            _log.Debug("InitRedshift");
            // Read into the field without notification, which is enough while the constructor
            // runs.
            _redshift = _ini.Read<bool>("DaytimeCycle", "MonitorCCTfollowsDaylight", false);
        }

        private void ApplyRedshift()
		{
            _ini.Write<bool>("DaytimeCycle", "MonitorCCTfollowsDaylight", _redshift);
            _log.Debug("ApplyRedshift");
        }
        #endregion Redshift

        #region Sequence
        private void InitSequence()
		{
            _log.Debug("InitSequence");
			// Reads the stored path without the File.Exists and XML checks that the setters apply,
			// so the path shown may name a file that is no longer there.
			_sequenceFile = _ini.Read<string>("SyreTra", "SequenceFile", "");
			_isAudioEnabled = _ini.Read<bool>("SyreTra", "EnableAudio", false);
		}

		private void ApplySequence()
		{
			// Writes whatever path the field holds: either the stored one or one that passed the
			// setter checks.
			_ini.Write<string>("SyreTra", "SequenceFile", _sequenceFile);
			_ini.Write<bool>("SyreTra", "EnableAudio", _isAudioEnabled);
            _log.Debug("ApplySequence");
        }

        #region Public Vars
        private bool _isAudioEnabled;
		public bool IsAudioEnabled
		{
			get { return _isAudioEnabled; }
			set
			{
				_isAudioEnabled = value;
				RaisePropertyChanged("IsAudioEnabled");
			}
		}

		private string _sequenceFile;
		public string SequenceFullPath
		{
			get
			{
				return _sequenceFile;
			}
			set
			{
				try
				{
					string error;
                    // A value is taken only if the file exists and Sequences.isValidXML accepts
                    // it; otherwise the old path stays and no message appears. Exceptions from the
                    // check are shown. Both property names are raised because both read
                    // _sequenceFile.
                    if (File.Exists(value) && Sequences.isValidXML(value, true, out error))
					{ 
						_sequenceFile = value;
						RaisePropertyChanged("SequenceFullPath");
						RaisePropertyChanged("SequenceFileName");
					}
				}
				catch (Exception ex)
				{
                    MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
				}
			}
		}

		public string SequenceFileName
		{
			get
			{
				// Returns only the name part, e.g. C:\Data\seq.xml gives seq.xml.
				return Path.GetFileName(_sequenceFile);
			}
			set
			{
				try
				{
					string error;
                    // The setter expects a full path, not a bare name, and stores the value as
                    // given in the shared field.
                    if (File.Exists(value) && Sequences.isValidXML(value, true, out error))
                    {
						_sequenceFile = value ;
						RaisePropertyChanged("SequenceFileName");
						RaisePropertyChanged("SequenceFullPath");
					}
				}
				catch (Exception ex)
				{
                    MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
				}
			}
		}
		#endregion Public Vars

		#endregion Sequence

		#region DT Cycle

		public bool IsDtCycleAutostart { get; set; }
		public bool IsDirectIndirectEnabled { get; set; }
		public bool IsStandardCycleEnabled { get; set; }
		/// <summary>
		/// Gives the inverse of IsStandardCycleEnabled so the opposite option can be bound; it has
		/// no field of its own.
		/// </summary>
		public bool NotIsStandardCycleEnabled
		{
			get
			{
				return !IsStandardCycleEnabled;
			}
			set
			{
				IsStandardCycleEnabled = !value;
			}
		}

		private void InitDTCycle()
		{
            _log.Debug("InitDTCycle");
            // Autostart defaults to true when the key is missing, while the other two flags
            // default to false.
            IsDtCycleAutostart = _ini.Read<bool>("DaytimeCycle", "DaytimeCycleEnabledOnStartup", true);
			IsDirectIndirectEnabled = _ini.Read<bool>("DaytimeCycle", "DirectIndirectEnabled", false);
			IsStandardCycleEnabled = _ini.Read<bool>("DaytimeCycle", "StandardCycleEnabled", false);
		}


		private void ApplyDTCycle()
		{
			_ini.Write<bool>("DaytimeCycle", "DaytimeCycleEnabledOnStartup", IsDtCycleAutostart);
			_ini.Write<bool>("DaytimeCycle", "DirectIndirectEnabled", IsDirectIndirectEnabled);
			_ini.Write<bool>("DaytimeCycle", "StandardCycleEnabled", IsStandardCycleEnabled);
            _log.Debug("ApplyDTCycle");
        }
        #endregion DT Cycle

        #region Location
		private GoogleGeoCodeResponseResults _currentLocation;
		public GoogleGeoCodeResponseResults CurrentLocation
		{
			get { return _currentLocation; }
			set
			{
                // Null is ignored, so clearing a selection keeps the previous location.
                if(value != null)
                {
				    try
				    {
						// Fields are set in order: the address text first, then the coordinates,
						// parsed with the invariant culture so that "8.54" gives 8.54 whatever the
						// system's decimal separator. If a parse throws, the exception is
						// swallowed and the earlier assignments stay, so the text can change while
						// the coordinates keep their old values.
						_currentLocation = value;
						LocationText = _currentLocation.formatted_address;
						Longitude = Double.Parse(_currentLocation.geometry.location.lng, CultureInfo.InvariantCulture);
						Latitude = Double.Parse(_currentLocation.geometry.location.lat, CultureInfo.InvariantCulture);
				    }
                    catch (System.Exception)
                    {
                    }
				}
			}
		}

		private string _locationText;
		public String LocationText
		{
			get { return _locationText; }
			set
			{
				_locationText = value;
				RaisePropertyChanged("LocationText");
			}
		}

		private double _longitude;
		public double Longitude
		{
			get { return _longitude; }
			set
			{
				_longitude = value;
				RaisePropertyChanged("Longitude");
			}
		}

		private double _latitude;
		public double Latitude
		{
			get { return _latitude; }
			set
			{
				_latitude = value;
				RaisePropertyChanged("Latitude");
			}
		}

		private ObservableCollection<GoogleGeoCodeResponseResults> _locationList;
		public ObservableCollection<GoogleGeoCodeResponseResults> LocationList
		{
			get{ return _locationList; }
			set
			{
				_locationList = value;
				RaisePropertyChanged("LocationList");
			}
		}

		private GoogleGeoCodeResponse _geocodeResponse;

		private bool _isLocationDropDownOpen;
		public bool IsLocationDropDownOpen
		{
			get { return _isLocationDropDownOpen; }
			private set
			{
				_isLocationDropDownOpen = value;
				RaisePropertyChanged("IsLocationDropDownOpen");
			}
		}

		private void InitLocation()
		{
            _log.Debug("InitLocation");
            // Writes the fields directly; CurrentLocation stays null until a location is chosen.
            _locationText = _ini.Read<string>("Location", "LocationText", "");
			_longitude = _ini.Read<double>("Location", "Longitude", 0);
			_latitude = _ini.Read<double>("Location", "Latitude", 0);

			_locationList = new ObservableCollection<GoogleGeoCodeResponseResults>();
		}

		private void ApplyLocation()
		{
			// Location values are written only when CurrentLocation was set during this dialog, so
			// editing LocationText alone changes nothing stored.
			if(_currentLocation != null)
			{
				try
				{
					_ini.Write<string>("Location", "LocationText", LocationText);
					_ini.Write<double>("Location", "Longitude", Longitude);
					_ini.Write<double>("Location", "Latitude", Latitude);

				}
				catch (Exception ex)
				{
					_log.Error(ex.Message);
                    MessageBox.Show(ex.Message);
				}
			}
            _log.Debug("InitLocation");
		}

		public ICommand FindLocationCommand
		{
			get
			{
				return new RelayCommand(() =>
				{
					FindLocation();
				});
			}
		}

		private void FindLocation()
		{
			// Searches for the current LocationText. The results replace the list only when there
			// is at least one.
			_geocodeResponse = GeoCode.Address(_locationText);
			if(_geocodeResponse.results.Length > 0)
			{
				_locationList.Clear();
				foreach (var item in _geocodeResponse.results)
				{
					_locationList.Add(item);
				}
				// Selecting the first result sets the text and coordinates. If there is more than
				// one result the drop-down opens, e.g. three matches fill the list with three
				// entries, select the first and open it. Nothing here sets IsLocationDropDownOpen
				// back to false.
				CurrentLocation = _locationList[0];
				RaisePropertyChanged("LocationList");

				if (_locationList.Count > 1)
				{
					IsLocationDropDownOpen = true;
				}
			}
			else
			{
                MessageBox.Show("No Location found!");
			}
		}

		#endregion Location

		#region Communication

		private string _usbStickSerialNr;
		public string USBStickSerialNr
		{
			get { return _usbStickSerialNr; }
			// The setter accepts and discards the value, so the binding can be two-way while only
			// getSerialNr changes the field.
			set
			{
				//ignoriert
			}
		}

		private IPAddress _boxIPAddress;
		public string BoxIPAddress
		{
			// Returns the dotted text; with the default IPAddress.None this is 255.255.255.255.
			get
			{
				return _boxIPAddress.ToString();
			}
			set
			{
				IPAddress ipAddress;
				if(IPAddress.TryParse(value, out ipAddress))
				{
					_boxIPAddress = ipAddress;
					RaisePropertyChanged("BoxIPAddress");
				}
			}
		}

		private string _daliMouseSerialNr;
		public string DaliMouseSerialNr
		{
			get { return _daliMouseSerialNr; }
			set
			{
				//ignoriert
			}
		}

		private void InitCommunication()
		{
            _log.Debug("InitCommunication");
            // A missing key falls back to IPAddress.None. The serial numbers start empty and are
            // only filled by getSerialNr.
            _boxIPAddress = _ini.Read<IPAddress>("NEOLINK_UDP", "IPAddress", IPAddress.None);
			_usbStickSerialNr = String.Empty;
			_daliMouseSerialNr = String.Empty;
		}

		private void ApplyCommunication()
		{
            // Stored through the typed Write, which matches the typed Read in InitCommunication.
            _ini.Write<IPAddress>("NEOLINK_UDP", "IPAddress", _boxIPAddress);
            _log.Debug("ApplyCommunication");
        }

		public ICommand RefreshCommDeviceCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
					RefreshCommDevice();
                });
            }
        }

		private void RefreshCommDevice()
		{
			try
			{
				// syreTra is never set in this class, so refreshing only re-raises the current
				// values until it is assigned from outside.
				if(syreTra != null)
				{
					// Discovery runs only while the device is not connected, and the device
					// details are read afterwards.
					if(!syreTra.isConnected)
					{
						syreTra.DiscoverDevice();
					}
					getSerialNr();
				}
				// Raised whether or not syreTra is set, because getSerialNr writes the fields
				// directly.
				RaisePropertyChanged("USBStickSerialNr");
				RaisePropertyChanged("DaliMouseSerialNr");
				RaisePropertyChanged("BoxIPAddress");
			}
			catch (Exception ex)
			{
				_log.Error(ex.Message);
                MessageBox.Show(ex.Message);
			}
		}

        public Evvarix.SyreTra syreTra;

		public void getSerialNr()
		{
			ColorControlDevice ccd;
			if (syreTra != null && syreTra.AssignedColorControlDevice != null)
			{
				ccd = syreTra.AssignedColorControlDevice;
				// Only the field that matches the assigned device's type is updated; the other
				// fields keep their values, and an unlisted type changes nothing. No notification
				// is raised here, so callers other than RefreshCommDevice must raise it
				// themselves.
				switch (ccd.DeviceInfo.deviceType)
				{
					case DeviceType.PELRALIN_USB_STICK:
						_usbStickSerialNr = (ccd as ZenriRa).SerialNumber;
					break;
                    case DeviceType.NEOLINK_UDP:
                        _boxIPAddress = (ccd as NeoLink).DeviceInfo.ipAddress;
                        break;
                    case DeviceType.LUNATONE_DALI_MOUSE:
						_daliMouseSerialNr = (ccd as LTLunatone).SerialNumber;
					break;
					default:
					break;
				}
			}
		}
		#endregion Communication


		#region Sphero
		private bool _isSpheroEnabled;
		public bool IsSpheroEnabled
		{
			get { return _isSpheroEnabled; }
			set
			{
				_isSpheroEnabled = value;
				RaisePropertyChanged("IsSpheroEnabled");
			}
		}

		private string _spheroName;
		public string SpheroName
		{
			get
			{
				return _spheroName;
			}
			// For example, a 13-character name keeps only its first 10 characters.
			set
			{
				// Keeps at most ten characters.
				_spheroName = value.Length > 10 ? value.Substring(0, 10) : value;
				RaisePropertyChanged("SpheroName");
			}
		}

		private void InitSphero()
		{
			_log.Debug("InitSphero");
			// Reads into the fields without notification, as the other Init methods do.
			_isSpheroEnabled = _ini.Read<bool>("Sphero", "UseSphero", false);
			_spheroName = _ini.Read<string>("Sphero", "SpheroName", "");
		}

		private void ApplySphero()
		{
			// Writes the name held in the field, which the setter may already have shortened.
			_ini.Write<bool>("Sphero", "UseSphero", _isSpheroEnabled);
			_ini.Write<string>("Sphero", "SpheroName", _spheroName);
			_log.Debug("ApplySphero");
		}
		#endregion
	}
}
