using System.Runtime.Serialization;

namespace Mint.Configuration
{
    /// <summary>
    /// One motor board of Motors.json; motors name it by Index.
    /// </summary>
    [DataContract]
    public class MotorBoardConfiguration
    {
        [DataMember]
        public int Index { get; set; }

        /// <summary>
        /// Where the board is reached (IP address, name or port); its meaning depends on the hardware type.
        /// </summary>
        [DataMember]
        public string Address { get; set; } = "";

        /// <summary>
        /// When true, the board sets the step division of its motors.
        /// </summary>
        [DataMember]
        public bool OverrideMotorsStepDivision { get; set; }

        /// <summary>
        /// Serial number of a Topas3 board reached over direct USB.
        /// </summary>
        [DataMember]
        public string Topas3Address { get; set; } = "";
    }
}
