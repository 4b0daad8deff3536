using System.IO;
using System.Runtime.Serialization;
using Mint.Sensing;
using Mint.Services;

namespace Mint.Services
{
    [DataContract]
    public class ConfSourceControlFileID
    {
        /// <summary>
        /// Name of file to retrieve (delete C:/DeviceConfiguration)
        /// </summary>
        [DataMember]
        public string File { get; set; } = "Unset";

        /// <summary>
        /// Sha of commit to restore from
        /// </summary>
        [DataMember]
        public string CommitSha { get; set; } = "Unset";

        /// <summary>
        /// The parameterless constructor leaves both members as "Unset". This one takes file and
        /// commit as given, with no checks.
        /// </summary>
        public ConfSourceControlFileID(string file, string commitSha)
        {
            File = file;
            CommitSha = commitSha;
        }

        public ConfSourceControlFileID()
        {

        }
    }
}
