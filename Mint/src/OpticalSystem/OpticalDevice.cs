/*
 * Models one device of the optical system by index, title and description, and holds its
 * interactions and neutral positions in collections that report both membership changes and item
 * property changes. The constructor routes every such change into one PropertyChanged notification
 * named after the collection, so a listener on the device sees edits made deep inside it. Whenever
 * the Interactions collection changes, every interaction has its ParentOpticalDevice pointed back
 * at this device; neutral positions get no such link. Devices can be built from JSON through
 * ParseFromJson, and the sanity check result is kept out of the JSON.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json;
using System.Collections.Specialized;

namespace Mint.OpticalSystem
{
    public class OpticalDevice : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Uses the caller's member name when no name is given; the collection handlers below pass
        /// the collection's name instead.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public int Index
        {
            get
            {
                return _Index;
            }

            set
            {
                // Equal values return early, so a no-op assignment raises no event; Title and
                // Description use the same guard with ordinal string comparison.
                if (_Index == value)
                    return;

                _Index = value;
                this.OnPropertyChanged();
            }
        }
        private int _Index;

        public string Title
        {
            get
            {
                return _Title;
            }

            set
            {
                if (string.Equals(_Title, value, StringComparison.Ordinal))
                    return;

                _Title = value;
                this.OnPropertyChanged();
            }
        }
        private string _Title = "";

        public string Description
        {
            get
            {
                return _Description;
            }

            set
            {
                if (string.Equals(_Description, value, StringComparison.Ordinal))
                    return;

                _Description = value;
                this.OnPropertyChanged();
            }
        }
        private string _Description = "";

        public Utils.FullyObservableCollection<Interaction> Interactions { get; } = new Utils.FullyObservableCollection<Interaction>();
        public Utils.FullyObservableCollection<NeutralPosition> NeutralPositions { get; } = new Utils.FullyObservableCollection<NeutralPosition>();

        [JsonIgnore]
        public SanityCheckResultClass SanityCheckResult { get; } = new SanityCheckResultClass();

        public OpticalDevice()
        {
            this.Setup();
        }

        /// <summary>
        /// At construction the interactions collection is still empty, so the relink finds nothing
        /// here; it takes effect once items arrive, which the CollectionChanged handler covers.
        /// </summary>
        void Setup()
        {
            this.RestoreParentChildRelatonships();
            this.Interactions.CollectionChanged += Interactions_CollectionChanged;
            this.Interactions.ItemPropertyChanged += Interactions_ItemPropertyChanged;
            this.NeutralPositions.CollectionChanged += NeutralPositions_CollectionChanged;
            this.NeutralPositions.ItemPropertyChanged += NeutralPositions_ItemPropertyChanged;
        }

        private void NeutralPositions_ItemPropertyChanged(object sender, Utils.ItemPropertyChangedEventArgs e)
        {
            this.OnPropertyChanged(nameof(NeutralPositions));
        }

        private void NeutralPositions_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.OnPropertyChanged(nameof(NeutralPositions));
        }

        private void Interactions_ItemPropertyChanged(object sender, Utils.ItemPropertyChangedEventArgs e)
        {
            this.OnPropertyChanged(nameof(Interactions));
        }

        private void Interactions_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Any add, remove, replace or reset re-points all interactions at this device, not
            // only the new ones, so every current member ends up linked.
            this.RestoreParentChildRelatonships();
            this.OnPropertyChanged(nameof(Interactions));
        }

        public static string GenerateDefaultNameFromIndex(int index)
        {
            // Index 0 gives "OPA"; any other index gives "Mixer " plus the number, e.g. 2 gives
            // "Mixer 2".
            return (index == 0 ? "OPA" : "Mixer " + index);
        }

        internal void RestoreParentChildRelatonships()
        {
            foreach (var item in this.Interactions)
            {
                item.ParentOpticalDevice = this;
            }
        }

        public static OpticalDevice ParseFromJson(string jsonString)
        {
            return Utils.JsonSerializationHelpers.ParseFromStringNoThrow<OpticalDevice>(jsonString);
        }
    }
}
