/*
 * Offers one read-only GET that returns the last measured values of all integrated power meters in
 * a single PowerMetersData.
 */
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Mint.Services
{
    [ServiceContract]
    public interface IPowerMetersService
    {
        [OperationContract]
        [WebGet(UriTemplate = "/State")]
        [Description("Get last measured values for all integrated power meters")]
        PowerMetersData GetState();
    }
}
