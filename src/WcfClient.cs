namespace WcfLib
{
    using System;
    using System.Diagnostics;
    using System.Reflection;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using DynamicProxyImplementation;
    using Solrovia.Diagnostics;
    using Solrovia.Serialization;


    /// <summary>
    /// Unidirection WCF Client
    /// </summary>
    /// <typeparam name="TDirectInterface">interface</typeparam>
    public class WcfClient<TDirectInterface> : IWcfClient<TDirectInterface>, IDisposable where TDirectInterface : class
    {
        private static readonly SolroviaLogger log = SolroviaLogger.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Gets or sets the server proxy lock.
        /// </summary>
        /// <value>The server proxy lock.</value>
        protected System.Threading.ReaderWriterLockSlim ServerProxyLock { get; set; }

        /// <summary>
        /// Gets or sets the server proxy.
        /// </summary>
        /// <value>The server proxy.</value>
        protected TDirectInterface ServerProxyInstance { get; set; }
        
        /// <summary>
        /// Gets or sets the WCF channel.
        /// </summary>
        /// <value>The WCF channel.</value>
        protected TDirectInterface WcfChannel { get; set; }

        /// <summary>
        /// Gets or sets the is being restored flag.
        /// </summary>
        /// <value>The is being restored flag.</value>
        protected bool IsBeingRestored { get; set; }

        /// <summary>
        /// Gets or sets the channel factory of the WCF channel.
        /// </summary>
        /// <value>The channel factory.</value>
        protected ChannelFactory<TDirectInterface> WcfChannelFactory { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="WcfClient&lt;TDirectInterface&gt;"/> class.
        /// </summary>
        /// <param name="hostName">Name of the host.</param>
        /// <param name="serverPort">The server port.</param>
        public WcfClient(string hostName, int serverPort)
        {
            this.HostName = hostName;
            this.ServerPort = serverPort;
            this.ServerProxyLock = new System.Threading.ReaderWriterLockSlim(System.Threading.LockRecursionPolicy.SupportsRecursion);
        }

        /// <summary>
        /// Gets the name of the host.
        /// </summary>
        /// <value>The name of the host.</value>
        public string HostName { get; private set; }

        /// <summary>
        /// Gets the server port.
        /// </summary>
        /// <value>The server port.</value>
        public int ServerPort { get; private set; }

        /// <summary>
        /// Gets or sets the send timeout to use
        /// </summary>
        /// <value>The send timeout (in seconds).</value>
        public int SendTimeout { get; set; }


        /// <summary>
        /// Gets or sets the reliable and ordered session to use.
        /// </summary>
        /// <value>The reliable and ordered session to use.</value>
        public bool ReliableAndOrderedSession { get; set; }


        /// <summary>
        /// WCF Service proxy implementing the direct interface
        /// </summary>
        /// <value>The WCF Service proxy implementing the direct interface.</value>
        public virtual TDirectInterface ServerProxy
        {
            get
            {
                this.EnsureServerProxy();
                return this.ServerProxyInstance;
            }
        }

        /// <summary>
        /// Gets the channel state.
        /// </summary>
        /// <returns>Channel state</returns>
        public virtual WcfChannelState GetChannelState()
        {
            try
            {
                this.ServerProxyLock.EnterWriteLock();

                // verify the channel is ok...
                return this.GetChannelState(this.WcfChannel);
            }
            finally
            {
                this.ServerProxyLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Occurs when channel becomes faulty.
        /// </summary>
        public event EventHandler ChannelFaulty;

        /// <summary>
        /// Occurs when channel has been recreated after it has become faulty.
        /// <para>To ensure thread-safe operation, this event should not request
        /// additional operations, which would cause deadlock when using the
        /// <see cref="ServerProxy"/> property (also thread-safe).</para>
        /// </summary>
        public event EventHandler ChannelRecreated;

        /// <summary>
        /// Occurs when exceptions thrown.
        /// <para>To ensure thread-safe operation, this event should not request
        /// additional operations, which would cause deadlock when using the
        /// <see cref="ServerProxy"/> property (also thread-safe).</para>
        /// </summary>
        public event EventHandler<Exception> WcfClientExceptionThrown;

        /// <summary>
        /// Ensures that we have a valid server proxy to work with.
        /// </summary>
        /// <returns>true if there is a valid server proxy, false otherwise</returns>        
        protected bool EnsureServerProxy()
        {
            // first check whether there is a server process on this machine
            TDirectInterface localServer = WcfCommon.GetLocalHost<TDirectInterface>(this.HostName, this.ServerPort);

            if (localServer != null)
            {
                // There is a server process available on this machine, we will talk
                // directly to it. This avoids putting the load on the server machine
                // if say the client and server are running on the same machine.
                this.ServerProxyInstance = localServer;
                return true;
            }


            try
            {
                this.ServerProxyLock.EnterWriteLock();

                WcfChannelState channelState = this.GetChannelState();
                if (channelState == WcfChannelState.Ok)
                {
                    // no problems, just leave it...
                    return true;
                }

                if (channelState == WcfChannelState.WcfFaulted)
                {
                    this.OnChannelFaulty();
                }

                return this.restoreChannel(channelState);
            }
            finally
            {
                this.ServerProxyLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Create the server proxy interface used to communicate with the
        /// server.
        /// </summary>
        /// <param name="binding">WCF binding</param>
        /// <param name="endPoint">WCF end points</param>
        protected virtual void CreateServerProxy(Binding binding, EndpointAddress endPoint)
        {
            log.InfoFormat("Starting WCF client for {0}", WcfCommon.FormUri(this.HostName, this.ServerPort, typeof(TDirectInterface)));
            this.WcfChannelFactory?.Abort();
            this.WcfChannelFactory = this.CreateChannelFactory(binding, endPoint);
            this.CreateServerProxy(this.WcfChannelFactory, this.ChannelSetter, proxy => this.ServerProxyInstance = proxy);
        }

        /// <summary>
        /// Creates a channel factory
        /// </summary>
        /// <param name="binding">WCF binding</param>
        /// <param name="endPoint">WCF endpoint</param>
        /// <returns>a newly created channel factory</returns>
        protected virtual ChannelFactory<TDirectInterface> CreateChannelFactory(Binding binding, EndpointAddress endPoint)
        {
            return new ChannelFactory<TDirectInterface>(binding, endPoint);
        }

        /// <summary>
        /// Called when channel has become faulty.
        /// </summary>
        protected void OnChannelFaulty()
        {
            if (ChannelFaulty != null)
                ChannelFaulty(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raises the <see cref="E:ExceptionThrown" /> event.
        /// </summary>
        /// <param name="ex">The <see cref="Exception"/> instance containing the event data.</param>
        protected void OnExceptionThrown(Exception ex)
        {
            if (WcfClientExceptionThrown != null)
                WcfClientExceptionThrown(this, ex);
        }


        /// <summary>
        /// Gets the channel state.
        /// </summary>
        /// <param name="channel">The channel.</param>
        /// <returns>Channel state</returns>
        protected virtual WcfChannelState GetChannelState(object channel)
        {
            try
            {
                this.ServerProxyLock.EnterWriteLock();

                if (channel == null && WcfCommon.GetLocalHost<TDirectInterface>(HostName, ServerPort) == null)
                {
                    // WCF channel is not available and so is the direct interface
                    // Solrovia needs to be restarted.
                    return WcfChannelState.SolroviaFaulted;
                }

                ICommunicationObject communicationObject = channel as ICommunicationObject;
                if (communicationObject == null)
                {
                    // local channel is available
                    return WcfChannelState.Ok;
                }

                switch (communicationObject.State)
                {
                    case CommunicationState.Faulted:
                        {
                            return WcfChannelState.WcfFaulted;
                        }
                    case CommunicationState.Closed:
                        {
                            return WcfChannelState.WcfClosed;
                        }
                    default:
                        {
                            return WcfChannelState.Ok;
                        }
                }
            }
            finally
            {
                this.ServerProxyLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Terminates the channel & invokes the terminate action provided
        /// only if the channel is a <see cref="ICommunicationObject"/>
        /// </summary>
        /// <param name="terminateAction">The terminate action.</param>
        protected virtual void TerminateChannel(Action<ICommunicationObject> terminateAction)
        {
            TerminateChannel(this.WcfChannel, terminateAction, this.WcfClientFaulted, this.WcfChannelClosed, 
               () => 
               {
                   this.WcfChannel = default(TDirectInterface);
                   this.ServerProxyInstance = default(TDirectInterface);
               });
        }

        /// <summary>
        /// Terminates the channel & invokes the terminate action provided
        /// only if the channel is a <see cref="ICommunicationObject"/>
        /// </summary>
        /// <param name="channel">The channel.</param>
        /// <param name="terminateAction">The terminate action.</param>
        /// <param name="faultHandler">The fault handler.</param>
        /// <param name="closedHandler">The closed handler.</param>
        /// <param name="nullAction">The null action.</param>
        protected void TerminateChannel(object channel, Action<ICommunicationObject> terminateAction, EventHandler faultHandler, EventHandler closedHandler, Action nullAction)
        {
            ICommunicationObject communicationObject = channel as ICommunicationObject;

            if (communicationObject != null)
            {
                try
                {
                    communicationObject.Faulted -= faultHandler;
                    communicationObject.Closed -= closedHandler;

                    // invoke the passed in termination action...
                    terminateAction(communicationObject);

                    // clean up...
                    (channel as IClientChannel).Dispose();

                }
                catch (Exception)
                {
                    // attempt at best effort to terminate the channel...
                }
                
                nullAction();
            }
        }

        /// <summary>
        /// Channels the setter. Sets the <see cref="WcfChannel"/> field with the channel.
        /// </summary>
        /// <param name="channel">The channel.</param>
        protected void ChannelSetter(TDirectInterface channel)
        {
            this.WcfChannel = channel;
            ((ICommunicationObject)this.WcfChannel).Faulted += this.WcfClientFaulted;
            ((ICommunicationObject)this.WcfChannel).Closed += this.WcfChannelClosed;
        }

        #region IDisposable Members

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        /// <summary>
        /// Wcf Client Faulted handler.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        protected void WcfClientFaulted(object sender, EventArgs e)
        {
            try
            {
                this.ServerProxyLock.EnterWriteLock();

                // only one fault allowed at a time
                if (this.IsBeingRestored == false)
                {
                    this.IsBeingRestored = true;

                    log.ErrorFormat("Channel is faulty: {0}", WcfCommon.FormUri(this.HostName, this.ServerPort, typeof(TDirectInterface)));
                    this.OnChannelFaulty();
                    this.restoreChannel(WcfChannelState.WcfFaulted);

                    this.IsBeingRestored = false;
                }
            }
            finally
            {
                this.ServerProxyLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Wcf Channel Closed handler.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        protected void WcfChannelClosed(object sender, EventArgs e)
        {
            try
            {
                this.ServerProxyLock.EnterWriteLock();
                // only one fault allowed at a time
                if (this.IsBeingRestored == false)
                {
                    this.IsBeingRestored = true;

                    log.ErrorFormat("Channel is closed: {0}", typeof(TDirectInterface).Name);
                    this.restoreChannel(WcfChannelState.WcfClosed);

                    this.IsBeingRestored = false;
                }
            }
            finally
            {
                this.ServerProxyLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.TerminateChannel(c => c.Abort());
                this.WcfChannelFactory?.Abort();
            }
        }

        /// <summary>
        /// Creates the server proxy.
        /// </summary>
        /// <typeparam name="TInterface">The type of the interface.</typeparam>
        /// <param name="channelFactory">The channel factory.</param>
        /// <param name="channelSetter">The channel setter.</param>
        /// <param name="proxySetter">The proxy setter.</param>
        protected void CreateServerProxy<TInterface>(ChannelFactory<TInterface> channelFactory, Action<TInterface> channelSetter, Action<TInterface> proxySetter)
            where TInterface : class
        {
            // create the basic dynamic proxy interface to call methods on server..
            TInterface serverInterface = channelFactory.CreateChannel();

            DynamicProxyFactory<TypedDynamicProxyClient<TInterface>> dynamicProxyFactory = 
                new DynamicProxyFactory<TypedDynamicProxyClient<TInterface>>(new DynamicInterfaceImplementor());

            TInterface proxy = dynamicProxyFactory.CreateDynamicProxy<TInterface>();
            TypedDynamicProxyClient<TInterface> dynamicProxy = proxy as TypedDynamicProxyClient<TInterface>;
            Debug.Assert(dynamicProxy != null);

            dynamicProxy.DirectInterface = serverInterface;
            dynamicProxy.HostName = this.HostName;
            dynamicProxy.ServerPort = this.ServerPort;

            // store it as a communications interface for handling faults, if we should get any
            channelSetter(serverInterface);

            // store it as our TInterface proxy to be used when calling methods on serverInterface 
            proxySetter(proxy);
        }

        /// <summary>
        /// Restores the channel.
        /// </summary>
        /// <param name="channelState">State of the channel.</param>
        /// <returns>true if restored, false otherwise</returns>
        private bool restoreChannel(WcfChannelState channelState)
        {
            try
            {
                this.ServerProxyLock.EnterWriteLock();
                // abort the faulted channel; reconnect to the server...
                if (channelState == WcfChannelState.WcfFaulted)
                {
                    log.InfoFormat("Aborting faulted WCF channel for {0}", typeof(TDirectInterface).Name);
                    this.TerminateChannel(channel => 
                    {
                        if (channel != null) channel.Abort();
                    });
                }
                else if (channelState == WcfChannelState.WcfClosed)
                {
                    // it is already closed...
                }
                else
                {
                    if (channelState != WcfChannelState.SolroviaFaulted)
                        log.InfoFormat("Closing faulted WCF channel for {0}", typeof(TDirectInterface).Name);
                    this.TerminateChannel(channel =>
                    {
                        if (channel != null) channel.Close();
                    });
                }

                Binding binding = WcfCommon.CreateStandardBinding(this.ReliableAndOrderedSession, this.SendTimeout);
                EndpointAddress endPoint = WcfCommon.GetServerEndPoint(this.HostName, this.ServerPort, typeof(TDirectInterface));
                using (WcfCommon.SetWcfSyncContext())
                {
                    this.CreateServerProxy(binding, endPoint);
                }

                if (this.ChannelRecreated != null)
                    this.ChannelRecreated(this, EventArgs.Empty);

                return true;
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Failed to recreate channel for {0}", WcfCommon.FormUri(this.HostName, this.ServerPort, typeof(TDirectInterface))), ex);
                this.OnExceptionThrown(ex);
                return false;
            }
            finally
            {
                this.ServerProxyLock.ExitWriteLock();
            }
        }
    }
}
