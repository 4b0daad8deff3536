/*
 * Extends the separation curve point with an integer Output and an optional named position.
 * ToString appends both as tab-separated fields, and SetSpecificValuesFromStrings fills them from
 * a list of string fields during tabulated parsing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Mint.Abstractions.Generic;
using MoreLinq;
using Utils;

namespace Mint.OpticalSystem
{
    [DataContract]
    public class SeparationCurveMotorPoint : SeparationCurvePointBase
    {
        [DataMember]
        public int Output
        {
            get
            {
                return _Output;
            }

            set
            {
                if (_Output == value)
                    return;

                _Output = value;
                this.OnPropertyChanged();
            }
        }
        private int _Output;

        [DataMember]
        public string NamedPosition
        {
            get
            {
                return _NamedPosition;
            }

            set
            {
                if (string.Equals(_NamedPosition, value, StringComparison.Ordinal))
                    return;

                _NamedPosition = value;
                // UseNamedPositionToResolveValue derives from this field, so its change is
                // announced too: "" or "  " gives false, any non-blank name gives true.
                this.OnPropertyChanged(nameof(UseNamedPositionToResolveValue));
                this.OnPropertyChanged();
            }
        }
        private string _NamedPosition = "";

        public bool UseNamedPositionToResolveValue
        {
            get
            {
                return !string.IsNullOrWhiteSpace(this.NamedPosition);
            }
        }

        public override string ToString()
        {
            return base.ToString() + "\t" + this.Output.ToString() + "\t" + this.NamedPosition;
        }

        public static SeparationCurveMotorPoint FromTabulatedString(string tabulatedString)
        {
            return SeparationCurvePointExtensions.CreateFromTabulatedString<SeparationCurveMotorPoint>(tabulatedString);
        }

        internal override void SetSpecificValuesFromStrings(List<string> parameters)
        {
            try
            {
                // The value is parsed as a double with the current culture and rounded with
                // Math.Round, which rounds halves to even: "12.5" gives 12, "13.5" gives 14.
                // Failures, including too few fields, are logged and swallowed; if only the second
                // field is missing, Output has already been updated.
                this.Output = (int)Math.Round(double.Parse(parameters[0]));
                this.NamedPosition = parameters[1];
            }
            catch (Exception ex)
            {
                Utils.exceptionLogger.logException(ex);
            }
        }
    }
}
