using System.ServiceModel;

namespace Mint.Services
{
    /// <summary>
    /// The smooth wavelength scan as hosted under PublicAPI: the same operations as
    /// ISmoothWavelengthSetterService.
    /// </summary>
    [ServiceContract]
    public interface IPublicAPISmoothWavelengthSetterService : ISmoothWavelengthSetterService
    {
    }
}
