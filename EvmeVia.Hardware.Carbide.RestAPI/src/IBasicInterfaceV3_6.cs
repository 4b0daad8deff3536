/*
 * WCF REST contract for the basic endpoint, relative to the versioned base URI. Status is read
 * with one GET. Commands are POSTs without a body, and settings are PUTs carrying a single value
 * to a Basic sub-path. Applying a preset takes two calls: set the index, then POST
 * ApplySelectedPreset.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using EvmeVia.Hardware.Carbide.RestAPI;

 //! Contains Carbide Rest API implementation
namespace EvmeVia.Hardware.Carbide.RestAPI
{
    [ServiceContract]
    public interface IBasicInterfaceV3_6
    {
        [OperationContract]
        [WebGet(UriTemplate = "Basic")]
        BasicData GetBasicData();

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "Basic/GoToStandby")]
        void GoToStandby();

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "Basic/EnableOutput")]
        void EnableOutput();

        /// <summary>
        /// The method is named DisableOutput but targets the Basic/CloseOutput path.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "Basic/CloseOutput")]
        void DisableOutput();

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "Basic/SelectedPresetIndex")]
        void SetSelectedPresetIndex(int index);

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "Basic/TargetPPDivider")]
        void SetPPDivider(int divider);

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "Basic/TargetAttenuatorPercentage")]
        void SetAttenuator(double percent);

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "Basic/TargetPulseDuration")]
        void SetCompressorDuration(double durationFs);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "Basic/ApplySelectedPreset")]
        void ApplySelectedPreset();
    }
}
