/*
 * Declares the WCF REST contract for the shutter and interlock unit. It covers reads of shutter
 * and interlock state, plain open and close commands, and key-based holds. When safety rules
 * forbid an open, the call still answers 200 and drops the command, so a client confirms the
 * outcome by reading /IsShutterOpen or /State rather than trusting the status code. A
 * close-until-notice key blocks opening for five seconds. Shared keys per shutter are OR'ed to
 * keep it open and each one clears after five seconds. Laser output control can wrap each shutter
 * change.
 */
using System;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;
using Mint.Abstractions;

namespace Mint.Services
{
    using Abstractions;

    [ServiceContract]
    public interface IShutterInterlockService
    {
        [OperationContract]
        [System.ComponentModel.Description("Returns true if shutter is open and false otherwise.")]

        [WebGet(UriTemplate = "/IsShutterOpen")]
        bool GetIsShutterOpen();

        [OperationContract]
        [System.ComponentModel.Description("Get state of shutter & interlock unit.")]
        [WebGet(UriTemplate = "/State")]
        ShutterInterlockState GetState();

        [OperationContract]
        [System.ComponentModel.Description("Returns true if interlock is open and false otherwise.")]
        [WebGet(UriTemplate = "/IsInterlockOpen")]
        bool GetIsInterlockopen();

        /// <summary>
        /// The bool comes from the PUT body. True behaves like /OpenShutter and false like
        /// /CloseShutter, and an open is subject to the same safety refusal.
        /// </summary>
        [OperationContract]
        [System.ComponentModel.Description("Opens shutter if parameter is True, closes if false. If shutter can't be opened for safety reasons method returns HTTP code 200 (OK) and ignores command.")]

        [WebInvoke(UriTemplate = "/OpenCloseShutter", Method = "PUT")]
        void SetOpenCloseShutter(bool open);

        [OperationContract]
        [System.ComponentModel.Description("Opens shutter. If shutter can't be opened for safety reasons method returns HTTP code 200 (OK) and ignores command.")]

        [WebInvoke(UriTemplate = "/OpenShutter", Method = "PUT")]
        void SetShutterOpen();

        [OperationContract]
        [System.ComponentModel.Description("Closes shutter.")]

        [WebInvoke(UriTemplate = "/CloseShutter", Method = "PUT")]
        void SetShutterClose();

        /// <summary>
        /// The key names the hold, so /EndCloseShutterUntilNotice with the same string can lift it
        /// before the five seconds pass.
        /// </summary>
        [OperationContract]
        [System.ComponentModel.Description("Closes shutter and does not let anybody to open it for  five seconds. If you need to enable shutter opening earlier, call StartCloseShutterUntilNotice with the same key")]
        [WebInvoke(UriTemplate = "/StartCloseShutterUntilNotice", Method = "PUT")]
        void StartCloseShutterUntilNotice(string key);

        [OperationContract]
        [System.ComponentModel.Description("Removes key used to keep shutter closed.")]
        [WebInvoke(UriTemplate = "/EndCloseShutterUntilNotice", Method = "PUT")]
        void EndCloseShutterUntilNotice(string key);

        /// <summary>
        /// The target body carries the shutter index and the wanted state. Valid indexes are those
        /// listed in the ShutterInterlockState returned by /State.
        /// </summary>
        [OperationContract]
        [System.ComponentModel.Description("If shutter can't be opened for safety reasons method returns HTTP code 200 (OK) and ignores command. For available shutter indexes see /ShutterInterlockState")]

        [WebInvoke(UriTemplate = "/OpenCloseIndexedShutter", Method = "PUT")]
        void SetOpenCloseIndexedShutter(IndexedShutterMinimalState target);

        /// <summary>
        /// For example, with keys A and B set on one shutter, clearing A leaves it open through B.
        /// The shutter closes only when no key remains or a closing condition becomes active.
        /// </summary>
        [OperationContract]
        [System.ComponentModel.Description("Sets supplied key for specified shutter. Key will be cleared in five seconds. Shutter will be open as long as at least one key is active (OR config) and no closing conditions are active.")]

        [WebInvoke(UriTemplate = "/SetSharedShutterKey", Method = "PUT")]
        void SetSharedShutterKey(SharedShutterControlData target);

        [OperationContract]
        [System.ComponentModel.Description("Clears supplied key for specified shutter immediatelly. Shutter will be open as long as at least one key is active (OR config) and no closing conditions are active.")]

        [WebInvoke(UriTemplate = "/ClearSharedShutterKey", Method = "PUT")]
        void ClearSharedShutterKey(SharedShutterControlData target);

        /// <summary>
        /// When true, each shutter change is wrapped: laser output is turned off first and enabled
        /// again afterwards. This applies only once laser control is configured, which
        /// /OutputControlWithLaserState reports.
        /// </summary>
        [OperationContract]
        [System.ComponentModel.Description("If set to true will try to close laser output before opening/closing shutter. Output will be enabled after shutter state change. Laser control has to be configured (see /OutputControlWithLaserState).")]

        [WebInvoke(UriTemplate = "/CloseLaserOutputBeforeChangingShutter", Method = "PUT")]
        void CloseLaserOutputBeforeChangingShutter(bool value);


        [OperationContract]
        [System.ComponentModel.Description("Get configuration and state of shutter control by lasers output control (i.e. pulse picker).")]
        [WebGet(UriTemplate = "/OutputControlWithLaserState")]
        ShutterWithLaserOutputState GetOutputControlWithLaserState();
    }
}
