/*
 * Defines the WCF REST contract for laser control: reading presets and state, running a preset,
 * standby, enabling or disabling output, adjusting the pulse picker divider and attenuator, and
 * discovering laser connections and choosing the active one. IExternalNetworkServicesInputs
 * exposes an implementation as its LaserService property. No operation puts a parameter in its
 * UriTemplate, so WCF reads each scalar or object argument from the request body.
 */
using BasicLaserInterface;
using Mint.Laser;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Mint.Services
{
    [ServiceContract]
    public interface ILaserService
    {
        [OperationContract]
        [WebGet(UriTemplate = "/Presets")]
        [Description("Gets laser presets.")]
        List<GeneralPreset> GetPresets();

        [OperationContract]
        [WebGet(UriTemplate = "/State")]
        [Description("Gets laser state.")]
        FullLaserState GetStatus();

        [OperationContract]
        [WebInvoke(UriTemplate = "/ExecutePreset", Method = "POST")]
        [Description("Trigger laser preset execution sequence")]
        void ExecutePreset(int index);

        [OperationContract]
        [WebInvoke(UriTemplate = "/Standby", Method = "POST")]
        [Description("Put laser into standby state")]
        void GoToStandby();

        [OperationContract]
        [WebInvoke(UriTemplate = "/EnableOutput", Method = "POST")]
        [Description("Enable output (i.e. open shutter and/or pulse picker depending on prefered method)")]
        void EnableOutput();

        [OperationContract]
        [WebInvoke(UriTemplate = "/DisableOutput", Method = "POST")]
        [Description("Disable output (i.e. clsoe shutter and/or pulse picker depending on prefered method)")]
        void DisableOutput();

        /// <summary>
        /// The divider is an int read from the PUT body, and the contract itself places no bound on
        /// it.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/PulsePickerDivider", Method = "PUT")]
        [Description("Set pulse picker divider")]
        void SetPulsePickerDivider(int value);

        /// <summary>
        /// The percentage is a double, so fractional values such as 12.5 pass through; the contract
        /// sets no range on it.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/AttenuatorPercentage", Method = "PUT")]
        [Description("Set attenuator percentage")]
        void SetAttenuatorPercentage(double value);

        /// <summary>
        /// Discovery returns LaserControlConfiguration entries, which is the same type that
        /// SetActiveLaserConfiguration accepts, so a found entry can be sent back to select it.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/FindLasersByIP", Method = "PUT")]
        [Description("Find possible laser connections on IP")]
        List<LaserControlConfiguration> GetLasersByIP(string customIP);


        [OperationContract]
        [WebGet(UriTemplate = "/FindDefaultLasers")]
        [Description("Get default laser configurations")]
        List<LaserControlConfiguration> GetDefaultLasers();

        [OperationContract]
        [WebInvoke(UriTemplate = "/SetupLaser", Method = "PUT")]
        [Description("Set laser configuration")]
        void SetActiveLaserConfiguration(LaserControlConfiguration laser);

    }
}
