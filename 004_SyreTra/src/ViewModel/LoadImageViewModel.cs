/*
 * A WPF view model that loads an image into an ImageColorPicker, either through a file dialog or
 * by drag and drop. It holds one picked RGB colour and derives chromaticity x, y, CCT and duv from
 * it. Assigning rgb, directly or through R, G or B, recomputes every derived value and raises
 * change notifications. The three apply commands send CCT, x/y or rgb to the assigned
 * Evvarix.SyreTra client, and brightness is read and written through that same client. Nothing
 * loads while _colorPicker is null, and nothing is applied while syreTra is null.
 */
using System;
using System.ComponentModel;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows;
using BelvaBex;
using ColorPickerControls;
using MvvmFoundation.Wpf;
using Evvarix;
using Evvarix.Helpers;
using Microsoft.Win32;
using GongSolutions.Wpf.DragDrop;

namespace SyreTra.ViewModel
{
    class LoadImageViewModel : ObservableObject, IDropTarget
    { 
        private BelvaBex.Group _currentGroup = null;

        private int _cct;
        private double _duv;
        /// <summary>
        /// Starts as three zero bytes. R, G and B index positions 0 to 2, so any array assigned to
        /// rgb needs at least three entries.
        /// </summary>
        private byte[] _rgb = new byte[3];
        private float _X;
        private float _Y;

        public BelvaBex.Group CurrentGroup
        {
            get { return _currentGroup; }
            set { _currentGroup = value; RaisePropertyChanged("CurrentGroup"); }
        }

        public int CCT
        {
            get { return _cct; }
            set { _cct = value; 
                RaisePropertyChanged("CCT"); }
        }

        public double duv
        {
            get { return _duv; }
            set { _duv = value; 
                RaisePropertyChanged("duv"); }
        }

        public float X
        {
            get { return _X; }
            set { _X = value; 
                RaisePropertyChanged("X"); }
        }

        public float Y
        {
            get { return _Y; }
            set { _Y = value; 
                RaisePropertyChanged("Y"); }
        }

        public byte[] rgb
        {
            get { return _rgb; }
            set
            {
                _rgb = value;
                // The colour is treated as NTSC RGB. Its xy point then feeds xy2CCTDuv with the
                // 2-degree observer.
                CIECoords xy = Evvarix.Helpers.Photometric.RGB2xy(new Evvarix.Helpers.RGB(_rgb[0], _rgb[1], _rgb[2]), RGBWorkingSpace.NTSC);
                CCTDuv cctduv = Evvarix.Helpers.Photometric.xy2CCTDuv(xy, Observer.O2deg, true);
                // A CCT that cannot be computed is stored as 0. ApplySettings mode 1 sends only
                // positive values, so a NaN result is never pushed to the client.
                if (double.IsNaN(cctduv.CCT))
                    CCT = 0;
                else
                    CCT = (int)cctduv.CCT;
                // duv, x and y are stored even when CCT was NaN. ApplySettings checks X and Y for
                // NaN separately.
                duv = cctduv.duv;
                X = (float)xy.x;
                Y = (float)xy.y;
                // R, G and B read from the array, so they are renotified whenever the array is
                // reassigned.
                RaisePropertyChanged("R");
                RaisePropertyChanged("G");
                RaisePropertyChanged("B");
            }
        }

        public byte R
        {
            get { return _rgb[0]; }
            // The byte is changed in the shared array first. The same array is then reassigned
            // through rgb, only to rerun the conversion and notifications.
            set { _rgb[0] = value; rgb = _rgb; }
        }

        public byte G
        {
            get { return _rgb[1]; }
            set { _rgb[1] = value; rgb = _rgb; }
        }

        public byte B
        {
            get { return _rgb[2]; }
            set { _rgb[2] = value; rgb = _rgb; }
        }

        public int ImageWidth
        {
            // With no picker the width falls back to 420 and the height to 500. A loaded image's
            // size is truncated to int.
            get { if (_colorPicker != null) return (int)_colorPicker.Source.Width;
                else
                return 420; }
        }

        public int ImageHeight
        {
            get
            {
                if (_colorPicker != null) return (int)_colorPicker.Source.Height;
                else
                return 500;
            }
        }
        /// <summary>
        /// Assigned from outside the class. ApplyImage, ImageWidth and ImageHeight all read it.
        /// </summary>
        public ImageColorPicker _colorPicker;
        public System.Windows.Controls.TextBlock _tbAverage;
        
        private ColorControlDeviceGroups _ccd;

        public int Brightness
        {
            get { return _syreTra.brightness; }
            // In an unchecked context the byte cast wraps values outside 0 to 255, so 256 would
            // become 0.
            set { _syreTra.brightness = (byte)value; 
                RaisePropertyChanged("Brightness");
                RaisePropertyChanged("BrightnessPercent");
            }
        }

        public int BrightnessPercent
        {
            // Both directions truncate. Brightness 128 gives 128/255*100 = 50.19, shown as 50;
            // setting 50 back gives 0.5*255 = 127.5, stored as 127.
            get { return (int)(((double)_syreTra.brightness / 255) * 100) ; }
            set { _syreTra.brightness = (byte)(((double)value / 100) * 255);
                RaisePropertyChanged("BrightnessPercent");
                RaisePropertyChanged("Brightness");
            }
        }

        private bool _isBusy;

