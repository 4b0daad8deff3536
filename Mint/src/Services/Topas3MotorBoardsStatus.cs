using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Mint.Services
{
    /// <summary>
    /// Driver module states of all motors; empty when the hardware is not Topas3.
    /// </summary>
    [DataContract]
    public class Topas3MotorBoardsStatus
    {
        [DataMember]
        public bool IsHardwareTopas3 { get; set; }
        [DataMember]
        public List<Topas3MotorModuleState> Motors { get; set; } = new List<Topas3MotorModuleState>();
    }
}
