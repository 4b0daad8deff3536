using System.ServiceModel;

namespace Mint.Services
{
    /// <summary>
    /// The authentication and access control as hosted under PublicAPI: the same operations as
    /// IAuthenticationService.
    /// </summary>
    [ServiceContract]
    public interface IPublicAPIAuthenticationService : IAuthenticationService
    {
    }
}
