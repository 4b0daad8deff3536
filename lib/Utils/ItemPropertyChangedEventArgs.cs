using System.ComponentModel;

namespace Utils
{
    /// <summary>
    /// A property change of the item at CollectionIndex of a FullyObservableCollection.
    /// </summary>
    public class ItemPropertyChangedEventArgs : PropertyChangedEventArgs
    {
        public ItemPropertyChangedEventArgs(int index, PropertyChangedEventArgs args) : base(args.PropertyName)
        {
            CollectionIndex = index;
        }

        public int CollectionIndex { get; }
    }
}
