using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using PowerMeters;
using Utils;

namespace PowerScanner.src.MeasurementData
{
    /// <summary>
    /// "Envelope" class to store all data of a measurement for all interactions of a device
    /// </summary>
    [DataContract]
    public class AllInteractionsPowerData : INotifyPropertyChanged
    {
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // A replaced Interactions collection has no handlers yet, so they are attached here
            // before listeners hear of the change.
            if (propertyName == nameof(Interactions))
            {
                // Removing before adding keeps exactly one subscription per handler on the current
                // collection, even if this notification is raised again for the same instance.
                Interactions.CollectionChanged       -= Interactions_CollectionChanged;
                Interactions.ItemPropertyChanged     -= Interactions_ItemPropertyChanged;
                Interactions.CollectionChanged       += Interactions_CollectionChanged;
                Interactions.ItemPropertyChanged     += Interactions_ItemPropertyChanged;
            }
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// info about pump: power, energy, rep rate
        /// </summary>
        [DataMember]
        public PumpData PumpData
        {
            get => _pumpData;
            set
            {
                // PumpData does not override Equals, so this compares references: a new instance
                // with the same values still notifies.
                if (Equals(_pumpData, value)) return;
                _pumpData = value;
                OnPropertyChanged();
            }
        }

        private PumpData _pumpData = new PumpData();

        /// <summary>
        /// all interactions (SH, Idl, Sig, Diff, ...)
        /// </summary>
        [DataMember]
        public FullyObservableCollection<OneInteractionData> Interactions
        {
            get => _interactions;
            set
            {
                if (Equals(Interactions, value)) return;
                _interactions = value;
                OnPropertyChanged();
            }
        }

        private FullyObservableCollection<OneInteractionData> _interactions = new FullyObservableCollection<OneInteractionData>();

        // serial number of the device
        [DataMember]
        public string DeviceSN
        {
            get => _deviceSn;
            set
            {
                if (string.Equals(_deviceSn, value, StringComparison.Ordinal)) return;
                _deviceSn = value;
                // The file name is built from DeviceSN, so it is announced too; e.g. "123" gives
                // "123_powerMeasurements.json", and null gives "_powerMeasurements.json".
                OnPropertyChanged(nameof(DefaultSerializationFileName));
                OnPropertyChanged();
            }
        }

        private string _deviceSn = "";

        // "model namne" containing serial number
        [DataMember]
        public string SpecificationsModelName
        {
            get => _calculatorModelName;
            set
            {
                if (string.Equals(_calculatorModelName, value, StringComparison.Ordinal)) return;
                _calculatorModelName = value;
                OnPropertyChanged();
            }
        }

        private string _calculatorModelName = "";

        // full long model name
        [DataMember]
        public string FullModelName
        {
            get => _fullModelName;
            set
            {
                if (string.Equals(_fullModelName, value, StringComparison.Ordinal)) return;
                _fullModelName = value;
                OnPropertyChanged();
            }
        }

        private string _fullModelName = "";

        /// <summary>
        /// description of every power meter that was used in measurement
        /// </summary>
        [DataMember]
        public List<PowerMeterDescription> MeasurementDevicesUsed
        {
            get => _measurementDevicesUsed;
            set
            {
                if (Equals(MeasurementDevicesUsed, value)) return;
                _measurementDevicesUsed = value;
                OnPropertyChanged();
            }
        }

        private List<PowerMeterDescription> _measurementDevicesUsed = new List<PowerMeterDescription>();

        /// <summary>
        /// Handlers go on the default collection; a later Interactions assignment moves them there
        /// via OnPropertyChanged.
        /// </summary>
        public AllInteractionsPowerData()
        {
            // subscribe those methods to fire when the contained collection (and elements) change
            Interactions.CollectionChanged += Interactions_CollectionChanged;
            Interactions.ItemPropertyChanged += Interactions_ItemPropertyChanged;
        }

        /// <summary>
        /// Activates all change subscriptions after deserialization to ensure that change subscriptions work
        /// after json deserialization since change subscriptions are NOT serialized!
        /// </summary>
        public void ResubscribeToInteractionsData()
        {
            // subscribe those methods to fire when the contained collection (and elements) change
            Interactions.CollectionChanged -= Interactions_CollectionChanged;
            Interactions.CollectionChanged += Interactions_CollectionChanged;
            // Handlers are removed before adding, so each handler stays attached once however often
            // this is called.
            Interactions.ItemPropertyChanged -= Interactions_ItemPropertyChanged;
            Interactions.ItemPropertyChanged += Interactions_ItemPropertyChanged;
        }

        #region Changed Observable

        /// <summary>
        /// A plain Subject: subscribers only see changes raised after they subscribe, with nothing
        /// replayed.
        /// </summary>
        protected Subject<OneInteractionData> ChangedSub = new Subject<OneInteractionData>();

        /// <summary>
        /// obs fires whenever something in my child's data change 
        /// </summary>
        [JsonIgnore]
        public IObservable<OneInteractionData> Changed => ChangedSub.AsObservable();

        private void Interactions_ItemPropertyChanged(object sender, Utils.ItemPropertyChangedEventArgs e)
        {
            // The sender is the collection; CollectionIndex picks the changed element, and the
            // as-cast gives null for anything that is not a OneInteractionData.
            ChangedSub.OnNext(((IList) sender)[e.CollectionIndex] as OneInteractionData);
        }

        private void Interactions_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Add, Replace and Move carry NewItems, so only the new elements are pushed; Remove
            // carries only OldItems.
            var items = e.NewItems ?? e.OldItems;
            if (items == null)
            {
                // Reset, as raised by Clear, carries no items, so null is pushed to mean the whole
                // set changed.
                ChangedSub.OnNext(null);
                return;
            }

            foreach (var t in items)
                ChangedSub.OnNext((OneInteractionData) t);
        }

        #endregion

        /// <summary>
        /// The default file name for this object, used for serialization etc.
        /// </summary>
        public string DefaultSerializationFileName => DeviceSN + FileNameEnd;

        /// <summary>
        /// end of serialization file name that we look for when searching through data
        /// </summary>
        public static string FileNameEnd => "_powerMeasurements.json";
    }
}
