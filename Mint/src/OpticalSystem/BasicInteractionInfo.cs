/*
 * A data-contract description of an interaction: type and base type names, a free-text
 * description, two flags and an output range. Each setter returns early when the value is
 * unchanged. Otherwise it raises PropertyChanged for the property and for any property computed
 * from it, so bound views of HasDescription and OutputRangeWavenumberCm1 update too.
 */
using System;
using Mint.Abstractions.Generic;
using System.Runtime.Serialization;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Mint.OpticalSystem
{
    [DataContract]
    public class BasicInteractionInfo : INotifyPropertyChanged
    {
        [DataMember]
        public string Type
        {
            get { return type; }
            set
            {
                // The comparison is ordinal, so a change in letter case counts as a change.
                if (string.Equals(type, value, StringComparison.Ordinal)) return;
                type = value;
                OnPropertyChanged(nameof(Type));
            }
        }

        [DataMember]
        public string BaseType
        {
            get { return baseType; }
            set
            {
                if (string.Equals(baseType, value, StringComparison.Ordinal)) return;
                baseType = value;
                OnPropertyChanged(nameof(BaseType));
            }
        }

        [DataMember]
        public string Description
        {
            get { return description; }
            set
            {
                if (string.Equals(description, value, StringComparison.Ordinal)) return;
                description = value;
                // HasDescription is computed from Description, so it is announced too.
                OnPropertyChanged(nameof(HasDescription));
                OnPropertyChanged(nameof(Description));
            }
        }

        public bool HasDescription => !string.IsNullOrWhiteSpace(Description);

        [DataMember]
        public bool IsForIndirectUseOnly
        {
            get { return _IsForIndirectUseOnly; }
            set
            {
                if (_IsForIndirectUseOnly == value) return;
                _IsForIndirectUseOnly = value;
                OnPropertyChanged(nameof(IsForIndirectUseOnly));
            }
        }

        [DataMember]
        public DoubleRange OutputRange
        {
            get { return _OutputRange; }
            set
            {
                // Only the assignment of a range is seen here; changing From or To on the current
                // range object raises no OutputRange notification from this class.
                if (object.Equals(_OutputRange, value)) return;
                _OutputRange = value;
                OnPropertyChanged(nameof(OutputRangeWavenumberCm1));
                OnPropertyChanged(nameof(OutputRange));
            }
        }

        /// <summary>
        /// The factor 10,000,000 turns nanometres into cm⁻¹, and the ends swap because a longer
        /// wavelength means a lower wavenumber: 500..1000 gives 10000..20000. A zero end gives
        /// infinity, as with the default 0..0 range.
        /// </summary>
        public DoubleRange OutputRangeWavenumberCm1 => new DoubleRange(10000000 / OutputRange.To, 10000000 / OutputRange.From);

        [DataMember]
        public bool CanMeasureBackground
        {
            get
            {
                return _CanMeasureBackground;
            }

            set
            {
                if (_CanMeasureBackground == value)
                    return;

                _CanMeasureBackground = value;
                OnPropertyChanged(nameof(CanMeasureBackground));
            }
        }

        public override string ToString()
        {
            return $"{Type} {OutputRange}";
        }

        /// <summary>
        /// Type and BaseType start at InteractionSH.Non rather than null.
        /// </summary>
        private string type = InteractionSH.Non;
        private string baseType = InteractionSH.Non;
        private string description = "";
        private bool _IsForIndirectUseOnly;
        /// <summary>
        /// Starts as 0..0, a single-point range.
        /// </summary>
        private DoubleRange _OutputRange = new DoubleRange();
        private bool _CanMeasureBackground;

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
