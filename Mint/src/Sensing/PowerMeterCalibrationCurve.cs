using System.ComponentModel;
using System.Runtime.Serialization;
using Mint.OpticalSystem;
using Newtonsoft.Json;

namespace Mint.Sensing
{
    /// <summary>
    /// Calibration curve for one interaction, or for all interactions when TargetInteraction is a
    /// star.
    /// </summary>
    [DataContract]
    public class PowerMeterCalibrationCurve : CalibrationPositionCurveBase<CurvePoint>, INotifyPropertyChanged
    {
        /// <summary>
        /// Current interaction mapped onto this sensor. Can be a star for all interactions
        /// </summary>
        [DataMember]
        public string TargetInteraction { get; set; } = "";

        /// <summary>
        /// Display text only, never written to JSON. A blank or star TargetInteraction both show as
        /// "For all interactions"; any other value is shown unchanged.
        /// </summary>
        [JsonIgnore]
        public string TargetInteractionOfDefault
        {
            get { return !string.IsNullOrWhiteSpace(TargetInteraction) && !InteractionSH.IsInteractionStar(TargetInteraction) ? TargetInteraction : "For all interactions";  }
        } 
    }

    
}