        public bool IsBusy
        {
            get { return _isBusy; }
            private set
            {
                _isBusy = value;
                RaisePropertyChanged("IsBusy");
            }
        }

        /// <summary>
        /// The handler is detached from the old client whenever another value is assigned. _ccd is
        /// set only when the assigned device is a ColorControlDeviceGroups, and otherwise keeps its
        /// previous value.
        /// </summary>
        public Evvarix.SyreTra syreTra { get { return _syreTra;  } set {
                if (_syreTra != null)
                    _syreTra.PropertyChanged -= PropertyChangedHandler;
                _syreTra = value;
                // The handler is attached only for ColorControlDeviceGroups devices. It is still
                // detached from any previous client before the check.
                if (_syreTra != null && _syreTra.AssignedColorControlDevice is BelvaBex.ColorControlDeviceGroups)
                {
                    _ccd = (_syreTra.AssignedColorControlDevice as BelvaBex.ColorControlDeviceGroups);
                    _syreTra.PropertyChanged += PropertyChangedHandler;
                    // The slider was bound before the client was known.
                    RaisePropertyChanged("Brightness");
                }
            }
        }
        private Evvarix.SyreTra _syreTra;

        private void PropertyChangedHandler(object sender, PropertyChangedEventArgs args)
        {
        }
       

        public LoadImageViewModel()
        {
            _isBusy = false;
        }

        public ICommand LoadCommand
        {
            get
            {
                // Each read builds a new RelayCommand. The apply commands differ only in the mode
                // passed: 1 for CCT, 2 for x/y, 3 for RGB.
                return new RelayCommand(() => LoadImage());
            }
        }

        public ICommand ApplyCCTCommand
        {
            get
            {
                return new RelayCommand(() => ApplySettings(1));
            }
        }

        public ICommand ApplyXYCommand
        {
            get
            {
                return new RelayCommand(() => ApplySettings(2));
            }
        }
        public ICommand ApplyRGBCommand
        {
            get
            {
                return new RelayCommand(() => ApplySettings(3));
            }
        }

        private void LoadImage()
        {
            OpenFileDialog fileDialog = new OpenFileDialog();
            // The user picks a single file from one of the three filters.
            fileDialog.Filter = "JPEG Files (*.jpg)|*.jpg|PNG Files (*.png)|*.png|GIF Files (*.gif)|*.gif";
            bool? showDialog = fileDialog.ShowDialog();
            // ShowDialog returns a nullable bool, so a cancelled or closed dialog (false or null)
            // loads nothing.
            if (showDialog == true)
                ApplyImage(fileDialog.FileName);
        }

        private void ApplyImage(string filename)
        {
            try
            {
                if (_colorPicker != null)
                {
                    IsBusy = true;
                    // Uri(string) needs an absolute path. A relative one throws, and like any load
                    // failure it is shown in a message box.
                    _colorPicker.Source = new BitmapImage(new Uri(filename));
                    // Raised so that views bound to the image size pick up the new bitmap's
                    // dimensions.
                    this.RaisePropertyChanged("ImageHeight");
                    this.RaisePropertyChanged("ImageWidth");
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
            finally
            {
                // Runs even when loading throws, so IsBusy never stays true.
                IsBusy = false;
            }
        }

        private void ApplySettings(Int32 mode)
        {
            if (_syreTra == null)
                return;
            // The mode is checked first, so mode 1 with CCT 0 does nothing; it does not fall
            // through to the other branches.
            if (mode == 1 && _cct > 0)
                _syreTra.cct = _cct;
            else if (mode == 2)
            {
                // Both coordinates must be valid. If either is NaN, neither is sent.
                if (!float.IsNaN(X) && !float.IsNaN(Y))
                {
                    _syreTra.x = X;
                    _syreTra.y = Y;
                }
            }
            else if (mode == 3)
                _syreTra.rgb = _rgb;
        }

        void IDropTarget.DragOver(IDropInfo dropInfo)
        {
            try
            {
                if (dropInfo != null)
                {
                    dropInfo.DestinationText = "???";
                    // The default handler runs first. The Copy effect below then overrides
                    // whatever it chose when the conditions match.
                    GongSolutions.Wpf.DragDrop.DragDrop.DefaultDropHandler.DragOver(dropInfo);


                    // Copy is offered only over the image picker, and only when the drag carries a
                    // file list.
                    if (dropInfo.VisualTarget is ImageColorPicker && (dropInfo.Data as DataObject).GetDataPresent(DataFormats.FileDrop))
                    {
                        dropInfo.Effects = DragDropEffects.Copy;
                    }


                }
            }
            catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message, Properties.Resources.Error, MessageBoxButton.OKCancel, MessageBoxImage.Hand); }
            return;
        }

        void IDropTarget.Drop(IDropInfo dropInfo)
        {
            try
            {
                if (dropInfo != null)
                {
                    if (dropInfo.VisualTarget is ImageColorPicker)
                    {
                        string[] files = (string[])(dropInfo.Data as DataObject).GetData(DataFormats.FileDrop);
                        // Only the first dropped file is loaded; any others are ignored.
                        if (files.Length > 0)
                            ApplyImage(files[0]);
                    }
                }
            }
            catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message, Properties.Resources.Error, MessageBoxButton.OKCancel, MessageBoxImage.Hand); }
            return;
        }
    }
}
