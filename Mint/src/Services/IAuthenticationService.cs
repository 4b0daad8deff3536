/*
 * WCF web contract for granting a client access through repeated presses of the interlock button.
 * Authentication can start for the caller, an explicit IP or an explicit PC name. Clients then
 * poll its status and can check access or list authorized users.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Mint.Services {
    [ServiceContract()]
    public interface IAuthenticationService {
        

        /// <summary>
        /// Parameterless GET that reports on the calling client itself.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/CallerHasAccess")]
        [Description(
            "Returns true if caller can access all services. If he does not, call /StartAuthenticationByInterlock and repeatedly press interlock to grant access.")]
        bool GetCallerHasAccess();

        [OperationContract]
        [WebGet(UriTemplate = "/UsersWithAccessRights")]
        [Description("Returns list of user with access rights.")]
        List<AuthenticatedUser> GetUsersWithAccessRights();

        /// <summary>
        /// WebInvoke without a Method defaults to POST, and with no template parameter the string
        /// argument is read from the request body; the same holds for the PC name variant.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/StartAuthenticationByInterlockExplicitIP")]
        [Description("Start authentication for specific IP address. User has to repeatedly press interlock button to authenticate device.")]
        void StartAuthenticationByInterlockWithIP(string ip);

        [OperationContract]
        [WebInvoke(UriTemplate = "/StartAuthenticationByInterlockExplicitPCName")]
        [Description("Start authentication for specific PC name. User has to repeatedly press interlock button to authenticate device.")]
        void StartAuthenticationByInterlockWithPCName(string PCName);

        [OperationContract]
        [WebInvoke(UriTemplate = "/StartAuthenticationByInterlock")]
        [Description("Start authentication. User has to repeatedly press interlock button to authenticate device. PC name will be used to identify user with fallback to IP address.")]
        void StartAuthenticationByInterlock();

        /// <summary>
        /// Poll this after any start call to follow progress.
        /// </summary>
        [OperationContract]
        [Description("Get status of authentication currently in progress.")]
        [WebGet(UriTemplate = "/AuthenticationStatus")]
        AutheticationStatus GetAuthenticationStatus();
    }
}
