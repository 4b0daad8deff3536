using System;
using System.Collections.ObjectModel;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;

namespace Mint.Services
{
    /// <summary>
    /// The REST error answers: a WebFaultException where the runtime has that type; under Mono,
    /// whose System.ServiceModel.Web lacks it (a method that names it fails on every call), an
    /// exception that <see cref="RestFaultErrorHandler"/> turns into the same status code and text.
    /// </summary>
    internal static class RestFault
    {
        private static readonly bool IsMono = Type.GetType("Mono.Runtime") != null;

        public static Exception Create(HttpStatusCode statusCode)
        {
            return Create(null, statusCode);
        }

        public static Exception Create(string message, HttpStatusCode statusCode)
        {
            return IsMono ? new RestFaultException(statusCode, message) : CreateWebFault(statusCode, message);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Exception CreateWebFault(HttpStatusCode statusCode, string message)
        {
            return message == null ? new WebFaultException(statusCode) : new WebFaultException<string>(message, statusCode);
        }
    }

    internal class RestFaultException : Exception
    {
        public RestFaultException(HttpStatusCode statusCode, string message) : base(message ?? statusCode.ToString())
        {
            StatusCode = statusCode;
            Detail = message;
        }

        public HttpStatusCode StatusCode { get; }

        public string Detail { get; }
    }

    /// <summary>
    /// Answers a <see cref="RestFaultException"/> with its status code and its text (else the code's name) as a JSON string.
    /// </summary>
    internal class RestFaultErrorHandler : IErrorHandler, IServiceBehavior
    {
        public bool HandleError(Exception error) => error is RestFaultException;

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            if (!(error is RestFaultException restFault))
                return;
            fault = Message.CreateMessage(version, null, restFault.Detail ?? restFault.Message, new DataContractJsonSerializer(typeof(string)));
            fault.Properties.Add(WebBodyFormatMessageProperty.Name, new WebBodyFormatMessageProperty(WebContentFormat.Json));
            var response = new HttpResponseMessageProperty { StatusCode = restFault.StatusCode };
            response.Headers[HttpResponseHeader.ContentType] = "application/json";
            fault.Properties.Add(HttpResponseMessageProperty.Name, response);
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcher dispatcher in serviceHostBase.ChannelDispatchers)
                dispatcher.ErrorHandlers.Insert(0, this);
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }
    }
}
