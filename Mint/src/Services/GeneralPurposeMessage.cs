using System.Runtime.Serialization;

namespace Mint.Services
{
    /// <summary>
    /// A message for the user, such as a power feedback being switched off; GeneralFailure extends it.
    /// </summary>
    [DataContract]
    public class GeneralPurposeMessage
    {
        public GeneralPurposeMessage()
        {
        }

        public GeneralPurposeMessage(string description)
        {
            Description = description;
        }

        [DataMember]
        public string Description { get; set; }
    }
}
