/*
 * Describes a motor's neutral position for interactions of a given type, either as a numeric
 * Position or through a named position, with change notification on each property.
 */
using System;

namespace Mint.OpticalSystem
{
    public class NeutralPosition : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        // properties

        int motorIndex;

        public int MotorIndex
        {
            get { return motorIndex; }
            set
            {
                if (motorIndex == value) return;
                motorIndex = value;
                OnPropertyChanged();
            }
        }

        string motorTitle = "";

        public string MotorTitle
        {
            get { return motorTitle; }
            set
            {
                if (String.Equals(motorTitle, value, StringComparison.Ordinal)) return;
                motorTitle = value;
                OnPropertyChanged();
            }
        }

        double position;

        public double Position
        {
            get { return position; }
            set
            {
                if (position == value) return;
                position = value;
                OnPropertyChanged();
            }
        }

        string namedPosition = "";

        public string NamedPosition
        {
            get { return namedPosition; }
            set
            {
                if (String.Equals(namedPosition, value, StringComparison.Ordinal)) return;
                namedPosition = value;
                // UseNamedPositionToResolveValue is derived from NamedPosition, so its change is
                // announced here too.
                OnPropertyChanged(nameof(UseNamedPositionToResolveValue));
                OnPropertyChanged();
            }
        }

        public bool UseNamedPositionToResolveValue
        {
            // Null, empty or whitespace-only text gives false.
            get { return !String.IsNullOrWhiteSpace(NamedPosition); }
        }

        /// <summary>
        /// Starts as "*" and is passed to the matcher like any other stored value.
        /// </summary>
        string interactionType = "*";

        public string InteractionType
        {
            get { return interactionType; }
            set
            {
                if (String.Equals(interactionType, value, StringComparison.Ordinal)) return;
                interactionType = value;
                OnPropertyChanged();
            }
        }

        public bool DoesInteractionMatch(string interaction)
        {
            // An exact, case-sensitive match returns at once. Otherwise
            // InteractionSH.DoesExpandedInteractionMatch decides, with the stored InteractionType
            // as its first argument and the tested type as its second.
            if (interaction == InteractionType) return true;
            return InteractionSH.DoesExpandedInteractionMatch(InteractionType, interaction);
        }
    }
}
