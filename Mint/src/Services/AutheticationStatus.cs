using System.Runtime.Serialization;

namespace Mint.Services
{
    /// <summary>
    /// Progress of the authentication by interlock presses, and whether the caller has access.
    /// </summary>
    [DataContract]
    public class AutheticationStatus
    {
        [DataMember]
        public bool IsAuthenticationInProgress { get; set; }
        [DataMember]
        public double AuthenticationProgressPercent { get; set; }
        [DataMember]
        public bool CallerHasAccess { get; set; }
        [DataMember]
        public bool AuthenticationHardwareFailure { get; set; }
    }
}
