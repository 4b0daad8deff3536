/*
 * Base for separation curve points: an interaction-type pattern defaulting to "*", an input range
 * and a selection flag, each announced through PropertyChanged. Edits inside the input range are
 * raised again as a change of Input, and derived classes parse their own fields from strings.
 */
using Mint.Abstractions.Generic;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using Utils;

namespace Mint.OpticalSystem
{
    [DataContract]
    public abstract class SeparationCurvePointBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        [DataMember]
        public string InteractionType
        {
            get
            {
                return _InteractionType;
            }

            set
            {
                if (string.Equals(_InteractionType, value, StringComparison.Ordinal))
                    return;

                _InteractionType = value;
                this.OnPropertyChanged();
            }
        }
        private string _InteractionType = "*";


        [DataMember]
        public DoubleRange Input
        {
            get
            {
                return _Input;
            }

            set
            {
                if (object.Equals(_Input, value))
                    return;

                // On replacement the range handler moves from the old instance to the new one, so
                // edits to a discarded range no longer raise Input.
                if (_Input != null) _Input.PropertyChanged -= this.Output_PropertyChanged;
                _Input = value;
                if (_Input != null) _Input.PropertyChanged += this.Output_PropertyChanged;
                this.OnPropertyChanged();
            }
        }
        private DoubleRange _Input = new DoubleRange();



        /// <summary>
        /// IsSelected has no DataMember, so it stays out of the data contract.
        /// </summary>
        public bool IsSelected
        {
            get
            {
                return _IsSelected;
            }

            set
            {
                if (_IsSelected == value)
                    return;

                _IsSelected = value;
                this.OnPropertyChanged();
            }
        }
        private bool _IsSelected;

        protected SeparationCurvePointBase()
        {
            // Edits inside the range are raised again as a change of Input; the Input setter moves
            // this to a new range.
            this.Input.PropertyChanged += this.Output_PropertyChanged;
        }

        private void Output_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.OnPropertyChanged(nameof(Input));
        }

        public bool DoesInteractionMatch(string interaction)
        {
            // Exact equality is a shortcut; otherwise matching is left to the expanded-pattern
            // helper, with this point's pattern first and the given interaction second.
            if (interaction == this.InteractionType)
                return true;

            return InteractionSH.DoesExpandedInteractionMatch(this.InteractionType, interaction);
        }

        internal abstract void SetSpecificValuesFromStrings(List<string> parameters);

        public override string ToString()
        {
            // Produces the leading tab-separated fields, InteractionType followed by the range's
            // own text; derived ToString overrides append theirs after another tab.
            return this.InteractionType + "\t" + this.Input.ToString();
        }
    }
}
