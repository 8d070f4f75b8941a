/*
 * Hosts a greeting service on the loopback address and calls it through a client in the same
 * process. The first argument is taken as the port when it parses as an integer, and each
 * remaining argument is greeted and measured. It then triggers a server-side ArgumentException to
 * show it caught on the client, and prints the endpoint's call counts.
 */
using System;
using System.ServiceModel;
using WcfLib;

namespace Example
{
	[ServiceContract]
	public interface IGreeter
	{
		[OperationContract] string Greet(string name);
		[OperationContract] int Length(string name);
	}

	[ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Single)]
	public class Greeter : IGreeter
	{
		public string Greet(string name) => "Hello, " + name;

		public int Length(string name)
		{
			// Null or empty names are refused, which Main triggers below with an empty string.
			if (string.IsNullOrEmpty(name))
				throw new ArgumentException("name is empty");
			return name.Length;
		}
	}

	// Usage: Example.exe [port] name...   Hosts IGreeter on 127.0.0.1 and calls it once for each name.
	public static class Program
	{
		public static void Main(string[] args)
		{
			// Example: args {"9000","Ann"} give port 9000 and first 1, while {"Ann"} gives port
			// 18700 and first 0, so "Ann" is greeted rather than read as a port.
			int port = args.Length > 0 && int.TryParse(args[0], out int given) ? given : 18700;
			int first = args.Length > 0 && int.TryParse(args[0], out _) ? 1 : 0;

			using (new WcfHost<IGreeter>("127.0.0.1", port, new Greeter()))
			using (var client = new WcfClient<IGreeter>("127.0.0.1", port))
			{
				for (int i = first; i < args.Length; i++)
					Console.WriteLine("{0} ({1} letters)", client.ServerProxy.Greet(args[i]), client.ServerProxy.Length(args[i]));

				try
				{
					client.ServerProxy.Length("");
				}
				catch (ArgumentException ex)
				{
					Console.WriteLine("Server exception on the client: {0}: {1}", ex.GetType().Name, ex.Message);
				}

				Tuple<uint, uint> counts = WcfStat.GetStatInfo("127.0.0.1", port, false);
				Console.WriteLine("Calls to 127.0.0.1:{0}: one-way {1}, two-way {2}", port, counts.Item1, counts.Item2);
			}
		}
	}
}
