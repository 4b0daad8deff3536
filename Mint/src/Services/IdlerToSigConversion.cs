using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Mint.Services
{
    /// <summary>
    /// Member initializers do not run on deserialization, so a message without Wavelengths leaves
    /// it null.
    /// </summary>
    [DataContract]
    public class IdlerToSigConversion
    {
        /// <summary>
        /// Interaction name
        /// </summary>
        [DataMember]
        public string SourceInteraction { get; set; }

        /// <summary>
        /// Wavelengths for interaction
        /// </summary>
        [DataMember]
        public List<double> Wavelengths { get; set; } = new List<double>();
    }
}
