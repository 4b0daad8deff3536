using System.Runtime.Serialization;
using Mint.Sensing;

namespace Mint.Services
{
    /// <summary>
    /// Except ActualStatus, all members are bool, int or double, so any missing from a message read
    /// as false or 0 rather than null.
    /// </summary>
    [DataContract]
    public class FullLaserState
    {
        #region Properties

        /// <summary>
        /// Is laser itself enabled
        /// </summary>
        [DataMember]
        public bool IsOutputEnabled { get; set; }

        /// <summary>
        /// Current division of pulse picker
        /// </summary>
        [DataMember]
        public int PulsePickerDivider { get; set; }
        /// <summary>
        /// Current attenuator percentage
        /// </summary>
        [DataMember]
        public double AttenuatorPercentage { get; set; }
        /// <summary>
        /// Current seed power current in W, if applicable
        /// </summary>
        [DataMember]
        public double Power { get; set; }
        /// <summary>
        /// Repetition rate in khz
        /// </summary>
        [DataMember]
        public double RepetitionRate { get; set; }
        /// <summary>
        /// Pulse energy, in millijoules
        /// </summary>
        [DataMember]
        public double PulseEnergy { get; set; }

        /// <summary>
        /// Specifies if it is connected, or not
        /// </summary>
        [DataMember]
        public bool IsConnected { get; set; }
        /// <summary>
        /// Current laser status
        /// </summary>
        [DataMember]
        public BasicLaserInterface.LaserStatus ActualStatus { get; set; }
        [DataMember]
        public int SelectedPresetIndex { get; set; }

        #endregion
    }
}
