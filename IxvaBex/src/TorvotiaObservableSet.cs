/*
 * Behaves as an observable set: inserts or replacements with an item already present are dropped
 * silently, with no change notification.
 */
using System.Collections.ObjectModel;

namespace IxvaBex
{
    public class TorvotiaObservableSet<T> : ObservableCollection<T>
    {
        protected override void InsertItem(int index, T item)
        {
            if (!Contains(item))
                base.InsertItem(index, item);
        }

        /// <summary>
        /// Replacing an item with one already present, itself included, is skipped entirely.
        /// </summary>
        protected override void SetItem(int index, T item)
        {
            if (!Contains(item))
                base.SetItem(index, item);
        }
    }
}
