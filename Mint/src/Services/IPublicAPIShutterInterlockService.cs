using System.ServiceModel;

namespace Mint.Services
{
    /// <summary>
    /// The shutter and interlock control as hosted under PublicAPI: the same operations as
    /// IShutterInterlockService.
    /// </summary>
    [ServiceContract]
    public interface IPublicAPIShutterInterlockService : IShutterInterlockService
    {
    }
}
