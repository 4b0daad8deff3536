using System.ServiceModel;

namespace Mint.Services
{
    /// <summary>
    /// The optical configuration sets: the same operations as IConfigurationSystemService.
    /// </summary>
    [ServiceContract]
    public interface IOpticalConfigurationSystemService : IConfigurationSystemService
    {
    }
}
