/*
 * Unit tests for the static helpers in NetUtil and WcfCommon: address and endpoint resolution,
 * subnet comparison, port probing, URI and binding construction, config address normalisation,
 * concurrency-mode lookup, the synchronization-context scope and reading the caller's IP.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using Xunit;

namespace WcfLib.Tests
{
	public class HelperTests
	{
		[Fact]
		public void NetUtilResolvesAddressesAndEndpoints()
		{
			Assert.Equal(new IPEndPoint(IPAddress.Loopback, 9512), NetUtil.GetIPEndPointForClient("127.0.0.1:9512", true));
			Assert.Equal(IPAddress.Loopback, NetUtil.GetIPAddressForClient("localhost", true));
			// With false, an unresolvable name is expected to give IPAddress.None rather than
			// throw.
			Assert.Equal(IPAddress.None, NetUtil.GetIPAddressForClient("no-such-host.invalid", false));
			// A null host is expected to fall back to loopback.
			Assert.Equal(IPAddress.Loopback, NetUtil.GetFirstIPAddressFor(null));
			Assert.NotEmpty(NetUtil.GetAllLocalOperationalIPAddresses());
			Assert.False(string.IsNullOrEmpty(NetUtil.GetDnsNameOrIPAddress()));
			Assert.True(NetUtil.IsThisMachine(NetUtil.GetAllLocalOperationalIPAddresses()[0].ToString()));
			Assert.False(NetUtil.IsThisMachine("192.0.2.1"));
		}

		[Fact]
		public void NetUtilComparesSubnets()
		{
			var mask = IPAddress.Parse("255.255.255.0");
			Assert.True(NetUtil.InSameSubnetRange(IPAddress.Parse("10.1.2.3"), IPAddress.Parse("10.1.2.200"), mask));
			Assert.False(NetUtil.InSameSubnetRange(IPAddress.Parse("10.1.2.3"), IPAddress.Parse("10.1.3.3"), mask));
		}

		[Fact]
		public void NetUtilTellsWhetherAPortListens()
		{
			// Port 0 lets the OS choose a free port; once the listener stops, the same port is
			// expected to report not listening.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			try
			{
				Assert.True(NetUtil.IsListening("127.0.0.1", port, 2000).Result);
			}
			finally { listener.Stop(); }
			Assert.False(NetUtil.IsListening("127.0.0.1", port, 2000).Result);
		}

		[Fact]
		public void WcfCommonFormsUrisEndpointsAndBindings()
		{
			Assert.Equal("net.tcp://host:1234/SOLROVIA/ICalc", WcfCommon.FormUri("host", 1234, typeof(ICalc)));
			Assert.Equal(new Uri("net.tcp://host:1234/SOLROVIA/ICalc"), WcfCommon.GetServerEndPoint("host", 1234, typeof(ICalc)).Uri);
			// A zero timeout is expected to select the default WcfCommon.SendTimeout, while 1500
			// is taken as milliseconds.
			var binding = (NetTcpBinding)WcfCommon.CreateStandardBinding(false, 0);
			Assert.Equal(TimeSpan.FromMilliseconds(WcfCommon.SendTimeout), binding.SendTimeout);
			Assert.Equal(SecurityMode.None, binding.Security.Mode);
			Assert.Equal(TimeSpan.FromMilliseconds(1500), WcfCommon.CreateStandardBinding(false, 1500).SendTimeout);
		}

		[Fact]
		public void NormaliseConfigAddressKeepsIPsResolvesLocalhostAndRulesOnAny()
		{
			Assert.Equal("10.1.2.3", WcfCommon.NormaliseConfigAddress(" 10.1.2.3 ", false));
			Assert.Equal(NetUtil.GetDnsNameOrIPAddress(), WcfCommon.NormaliseConfigAddress("LocalHost", false));
			Assert.Equal("server1", WcfCommon.NormaliseConfigAddress("server1", false));
			Assert.Equal("0.0.0.0", WcfCommon.NormaliseConfigAddress("*", true));
			Assert.Equal("0.0.0.0", WcfCommon.NormaliseConfigAddress("", true));
			var ex = Assert.Throws<InvalidOperationException>(() => WcfCommon.NormaliseConfigAddress("*", false));
			Assert.Equal("Can't use '*' (any IP)", ex.Message);
		}

		[Fact]
		public void SingleConcurrencyModeIsReadFromTheServiceBehavior()
		{
			Assert.True(WcfCommon.IsSingleConcurrencyMode(typeof(Calc)));
			Assert.False(WcfCommon.IsSingleConcurrencyMode(typeof(SharedCalc)));
			// A type without a ServiceBehavior attribute is expected to throw rather than default
			// to either mode.
			var ex = Assert.Throws<InvalidOperationException>(() => WcfCommon.IsSingleConcurrencyMode(typeof(object)));
			Assert.Equal("Must declare ConcurrencyMode", ex.Message);
		}

		[Fact]
		public void WcfSyncContextIsSetUntilDisposed()
		{
			SynchronizationContext old = SynchronizationContext.Current;
			using (WcfCommon.SetWcfSyncContext())
			{
				Assert.NotNull(SynchronizationContext.Current);
				Assert.NotSame(old, SynchronizationContext.Current);
			}
			// Disposal restores the earlier context, null included.
			Assert.Same(old, SynchronizationContext.Current);
		}

		[Fact]
		public void ClientIPIsEmptyOutsideACallAndReadInsideOne()
		{
			// Outside a service call the client IP is expected to be empty.
			Assert.Equal(string.Empty, WcfCommon.GetClientIP());
			using (new WcfHost<ICalc>("127.0.0.1", 18610, new Calc()))
			using (var client = new WcfClient<ICalc>("127.0.0.1", 18610))
			{
				// Mono's net.tcp transport gives no RemoteEndpointMessageProperty (see README)
				Assert.Equal(Type.GetType("Mono.Runtime") == null ? "127.0.0.1" : string.Empty, client.ServerProxy.CallerIP());
			}
		}
	}
}
