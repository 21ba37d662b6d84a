/*
 * Edits one light's name, coordinates and identifiers and lets the user make that light identify
 * itself through the given color control device. The setters write straight into the DeviceData
 * passed in, so edits take effect immediately and OK only closes the window.
 */
using MvvmFoundation.Wpf;
using System;
using System.Windows;
using System.Windows.Input;
using Evvarix;
using Evvarix.Helpers;
using BelvaBex;

namespace SyreTra
{
    class LightPropertyViewModel : ObservableObject
    {
        private DeviceData _device;
        private ColorControlDevice _ccd;
        public Action CloseAction { get; set; }

        public string DeviceName { get { return _device.Name; }  set { _device.Name = value; RaisePropertyChanged("DeviceName"); } }

        public float[] Coords { get { return _device.coords; } set { _device.coords = value; RaisePropertyChanged("Coords"); } }

        public string[] Identifier { get { return _device.identifier; } set { _device.identifier = value; RaisePropertyChanged("Identifier"); } }

        public LightPropertyViewModel(DeviceData d, ColorControlDevice ccd)
        {
            _device = d;
            _ccd = ccd;
        }

        public ICommand IdentifyLightCommand
        {
            get
            {
                // The button always requests identification with 100 as n.
                return new RelayCommand(() => this.IdentifyLight(100));
            }
        }

        public ICommand OKCommand
        {
            get
            {
                return new RelayCommand(() => this.CloseWindow());
            }
        }

        void CloseWindow()
        {
            CloseAction();
        }

        public void IdentifyLight(int n)
        {
            // Does nothing when the color control device is missing or does not implement
            // IIdentify, or when no DeviceData was given.
            if (_ccd != null && _ccd is IIdentify && _device!=null)
            {
                (_ccd as IIdentify).Identify(_device.Address, n, DestinationMode.ADDRESS);
            }
        }
    }

}
