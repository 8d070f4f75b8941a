/*
 * Contracts and services used by the tests. ICalc covers two-way, one-way, faulting,
 * caller-address and slow calls; Calc and SharedCalc differ only in their ConcurrencyMode, which
 * the tests compare. IWorker is a duplex contract whose Run calls the IProgress callback once per
 * step.
 */
using System;
using System.ServiceModel;
using System.Threading;

namespace WcfLib.Tests
{
	[ServiceContract]
	public interface ICalc
	{
		[OperationContract] int Add(int a, int b);
		[OperationContract(IsOneWay = true)] void Post(string text);
		[OperationContract] string Fail(string message);
		[OperationContract] string CallerIP();
		[OperationContract] void Sleep(int milliseconds);
	}

	[ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Single)]
	public class Calc : ICalc
	{
		/// <summary>
		/// Post is one-way, so tests wait on this event before reading LastPost.
		/// </summary>
		public readonly ManualResetEventSlim Posted = new ManualResetEventSlim();
		public string LastPost;

		public int Add(int a, int b) => a + b;
		public void Post(string text) { LastPost = text; Posted.Set(); }
		public string Fail(string message) => throw new ArgumentException(message);
		public string CallerIP() => WcfCommon.GetClientIP();
		public void Sleep(int milliseconds) => Thread.Sleep(milliseconds);
	}

	[ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Multiple)]
	public class SharedCalc : Calc
	{
	}

	[Serializable]
	public class NotAnException
	{
		/// <summary>
		/// Set by the OnDeserialized callback; a test checks it stays false to show no instance was
		/// built.
		/// </summary>
		public static bool Built;
		[System.Runtime.Serialization.OnDeserialized]
		private void done(System.Runtime.Serialization.StreamingContext context) => Built = true;
	}

	public interface IProgress
	{
		[OperationContract(IsOneWay = true)] void Report(int step);
	}

	[ServiceContract(CallbackContract = typeof(IProgress))]
	public interface IWorker
	{
		[OperationContract] int Run(int steps);
	}

	[ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Multiple)]
	public class Worker : IWorker
	{
		public int Run(int steps)
		{
			var callback = OperationContext.Current.GetCallbackChannel<IProgress>();
			for (int i = 1; i <= steps; i++)
				callback.Report(i);
			return steps;
		}
	}

	public class ProgressSink : IProgress
	{
		/// <summary>
		/// Three signals match Run(3) in the duplex test.
		/// </summary>
		public readonly CountdownEvent Reports = new CountdownEvent(3);
		public void Report(int step) => Reports.Signal();
	}
}
