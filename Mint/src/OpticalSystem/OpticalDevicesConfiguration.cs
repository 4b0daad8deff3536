/*
 * Holds a named, GUID-identified set of optical devices kept in ascending Index order, plus an
 * on-init separation messenger, a required pump configuration string and a laser-preset flag.
 * Every own property change, every device collection or device property change, and every
 * messenger change is published as true on a MemBus bus, which outside code subscribes to through
 * Changed. AddInteraction files each interaction into a device whose index is derived from the
 * interaction type, creating the device when needed, and the collection handler re-sorts the
 * devices if an insert broke the order. Helpers round wavelengths, fill motor titles through a
 * caller-supplied function, trim interaction types, clone through JSON with a fresh GUID, and hash
 * the JSON form.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using Newtonsoft.Json;
using Utils;
using System.Collections.Specialized;
using MoreLinq;

using Mint.Configuration;
using MemBus.Configurators;

namespace Mint.OpticalSystem
{
    public class OpticalDevicesConfiguration : INotifyPropertyChanged, IConfigurationManagerClient<OpticalDevicesConfiguration>
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public SeparationMessenger OnInitMessenger
        {
            get
            {
                return _OnInitMessenger;
            }

            set
            {
                if (object.Equals(_OnInitMessenger, value))
                    return;

                // Replacing the messenger moves the PropertyChanged subscription from the old
                // instance to the new one, so only the current messenger drives the point rewrite
                // and the change publishing.
                if (_OnInitMessenger != null)
                    _OnInitMessenger.PropertyChanged -= OnInitMessenger_PropertyChanged;
                _OnInitMessenger = value;
                if (_OnInitMessenger != null)
                    _OnInitMessenger.PropertyChanged += OnInitMessenger_PropertyChanged;
                this.OnPropertyChanged();
            }
        }
        /// <summary>
        /// This initializer bypasses the setter, so Setup subscribes to this first instance itself.
        /// </summary>
        private SeparationMessenger _OnInitMessenger = new SeparationMessenger();


        public string GUID
        {
            get
            {
                return _GUID;
            }

            set
            {
                if (string.Equals(_GUID, value, StringComparison.Ordinal))
                    return;

                _GUID = value;
                this.OnPropertyChanged();
            }
        }
        private string _GUID;


        public string Name
        {
            get
            {
                return _Name;
            }

            set
            {
                if (string.Equals(_Name, value, StringComparison.Ordinal))
                    return;

                //
                // Name's set must not fail. 
                //
                if (string.IsNullOrWhiteSpace(value))
                    return;


                //
                // Intentionally checked before the name is set. This prevents more than one
                // change events fired.
                //
                if (value == "Easter Egg")
                    this.MakeMeCrazy();

                // Blank or whitespace values never reach this point, so the previous name,
                // initially "Default", stays in place.
                _Name = value;
                this.OnPropertyChanged();
            }
        }
        private string _Name = "Default";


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


        /// <summary>
        /// GUI-facing property, which can't be set into empty string.
        /// </summary>
        public string RequiredPumpConfiguration
        {
            get
            {
                return _RequiredPumpConfiguration;
            }

            set
            {
                // The comparison reads the stored value through the getter; a differing blank
                // value falls through, leaves the stored value unchanged and still raises
                // PropertyChanged, so listeners re-read and find the old value.
                if (string.Equals(this.RequiredPumpConfiguration, value, StringComparison.Ordinal))
                    return;

                // Do not set empty strings
                if (!string.IsNullOrWhiteSpace(value))
                    _RequiredPumpConfiguration = value;

                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Internal property, allows setting empty string. 
        /// </summary>
        private string _RequiredPumpConfiguration
        {
            get
            {
                return __RequiredPumpConfiguration;
            }

            set
            {
                if (string.Equals(__RequiredPumpConfiguration, value, StringComparison.Ordinal))
                    return;

                // Raises for both the public property and this private one, so listeners of either
                // name see the change; this setter stores empty strings, which the public setter
                // refuses.
                __RequiredPumpConfiguration = value;
                this.OnPropertyChanged(nameof(RequiredPumpConfiguration));

                this.OnPropertyChanged();
            }
        }
        private string __RequiredPumpConfiguration = "";


        public bool ApplyLaserPresetOnConfigurationChange
        {
            get
            {
                return _ApplyLaserPresetOnConfigurationChange;
            }

            set
            {
                if (_ApplyLaserPresetOnConfigurationChange == value)
                    return;

                _ApplyLaserPresetOnConfigurationChange = value;
                this.OnPropertyChanged();
            }
        }
        private bool _ApplyLaserPresetOnConfigurationChange;



        /// <summary>
        /// Goes around the public setter's blank check; the private setter raises its events only
        /// if the value was not already empty.
        /// </summary>
        public void ClearRequirePumpConfiguration()
        {
            _RequiredPumpConfiguration = string.Empty;
        }

        public Utils.FullyObservableCollection<OpticalDevice> OpticalDevices { get; } = new Utils.FullyObservableCollection<OpticalDevice>();

        [JsonIgnore]
        public SanityCheckResultClass SanityCheckResult { get; } = new SanityCheckResultClass();

        /// <summary>
        /// Each instance gets its own bus; JsonIgnore keeps it out of JSON, so a clone made by
        /// DeepClone gets a fresh bus without the source's subscribers.
        /// </summary>
        [JsonIgnore]
        MemBus.IBus ChangedSub { get; } = MemBus.BusSetup.StartWith<Conservative>().Construct();

        /// <summary>
        /// Taken while the collection handler rebuilds OpticalDevices, so two rebuilds on different
        /// threads do not interleave.
        /// </summary>
        object _ReOrderLock { get; } = new object();

        public OpticalDevicesConfiguration()
        {
            // Setup runs first, so the GUID assignment below already raises PropertyChanged and
            // publishes on ChangedSub.
            this.Setup();
            this.GUID = System.Guid.NewGuid().ToString();
        }

        void Setup()
        {
            this.OpticalDevices.CollectionChanged += this.OpticalDevices_CollectionChanged;
            this.OpticalDevices.ItemPropertyChanged += OpticalDevices_ItemPropertyChanged;
            this.OnInitMessenger.PropertyChanged += OnInitMessenger_PropertyChanged;

            // The class listens to its own PropertyChanged, turning every property notification,
            // including both names raised by the private pump setter, into a publish on
            // ChangedSub.
            this.PropertyChanged += this.OpticalDevicesConfiguration_PropertyChanged;
        }

        private bool _IgnoreMessengerChanges;
        /// <summary>
        /// Forces every point of the on-init messenger to be critical, to use interaction type "*"
        /// and to span inputs 0 to 1000, then publishes a change. The flag makes nested calls
        /// return at once if these edits raise the messenger's PropertyChanged again, and it is
        /// cleared only after the publish.
        /// </summary>
        void OnInitMessenger_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_IgnoreMessengerChanges)
                return;

            _IgnoreMessengerChanges = true;
            foreach (var item in this.OnInitMessenger.Points)
            {
                item.IsCritical = true;
                item.InteractionType = "*";
                item.Input.From = 0;
                item.Input.To = 1000;
            }

            this.ChangedSub.Publish(true);
            _IgnoreMessengerChanges = false;
        }

        public void AddInteraction(Interaction interaction)
        {
            // Throws ArgumentNullException on null. The device index comes from the interaction
            // type; if no device has that index, a new one is made with the default title (index 0
            // titled "OPA") and added, which may trigger the re-sort, before the interaction joins
            // that device's Interactions.
            if (interaction == null)
                throw new ArgumentNullException("interaction", "interaction is null.");

            var index = InteractionSH.CalculateDeviceIndex(interaction.Type);

            var dev = this.OpticalDevices.FirstOrDefault(x => x.Index == index);
            if (dev == null)
            {
                dev = new OpticalDevice()
                {
                    Index = index,
                    Title = OpticalDevice.GenerateDefaultNameFromIndex(index),
                    Description = ""
                };
                this.OpticalDevices.Add(dev);
            }

            dev.Interactions.Add(interaction);
        }

        public void RoundAllWavelengths()
        {
            // Input points are rounded with both flags set, motor position curve points with the
            // second flag cleared; parametric curves are not touched.
            foreach (var dev in this.OpticalDevices)
            {
                foreach (var inter in dev.Interactions)
                {
                    inter.InputPoints.ForEach(d => d.Round(true, true));

                    foreach (var mpc in inter.MotorPositionCurves)
                    {
                        mpc.Points.ForEach(d => d.Round(true, false));
                    }
                }
            }
        }

        private void OpticalDevicesConfiguration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ChangedSub.Publish(true);
        }

        /// <summary>
        /// Allows external classes to subscribe Changed arguments
        /// </summary>
        [JsonIgnore]
        public MemBus.ISubscriber Changed
        {
            get
            {
                return this.ChangedSub;
            }
        }


        /// <summary>
        /// This function is needed since we are not in the same process with Topas.
        /// </summary>
        [JsonIgnore]
        public Func<int, string> GetMotorNameFunc
        {
            get
            {
                return _GetMotorNameFunc;
            }

            set
            {
                if (object.Equals(_GetMotorNameFunc, value))
                    return;

                _GetMotorNameFunc = value;
                this.OnPropertyChanged();
            }
        }
        private Func<int, string> _GetMotorNameFunc;

        public void UpdateMotorNames()
        {
            // Does nothing without GetMotorNameFunc. For every neutral position, motor curve and
            // parametric curve, the function is called with the stored motor index, and a null
            // name leaves the existing title as is. Parametric curves look up motor and target
            // motor separately, so one title may update while the other is kept.
            if (this.GetMotorNameFunc == null)
                return;

            foreach (var device in this.OpticalDevices)
            {
                foreach (var neutralPosition in device.NeutralPositions)
                {
                    var mName = this.GetMotorNameFunc(neutralPosition.MotorIndex);

                    if (mName == null)
                        continue;

                    neutralPosition.MotorTitle = mName;
                }

                foreach (var interaction in device.Interactions)
                {
                    foreach (var curve in interaction.MotorPositionCurves)
                    {
                        var mName = this.GetMotorNameFunc(curve.MotorIndex);

                        if (mName == null)
                            continue;

                        curve.MotorTitle = mName;
                    }

                    foreach (var parametricCurve in interaction.ParametricMotorPositionCurves)
                    {
                        var mName = this.GetMotorNameFunc(parametricCurve.MotorIndex);

                        if (mName != null)
                            parametricCurve.MotorTitle = mName;

                        var targetMotorName = this.GetMotorNameFunc(parametricCurve.TargetMotorIndex);

                        if (targetMotorName != null)
                            parametricCurve.TargetMotorTitle = targetMotorName;
                    }
                }
            }
        }

        [JsonIgnore]
        public IEnumerable<Interaction> AllInteractions
        {
            get
            {
                // Flattens the interactions of all devices in device order; each enumeration
                // reflects the collections as they are at that moment.
                return this.OpticalDevices.SelectMany(x => x.Interactions);
            }
        }

        private void OpticalDevices_ItemPropertyChanged(object sender, ItemPropertyChangedEventArgs e)
        {
            ChangedSub.Publish(true);
        }

        private bool _OpticalDevicesReOrderingInProgress;

        private void OpticalDevices_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Publishing comes before the re-entry check, so the Clear and each re-add made by a
            // rebuild publish too. Only collection changes run the order check; a later edit of a
            // device's Index arrives as an item property change and only publishes.
            ChangedSub.Publish(true);

            if (_OpticalDevicesReOrderingInProgress)
                return;

            // Looks for any descent: with indexes 0, 2, 1 the start value −100 lets 0 and 2 pass,
            // then 1 < 2 sets orderOk to false. Equal neighbouring indexes count as ordered.
            bool orderOk = true;
            int ordinalPrevious = -100;
            foreach (var ord in this.OpticalDevices.Select(d => d.Index))
            {
                if (ord < ordinalPrevious)
                    orderOk = false;

                ordinalPrevious = ord;
            }

            if(!orderOk)
            {
                lock (_ReOrderLock)
                {
                    // The flag makes the handler calls caused by Clear and Add below skip the
                    // order check; OrderBy is stable, so devices with equal Index keep their
                    // relative order.
                    _OpticalDevicesReOrderingInProgress = true;

                    // ToList snapshots the sorted devices before Clear empties the collection,
                    // e.g. 0, 2, 1 is rebuilt as 0, 1, 2.
                    var itemsReordered = this.OpticalDevices.OrderBy(x => x.Index).ToList();
                    this.OpticalDevices.Clear();

                    foreach (var item in itemsReordered)
                    {
                        this.OpticalDevices.Add(item);
                    }

                    _OpticalDevicesReOrderingInProgress = false;
                }
            }
        }

        /// <summary>
        /// This deep clone includes generation of new GUID
        /// </summary>
        public OpticalDevicesConfiguration DeepClone()
        {
            // The copy comes from a JSON round trip, so JsonIgnore members such as
            // GetMotorNameFunc, the sanity result and the bus are not carried over; the clone's
            // constructor makes fresh ones. The GUID copied from JSON is then replaced.
            var cloned = JsonSerializationHelpers.DeepCloneUsingJsonSerialization(this);
            cloned.GUID = System.Guid.NewGuid().ToString();

            return cloned;
        }

        public static OpticalDevicesConfiguration ParseFromJson(string jsonString)
        {
            return Utils.JsonSerializationHelpers.ParseFromStringNoThrow<OpticalDevicesConfiguration>(jsonString);
        }

        public string CalculateHash()
        {
            // Computed from the JSON form, so JsonIgnore members do not affect the result.
            return Utils.JsonSerializationHelpers.CalculateHashUsingJsonSerializer(this);
        }

        public void RemoveTrailingWhiteSpaces()
        {
            // Only the interaction types of neutral positions and interactions are cleaned; the
            // on-init messenger's points are left as they are.
            foreach (var od in this.OpticalDevices)
            {
                foreach (var np in od.NeutralPositions)
                {
                    np.InteractionType = InteractionSH.TrimIllegalWhitespaces(np.InteractionType);
                }
                foreach (var inter in od.Interactions)
                {
                    inter.Type = InteractionSH.TrimIllegalWhitespaces(inter.Type);
                }
            }
        }

        /// <summary>
        /// MakeMeCrazy EasterEgg. For fun and for giggles.
        /// </summary>
        private void MakeMeCrazy()
        {
            // Adds 101 generated interactions, but returns without changes when there are already
            // 99 or more devices (101 − 2).
            var MoreLan = 101;

            if (this.OpticalDevices.Count >= MoreLan - 2)
                return;

            // mL = more Liquid
            var mLLIWantMore = 2016.0;
            var mLLIWantLess = 2006.0;

            const string alphabetBackwards = "oCscitpOelpmaxE";
            var singleAlphabet = Enumerable.Range(0, alphabetBackwards.Length).Select(x => alphabetBackwards[x]);
            // The 15 characters are repeated ceil(101 / 15) = 7 times, giving 105 entries, enough
            // for the positions 0 to 100 read below.
            var alphabet = MoreEnumerable.Repeat(singleAlphabet, (int)Math.Ceiling((double)MoreLan/alphabetBackwards.Length)).ToList();

            for (int i = 0; i < MoreLan; i++)
            {
                // At step i the first i + 1 characters are taken, reversed and joined into one
                // interaction string, so each step yields a longer type than the last; its device
                // index decides which device, existing or new, receives it.
                string inputMatch =
                    InteractionSH.JointInteractions(Enumerable.Range(0, i + 1).Select(x => alphabet[x].ToString()).Reverse().ToList());

                var index = InteractionSH.CalculateDeviceIndex(inputMatch);

                var device =
                    this.OpticalDevices.FirstOrDefault(x => x.Index == index);

                if (device == null)
                {
                    device = new OpticalDevice()
                    {
                        Index = index,
                        Title = OpticalDevice.GenerateDefaultNameFromIndex(index),
                    };

                    this.OpticalDevices.Add(device);
                }

                var io = new Interaction()
                {
                    Type = inputMatch
                };
                
                // Worked values: at i = 0 the input points are (2016, 515) and (2006, 515); at i =
                // 3, next = 30 and before = 20, giving (1986, 1996) and (1976, 1986), so each
                // step's pair sits 10 below the previous one.
                var next = (double)i*10;
                var before = (double)(i - 1)*10;

                if (i == 0)
                {
                    io.InputPoints.Add(new CurvePoint(mLLIWantMore - next, 515, CurveFunction.Linear));
                    io.InputPoints.Add(new CurvePoint(mLLIWantLess - next, 515, CurveFunction.Linear));
                }
                else
                {
                    io.InputPoints.Add(new CurvePoint(mLLIWantMore - next, mLLIWantMore - before, CurveFunction.Linear));
                    io.InputPoints.Add(new CurvePoint(mLLIWantLess - next, mLLIWantLess - before, CurveFunction.Linear));
                }

                // Each generated interaction gets an additive curve on motor 1 with points (0.05,
                // 2016 − 10i) and (0.025, 2006 − 10i).
                var tdel =
                    new MotorPositionCurve() { MotorIndex = 1, ConflictOption = PositionConflictOption.Additive };
                tdel.Points.Add(new CurvePoint(0.05, mLLIWantMore - next, CurveFunction.Linear));
                tdel.Points.Add(new CurvePoint(0.025, mLLIWantLess - next, CurveFunction.Linear));
                io.MotorPositionCurves.Add(tdel);

                device.Interactions.Add(io);
            }
        }
    }
}
