using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using DynamicProxyImplementation;
using Solrovia.Diagnostics;
using Solrovia.Serialization;
using Solrovia.Utilities;

namespace WcfLib
{
	public interface IWcfHost : IDisposable
	{
		bool IsActive { get; }
		
	}

	public class WcfHost<TDirectInterface> : IWcfHost where TDirectInterface : class
	{
		private static readonly SolroviaLogger log = SolroviaLogger.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		private readonly string address;
		private readonly int port;
		
		private readonly ServiceHost serviceHost;


		public WcfHost(string address, int port, TDirectInterface implementor, bool reliableAndOrderedSession = false, bool registerLocalHost = true)
		{
			this.address = address;
			this.port = port;
			this.serviceHost = InitHost(this.address, this.port, implementor, reliableAndOrderedSession);
			if (registerLocalHost)
			{
				// Figure out whether we can do the pointless Control.Invoke that makes WCF single-threaded also for callbacks. There
				// must be a better way than this...
				// Doing it here squares with depositing the implementor in the local callback dictionary.
				if (!WcfCommon.IsSingleConcurrencyMode(implementor.GetType()))
				{						
					log.InfoFormat("Registering local WCF host on {0}", WcfCommon.FormUri(address, port, implementor.GetType()));
					WcfCommon.RegisterLocalHost(address, this.port, implementor);   // Locally call back without going through the channel
				}
				else
				{
					log.InfoFormat("Not registering local WCF host on {0} because ConcurrencySingle is specified", WcfCommon.FormUri(address, port, implementor.GetType()));
				}
			}
		}


		// T has to be independent from <T> passed to the ctor for the following reasons:
		// When you request a callback in the client callback from the server via an object that the server
		// passed to you, you get a T which the client does not have. The channel interception on the client
		// only knows about the interface type registered with the WCF host - which, is T here. So what
		// the channel interceptor returns has to match that.
		public static ServiceHost InitHost<TSecondaryInterface>(string address, int port, TSecondaryInterface implementor, bool reliableAndOrdered)
			where TSecondaryInterface : class
		{
			log.InfoFormat("Starting WCF server on {0}", WcfCommon.FormUri(address, port, typeof(TSecondaryInterface)));

			ServiceHost result;
			TSecondaryInterface implementorIntercepted = getChannelIntercepted(implementor);
			using (WcfCommon.SetWcfSyncContext())
			{
				result = new ServiceHost(implementorIntercepted)
				{
					CloseTimeout = TimeSpan.FromMilliseconds(WcfCommon.CloseTimeout)
				};                        
			}

			// Add binding endpoint. With enough arguments we can pick binary or non-binary.
			Binding binding = WcfCommon.CreateStandardBinding(reliableAndOrdered, 0);
			result.AddServiceEndpoint(typeof(TSecondaryInterface), binding, new Uri(WcfCommon.FormUri(address, port, typeof(TSecondaryInterface))));

			// Enable metadata
			ServiceMetadataBehavior metaDataBehavior = result.Description.Behaviors.Find<ServiceMetadataBehavior>();
			if (metaDataBehavior == null)
			{
				metaDataBehavior = new ServiceMetadataBehavior();
				result.Description.Behaviors.Add(metaDataBehavior);
			}

			metaDataBehavior.HttpGetEnabled = false;

			// Allow more than 16 simultaneous calls but may have to use a completely different
			// approach for more than a few of those
			ServiceThrottlingBehavior throttleBehavior = result.Description.Behaviors.Find<ServiceThrottlingBehavior>();
			if (throttleBehavior == null)
			{
				throttleBehavior = new ServiceThrottlingBehavior();
				result.Description.Behaviors.Add(throttleBehavior);
			}

			// Set up a general error handler so as to avoid exceptions that can't be serialised
			// UNLESS they are specially wrapped. See TypedDynamicProxyClient.ProcessFault.
			result.Description.Behaviors.Add(new WcfErrorBehaviorAttribute(typeof(WcfErrorHandler)));

			// Add metadata endpoint
			Binding mexBinding = MetadataExchangeBindings.CreateMexTcpBinding();
			result.AddServiceEndpoint(typeof(IMetadataExchange), binding, new Uri(WcfCommon.FormUri(address, port, typeof(TSecondaryInterface)) + "/mex"));

			try
			{
				result.Open();
			}
			catch (Exception ex)
			{
				log.Error(EventId.WcfServerOpeningFailed, "Error opening WCF host", ex);
				result.Abort();
				throw;
			}

			return result;
		}

		public bool IsActive
		{
			get
			{
				return serviceHost != null && serviceHost.State == CommunicationState.Opened;
			}
		}

		private static TSecondaryInterface getChannelIntercepted<TSecondaryInterface>(TSecondaryInterface implementor) where TSecondaryInterface : class
		{
			TSecondaryInterface result;
			if (WcfCommon.IsSingleConcurrencyMode(implementor.GetType()))
			{
				var factory = new DynamicProxyFactory<TypedDynamicProxyServerConcurrencyModeSingle<TSecondaryInterface>>(new DynamicInterfaceImplementor());
				result = factory.CreateDynamicProxy<TSecondaryInterface>();
			}
			else
			{
				var factory = new DynamicProxyFactory<TypedDynamicProxyServerConcurrencyModeMultiple<TSecondaryInterface>>(new DynamicInterfaceImplementor());
				result = factory.CreateDynamicProxy<TSecondaryInterface>();
			}

			// Set the host. So about instantiating a callback object by the channel
			(result as TypedDynamicProxyServer<TSecondaryInterface>).Host = implementor;

			return result;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!disposing)
				return;
			log.InfoFormat("Stopping WCF server on {0}", WcfCommon.FormUri(address, port, typeof(TDirectInterface)));
			if (serviceHost != null)
				serviceHost.Abort();
			WcfCommon.UnregisterLocalHost<TDirectInterface>(address, port);         
		}

		[SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
		~WcfHost()
		{
			// Throws an assertion so we know that WCF server isn't being disposed properly
			Dispose(false);
			DebuggingAsserter<WcfHost<TDirectInterface>>.DisplayAlertIfDebuggee(this);
		}
	}
}
