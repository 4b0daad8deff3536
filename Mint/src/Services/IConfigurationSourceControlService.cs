/*
 * WCF web contract for versioning the device configuration as commits. It creates a restore point,
 * restores some or all files to a commit and browses history. It also fetches a commit zip or a
 * single file as a stream and compares commits with each other or with the current state.
 * Restoring reloads the server.
 */
using System.ComponentModel;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Mint.Services {
    [ServiceContract()]
    public interface IConfigurationSourceControlService {
        /// <summary>
        /// PUT with the commit message in the body; the result comes back as a string.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/CreateConfigurationRestorePoint", Method = "PUT")]
        [Description("Creates restore point for complete current configuration of device. If there are no changes empty commit won't be made.")]
        string CreateConfigurationRestorePoint(string commitMessage);

        [OperationContract]
        [WebInvoke(UriTemplate = "/RestoreConfigurationToCommit", Method = "PUT")]
        [Description("Rstores whole configuration or some of the files to previous commit. Non-restored files are kept from current configuration. This method causes server to reload.")]
        void RestoreConfigurationToCommit(ConfigurationRestoreSettings commitMessage);

        /// <summary>
        /// Both zip getters are Obsolete; this one is a POST with the commit in the body, the next
        /// takes it from the URL path.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/GetFullServerConfigurationAsZip")]
        [System.Obsolete]
        Stream GetFullServerConfigurationAsZip(string commitSha);

        [OperationContract]
        [WebGet(UriTemplate = "/GetFullServerConfigurationAsZip/{commitSha}")]
        [System.Obsolete]
        Stream GetFullServerConfigurationAsZip2(string commitSha);

        /// <summary>
        /// POST by default, with the file identifier read from the request body.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/GetSingeFile")]
        Stream GetSingleFile(ConfSourceControlFileID id);
    
        [OperationContract]
        [WebGet(UriTemplate = "/GetAllCommitsHistory")]
        ConfSourceControlHistory GetAllCommitsHistory();
    
        [OperationContract]
        [WebGet(UriTemplate = "/GetFullCommitInfo/{commitSha}")]
        ConfSourceControlCommitFullInfo GetFullCommitInfo(string commitSha);

        /// <summary>
        /// The template binds BaseCommitSha and BCommitSha from the A= and B= parts of the path.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/CompareTwoCommits/A={BaseCommitSha}&B={BCommitSha}")]
        ConfSourceControlCommitFullInfo CompareTwoCommits(string BaseCommitSha, string BCommitSha);

        [OperationContract]
        [WebGet(UriTemplate = "/CompareCommitToCurrentState/{commitSha}")]
        ConfSourceControlCommitFullInfo CompareCommitToCurrentState(string commitSha);
    }
}
