/*
 * Pairs an old name with a new name, both serialized as data contract members.
 */
using System.Runtime.Serialization;

namespace Mint.Services
{
    [DataContract]
    public class OldNameNewName
    {
        [DataMember]
        public string OldName { get; set; }
        [DataMember]
        public string NewName { get; set; }
    }
}
