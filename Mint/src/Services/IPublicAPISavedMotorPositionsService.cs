using System.ServiceModel;

namespace Mint.Services
{
    /// <summary>
    /// The saved motor positions as hosted under PublicAPI: the same operations as
    /// ISavedMotorPositionsService.
    /// </summary>
    [ServiceContract]
    public interface IPublicAPISavedMotorPositionsService : ISavedMotorPositionsService
    {
    }
}
