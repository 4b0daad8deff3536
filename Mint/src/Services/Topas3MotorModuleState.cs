/*
 * Carries the state of one Topas3 motor driver module as a WCF data contract, so every property is
 * serialized. It holds which motor it is (index, title, board address), its load byte, the state
 * of each of its two phases, the undervoltage and overcurrent flags, and its temperature.
 */
using Mint.Hardware;
using System.Runtime.Serialization;

namespace Mint.Services
{
    /// <summary>
    /// State of one Topas3 motor driver module, as decoded from the board's datagram.
    /// </summary>
    [DataContract]
    public class Topas3MotorModuleState
    {
        [DataMember]
        public int Index { get; set; }
        [DataMember]
        public string Title { get; set; }
        [DataMember]
        public MotorAddress Address { get; set; }
        [DataMember]
        public byte Load { get; set; }
        [DataMember]
        public Topas3MotorModuleStatePhase PhaseA { get; set; }
        [DataMember]
        public Topas3MotorModuleStatePhase PhaseB { get; set; }
        [DataMember]
        public bool IsUndervoltage { get; set; }
        [DataMember]
        public bool IsOverCurrent { get; set; }
        [DataMember]
        public Topas3MotorModuleStateTemperature Temperature { get; set; }
    }
}
