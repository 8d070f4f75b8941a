namespace WcfLib
{
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using DynamicProxyImplementation;
    using Solrovia.Diagnostics;
    using Solrovia.Serialization;
    

    /// <summary>
    /// WCF client used to create pass-through channels to 
    /// server objects and availability.
    /// </summary>
    /// <typeparam name="TDirectInterface">Interface to communicate with</typeparam>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class WcfDuplexClient<TDirectInterface, TCallbackInterface> : WcfClient<TDirectInterface> where TDirectInterface : class
    {
        TCallbackInterface tCallbackInterface;
        public WcfDuplexClient(string hostName, int serverPort, TCallbackInterface tCallbackInterface) : base(hostName, serverPort)
        {
            this.tCallbackInterface = tCallbackInterface;
        }

        /// <summary>
        /// Sets the direct interface.<para>Note: This should be called before ever accessing ServerProxy</para>
        /// </summary>
        /// <remarks>This is not contained in the constructor so that we can look up the host on demand</remarks>
        public void SetDirectInterface(TCallbackInterface callbackInterface)
        {
            this.tCallbackInterface = callbackInterface;
        }

        /// <summary>
        /// Creates a channel factory
        /// </summary>
        /// <param name="binding">WCF binding</param>
        /// <param name="endPoint">WCF endpoint</param>
        /// <returns>a newly created channel factory</returns>
        protected override ChannelFactory<TDirectInterface> CreateChannelFactory(Binding binding, EndpointAddress endPoint)
        {
            if (this.tCallbackInterface == null) throw new InvalidOperationException("WcfClient.SetDirectInterface has not been called");

            InstanceContext instanceContext = new InstanceContext(this.tCallbackInterface);
            return new DuplexChannelFactory<TDirectInterface>(instanceContext, binding, endPoint);
        }
    }
}
