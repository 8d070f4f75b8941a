using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Threading;
using DynamicProxyImplementation;
using Solrovia.Diagnostics;
using Solrovia.Utilities;

namespace WcfLib
{
	public static class WcfCommon
	{
		[SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
		private static readonly SolroviaLogger log = SolroviaLogger.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		
		private static readonly ConcurrentDictionary<string, object> wcfHostDictionary = new ConcurrentDictionary<string, object>();

		public static string FormUri(string hostAddress, int port, Type contractType)
		{
			return string.Format("{0}://{1}:{2}/{3}/{4}", Constants.BINDING, hostAddress, port, Constants.SOLROVIA_TAG, contractType.Name);
		}

		public static int SendTimeout { get; set; }
		public static int CloseTimeout { get; set; }

		static WcfCommon()
		{
			SendTimeout = 5000;
			CloseTimeout = 5000;
		}


		/// <summary>
		/// Returns a ready-to-use endpoint, for the specific server
		/// </summary>
		public static EndpointAddress GetServerEndPoint(string hostAddress, int port, Type contractType)
		{       
			EndpointAddress endPoint = new EndpointAddress(FormUri(hostAddress, port, contractType));
			return endPoint;
		}

		/// <summary>
		/// Creates a standard configuration binding.
		/// </summary>
		/// <param name="reliableAndOrdered">Specify whether the session should be able to recover from network failure and
		/// whether the messages will be ordered.</param>
		/// <param name="sendTimeout">Specify how long to allow the client to send data.
		/// A timeout that is too small will lead to a dropped link on a slow connection.</param>
		public static Binding CreateStandardBinding(bool reliableAndOrdered, int sendTimeout)
		{
			NetTcpBinding binding = new NetTcpBinding();
			binding.Security = new NetTcpSecurity {Mode = SecurityMode.None};	// No security required, to support different IIS versions.
			binding.MaxReceivedMessageSize = binding.MaxBufferSize = Int32.MaxValue;
			binding.SendTimeout = TimeSpan.FromMilliseconds(sendTimeout != 0 ? sendTimeout : SendTimeout);
			binding.ReceiveTimeout = TimeSpan.MaxValue; // This will stall waiting for a message
			if (reliableAndOrdered)
			{
				binding.ReliableSession.Enabled = true;
				binding.ReliableSession.Ordered = true;
			}
			return binding;
		}


		public static string NormaliseConfigAddress(string address, bool allowAnyIP)
		{
			address = (address ?? string.Empty).Trim();

			// If IP address, don't do anything. This check needs to be first, because IP address may also appear
			// to be a name.
			IPAddress ipAddress;
			if (IPAddress.TryParse(address, out ipAddress))
				return ipAddress.ToString();

			if (isLocalHostAddress(address))
					return NetUtil.GetDnsNameOrIPAddress();

			if (string.IsNullOrEmpty(address) || address == "*")
			{
				if (allowAnyIP)
					return IPAddress.Any.ToString();	// We need to use ToString here, otherwise it doesn't recognise
				// it as an IP address
				else
					throw new InvalidOperationException("Can't use '*' (any IP)");
			}

			// Must be some other kind of name, return it unchanged.
			return address;
		}

		public static void RegisterLocalHost<T>(string address, int port, T implementor) where T : class
		{
			string uri = FormUri(address, port, typeof(T));
			Debug.Assert(!wcfHostDictionary.ContainsKey(uri));
			wcfHostDictionary.TryAdd(uri, implementor);
		}

		public static void UnregisterLocalHost<T>(string address, int port) where T : class
		{
			object implementor;
			string uri = FormUri(address, port, typeof(T));
			wcfHostDictionary.TryRemove(uri, out implementor);
		}

		public static T GetLocalHost<T>(string hostName, int port) where T : class
		{
			object implementor;
			string uri = FormUri(hostName, port, typeof(T));
			wcfHostDictionary.TryGetValue(uri, out implementor);
			return implementor as T;
		}

		// Calls before a ServiceHost is opened appear to want to throw because they are done on the wrong synchronization context.
		public static IDisposable SetWcfSyncContext()
		{
			SynchronizationContext oldContext = SynchronizationContext.Current;
			SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
			return new DisposableAction(() => SynchronizationContext.SetSynchronizationContext(oldContext));
		}

		/// <summary>
		/// Get IP address of WCF client.
		/// WARNING. This method has to be accessed withing WCF call context
		/// </summary>
		/// <returns></returns>
		public static string GetClientIP()
		{
			string ip = string.Empty;
			OperationContext context = OperationContext.Current;

			if (context != null)
			{
				MessageProperties prop = context.IncomingMessageProperties;
				var endpoint = prop[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
				if (endpoint != null) ip = endpoint.Address;
			}

			return ip;
		}

		public static bool IsSingleConcurrencyMode(Type implementorType)
		{
			// Figure out whether we can do the pointless Control.Invoke that makes WCF single-threaded also for callbacks. There
			// must be a better way than this...
			object[] attrs = implementorType.GetCustomAttributes(typeof(ServiceBehaviorAttribute), true);
			if (!attrs.Any()) throw new InvalidOperationException("Must declare ConcurrencyMode");
			var attribute = attrs.First() as ServiceBehaviorAttribute;
			Debug.Assert(attribute != null);
			return attribute.ConcurrencyMode == ConcurrencyMode.Single;
		}


		private static bool isLocalHostAddress(string address)
		{
			return address.ToLower() == "localhost";
		}
	}
}
