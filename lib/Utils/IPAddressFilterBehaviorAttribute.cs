/*
 * Adds a WCF service behavior that puts a gate in front of every operation of the host. When the
 * host opens, each operation's invoker is wrapped. On each call the wrapper works out the caller's
 * address, using a reflection fallback for Mono, and reads the HTTP method. Both are passed to the
 * filter delegate given to the attribute's constructor. A refused call never reaches the service
 * instance and is answered with an empty 403.
 */
using System;
using System.Collections.ObjectModel;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;

namespace Utils
{
    /// <summary>
    /// Lets an operation run only when the filter accepts the caller's address and HTTP method
    /// (filter(address, method)); a refused call is answered 403 Forbidden with no body.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class IPAddressFilterBehaviorAttribute : Attribute, IServiceBehavior
    {
        private readonly Func<string, string, bool> Filter;

        public IPAddressFilterBehaviorAttribute(Func<string, string, bool> filter)
        {
            Filter = filter;
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcher channelDispatcher in serviceHostBase.ChannelDispatchers)
            {
                foreach (var endpoint in channelDispatcher.Endpoints)
                {
                    foreach (var operation in endpoint.DispatchRuntime.Operations)
                    {
                        // The wrapper keeps the original invoker, so an allowed call runs exactly
                        // as it would without this behavior.
                        operation.Invoker = new FilteringInvoker(operation.Invoker, this);
                    }
                }
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        private bool IsCallerAllowed()
        {
            var address = CallerAddress();
            // Outside a web context the method is passed to the filter as an empty string.
            var method = WebOperationContext.Current?.IncomingRequest.Method ?? "";
            // An address that cannot be found refuses the call outright, and the filter is never
            // asked about it.
            return address != null && Filter(address, method);
        }

        /// <summary>
        /// The address of the caller of the current operation; null when it is unknown.
        /// </summary>
        public static string CallerAddress()
        {
            // This needs a current operation, because OperationContext.Current is read directly.
            // The standard remote-endpoint property is tried first, and the Mono request context
            // only when that yields no address.
            var properties = OperationContext.Current.IncomingMessageProperties;
            return (properties.TryGetValue(RemoteEndpointMessageProperty.Name, out var remote) ? (remote as RemoteEndpointMessageProperty)?.Address : null)
                ?? MonoCallerAddress(OperationContext.Current.RequestContext);
        }

        /// <summary>
        /// Mono's WCF leaves out the caller's address for GET and DELETE; its request context
        /// still holds the HttpListenerContext of the call (RequestContext.Context.Source), which
        /// has it.
        /// </summary>
        private static string MonoCallerAddress(RequestContext requestContext)
        {
            var context = GetProperty(requestContext, "Context");
            return (GetProperty(context, "Source") as HttpListenerContext)?.Request.RemoteEndPoint?.Address.ToString();
        }

        private static object GetProperty(object source, string name)
        {
            // Non-public properties are included because the Context and Source members read on
            // the Mono request context are reached by name. Every step propagates null, so a
            // member missing anywhere along the chain gives null rather than an exception.
            var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
            return source?.GetType().GetProperty(name, flags)?.GetValue(source);
        }

        private class FilteringInvoker : IOperationInvoker
        {
            private readonly IOperationInvoker Inner;
            private readonly IPAddressFilterBehaviorAttribute Owner;

            public FilteringInvoker(IOperationInvoker inner, IPAddressFilterBehaviorAttribute owner)
            {
                Inner = inner;
                Owner = owner;
            }

            public bool IsSynchronous => Inner.IsSynchronous;

            public object[] AllocateInputs() => Inner.AllocateInputs();

            public object Invoke(object instance, object[] inputs, out object[] outputs)
            {
                if (Owner.IsCallerAllowed())
                {
                    return Inner.Invoke(instance, inputs, out outputs);
                }
                // The out parameter has to be assigned even on refusal, so it gets an empty array.
                // The status code and the suppressed body then make up the whole reply.
                outputs = new object[0];
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Forbidden;
                WebOperationContext.Current.OutgoingResponse.SuppressEntityBody = true;
                return null;
            }

            public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state) => Inner.InvokeBegin(instance, inputs, callback, state);

            public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result) => Inner.InvokeEnd(instance, out outputs, result);
        }
    }
}
