using System.ServiceModel;

namespace Mint.Services
{
    /// <summary>
    /// The output presets as hosted under PublicAPI: the same operations as
    /// IPresetsService.
    /// </summary>
    [ServiceContract]
    public interface IPublicAPIPresetsService : IPresetsService
    {
    }
}
