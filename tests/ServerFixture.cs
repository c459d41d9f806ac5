using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using VideoOS.Central.Server;
using Xunit;

namespace Central.Tests
{
	/// <summary>
	/// One server for the tests of the "Server" collection, started the way Main starts it (root
	/// folder with its subfolders, the static instance, OnStart) on a fresh root under /tmp, against
	/// the SQL stand-in that .ci/run starts. Tests reach its parts through Server.Instance.
	/// </summary>
	public sealed class ServerFixture : IDisposable
	{
		public readonly Server Server;
		public readonly string Root;

		public ServerFixture()
		{
			Root = Path.Combine(Path.GetTempPath(), "central-" + Guid.NewGuid().ToString("N"));
			foreach (string sub in new string[] { "images", "sounds", "config", "logs", "alarms", "displaydata" })
				Directory.CreateDirectory(Path.Combine(Root, sub));
			Server = new Server();
			typeof(Server).GetField("_server", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, Server);
			Server.RootPath = Root + "\\";
			// The install wizard stores the installing account as the server's administrator, and its Agree
			// starts the trial (without a key the server connects two hosts during the trial).
			if (VideoOS.Central.Util.Util.ReadRegistryValue("admin") == null)
				VideoOS.Central.Util.Util.WriteRegistryValue("admin", System.Security.Principal.WindowsIdentity.GetCurrent().Name);
			if (VideoOS.Central.Util.Util.ReadRegistryValue("SumCheck") == null)
				VideoOS.Central.Util.Util.SaveAndEncryptParameter("SumCheck", DateTime.Now.Ticks.ToString());
			Start();
		}

		public void Start()
		{
			Invoke("OnStart", new object[] { null });
			Assert.True(Server.running, "the server did not start: see " + Root + "/logs");
		}

		public void Stop()
		{
			Invoke("OnStop");
		}

		/// <summary>
		/// Stops and starts again, as the window's button does; the configuration is saved on the stop
		/// and loaded on the start.
		/// </summary>
		public void Restart()
		{
			Stop();
			Start();
		}

		void Invoke(string method, params object[] args)
		{
			typeof(Server).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Server, args);
		}

		public void Dispose()
		{
			Stop();
		}

		/// <summary>A port on 127.0.0.1 that nothing listens on, for a stand-in started by a test.</summary>
		public static int FreePort()
		{
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		/// <summary>Polls done every 100 ms until it holds or the seconds have passed.</summary>
		public static bool Wait(Func<bool> done, int seconds)
		{
			for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
				if (done())
					return true;
			return done();
		}
	}

	[CollectionDefinition("Server")]
	public class ServerCollection : ICollectionFixture<ServerFixture>
	{
	}
}
