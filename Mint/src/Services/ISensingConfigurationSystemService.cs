using System.ServiceModel;

namespace Mint.Services
{
    /// <summary>
    /// The sensing configuration sets: the same operations as IConfigurationSystemService.
    /// </summary>
    [ServiceContract]
    public interface ISensingConfigurationSystemService : IConfigurationSystemService
    {
    }
}
