/*
 * Controls power feedback loops over HTTP. A single GET returns the last state of all feedbacks.
 * Every PUT picks one feedback through the id query parameter and reads any extra argument from
 * the request body. To lock a feedback, a client either calls LockToCurrent, or calls
 * CurrentAsSetpoint or Setpoint and then IsFeedbackEnabled with true.
 */
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Mint.Services
{
    [ServiceContract]
    public interface IPowerFeedbacksService
    {
        [OperationContract]
        [WebGet(UriTemplate = "/State")]
        [Description("Get last state for all available power feedbacks")]
        PowerFeedbacksData GetState();

        [OperationContract]
        [WebInvoke(UriTemplate = "/CurrentAsSetpoint?id={index}", Method = "PUT")]
        [Description("Try to set currently measured value as setpoint")]
        void CurrentAsSetpoint(int index);

        /// <summary>
        /// The measuring procedure for an index is ended by calling StopMeasuringPIDParams with the
        /// same index.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/StartMeasuringParams?id={index}", Method = "PUT")]
        [Description("Moves motor and monitors power to calculate PID and other params.")]
        void StartMeasuringPIDParams(int index);

        [OperationContract]
        [WebInvoke(UriTemplate = "/StopMeasuringParams?id={index}", Method = "PUT")]
        [Description("Stops params measuring procedure")]
        void StopMeasuringPIDParams(int index);

        [OperationContract]
        [WebInvoke(UriTemplate = "/LockToCurrent?id={index}", Method = "PUT")]
        [Description("Try to set currently measured value as setpoint and then enable feedback")]
        void LockToCurrent(int index);

        /// <summary>
        /// The setpoint is in mW and is read from the request body; enabling the feedback is a
        /// separate call.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/Setpoint?id={index}", Method = "PUT")]
        [Description("Set new explicit setpoint in mW.")]
        void Setpoint(int index, double value);

        [OperationContract]
        [WebInvoke(UriTemplate = "/IsFeedbackEnabled?id={index}", Method = "PUT")]
        [Description("Enable/disable feedback with current setpoint value.")]
        void IsFeedbackEnabled(int index, bool isEnabled);
    }
}
