/*
 * Defines the WCF REST contract for device-wide information and administration: identity and
 * uptime queries, failure and message logs, configuration export, hardware configuration upload
 * and download, device naming, and process exit or restart. Read-only queries use WebGet, while
 * calls that change state use WebInvoke with PUT or POST. Operations that return Stream send back
 * raw response bytes, and this is how zipped folders and configuration files leave the server. The
 * configuration folder can be exported in one call, or through a start, poll and fetch sequence
 * keyed by a string identifier.
 */
using Mint.Configuration;
using Mint.ConfSourceControl;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.Remoting.Messaging;
using System.ServiceModel;
using System.ServiceModel.Web;
using Serilog;
using static Mint.Services.IGeneralInformationService;

namespace Mint.Services
{
    [ServiceContract]
    public interface IGeneralInformationService
    {

        [OperationContract]
        [WebGet(UriTemplate = "/GeneralInformation")]
        [Description("Gets all general information about this device.")]
        GeneralInformationData GetGeneralInformation();

        /// <summary>
        /// Single-request variant of the export: the zip arrives as the response body of this GET,
        /// and no identifier is involved.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/WholeConfigurationAsZip")]
        [Description("Get whole Topas4Server configuration folder zipped up.")]
        Stream GetFullServerConfigurationAsZip();

        /// <summary>
        /// The {preparationIdentifier} path segment binds to the parameter, so the identifier
        /// travels in the URL path rather than the body.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/EndGetFullServerConfigurationAsZip/{preparationIdentifier}")]
        Stream EndGetFullServerConfigurationAsZip(string preparationIdentifier);

        /// <summary>
        /// A POST with no parameters. The string it returns is the identifier that
        /// IsReadyFullServerConfigurationAsZip and EndGetFullServerConfigurationAsZip take in their
        /// paths, so a client starts here, polls readiness with that string, and then fetches the
        /// stream.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/StartGetFullServerConfigurationAsZip", Method = "POST" )]
        string StartGetFullServerConfigurationAsZip();

        [OperationContract]
        [WebGet(UriTemplate = "/IsReadyGetFullServerConfigurationAsZip/{preparationIdentifier}")]
        bool IsReadyFullServerConfigurationAsZip(string preparationIdentifier);

        /// <summary>
        /// The PassTroughCommand is deserialized from the POST body, and the response object is
        /// serialized back as the reply.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/MotorBoardPassTrough", Method = "POST")]
        [Description("Internal use only")]
        PassTroughCommandReponse MotorBoardPassTrough(PassTroughCommand command);


        [OperationContract]
        [WebGet(UriTemplate = "/GeneralInformation/SerialNumber")]
        [Description("Gets serial number of this device.")]
        string GetSerialNumber();

        [OperationContract]
        [WebGet(UriTemplate = "/GeneralInformation/ServerName")]
        [Description("Gets server application name.")]
        string GetServerName();

        [OperationContract]
        [WebGet(UriTemplate = "/GeneralInformation/ServerVersion")]
        [Description("Gets server application version.")]
        string GetServerVersion();

        /// <summary>
        /// Uptime is returned as an int number of seconds, which holds about 68 years
        /// (2,147,483,647 s) before overflowing.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/GeneralInformation/UpTimeInSeconds")]
        [Description("Gets server uptime in seconds.")]
        int GetUptime();



        [OperationContract]
        [WebGet(UriTemplate = "/DefaultUserPreferences")]
        [Description("Gets default values for user preferences.")]
        DefaultUserPreferencesData GetDefaultUserPreferences();


        [OperationContract]
        [WebGet(UriTemplate = "/Failures")]
        [Description("Get last N failures. N is unspecified.")]
        List<GeneralFailure> GetFailures();

        [OperationContract]
        [WebGet(UriTemplate = "/Messages")]
        [Description("Get last N genereral purpose messages. N is unspecified.")]
        List<GeneralPurposeMessage> GetMessages();


        [OperationContract]
        [WebInvoke(UriTemplate = "/ThisRunTracelog", Method = "POST")]
        Stream GetThisRunTracelog();


        /// <summary>
        /// The model string is not in the UriTemplate, so it is read from the PUT request body;
        /// SetNickname takes its string the same way.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/DeviceModel", Method = "PUT")]
        [Description("Sets device model.")]
        void SetDeviceModel(string model);


        [OperationContract]
        [WebInvoke(UriTemplate = "/Nickname", Method = "PUT")]
        [Description("Sets device nickname.")]
        void SetNickname(string nickname);

        [OperationContract]
        [WebInvoke(UriTemplate = "/AddFakedFailure", Method = "PUT")]
        [Description("Simulates failure on server side. For testing purposes only.")]
        void FakeFailure(string message);


        [OperationContract]
        [WebInvoke(UriTemplate = "/ExitApplication", Method = "PUT")]
        [Description("Exits application. You won't be able to communicate with it after that. Use on your own risk.")]
        void ExitApplication();

        [OperationContract]
        [WebInvoke(UriTemplate = "/RestartApplication", Method = "PUT")]
        [Description("Restarts application.")]
        void RestartApplication();


        /// <summary>
        /// This variant takes the configuration as a raw body stream. The _v2 operation below takes
        /// the same data as a typed HardwareConfiguration that WCF deserializes from the body.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/SetHardwareConfiguration", Method = "PUT")]
        [Description("Overwrites hardware configuration for motors if it passes sanity check. Returns results of sanity check. Empty string means no errors. After overwriting configuration server is immediately restarted.")]
        string SetHardwareConfiguration(Stream stream);

        [OperationContract]
        [Obsolete]
        [WebInvoke(UriTemplate = "/SetHardwareConfiguration_v2", Method = "PUT")]
        [Description("Overwrites hardware configuration for motors if it passes sanity check. Returns results of sanity check. Empty string means no errors. After overwriting configuration server is immediately restarted.")]
        string SetHardwareConfiguration_v2(HardwareConfiguration configuration);

        /// <summary>
        /// Returns the hardware configuration as a raw stream, as the download counterpart to
        /// SetHardwareConfiguration.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/GetHardwareConfiguration")]
        Stream GetHardwareConfiguration();

    }
}
