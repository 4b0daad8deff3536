/*
 * Defines tab-separated message points and the curves that map a wavelength and an interaction
 * name to a point. Each curve keeps an observable list of points and raises a "Points" change when
 * the list or any point changes, except for selection changes. A lookup walks the points in list
 * order and returns the first one whose interaction matches and whose input range holds the
 * wavelength. Points can also be rebuilt from one tab-separated line: the base columns are parsed
 * here and the remaining columns are handed to the point type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Mint.Abstractions;
using Mint.Abstractions.Generic;
using Newtonsoft.Json;
using Utils;

// ReSharper disable once CheckNamespace
namespace Mint.OpticalSystem {
    /// <summary>
    /// Message point carrying text, an image string and a critical flag; with DataContract only the
    /// DataMember properties are written, so IsCritical is stored in JSON but is not part of the
    /// tab-separated form.
    /// </summary>
    [DataContract]
    public class SeparationCurveMessagePoint : SeparationCurvePointBase, INotifyPropertyChanged {
        [DataMember]
        public string Text {
            get { return this.text; }
            // Ordinal comparison means a change of letter case alone still counts as a change and
            // raises PropertyChanged.
            set {
                if (string.Equals(this.text, value, StringComparison.Ordinal)) {
                    return;
                }
                this.text = value;
                this.OnPropertyChanged();
            }
        }

        private string text = "";

        [DataMember]
        public string Image {
            get { return _Image; }
            // A null value is ignored and the old image is kept, so Image starts as "" and can
            // never become null.
            set {
                if (string.Equals(_Image, value, StringComparison.Ordinal)) {
                    return;
                }

                // Ensure it is allways at least the empty string.
                if (value == null) {
                    return;
                }

                _Image = value;
                this.OnPropertyChanged();
            }
        }

        private string _Image = "";

        private bool isCritical;

        [DataMember]
        public bool IsCritical {
            get => this.isCritical;
            set {
                if (this.isCritical == value) return;
                this.isCritical = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Text and Image each add one column, even when empty, so the column count stays fixed; a
        /// tab inside Text or Image adds columns and makes the line unreadable by
        /// FromTabulatedString.
        /// </summary>
        public override string ToString() => base.ToString() + "\t" + this.Text + "\t" + this.Image;

        /// <summary>
        /// Receives the columns after the first three; Text is column 0 and Image column 1 of that
        /// list, matching the order ToString writes them.
        /// </summary>
        internal override void SetSpecificValuesFromStrings(List<string> parameters) {
            this.Text = parameters[0];
            this.Image = parameters[1];
        }

        public static SeparationCurveMessagePoint FromTabulatedString(string tabulatedString) =>
            tabulatedString.CreateFromTabulatedString<SeparationCurveMessagePoint>();
    }

    /// <summary>
    /// Curve whose points carry messages rather than motor positions.
    /// </summary>
    [DataContract]
    public class SeparationMessenger : SeparatorPositionCurveBase<SeparationCurveMessagePoint>, INotifyPropertyChanged {
        /// <summary>
        /// Returns null when no point matches.
        /// </summary>
        public SeparationCurveMessagePoint CalculatePositionForWavelength(double wavelength, string interaction) {
            return this.FindFirstMathcingPointOrNull(wavelength, interaction);
        }

        public static SeparationMessenger ParseFromJson(string jsonString) {
            return jsonString.ParseFromStringNoThrow<SeparationMessenger>();
        }

        /// <summary>
        /// Built from Index, e.g. Index 2 gives "Messenger 2".
        /// </summary>
        public string Title => "Messenger " + this.Index;
    }

    /// <summary>
    /// Shared base for curves: holds the ordered points, the curve index and a link to the owning
    /// device, and turns point changes into one "Points" notification.
    /// </summary>
    [DataContract]
    public abstract class SeparatorPositionCurveBase<T> : INotifyPropertyChanged where T : SeparationCurvePointBase {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null) {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private int index;

        [DataMember]
        public int Index {
            get => this.index;
            set {
                if (this.index == value) return;
                this.index = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Getter-only and created once, so the handlers attached in the constructor stay attached
        /// for the life of the curve.
        /// </summary>
        [DataMember]
        public FullyObservableCollection<T> Points { get; } = new FullyObservableCollection<T>();

        /// <summary>
        /// Excluded from Json.NET output, and with DataContract it is not a DataMember either.
        /// </summary>
        [JsonIgnore]
        public SanityCheckResultClass SanityCheckResult { get; } = new SanityCheckResultClass();

        protected SeparatorPositionCurveBase() {
            this.Points.CollectionChanged += this.Points_CollectionChanged;
            this.Points.ItemPropertyChanged += this.Points_ItemPropertyChanged;
        }

        /// <summary>
        /// Selection changes are dropped so that only edits to point data report the curve as
        /// changed.
        /// </summary>
        private void Points_ItemPropertyChanged(object sender, ItemPropertyChangedEventArgs e) {
            if (e.PropertyName == "IsSelected") {
                return;
            }
            this.OnPropertyChanged(nameof(this.Points));
        }

        private void Points_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) {
            this.OnPropertyChanged(nameof(this.Points));
        }

        /// <summary>
        /// Not a DataMember, so the link back to the device is not written with the curve.
        /// </summary>
        private SeparationDevice parentSeparationDevice;

        public SeparationDevice ParentSeparationDevice {
            get => this.parentSeparationDevice;
            set {
                if (Equals(this.parentSeparationDevice, value)) return;
                this.parentSeparationDevice = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// The first match in list order wins, so when ranges overlap the earlier point takes
        /// precedence; e.g. points covering 400-500 and 450-600 both hold 460, and the first is
        /// returned.
        /// </summary>
        protected T FindFirstMathcingPointOrNull(double wavelength, string interaction) {
            return this.Points.FirstOrDefault(x => x.DoesInteractionMatch(interaction) && x.Input.IsValueInRange(wavelength));
        }
    }

    /// <summary>
    /// Curve whose points give motor positions; MotorTitle is a display name that UpdateMotorNames
    /// can refresh.
    /// </summary>
    [DataContract]
    public class SeparationMotorPositionCurve : SeparatorPositionCurveBase<SeparationCurveMotorPoint> {
        private string motorTitle = string.Empty;

        [DataMember]
        public string MotorTitle {
            get => this.motorTitle;
            set {
                if (string.Equals(this.motorTitle, value, StringComparison.Ordinal)) {
                    return;
                }
                this.motorTitle = value;
                this.OnPropertyChanged();
            }
        }

        public SeparationCurveMotorPoint CalculatePositionForWavelength(double wavelength, string interaction) {
            return this.FindFirstMathcingPointOrNull(wavelength, interaction);
        }

        public static SeparationMotorPositionCurve ParseFromJson(string jsonString) {
            return jsonString.ParseFromStringNoThrow<SeparationMotorPositionCurve>();
        }
    }

    /// <summary>
    /// Curve that names a target device by serial number and the interaction to use on it; its
    /// change notification comes from the base class.
    /// </summary>
    [DataContract]
    public class DeviceOutputCurve : CalibrationPositionCurveBase<CurvePoint> {
        private string targetDeviceSerialNumber;
        private string targetDeviceInteractionToUse;

        [DataMember]
        public string TargetDeviceSerialNumber {
            get => this.targetDeviceSerialNumber;
            set {
                if (string.Equals(this.targetDeviceSerialNumber, value, StringComparison.Ordinal)) {
                    return;
                }

                this.targetDeviceSerialNumber = value;
                this.OnPropertyChanged();
            }
        }

        [DataMember]
        public string TargetDeviceInteractionToUse {
            get => this.targetDeviceInteractionToUse;
            set {
                if (string.Equals(this.targetDeviceInteractionToUse, value, StringComparison.Ordinal)) {
                    return;
                }

                this.targetDeviceInteractionToUse = value;
                this.OnPropertyChanged();
            }
        }
    }

    public static class SeparationCurvePointExtensions {
        /// <summary>
        /// Rebuilds a point from one tab-separated line, returning null on a wrong column count or
        /// a parse failure.
        /// </summary>
        public static T CreateFromTabulatedString<T>(this string tabulatedString)
            where T : SeparationCurvePointBase, new() {
            // The expected count is taken from how a fresh point prints itself, so it always
            // follows ToString; empty values still count because Split keeps empty entries.
            var expectedColumnCount = new T().ToString().Split('\t').Count();
            var splitted = tabulatedString.Split('\t').ToList();
            if (splitted.Count != expectedColumnCount)
                return null;

            try {
                var newpoint = new T();
                newpoint.InteractionType = splitted[0];

                // Columns 1 and 2 are the lower and upper input bounds; double.Parse uses the
                // current culture, so the decimal separator must match it.
                newpoint.Input = new DoubleRange(double.Parse(splitted[1]), double.Parse(splitted[2]));

                // Errors here, such as too few specific columns, also land in the catch below.
                newpoint.SetSpecificValuesFromStrings(splitted.Skip(3).ToList());

                return newpoint;
            }
            catch (Exception exc) {
                exc.logException();
                return null;
            }
        }
    }
}
