/*
 * Holds one identified, named entry with a text value, an optional read-only flag, a cluster flag
 * and an attribute. Only Value notifies bindings, and only when the new text differs from the
 * stored text.
 */
using MvvmFoundation.Wpf;
using BelvaBex;

namespace SyreTra
{
	/// <summary>
	/// Sekundäre Daten
	/// </summary>
	public class DataItem : ObservableObject
	{
        private string _value;
        public bool IsCluster;

        public string Identifier { get; set; }

        public string Name { get; set; }

        public string Value
        {
            get { return _value; }
            set
            {
                if (_value != value)
                {
                    _value = value;
                    RaisePropertyChanged("Value");
                }
            }
        }

        public bool? ReadOnly { get; set; }

        public ZB_Attribute attr { get; set; }
    }
}
