using MvvmFoundation.Wpf;
using BelvaBex;
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace SyreTra
{
    /// <summary>
    /// Viewmodel für die Animationsdefinitionsdialog
    /// 
    /// ViewModel https://de.wikipedia.org/wiki/Model_View_ViewModel
    /// </summary>
    internal class SceneDefinitionViewModel : ObservableObject
    {
        /// <summary>
        /// The device groups are attached to every sequence and scene list after loading, so both
        /// lists can address the same devices.
        /// </summary>
        private ColorControlDeviceGroups _ccd;
        private SequencePlayer _player;
        /// <summary>
        /// Holds the failure from loading in the constructor instead of throwing, so the dialog can
        /// still open; it stays null when loading succeeded.
        /// </summary>
        private Exception _sequencePlayerParseException;
        private Evvarix.Helpers.Logger _log;
        private string _sequenceFile;

        /// <summary>
        /// Methode zur Schliessung des Dialoges
        /// </summary>
        public Action CloseAction { get; set; }

        /// <summary>
        /// Setting this shows a modal error box immediately, so assign it only on the UI thread and
        /// only when the user should see the message.
        /// </summary>
        private string _errorText;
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
        /// Sequenznamen
        /// </summary>
        public Sequences Sequences
        {
            // Returns the list owned by the player, so it changes when OpenFile loads another
            // file.
            get { return _player.Sequences; }
        }

        /// <summary>
        /// Szenenamen
        /// </summary>
        public Scenes Scenes
        {
            get { return _player.Scenes; }
        }

        /// <summary>
        /// Aktivierte Sequenz
        /// </summary>
        public Sequence CurrentSequence { get; set; }
        /// <summary>
        /// Aktivierte Szene
        /// </summary>
        public Scene CurrentScene { get; set; }

        /// <summary>
        /// Aktivierte Einstellungen für Scene 
        /// </summary>
        public SceneSettings CurrentSetting { get; set; }

        /// <summary>
        /// Konstruktor
        /// </summary>
        public SceneDefinitionViewModel(ColorControlDeviceGroups ccd, string SequenceFile)
        {
            // Any load failure is caught below, so construction always completes even if the file
            // is missing or invalid.
            _log = Evvarix.Helpers.Logger.GetInstance();
            _sequencePlayerParseException = null;
            _sequenceFile = SequenceFile;

            _ccd = ccd;
            // The player attaches the device groups to the sequences and scenes it loads; Load
            // keeps a parse failure in SequencePlayerParseException instead of throwing.
            _player = new SequencePlayer(_ccd as IColorControl);
            _player.Load(_sequenceFile);
            _sequencePlayerParseException = _player.SequencePlayerParseException;
        }

        #region Datei Command
        /// <summary>
        /// Each read returns a new command instance, so bindings should read it once.
        /// </summary>
        public ICommand OpenFileCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    OpenFile();
                });
            }
        }

        public ICommand SaveFileCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    SaveFile();
                });
            }
        }

        public ICommand SaveFileAsCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    SaveFileAs();
                });
            }
        }

        /// <summary>
        /// Sequenzdatei öffnen
        /// </summary>
        private void OpenFile()
        {
            try
            {
                Microsoft.Win32.OpenFileDialog openfiledialog = new Microsoft.Win32.OpenFileDialog();
                string appName = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
                openfiledialog.InitialDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), appName);
                openfiledialog.CheckFileExists = true;
                openfiledialog.Filter = "XML files (*.xml)|*.xml";
                // ShowDialog returns a nullable bool, so only an explicit true counts as
                // confirmation; cancel or close leaves the current file unchanged.
                if (openfiledialog.ShowDialog() == true)
                {
                    // Scenes and sequences are both reloaded from the new file. Load keeps a
                    // failure instead of throwing, so it is shown here.
                    if (_player.Load(openfiledialog.FileName))
                        _sequenceFile = openfiledialog.FileName;
                    else
                        ErrorText = _player.SequencePlayerParseException.Message;
                }
            }
            catch (Exception ex)
            {
                ErrorText = ex.Message;
            }
        }

        /// <summary>
        /// Sequenzdatei speichern
        /// </summary>
        private void SaveFile()
        {
            try
            {
                // Writes to the file the player loaded last, and only when something changed.
                _player.Save();
            }
            catch (Exception ex)
            {
                ErrorText = ex.Message;
            }
        }

        /// <summary>
        /// Sequenzdatei speichern unter ...
        /// </summary>
        private void SaveFileAs()
        {
            try
            {
                Microsoft.Win32.SaveFileDialog savefiledialog = new Microsoft.Win32.SaveFileDialog();
                string appName = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
                savefiledialog.InitialDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), appName);
                // A new file name is accepted as well as an existing file.
                savefiledialog.CheckFileExists = false;
                savefiledialog.Filter = "XML files (*.xml)|*.xml";
                if (savefiledialog.ShowDialog() == true)
                {
                    // The stored path stays unchanged, so a later Save still writes to the
                    // previously opened file.
                    _player.SaveAs(savefiledialog.FileName);
                }
            }
            catch (Exception ex)
            {
                ErrorText = ex.Message;
            }
        }
        #endregion

        /// <summary>
        /// Objekt aus einem Listenfeld ausgewählt
        /// </summary>
        /// <param name="sender"></param>
        public void OnSelectedItemChanged(object sender)
        {
            // The scene is cleared for every selection, so choosing a sequence leaves no scene
            // selected.
            CurrentScene = null;

            if (sender is Scene)
            {
                CurrentScene = (sender as Scene);

                // A scene whose scene list has no parent sequence also clears the selected
                // sequence.
                if (CurrentScene.ScenesParent.SequenceParent == null)
                {
                    CurrentSequence = null;
                }
            }
            if (sender is Sequence)
            {
                CurrentSequence = (sender as Sequence);
            }
        }
    }
}
