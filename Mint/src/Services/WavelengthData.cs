/*
 * Holds the wavelength request data that the presets and services pass around. The base type holds
 * a wavelength and three flags, and each setter raises PropertyChanged only when the value really
 * changes. Subclasses add either one interaction with a priority list or a list of interactions,
 * and they raise their own notifications through the protected RaisePropertyChanged. A plain class
 * that pairs a preset GUID with a name sits at the end.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ComponentModel;
using Mint.OpticalSystem;

namespace Mint.Services
{
    [DataContract]
    public class WavelengthData : INotifyPropertyChanged
    {
        [DataMember]
        public double Wavelength
        {
            get { return wavelength; }
            set
            {
                // The double comparison is exact, so NaN never equals itself and assigning NaN
                // always raises the event.
                if (wavelength == value)
                    return;
                wavelength = value;
                RaisePropertyChanged(nameof(Wavelength));
            }
        }
        private double wavelength;
        public WavelengthData()
        {
        }
        public WavelengthData(double wavelength)
        {
            // This goes through the setter, but no handler can be attached yet, so no event is
            // raised.
            Wavelength = wavelength;
        }

        [DataMember]
        public bool SetForBackground
        {
            get { return setForBackground; }
            set
            {
                if (setForBackground == value)
                    return;
                setForBackground = value;
                RaisePropertyChanged(nameof(SetForBackground));
            }
        }
        private bool setForBackground;
        [DataMember]
        public bool IgnoreSeparation
        {
            get { return ignoreSeparation; }
            set
            {
                if (ignoreSeparation == value)
                    return;
                ignoreSeparation = value;
                RaisePropertyChanged(nameof(IgnoreSeparation));
            }
        }
        private bool ignoreSeparation;
        [DataMember]
        public bool DontTouchShutterOnInteractionChange
        {
            get { return dontTouchShutterOnInteractionChange; }
            set
            {
                if (dontTouchShutterOnInteractionChange == value)
                    return;
                dontTouchShutterOnInteractionChange = value;
                RaisePropertyChanged(nameof(DontTouchShutterOnInteractionChange));
            }
        }
        private bool dontTouchShutterOnInteractionChange;
        public override string ToString()
        {
            // The number is formatted with the current culture, so the decimal separator may be a
            // comma.
            return Wavelength.ToString();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            // With no subscribers the event is null and nothing is invoked.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
    [DataContract]
    public class WavelengthDataSingleInteraction : WavelengthData, INotifyPropertyChanged
    {
        [DataMember]
        public List<InteractionPriority> Priorities
        {
            get { return priorities; }
            private set
            {
                // The static Equals compares the lists by reference, so only the same list
                // instance is skipped.
                if (Equals(Priorities, value))
                    return;
                priorities = value;
                RaisePropertyChanged(nameof(Priorities));
            }
        }
        private List<InteractionPriority> priorities = new List<InteractionPriority>();


        public bool IsInteractionsSpecified
        {
            // False for null, empty or whitespace text and for the InteractionSH.Star value; any
            // other text counts as specified.
            get { return Interaction != InteractionSH.Star && !string.IsNullOrWhiteSpace(Interaction); }
        }
        [DataMember]
        public string Interaction
        {
            get { return interaction; }
            set
            {
                if (string.Equals(interaction, value, StringComparison.Ordinal))
                    return;
                interaction = value;
                // The derived IsInteractionsSpecified notification is raised before Interaction
                // itself.
                RaisePropertyChanged(nameof(IsInteractionsSpecified));
                RaisePropertyChanged(nameof(Interaction));
            }
        }
        private string interaction;

        public WavelengthDataSingleInteraction(double wavelength, string interaction)
            : base(wavelength)
        {
            Interaction = interaction;
        }
        public WavelengthDataSingleInteraction()
        { }

        public double WavenumberCm1
        {
            // Treats the wavelength as nanometres converted to cm⁻¹, so 800 gives 12500. A
            // wavelength of 0 gives positive infinity through double division.
            get { return 1e7 / Wavelength; }
        }
    }

    [DataContract]
    public class WavelengthDataMultipleInteractions : WavelengthData, INotifyPropertyChanged
    {
        public WavelengthDataMultipleInteractions(double wavelength, List<InteractionPriority> interactions)
            : base(wavelength)
        {
            // The caller's list is stored as it is, and passing null replaces the default empty
            // list with null.
            Interactions = interactions;
        }
        public WavelengthDataMultipleInteractions()
        { }
        [DataMember]
        public List<InteractionPriority> Interactions
        {
            get { return interactions; }
            private set
            {
                if (Equals(Interactions, value))
                    return;
                interactions = value;
                RaisePropertyChanged(nameof(Interactions));
            }
        }
        private List<InteractionPriority> interactions = new List<InteractionPriority>();
    }
    /// <summary>
    /// Has neither change notification nor data contract attributes, unlike the other types here.
    /// </summary>
    public class PresetNameData
    {
        public string GUID { get; set; }
        public string Name { get; set; }
    }
}
