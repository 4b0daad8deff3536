using System.Runtime.Serialization;

namespace Mint.Services
{
    /// <summary>
    /// One entry of the access list: an IP address or a PC name.
    /// </summary>
    [DataContract]
    public class AuthenticatedUser
    {
        [DataMember]
        public string IPAddress { get; set; }
        [DataMember]
        public string PCName { get; set; }
    }
}
