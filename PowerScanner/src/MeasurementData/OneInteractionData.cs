using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Mint.OpticalSystem;
using Newtonsoft.Json;
using PowerMeters;
using PowerScanner.GlobalUtilities;
using Utils;

namespace PowerScanner.src.MeasurementData
{
    /// <summary>
    /// All measurement data for one interaction (e.g SH2 800_600, or "Total OPA" for total OPA power)
    /// </summary>
    [DataContract]
    public class OneInteractionData : INotifyPropertyChanged
    {
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// ID, needed for UI-updates, unique for every interaction
        /// </summary>
        [DataMember]
        public string Id
        {
            get { return _id; }
            set
            {
                if (string.Equals(_id, value, StringComparison.Ordinal)) return;
                _id = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// A new GUID per instance; an Id read back from JSON replaces it.
        /// </summary>
        private string _id = Guid.NewGuid().ToString();

        /// <summary>
        /// interaction name for the calculator model (might differ from Info.Type!)
        /// e.g for "Total OPA3 power", base interaction name is only "OPA3", and Info.Type = "Total OPA3 power"
        /// </summary>
        [DataMember]
        public string BaseInteractionName
        {
            get { return _baseInteractionName; }
            set
            {
                if (string.Equals(_baseInteractionName, value, StringComparison.Ordinal)) return;
                _baseInteractionName = value;
                OnPropertyChanged();
            }
        }

        private string _baseInteractionName = "";

        /// <summary>
        /// Power meter serial number
        /// </summary>
        [DataMember]
        public string PowerMeterSerialNumber
        {
            get => _powerMeterSerialNumber;
            set
            {
                if (string.Equals(_powerMeterSerialNumber, value, StringComparison.Ordinal)) return;
                _powerMeterSerialNumber = value;
                OnPropertyChanged();
            }
        }

        private string _powerMeterSerialNumber = "";

        /// <summary>
        /// basic info (type and start/end wavelengths), Type is exactly inside the calculator model
        /// </summary>
        [DataMember]
        public BasicInteractionInfo Info
        {
            get { return _info; }
            set
            {
                if (Equals(_info, value)) return;
                _info = value;
                // These names read Info.Type, so they are announced whenever Info changes.
                OnPropertyChanged(nameof(IsSignal));
                OnPropertyChanged(nameof(IsOPA));
                OnPropertyChanged(nameof(ShortInteractionName));
                OnPropertyChanged();
            }
        }

        private BasicInteractionInfo _info = new BasicInteractionInfo();

        /// <summary>
        /// all measured power points for this interaction
        /// </summary>
        [DataMember]
        public FullyObservableCollection<MeasurementPoint> Points
        {
            get => _points;
            set
            {
                if (Equals(_points, value)) return;
                _points = value;
                OnPropertyChanged();
            }
        }

        private FullyObservableCollection<MeasurementPoint> _points = new FullyObservableCollection<MeasurementPoint>();

        /// <summary>
        /// Power devices that were here for measurements for the same interaction
        /// and their any points ("background" points are here if measured)
        /// </summary>
        [JsonIgnore]
        public FullyObservableCollection<PowerDeviceWrapper> PowerDevices
        {
            // Not saved to JSON, so after loading this starts as an empty collection.
            get => _powerDevices;
            set
            {
                if (Equals(_powerDevices, value)) return;
                _powerDevices = value;
                OnPropertyChanged(nameof(HasMultiplePowerDevices));
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Throws if PowerDevices has been set to null.
        /// </summary>
        public bool HasMultiplePowerDevices => PowerDevices.Count > 1;

        private FullyObservableCollection<PowerDeviceWrapper> _powerDevices = new FullyObservableCollection<PowerDeviceWrapper>();

        /// <summary>
        /// True if interaction is signal and not tunable idler
        /// </summary>
        [JsonIgnore]
        public bool IsSignal => Info.Type.StartsWith(InteractionSH.Sig);

        /// <summary>
        /// true is interaction designates OPA result (signal or idler, or their sum!)
        /// </summary>
        [JsonIgnore]
        public bool IsOPA => Info.Type.StartsWith(InteractionSH.Sig) || Info.Type.StartsWith(InteractionSH.Idl);

        /// <summary>
        /// Not saved, so it is false after loading.
        /// </summary>
        [JsonIgnore]
        public bool MeasureSigAndIdl
        {
            get => _measureSigAndIdl;
            set
            {
                if (_measureSigAndIdl == value) return;
                _measureSigAndIdl = value;
                OnPropertyChanged();
            }
        }

        private bool _measureSigAndIdl;

        [DataMember]
        public string GivenName
        {
            get => _givenName;
            set
            {
                if (string.Equals(_givenName, value, StringComparison.Ordinal)) return;
                // Null, empty or whitespace names are ignored and the previous name stays;
                // GivenName is null until a non-blank name is set.
                if (string.IsNullOrWhiteSpace(value))
                {
                    return;
                }
                else
                {
                    _givenName = value;
                    OnPropertyChanged();
                }
            }
        }

        private string _givenName;

        /// <summary>
        /// has this interaction been assumed from other type (and then we don't need to measure it)
        /// </summary>
        [DataMember]
        public bool IsCalculated
        {
            get { return _isCalculated; }
            set
            {
                if (_isCalculated == value) return;
                _isCalculated = value;
                OnPropertyChanged();
            }
        }

        private bool _isCalculated;

        /// <summary>
        /// if interaction is calculated, how exactly was it possible
        /// </summary>

        [DataMember]
        public CalculationType CalculationType
        {
            get { return _calculationType; }
            set
            {
                if (_calculationType == value) return;
                _calculationType = value;
                OnPropertyChanged();
            }
        }

        private CalculationType _calculationType;

        /// <summary>
        /// which interactions (given names) were used to calculate this one
        /// </summary>
        [DataMember]
        public List<string> CalculationSources
        {
            get { return _calculationSources; }
            set
            {
                if (Equals(_calculationSources, value)) return;
                _calculationSources = value;
                OnPropertyChanged();
            }
        }

        private List<string> _calculationSources = new List<string>();

        public string ShortInteractionName => Info.Type;

        public OneInteractionData(BasicInteractionInfo info)
        {
            Info = info;
            // Runs after Info is set since it reads Info.Type; a blank Type leaves GivenName null.
            GivenName = ShortInteractionName;
            Setup();
        }

        public OneInteractionData()
        {
            Setup();
        }

        private void CopyToClipboard()
        {
            DragDropAndClipboardHelper.PutTextToClipboard(string.Join(Environment.NewLine, TSVHelper.InteractionDataToTsv(this)));
        }

        /// <summary>
        /// subscribes to changes of the points
        /// </summary>
        private void Setup()
        {
            // Only the collection present now is subscribed; point edits and list changes are
            // re-raised as a Points change on this object.
            Points.CollectionChanged   += Points_CollectionChanged;
            Points.ItemPropertyChanged += Points_ItemPropertyChanged;
        }

        private void Points_ItemPropertyChanged(object sender, ItemPropertyChangedEventArgs e)
        {
            // Lets listeners of this interaction, including the owning collection, see any point
            // edit as a change of Points.
            OnPropertyChanged(nameof(Points));
        }

        private void Points_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(Points));
        }

        /// <summary>
        /// adds a point with a specified wavelength to the interaction
        /// </summary>
        /// <param name="wavelength"></param>
        public MeasurementPoint AddPoint(double wavelength)
        {
            var point = new MeasurementPoint(wavelength);

            // The new point is added, then the whole list is cleared and refilled in wavelength
            // order, so listeners get a Reset plus one Add per point.
            Points.Add(point);

            //sort list
            var list = Points.OrderBy(x => x.Wavelength).ToList();
            Points.Clear();
            foreach (var p in list)
            {
                Points.Add(p);
            }
            // The returned point is the same object now in the sorted list.
            return point;
        }

        /// <summary>
        /// adds points with certain wavelengths except ones that we already have
        /// </summary>
        /// <param name="wavelengths"></param>
        public void AddPoints(IEnumerable<double> wavelengths)
        {
            //all unique wavelengths 
            var all = new List<MeasurementPoint>();
            // Existing points are kept as the same objects, so their measured values survive.
            all.AddRange(Points);
            // A wavelength within 0.0001 of a point already in the list is skipped. Each new point
            // enters the list before the next wavelength is checked, so repeats in the input are
            // dropped too; NaN never matches and is always added.
            all.AddRange(
                        wavelengths.Where(x => !all.Any(p => Math.Abs(p.Wavelength - x) < 0.0001))        //only new points
                                    .Select(x => new MeasurementPoint(x)));

            //sort list
            var list = all.OrderBy(x => x.Wavelength).ToList();
            // OrderBy is stable and puts NaN wavelengths first.
            Points.Clear();
            foreach (var p in list)
            {
                Points.Add(p);
            }
        }

        /// <summary>
        /// fills all points with "fake" power from noised function
        /// </summary>
        public void FakePower()
        {
            var rnd = new Random();
            foreach (var point in Points)
            {
                // Worked example: wavelength 1000 gives 800 - 20 * log1.7(10), about 713.
                var power = 800 - 20 * Math.Log((point.Wavelength - 1000) * (point.Wavelength - 1000) + 10, 1.7);
                var index = Points.IndexOf(point);
                var total = Points.Count;
                // total / 2 is integer division. For 10 points, index 6 is scaled by 14/20 = 0.7,
                // while indices 0 to 5 take (index + 20) / 30, from 0.67 to 0.83.
                if (index > total / 2)
                {
                    power *= (2 * total - index) / (2.0 * total);
                }
                if (index <= total / 2)
                {
                    power *= (index + total * 2.0) / (3.0 * total);
                }
                var  fanOut   = InteractionSH.CalculateDeviceIndex(Info.Type);
                // Power is divided by fanOut + 1, then given random noise of up to ±2.5%.
                power        /= (fanOut + 1);
                power        *= (1 + (rnd.NextDouble() - 0.5) / 20);

                point.Power = power;
                // Background is power divided by a random value in (58, 68], then multiplied by
                // fanOut squared, so it is 0 when fanOut is 0.
                var bkg = point.Power / (68 - rnd.NextDouble() * 10);
                bkg                   =  bkg * fanOut * fanOut;
                point.BackgroundPower =  bkg;
            }
        }
    }
}
