// Stand-in for System.Collections.Concurrent.ObservableConcurrentDictionary<TKey,TValue>, the
// observable dictionary of Microsoft's ParallelExtensionsExtras samples (no package serves it).
// A thread-safe dictionary (a ConcurrentDictionary inside) that tells bound views about every
// change: CollectionChanged (Reset) and PropertyChanged for Count, Keys and Values. Only the
// members the parts call are here.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;

namespace System.Collections.Concurrent
{
    public class ObservableConcurrentDictionary<TKey, TValue> :
        IEnumerable<KeyValuePair<TKey, TValue>>, INotifyCollectionChanged, INotifyPropertyChanged
    {
        private readonly ConcurrentDictionary<TKey, TValue> _dictionary = new ConcurrentDictionary<TKey, TValue>();
        // Views bind on the thread that made the dictionary; changes from other threads are posted there.
        private readonly SynchronizationContext _context = SynchronizationContext.Current;

        public event NotifyCollectionChangedEventHandler CollectionChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyObserversOfChange()
        {
            var collectionHandler = CollectionChanged;
            var propertyHandler = PropertyChanged;
            if (collectionHandler == null && propertyHandler == null)
            {
                return;
            }
            SendOrPostCallback notify = s =>
            {
                if (collectionHandler != null)
                {
                    collectionHandler(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                }
                if (propertyHandler != null)
                {
                    propertyHandler(this, new PropertyChangedEventArgs("Count"));
                    propertyHandler(this, new PropertyChangedEventArgs("Keys"));
                    propertyHandler(this, new PropertyChangedEventArgs("Values"));
                }
            };
            // On the creating thread, or with no context, this stub raises the events at once. The
            // samples' dictionary always posts them to the context captured at construction, so
            // they arrive later there.
            if (_context != null && _context != SynchronizationContext.Current)
            {
                _context.Post(notify, null);
            }
            else
            {
                notify(null);
            }
        }

        public bool TryAdd(TKey key, TValue value)
        {
            bool added = _dictionary.TryAdd(key, value);
            if (added)
            {
                NotifyObserversOfChange();
            }
            return added;
        }

        /// <summary>Throws ArgumentException when the key is already there, like Dictionary.Add.</summary>
        public void Add(TKey key, TValue value)
        {
            if (!TryAdd(key, value))
            {
                throw new ArgumentException("An item with the same key has already been added.");
            }
        }

        public bool TryRemove(TKey key, out TValue value)
        {
            bool removed = _dictionary.TryRemove(key, out value);
            if (removed)
            {
                NotifyObserversOfChange();
            }
            return removed;
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            return _dictionary.TryGetValue(key, out value);
        }

        public bool ContainsKey(TKey key)
        {
            return _dictionary.ContainsKey(key);
        }

        public TValue this[TKey key]
        {
            get { return _dictionary[key]; }
            set
            {
                _dictionary[key] = value;
                NotifyObserversOfChange();
            }
        }

        public void Clear()
        {
            _dictionary.Clear();
            NotifyObserversOfChange();
        }

        public int Count { get { return _dictionary.Count; } }

        public ICollection<TKey> Keys { get { return _dictionary.Keys; } }

        public ICollection<TValue> Values { get { return _dictionary.Values; } }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return _dictionary.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
