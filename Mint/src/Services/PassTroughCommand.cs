using System.Runtime.Serialization;

namespace Mint.Services
{
    /// <summary>
    /// A raw command passed through to the motor board named by Target.
    /// </summary>
    [DataContract]
    public class PassTroughCommand
    {
        [DataMember]
        public string Command { get; set; }
        [DataMember]
        public string Target { get; set; }
    }

    /// <summary>
    /// Reply text, plus whether the named target was found.
    /// </summary>
    [DataContract]
    public class PassTroughCommandReponse
    {
        [DataMember]
        public string Reponse { get; set; }
        [DataMember]
        public bool TargetFound { get; set; }
    }
}
