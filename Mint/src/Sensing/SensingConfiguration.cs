/*
 * Holds a named sensing setup, identified by a GUID, made of three observable collections: power
 * meters, power feedbacks and ambient sensors. Every change to it is turned into a message on a
 * private MemBus bus. Each collection's membership and item-property events go through
 * SignalChanges, which publishes true and, for membership changes, also raises PropertyChanged for
 * AllItems. The constructor subscribes the object to its own PropertyChanged, so every property
 * notification also publishes on the bus. Setters that replace a collection move the handlers from
 * the old collection to the new one. Hashing and deep cloning both work through JSON
 * serialization.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using MemBus;
using MemBus.Configurators;
using Mint.Configuration;
using Mint.OpticalSystem;
using MoreLinq;
using Newtonsoft.Json;
using Utils;

namespace Mint.Sensing
{
    public class SensingConfiguration : INotifyPropertyChanged, IConfigurationManagerClient<SensingConfiguration>
    {
        private FullyObservableCollection<PowerMeterConfiguration> _Meters = new FullyObservableCollection<PowerMeterConfiguration>();

        private FullyObservableCollection<PowerFeedbackConfiguration> _PowerFeedbacks =
            new FullyObservableCollection<PowerFeedbackConfiguration>();

        private FullyObservableCollection<AmbientSensorConfiguration> _AmbientSensors =
            new FullyObservableCollection<AmbientSensorConfiguration>();

        private string _Name = "Default";

        private string _Description = "";

        private Func<int, string> _GetMotorNameFunc;

        /// <summary>
        /// Marked JsonIgnore, so it is left out of the hash and out of clones; each clone gets a
        /// fresh instance from this initializer.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore] public SanityCheckResultClass SanityCheckResult { get; } = new SanityCheckResultClass();

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        [System.Runtime.Serialization.DataMember]
        public FullyObservableCollection<PowerMeterConfiguration> Meters
        {
            get => _Meters;
            set
            {
                // Assigning the collection already held returns early, which keeps the handlers
                // from being attached a second time.
                if (Equals(Meters, value)) return;
                if (_Meters != null)
                {
                    // Detaching from the old collection stops its later edits from signalling this
                    // configuration.
                    _Meters.CollectionChanged -= Meters_CollectionChanged;
                    _Meters.ItemPropertyChanged -= Meters_ItemPropertyChanged;
                }
                _Meters = value;
                if (_Meters != null)
                {
                    _Meters.CollectionChanged += Meters_CollectionChanged;
                    _Meters.ItemPropertyChanged += Meters_ItemPropertyChanged;
                }
                // Each raise below also publishes on the bus through the self-subscription, so one
                // assignment sends two messages.
                OnPropertyChanged(nameof(AllItems));
                OnPropertyChanged(nameof(Meters));
            }
        }

        /// <summary>
        /// Same handler swap and notifications as Meters.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public FullyObservableCollection<PowerFeedbackConfiguration> PowerFeedbacks
        {
            get => _PowerFeedbacks;
            set
            {
                if (Equals(PowerFeedbacks, value)) return;
                if (_PowerFeedbacks != null)
                {
                    _PowerFeedbacks.CollectionChanged -= PowerFeedbacks_CollectionChanged;
                    _PowerFeedbacks.ItemPropertyChanged -= PowerFeedbacks_ItemPropertyChanged;
                }
                _PowerFeedbacks = value;
                if (_PowerFeedbacks != null)
                {
                    _PowerFeedbacks.CollectionChanged += PowerFeedbacks_CollectionChanged;
                    _PowerFeedbacks.ItemPropertyChanged += PowerFeedbacks_ItemPropertyChanged;
                }
                OnPropertyChanged(nameof(AllItems));
                OnPropertyChanged(nameof(PowerFeedbacks));
            }
        }

        /// <summary>
        /// Same handler swap and notifications as Meters.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public FullyObservableCollection<AmbientSensorConfiguration> AmbientSensors
        {
            get => _AmbientSensors;
            set
            {
                if (Equals(AmbientSensors, value)) return;
                if (_AmbientSensors != null)
                {
                    _AmbientSensors.CollectionChanged -= AmbientSensors_CollectionChanged;
                    _AmbientSensors.ItemPropertyChanged -= AmbientSensors_ItemPropertyChanged;
                }
                _AmbientSensors = value;
                if (_AmbientSensors != null)
                {
                    _AmbientSensors.CollectionChanged += AmbientSensors_CollectionChanged;
                    _AmbientSensors.ItemPropertyChanged += AmbientSensors_ItemPropertyChanged;
                }
                OnPropertyChanged(nameof(AllItems));
                OnPropertyChanged(nameof(AmbientSensors));
            }
        }

        [System.Runtime.Serialization.IgnoreDataMember]
        [Newtonsoft.Json.JsonIgnore]
        public List<object> AllItems
        {
            get
            {
                // A new list is built on each call, ordered meters, then feedbacks, then ambient
                // sensors. With 2 meters, 1 feedback and 3 sensors it has 6 entries, and index 2
                // is the feedback. Changing the returned list leaves the collections untouched.
                var meters = Meters.Cast<object>().ToList();
                var feedbacks = PowerFeedbacks.Cast<object>().ToList();
                var ambientSensors = AmbientSensors.Cast<object>().ToList();
                meters.AddRange(feedbacks);
                meters.AddRange(ambientSensors);
                return meters;
            }
        }

        private string _guid;

        public string GUID
        {
            get => _guid;
            set
            {
                // Ordinal comparison, so a value differing only in case still counts as a change
                // and raises the event.
                if (string.Equals(_guid, value, StringComparison.Ordinal)) return;
                _guid = value;
                OnPropertyChanged();
            }
        }

        public string Name
        {
            get => _Name;
            set
            {
                if (string.Equals(_Name, value, StringComparison.Ordinal)) return;
                // Null, empty or whitespace-only names are dropped silently, and the previous name
                // (initially "Default") stays.
                if (string.IsNullOrWhiteSpace(value)) return;
                _Name = value;
                OnPropertyChanged();
            }
        }

        public string Description
        {
            get => _Description;
            set
            {
                if (string.Equals(_Description, value, StringComparison.Ordinal)) return;
                _Description = value;
                OnPropertyChanged();
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        private IBus ChangedSub { get; } = BusSetup.StartWith<Conservative>().Construct();

        public SensingConfiguration()
        {
            // Setup runs before the GUID is assigned, so that assignment already passes through
            // the self-subscription and publishes on the bus.
            Setup();
            GUID = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Wires the collections held at this moment. A collection assigned later through a setter
        /// is wired by that setter.
        /// </summary>
        private void Setup()
        {
            Meters.CollectionChanged += Meters_CollectionChanged;
            Meters.ItemPropertyChanged += Meters_ItemPropertyChanged;
            PowerFeedbacks.CollectionChanged += PowerFeedbacks_CollectionChanged;
            PowerFeedbacks.ItemPropertyChanged += PowerFeedbacks_ItemPropertyChanged;
            AmbientSensors.CollectionChanged += AmbientSensors_CollectionChanged;
            AmbientSensors.ItemPropertyChanged += AmbientSensors_ItemPropertyChanged;
            PropertyChanged += SensingConfiguration_PropertyChanged;
        }

        private void AmbientSensors_ItemPropertyChanged(object sender, ItemPropertyChangedEventArgs e)
        {
            SignalChanges(false);
        }

        private void AmbientSensors_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            SignalChanges(true);
        }

        public void RoundAllWavelengths()
        {
            foreach (var meter in Meters)
            {
                foreach (var curve in meter.CalibrationCurves)
                {
                    // Only points in meters' calibration curves are visited; PowerFeedbacks and
                    // AmbientSensors are not touched.
                    curve.Points.ForEach(x => x.Round(true, false));
                }
            }
        }

        private void SensingConfiguration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Every property notification publishes true, including the AllItems raises that come
            // from SignalChanges and the collection setters.
            ChangedSub.Publish(true);
        }

        [Newtonsoft.Json.JsonIgnore]
        public ISubscriber Changed => ChangedSub;

        [Newtonsoft.Json.JsonIgnore]
        public Func<int, string> GetMotorNameFunc
        {
            get => _GetMotorNameFunc;
            set
            {
                // Assigning the same delegate returns early, so no notification or bus message is
                // sent.
                if (Equals(GetMotorNameFunc, value)) return;
                _GetMotorNameFunc = value;
                OnPropertyChanged();
            }
        }

        private void Meters_ItemPropertyChanged(object sender, ItemPropertyChangedEventArgs e)
        {
            // Editing an item does not change membership, so AllItems is not raised.
            SignalChanges(false);
        }

        private void Meters_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Adding, removing or replacing a meter changes what AllItems returns, so the AllItems
            // notification is requested.
            SignalChanges(true);
        }

        private void PowerFeedbacks_ItemPropertyChanged(object sender, ItemPropertyChangedEventArgs e)
        {
            SignalChanges(false);
        }

        private void PowerFeedbacks_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            SignalChanges(true);
        }

        /// <summary>
        /// An item edit yields one bus message. A membership change yields two: the direct publish,
        /// then a second one when the AllItems notification reaches
        /// SensingConfiguration_PropertyChanged.
        /// </summary>
        private void SignalChanges(bool allItemsChanged)
        {
            ChangedSub.Publish(true);
            if (allItemsChanged)
            {
                OnPropertyChanged(nameof(AllItems));
            }
        }

        public string CalculateHash()
        {
            // The hash is taken over the JSON form. Members marked JsonIgnore (SanityCheckResult,
            // AllItems, GetMotorNameFunc, Changed) do not affect it. GUID, Name, Description and
            // the three collections do, so two configurations with different GUIDs hash
            // differently.
            return JsonSerializationHelpers.CalculateHashUsingJsonSerializer(this);
        }

        public void UpdateMotorNames()
        {
        }

        /// <summary>
        /// Explicit implementation, so callers must go through IConfigurationManagerClient to
        /// clone. The copy gets a new GUID, so adding it does not replace the original.
        /// </summary>
        SensingConfiguration IConfigurationManagerClient<SensingConfiguration>.DeepClone()
        {
            // The copy goes through its own constructor, so it gets its own bus and handlers.
            // Subscribers of this object's Changed are not notified of changes to the clone.
            var clone = JsonSerializationHelpers.DeepCloneUsingJsonSerialization<SensingConfiguration>(this);
            clone.GUID = Guid.NewGuid().ToString();
            return clone;
        }
    }
}
