/*
 * Extends the observable collection so that listeners also hear when a property of an item
 * changes, reporting the item's current index with the change. Each item is subscribed to while it
 * is in the collection and unsubscribed as it leaves, so ItemPropertyChanged stays consistent with
 * the contents.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Utils
{
    /// <summary>
    /// An ObservableCollection that also tells when a property of one of its items changes.
    /// </summary>
    public class FullyObservableCollection<T> : ObservableCollection<T> where T : INotifyPropertyChanged
    {
        public event System.EventHandler<ItemPropertyChangedEventArgs> ItemPropertyChanged;

        public void AddRange(IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                Add(item);
            }
        }

        /// <summary>
        /// Old items are unsubscribed before new ones are subscribed. For Move and Replace events
        /// an item can appear in both lists, so this order leaves it with exactly one handler.
        /// </summary>
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (T item in e.OldItems)
                {
                    item.PropertyChanged -= Item_PropertyChanged;
                }
            }
            if (e.NewItems != null)
            {
                foreach (T item in e.NewItems)
                {
                    item.PropertyChanged += Item_PropertyChanged;
                }
            }
            base.OnCollectionChanged(e);
        }

        /// <summary>
        /// A Reset event carries no OldItems, so each item has to be unsubscribed here, before the
        /// base class empties the list.
        /// </summary>
        protected override void ClearItems()
        {
            foreach (var item in this)
            {
                item.PropertyChanged -= Item_PropertyChanged;
            }
            base.ClearItems();
        }

        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // IndexOf returns the first match, so an item held twice is reported at its first
            // position. A handler may also still be attached to an item that is no longer found,
            // so an index of -1 is dropped rather than reported.
            var index = IndexOf((T)sender);
            if (index >= 0)
            {
                ItemPropertyChanged?.Invoke(this, new ItemPropertyChangedEventArgs(index, e));
            }
        }
    }
}
