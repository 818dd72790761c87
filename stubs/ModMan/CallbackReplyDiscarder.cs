// Part of the stand-in for the ModMan service (see ModManService.cs).
namespace Brimeto.Empower.ModMan
{
    using System;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Description;
    using System.ServiceModel.Dispatcher;

    /// <summary>
    /// Endpoint behavior that takes the replies to the stand-in's one-way callbacks, which arrive
    /// on the service's own dispatcher, and drops them instead of reporting an unknown operation.
    /// </summary>
    internal class CallbackReplyDiscarder : IEndpointBehavior, IOperationInvoker
    {
        /// <summary>
        /// Gets a value indicating that the invoker runs synchronously.
        /// </summary>
        public bool IsSynchronous
        {
            get { return true; }
        }

        /// <summary>
        /// Routes every message that no operation takes to this invoker, as one-way input.
        /// </summary>
        /// <param name="endpoint">The endpoint.</param>
        /// <param name="endpointDispatcher">The endpoint's dispatcher.</param>
        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            DispatchRuntime runtime = endpointDispatcher.DispatchRuntime;
            runtime.UnhandledDispatchOperation = new DispatchOperation(runtime, "*", "*")
            {
                Invoker = this,
                DeserializeRequest = false,
                SerializeReply = false,
            };
        }

        /// <summary>
        /// Not used.
        /// </summary>
        /// <param name="endpoint">The endpoint.</param>
        /// <param name="bindingParameters">The binding parameters.</param>
        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        /// <summary>
        /// Not used.
        /// </summary>
        /// <param name="endpoint">The endpoint.</param>
        /// <param name="clientRuntime">The client runtime.</param>
        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
        }

        /// <summary>
        /// Not used.
        /// </summary>
        /// <param name="endpoint">The endpoint.</param>
        public void Validate(ServiceEndpoint endpoint)
        {
        }

        /// <summary>
        /// Allocates the one input, the message.
        /// </summary>
        /// <returns>The inputs.</returns>
        public object[] AllocateInputs()
        {
            return new object[1];
        }

        /// <summary>
        /// Drops the message.
        /// </summary>
        /// <param name="instance">The service instance.</param>
        /// <param name="inputs">The message.</param>
        /// <param name="outputs">No outputs.</param>
        /// <returns>Nothing.</returns>
        public object Invoke(object instance, object[] inputs, out object[] outputs)
        {
            outputs = new object[0];
            return null;
        }

        /// <summary>
        /// Not supported: the invoker is synchronous.
        /// </summary>
        /// <param name="instance">The service instance.</param>
        /// <param name="inputs">The inputs.</param>
        /// <param name="callback">The callback.</param>
        /// <param name="state">The state.</param>
        /// <returns>Nothing; it throws.</returns>
        public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not supported: the invoker is synchronous.
        /// </summary>
        /// <param name="instance">The service instance.</param>
        /// <param name="outputs">The outputs.</param>
        /// <param name="result">The asynchronous result.</param>
        /// <returns>Nothing; it throws.</returns>
        public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result)
        {
            throw new NotSupportedException();
        }
    }
}
