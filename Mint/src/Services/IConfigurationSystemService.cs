/*
 * Declares the WCF contract for managing stored configurations over HTTP, each identified by a
 * GUID string: uploading, cloning, deleting, activating, listing and reading the active one. Each
 * operation's WebInvoke or WebGet attribute gives an HTTP method and a UriTemplate, and together
 * these pick which operation handles a request. Parameters that do not appear in a UriTemplate are
 * read from the request body. Stream parameters and results carry the raw body unparsed.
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
    public interface IConfigurationSystemService
    {

        /// <summary>
        /// With a Stream as its only parameter, WCF passes the raw request body through, so how the
        /// upload is parsed is up to the implementation; the string result is returned to the
        /// client.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/OverwriteActiveConfiguration", Method = "PUT")]
        [Description("Uploads new configuration. Warning! This will overwrite existing configuration.")]
        string OverwriteActiveConfiguration(Stream stream);


        [OperationContract]
        [WebInvoke(UriTemplate = "/SetActiveConfiguration", Method = "POST")]
        [Description("Sets one of exisisting configurations as active if matching GUID is found.")]
        void SetActiveConfiguration(string guid);

        [OperationContract]
        [WebInvoke(UriTemplate = "/Configuration", Method = "DELETE")]
        [Description("Deletes one of exisisting configurations if matching GUID is found. Returns true if succeded.")]
        bool DeleteConfiguration(string guid);


        [OperationContract]
        [WebInvoke(UriTemplate = "/AddNewConfiguration", Method = "POST")]
        [Description("Uploads new  configuration. This configuration won't be set as active and will not overwrite any configurations unless theirs GUIDs match.")]
        void AddNewConfiguration(Stream stream);

        [OperationContract]
        [WebInvoke(UriTemplate = "/CloneConfiguration", Method = "POST")]
        [Description("Add new configuration by cloning one that already exists. New configuration won't be set as active and will not overwrite any configurations. GUID is returned.")]
        string CloneConfiguration(string guidOfCOnfigurationToClone);

        [OperationContract]
        [WebInvoke(UriTemplate = "/GetActiveConfiguration", Method = "POST")]
        Stream GetActiveConfiguration();

        [OperationContract]
        [WebGet(UriTemplate = "/ActiveConfigurationGUID")]
        [Description("Get GUID of active configuration.")]
        string GetActiveConfigurationGUID();

        /// <summary>
        /// Shares its UriTemplate with AvailableConfigurationsSimple: a POST reaches this
        /// raw-stream variant, while a GET reaches the typed list.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/AvailableConfigurations", Method = "POST")]
        Stream AvailableConfigurations();

        [OperationContract]
        [WebGet(UriTemplate = "/AvailableConfigurations")]
        [Description("Get list of all available configurations names and Guids.")]
        List<SimpleConfigurationInfo> AvailableConfigurationsSimple();

        [OperationContract]
        [WebInvoke(UriTemplate = "/ActiveConfigurationHash", Method = "GET")]
        string ActiveConfigurationHash();
    }

}
