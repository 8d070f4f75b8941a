/*
 * Integration tests that run WcfHost and WcfClient over net.tcp on loopback, each on its own fixed
 * port from 18601 to 18608. Parallel runs are turned off for the assembly, because captureErrors
 * swaps the process-wide Console.Error and tests share static state such as call statistics and
 * the in-process host lookup.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Description;
using Solrovia.Diagnostics;
using Solrovia.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WcfLib.Tests
{
	public class JobTests
	{
		private const string Local = "127.0.0.1";

		/// <summary>
		/// Redirects Console.Error, where SolroviaLogger writes, while action runs and returns what
		/// was written; the finally restores the old writer even when action throws.
		/// </summary>
		private static string captureErrors(Action action)
		{
			TextWriter old = Console.Error;
			var writer = new StringWriter();
			Console.SetError(writer);
			try { action(); }
			finally { Console.SetError(old); }
			return writer.ToString();
		}

		[Fact]
		public void HostServesTwoWayAndOneWayCalls()
		{
			var calc = new Calc();
			using (new WcfHost<ICalc>(Local, 18601, calc))
			using (var client = new WcfClient<ICalc>(Local, 18601))
			{
				Assert.Equal(5, client.ServerProxy.Add(2, 3));
				client.ServerProxy.Post("hello");
				Assert.True(calc.Posted.Wait(5000));
				Assert.Equal("hello", calc.LastPost);
				// With Single concurrency the client is expected to use a real channel, not the
				// host's instance.
				Assert.NotSame(calc, client.ServerProxy);
			}
		}

		[Fact]
		public void MultipleConcurrencyHostIsReachedInProcessUntilDisposed()
		{
			var calc = new SharedCalc();
			using (var client = new WcfClient<ICalc>(Local, 18602))
			{
				using (new WcfHost<ICalc>(Local, 18602, calc))
				{
					// With Multiple concurrency and a host in this process, the proxy is expected
					// to be the service object itself, and GetLocalHost no longer finds it once
					// the host is disposed.
					Assert.Same(calc, client.ServerProxy);
					Assert.Equal(WcfChannelState.Ok, client.GetChannelState());
				}
				Assert.Null(WcfCommon.GetLocalHost<ICalc>(Local, 18602));
			}
		}

		[Fact]
		public void ServerExceptionIsRethrownOnClient()
		{
			using (new WcfHost<ICalc>(Local, 18603, new Calc()))
			using (var client = new WcfClient<ICalc>(Local, 18603))
			{
				var ex = Assert.Throws<ArgumentException>(() => client.ServerProxy.Fail("bad id"));
				Assert.Equal("bad id", ex.Message);
				// After a fault, the same client is expected to keep working.
				Assert.Equal(3, client.ServerProxy.Add(1, 2));
			}

			// A peer's fault that holds no exception is refused before any object is built
			var peer = new ServiceHost(typeof(Calc));
			peer.AddServiceEndpoint(typeof(ICalc), WcfCommon.CreateStandardBinding(false, 0), WcfCommon.FormUri(Local, 18603, typeof(ICalc)));
			// A plain ServiceHost outside WcfHost sends faults with exception detail, so Fail's
			// argument reaches the client as the fault message.
			peer.Description.Behaviors.Find<ServiceDebugBehavior>().IncludeExceptionDetailInFaults = true;
			peer.Open();
			using (var client = new WcfClient<ICalc>(Local, 18603))
			{
				// The message is the Base64 form of a serialized NotAnException, which is not an
				// exception; the client is expected to refuse it with SerializationException while
				// Built stays false.
				string other = Convert.ToBase64String(SerializationUtil.SerializeToByteArrayUsingBinaryFormatter(new NotAnException()));
				Assert.Throws<SerializationException>(() => client.ServerProxy.Fail(other));
				Assert.False(NotAnException.Built);
			}
			peer.Abort();
		}

		[Fact]
		public void DuplexClientReceivesCallbacks()
		{
			var sink = new ProgressSink();
			// registerLocalHost false keeps the client from receiving the in-process Worker, so
			// callbacks travel over the duplex channel.
			using (new WcfHost<IWorker>(Local, 18604, new Worker(), registerLocalHost: false))
			using (var client = new WcfDuplexClient<IWorker, IProgress>(Local, 18604, sink))
			{
				Assert.Equal(3, client.ServerProxy.Run(3));
				Assert.True(sink.Reports.Wait(5000));
			}
		}

		[Fact]
		public void DuplexClientWithoutCallbackReportsMissingDirectInterface()
		{
			// Without a callback object, ServerProxy is expected to be null and
			// WcfClientExceptionThrown to carry the message checked below.
			using (var client = new WcfDuplexClient<IWorker, IProgress>(Local, 18605, null))
			{
				Exception thrown = null;
				client.WcfClientExceptionThrown += (s, e) => thrown = e;
				Assert.Null(client.ServerProxy);
				Assert.IsType<InvalidOperationException>(thrown);
				Assert.Equal("WcfClient.SetDirectInterface has not been called", thrown.Message);
			}
		}

		[Fact]
		public void ChannelIsRecreatedAfterHostGoesAndComesBack()
		{
			using (var client = new WcfClient<ICalc>(Local, 18606))
			{
				// No host listens yet, so the state is SolroviaFaulted before any call.
				Assert.Equal(WcfChannelState.SolroviaFaulted, client.GetChannelState());
				int recreated = 0;
				client.ChannelRecreated += (s, e) => recreated++;
				using (new WcfHost<ICalc>(Local, 18606, new Calc()))
					Assert.Equal(2, client.ServerProxy.Add(1, 1));
				Assert.Equal(WcfChannelState.Ok, client.GetChannelState());

				var gone = Record.Exception(() => client.ServerProxy.Add(1, 1));
				// Either a CommunicationException or a TimeoutException is accepted once the host
				// is gone.
				Assert.True(gone is CommunicationException || gone is TimeoutException, "host gone: " + gone);
				using (new WcfHost<ICalc>(Local, 18606, new Calc()))
					Assert.Equal(4, client.ServerProxy.Add(2, 2));
				// Only a lower bound on recreations is checked.
				Assert.True(recreated >= 2);
			}
		}

		[Fact]
		public void StatisticsCountCallsPerInterfaceAndEndpoint()
		{
			var calc = new Calc();
			using (new WcfHost<ICalc>(Local, 18607, calc))
			using (var client = new WcfClient<ICalc>(Local, 18607))
			{
				// Totals from GetStatInfo(1) are shared with other tests in the process, so only
				// growth over before is checked.
				int before = WcfStat.GetStatInfo(1).TryGetValue(typeof(ICalc), out var info) ? info.TotalCalls : 0;
				client.ServerProxy.Add(1, 2);
				client.ServerProxy.Post("x");
				Assert.True(calc.Posted.Wait(5000));

				// True is expected to give (1, 1) for Add and Post on this endpoint, false (0, 0),
				// and an unknown port null.
				Assert.Equal(Tuple.Create(1u, 1u), WcfStat.GetStatInfo(Local, 18607, true));
				Assert.Equal(Tuple.Create(0u, 0u), WcfStat.GetStatInfo(Local, 18607, false));
				Assert.Null(WcfStat.GetStatInfo(Local, 1, false));
				Assert.True(WcfStat.GetStatInfo(1)[typeof(ICalc)].TotalCalls >= before + 3);

				// A call lasting 2100 ms is expected to log a NotifyStubExecutionTime entry.
				string log = captureErrors(() => client.ServerProxy.Sleep(2100));
				Assert.Contains("[" + EventId.NotifyStubExecutionTime + "]", log);
			}
		}

		[Fact]
		public void HostThatCannotOpenLogsAndThrows()
		{
			// A raw TcpListener holds the port first, so the host is expected to fail to open,
			// throw and log WcfServerOpeningFailed.
			var listener = new TcpListener(IPAddress.Loopback, 18608);
			listener.Start();
			try
			{
				string log = captureErrors(() => Assert.ThrowsAny<Exception>(() => new WcfHost<ICalc>(Local, 18608, new Calc())));
				Assert.Contains("[" + EventId.WcfServerOpeningFailed + "]", log);
			}
			finally { listener.Stop(); }
		}

		[Fact]
		public void WcfExceptionMessageIsCauseAndMessage()
		{
			// The message is the cause name, a colon and the text; whitespace-only text leaves the
			// cause name alone.
			Assert.Equal("NoServersAvailable: all down", new WcfException(WcfException.ExceptionCause.NoServersAvailable, "all down").Message);
			Assert.Equal("FailedToSendToAnyServer", new WcfException(WcfException.ExceptionCause.FailedToSendToAnyServer, " ").Message);
		}
	}
}
