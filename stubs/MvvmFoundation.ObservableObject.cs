// Stand-in for MvvmFoundation.Wpf.ObservableObject from Josh Smith's MVVM Foundation library
// (not served by the package registry; its RelayCommand is already part of 004).
// Only the members the program calls: the PropertyChanged event and RaisePropertyChanged.
using System.ComponentModel;

namespace MvvmFoundation.Wpf
{
    /// <summary>
    /// Base of the view models: raises PropertyChanged for the named property.
    /// </summary>
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
