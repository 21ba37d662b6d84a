using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Evvarix.Helpers
{
    /// <summary>
    /// ObservableCollection that also reports property changes of its items through ItemChanged
    /// (sender is the item).
    /// </summary>
    public class ItemsChangeObservableCollection<T> : ObservableCollection<T> where T : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler ItemChanged;

        protected override void InsertItem(int index, T item)
        {
            item.PropertyChanged += OnItemPropertyChanged;
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, T item)
        {
            this[index].PropertyChanged -= OnItemPropertyChanged;
            item.PropertyChanged += OnItemPropertyChanged;
            base.SetItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            this[index].PropertyChanged -= OnItemPropertyChanged;
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            // Reset carries no old items, so the handlers are taken off here.
            foreach (T item in this)
                item.PropertyChanged -= OnItemPropertyChanged;
            base.ClearItems();
        }

        private void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            PropertyChangedEventHandler handler = ItemChanged;
            if (handler != null)
                handler(sender, e);
        }
    }
}
