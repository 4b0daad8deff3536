/*
 * Exposes a motor mover tool over HTTP: clients read its running state at /State, and read or
 * replace its whole MoveMotorsConfiguration at /Config, where GET and PUT share the path and the
 * PUT body carries the configuration.
 */
using Mint.Tools.MoveMotorSometimes;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Mint.Services
{
    [ServiceContract]
    public interface IMoveMotorSometimesService
    {
        [OperationContract]
        [WebGet(UriTemplate = "/State")]
        [Description("Returns current state of motor mover")]
        MotorMoversStatus GetStatus();

        [OperationContract]
        [WebGet(UriTemplate = "/Config")]
        [Description("Return current configuration of motor mover")]
        MoveMotorsConfiguration GetConfiguration();

        [OperationContract]
        [WebInvoke(UriTemplate = "/Config", Method = "PUT")]
        [Description("Sets configuration of motor mover")]
        void SetConfiguration(MoveMotorsConfiguration value);
    }
}
