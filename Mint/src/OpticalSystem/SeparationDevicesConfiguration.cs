/*
 * Holds the full set of separation devices, each with its motor position curves and messengers,
 * and reports every edit through one message bus. A change to the configuration's own properties,
 * to the device list or to any device publishes true on the bus, and other code listens through
 * Changed. New curves and messengers are filed under the device whose Index matches, and a device
 * is created when none matches. Helpers keep curve data in step with motor settings: they rename
 * named positions, refresh motor titles and trim interaction names. Clones get a fresh GUID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Mint.Configuration;
using Mint.Abstractions;
using Newtonsoft.Json;
using Utils;
using MemBus;
using MemBus.Configurators;

// ReSharper disable once CheckNamespace

namespace Mint.OpticalSystem {
    /// <summary>
    /// No DataContract here, so Json.NET writes every public property except those marked
    /// JsonIgnore.
    /// </summary>
    public class SeparationDevicesConfiguration : INotifyPropertyChanged, IConfigurationManagerClient<SeparationDevicesConfiguration> {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null) {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private string _guid;

        public string GUID {
            get => this._guid;
            set {
                if (string.Equals(this._guid, value, StringComparison.Ordinal)) {
                    return;
                }
                this._guid = value;
                this.OnPropertyChanged();
            }
        }

        private string _name = "Default";

        /// <summary>
        /// Null or blank names are ignored, so the name is never empty and starts as "Default".
        /// </summary>
        public string Name {
            get => this._name;
            set {
                if (string.Equals(this._name, value, StringComparison.Ordinal)) {
                    return;
                }
                if (string.IsNullOrWhiteSpace(value)) {
                    return;
                }

                this._name = value;
                this.OnPropertyChanged();
            }
        }

        private string description = "";

        public string Description {
            get => this.description;
            set {
                if (string.Equals(this.description, value, StringComparison.Ordinal)) {
                    return;
                }
                this.description = value;
                this.OnPropertyChanged();
            }
        }

        [JsonIgnore]
        public SanityCheckResultClass SanityCheckResult { get; } = new SanityCheckResultClass();

        public FullyObservableCollection<SeparationDevice> SeparationDevices { get; } = new FullyObservableCollection<SeparationDevice>();

        /// <summary>
        /// Created in the field initializer, so it exists before the constructor attaches the
        /// handlers that publish to it.
        /// </summary>
        private IBus ChangedSub { get; } = BusSetup.StartWith<Conservative>().Construct();

        /// <summary>
        /// Setup runs first, so assigning the GUID already raises PropertyChanged and publishes on
        /// the bus.
        /// </summary>
        public SeparationDevicesConfiguration() {
            this.Setup();
            // Init GUID
            this.GUID = Guid.NewGuid().ToString();
        }

        private void Setup() {
            this.SeparationDevices.CollectionChanged += this.SeparationDevices_CollectionChanged;
            this.SeparationDevices.ItemPropertyChanged += this.SeparationDevices_ItemPropertyChanged; ;
            this.PropertyChanged += this.SeparationDevicesConfiguration_PropertyChanged;
        }

        private void SeparationDevicesConfiguration_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            this.ChangedSub.Publish(true);
        }

        [JsonIgnore]
        public IEnumerable<SeparationMessenger> AllMessengers {
            get {
                // Evaluated lazily on each enumeration, so it always reflects the current devices.
                return this.SeparationDevices.SelectMany(x => x.Messengers);
            }
        }

        [JsonIgnore]
        public IEnumerable<SeparationMotorPositionCurve> AllMotorCurves {
            get {
                return this.SeparationDevices.SelectMany(x => x.MotorPositionCurves);
            }
        }

        private void SeparationDevices_ItemPropertyChanged(object sender, ItemPropertyChangedEventArgs e) {
            this.ChangedSub.Publish(true);
        }

        private void SeparationDevices_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) {
            this.ChangedSub.Publish(true);
        }

        /// <summary>
        /// Renames the named positions used by points of every curve with this motor index, across
        /// all devices, matching old and new names by position.
        /// </summary>
        public void InformAboutNamedMotorPositionChanges(int motorIndex, List<NamedMotorPosition> oldNames, List<NamedMotorPosition> newNames) {
            var affectedCurves = this.AllMotorCurves
                .Where(x => x.Index == motorIndex)
                .ToList();
            // Lazy pairs of old name and new name at the same position; e.g. old {Home at 0} and
            // new {Park at 0} give (Home, Park), and a position missing from newNames gives (Home,
            // null).
            var oldNewNameMatchup = oldNames
                .Select(x => new Tuple<string, string>(
                    x.Name,
                    newNames.FirstOrDefault(y => y.Position == x.Position)?.Name));

            foreach (var affectedCurve in affectedCurves) {
                foreach (var point in affectedCurve.Points) {
                    if (!point.UseNamedPositionToResolveValue) {
                        continue;
                    }

                    // With duplicate old names, the first pair wins.
                    var newName = oldNewNameMatchup
                        .FirstOrDefault(x => x.Item1 == point.NamedPosition)
                        ?.Item2;

                    // A null or blank new name leaves the point's current name in place.
                    if (!string.IsNullOrWhiteSpace(newName)) {
                        point.NamedPosition = newName;
                    }
                }
            }
        }
        /// <summary>
        /// Read-only view of the bus, so listeners can subscribe but cannot publish.
        /// </summary>
        [JsonIgnore]
        public ISubscriber Changed {
            get { return this.ChangedSub; }
        }

        private Func<int, string> getMotorNameFunc;

        [JsonIgnore]
        public Func<int, string> GetMotorNameFunc {
            get => this.getMotorNameFunc;
            set {
                if (Equals(this.getMotorNameFunc, value)) return;
                this.getMotorNameFunc = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Does nothing until GetMotorNameFunc is set; a null name from it keeps the curve's
        /// current title.
        /// </summary>
        public void UpdateMotorNames() {
            if (this.GetMotorNameFunc == null) return;

            foreach (var device in this.SeparationDevices) {
                foreach (var curve in device.MotorPositionCurves) {
                    var name = this.GetMotorNameFunc(curve.Index);
                    if (name != null) curve.MotorTitle = name;
                }
            }
        }

        public void AddMessenger(SeparationMessenger messenger) {
            if (messenger == null) {
                throw new ArgumentNullException(nameof(messenger), $"{nameof(messenger)} is null.");
            }

            // The device is chosen by the Index of the messenger's current parent, or 0 when it
            // has none; adding it raises the list change and so a bus publish.
            this.FindParentSeparationDeviceOrCreate(messenger?.ParentSeparationDevice?.Index ?? 0).Messengers.Add(messenger);
        }

        public void AddMotorCurve(SeparationMotorPositionCurve curve) {
            if (curve == null) {
                throw new ArgumentNullException(nameof(curve), $"{nameof(curve)} is null.");
            }

            this.FindParentSeparationDeviceOrCreate(curve?.ParentSeparationDevice?.Index ?? 0).MotorPositionCurves.Add(curve);
        }

        /// <summary>
        /// Returns the first device with this index, or adds a new one with that index and a
        /// default title.
        /// </summary>
        private SeparationDevice FindParentSeparationDeviceOrCreate(int ndx) {
            var sep = this.SeparationDevices.FirstOrDefault(x => x.Index == ndx);
            if (sep == null) {
                sep = new SeparationDevice {
                    Index = ndx,
                    Title = SeparationDevice.GenerateDefaultNameFromIndex(ndx)
                };
                this.SeparationDevices.Add(sep);
            }

            return sep;
        }

        public void RemoveTrailingWhiteSpaces() {
            // Whitespaces at beginning or end of filter will result in
            // empty matching list and possibly disabled separation.

            foreach (var separationDevice in this.SeparationDevices) {
                foreach (var motorCurve in separationDevice.MotorPositionCurves) {
                    foreach (var curvePoint in motorCurve.Points) {
                        curvePoint.InteractionType = curvePoint.InteractionType.TrimIllegalWhitespaces();
                    }
                }

                foreach (var messenger in separationDevice.Messengers) {
                    foreach (var curvePoint in messenger.Points) {
                        curvePoint.InteractionType = curvePoint.InteractionType.TrimIllegalWhitespaces();
                    }
                }
            }
        }        


        /// <summary>
        /// The clone gets a new GUID so that it does not share identity with this configuration.
        /// </summary>
        public SeparationDevicesConfiguration DeepClone() {
            var clone = this.DeepCloneUsingJsonSerialization();
            clone.GUID = Guid.NewGuid().ToString();

            return clone;
        }

        public static SeparationDevicesConfiguration ParseFromJson(string jsonString) {
            return jsonString.ParseFromStringNoThrow<SeparationDevicesConfiguration>();
        }

        /// <summary>
        /// The work is delegated to CalculateHashUsingJsonSerializer.
        /// </summary>
        public string CalculateHash() {
            return this.CalculateHashUsingJsonSerializer();
        }
    }
}
