/*
 * Applied to a service class, it adds one instance of the given IErrorHandler type to each
 * ChannelDispatcher's error handlers when the host applies dispatch behaviours; Validate and
 * AddBindingParameters do nothing.
 */
using System;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace WcfLib
{
	/// <summary>
	/// Service behaviour that puts an error handler of the given type on every channel dispatcher of the host.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class WcfErrorBehaviorAttribute : Attribute, IServiceBehavior
	{
		private readonly Type errorHandlerType;

		public WcfErrorBehaviorAttribute(Type errorHandlerType)
		{
			this.errorHandlerType = errorHandlerType;
		}

		public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
		{
		}

		public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase,
			Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
		{
		}

		public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
		{
			// The type needs a public parameterless constructor and must implement IErrorHandler,
			// else CreateInstance or the cast throws; one instance is shared by every dispatcher.
			var errorHandler = (IErrorHandler)Activator.CreateInstance(errorHandlerType);
			foreach (ChannelDispatcherBase channelDispatcherBase in serviceHostBase.ChannelDispatchers)
			{
				// Dispatchers of any other ChannelDispatcherBase kind are skipped.
				var channelDispatcher = channelDispatcherBase as ChannelDispatcher;
				if (channelDispatcher != null)
					channelDispatcher.ErrorHandlers.Add(errorHandler);
			}
		}
	}
}
