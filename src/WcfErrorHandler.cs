using System;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using Solrovia.Diagnostics;
using Solrovia.Serialization;

namespace WcfLib
{
	public class WcfErrorHandler : IErrorHandler
	{
		// Exceptions with this key in their Data array are treated specially, see TypedDynamicProxyClient.ProcessFault
		// It is used to present the original exception to the Automation server and prevent it from dropping a connection.
		// Without this the automation server sees faults of the type FaultException which would cause all connections to
		// be dropped.
		public const string ORIGINAL_EXCEPTION_KEY		= "OriginalException";

		private static readonly SolroviaLogger log = SolroviaLogger.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		public bool HandleError(Exception error)
		{
			// Indicate that we've handled the error. If we don't do this then the message shown
			// on the client indicates that the error wasn't handled at the server-side
			return true;
		}

		public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
		{
			if (error is FaultException)
				return;
			
			// So that we know there is some trouble on the server
			bool wrapped = error is TargetInvocationException && error.InnerException != null;
			if (!wrapped)
				log.Warn("Unexpected exception type", error);

			byte[] bytes = SerializationUtil.SerializeToByteArrayUsingBinaryFormatter(wrapped ? error.InnerException : error);
			string faultStr = Convert.ToBase64String(bytes);

			// Unfortunately we're left sending base64-encoded content in faults. It shouldn't make the network traffic
			// unreadable though, since the body is still plain text.
			var faultException = new FaultException(new FaultReason(faultStr), new FaultCode("Receiver"));
			MessageFault messageFault = faultException.CreateMessageFault();
			
			// Create message
			fault = Message.CreateMessage(version, messageFault, "");
		}
	}
}
