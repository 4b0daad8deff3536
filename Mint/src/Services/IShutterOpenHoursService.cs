/*
 * Exposes shutter open time over REST. A GET returns ShutterOpenHours split per interaction, and a
 * POST to /ResetHours with no body resets the counter.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ComponentModel;
using Mint.Abstractions;
using Mint.Abstractions.Services.DataClasses;

namespace Mint.Services
{
    [ServiceContract]
    public interface IShutterOpenHoursService
    {
        [OperationContract]
        [Description("Get the times how long the shutter was open with each interaction")]
        [WebGet(UriTemplate = "/OpenHours")]
        ShutterOpenHours GetShutterOpenHours();

        [OperationContract]
        [Description("Resets hour counter")]
        [WebInvoke(UriTemplate = "/ResetHours", Method = "POST")]
        void ResetShutterOpenHours();
    }
}
