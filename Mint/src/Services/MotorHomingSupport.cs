/*
 * Data contracts that report outcomes: a motor homing result, and GeneralFailure, a
 * GeneralPurposeMessage with a flag recommending a hardware reset.
 */
using System.Runtime.Serialization;
using Mint.Abstractions.Generic;
using Mint.Services;
using PostSharp.Patterns.Diagnostics;

namespace Mint.Services
{
    /// <summary>
    /// Result of motor homing procedure
    /// </summary>
    [DataContract]
    public class MotorHomingProcedureResult
    {
        [DataMember]
        public bool IsSuccessful { get; set; }

        /// <summary>
        /// Deserialization does not run this initializer, so it may arrive null.
        /// </summary>
        [DataMember]
        public string FailureDescription { get; set; } = "";

        [DataMember]
        public int LatchedPositionDifference { get; set; }
    }

    [DataContract]
    public class GeneralFailure : GeneralPurposeMessage
    {
        public GeneralFailure(string description) : base(description)
        {

        }

        public GeneralFailure()
        {
        }

        [DataMember]
        public bool HardwareResetRecommended { get; set; }
    }
}
