using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;

namespace IxvaBex
{
    /// <summary>
    /// A dictionary that tells bindings when it changes: every change raises a Reset of the
    /// collection and a change of Count and of the indexer.
    /// </summary>
    public class ObservableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, INotifyCollectionChanged, INotifyPropertyChanged
    {
        public event NotifyCollectionChangedEventHandler CollectionChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        public new TValue this[TKey key]
        {
            get { return base[key]; }
            set { base[key] = value; Changed(); }
        }

        public new void Add(TKey key, TValue value)
        {
            base.Add(key, value);
            Changed();
        }

        public new bool Remove(TKey key)
        {
            bool removed = base.Remove(key);
            if (removed)
                Changed();
            return removed;
        }

        public new void Clear()
        {
            base.Clear();
            Changed();
        }

        void Changed()
        {
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Count"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        }
    }
}
