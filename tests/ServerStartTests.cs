using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Security.Principal;
using VideoOS.Central.ServerAPI;
using VideoOS.Central.Shared.Command;
using Xunit;

namespace Central.Tests
{
	[Collection("Server")]
	public class ServerStartTests
	{
		readonly ServerFixture fixture;

		public ServerStartTests(ServerFixture fixture)
		{
			this.fixture = fixture;
		}

		static ICommand Connect()
		{
			if (ChannelServices.GetChannel("testclient") == null)
			{
				Hashtable props = new Hashtable();
				props["name"] = "testclient";
				ChannelServices.RegisterChannel(new TcpClientChannel(props, null), false);
			}
			return (ICommand)Activator.GetObject(typeof(ICommand), "tcp://localhost:" + ServerProxy.TcpRemotingPort + "/Command");
		}

		[Fact]
		public void RemotingClientLogsInAndPings()
		{
			ICommand command = Connect();
			Guid session = Guid.NewGuid();
			ServerRequest ping = new ServerRequest();
			ping.request = 999;
			ping.response = 4711;
			Assert.Equal(888, command.execute(ping, session).response);

			command.userLogin(new GenericPrincipal(new GenericIdentity("tester"), new string[0]), session, true);
			Assert.Equal(4711, command.execute(ping, session).response);
			command.userLogout(session);
		}

		[Fact]
		public void StopSavesTheConfigurationAndASecondStartWorks()
		{
			string config = Path.Combine(fixture.Root, "config", VideoOS.Central.Util.CentralConstants.ConfigFileName + ".xml");
			fixture.Stop();
			Assert.False(fixture.Server.running);
			Assert.True(File.Exists(config));
			int started = StartsLogged();
			fixture.Start();
			Assert.NotNull(fixture.Server.GetWebService());
			Assert.True(fixture.Server.running);
			// The log writes on after the second start too.
			Assert.True(ServerFixture.Wait(() => StartsLogged() > started, 10));
		}

		[Fact]
		public void AStartThatFailsThrows()
		{
			// The map service's port is taken, so opening the service fails.
			fixture.Stop();
			TcpListener busy = new TcpListener(IPAddress.Any, 22331);
			busy.Start();
			try
			{
				Assert.Throws<TargetInvocationException>(() => fixture.Start());
				Assert.False(fixture.Server.running);
			}
			finally
			{
				busy.Stop();
				fixture.Start();
			}
		}

		int StartsLogged()
		{
			int n = 0;
			foreach (string file in Directory.GetFiles(Path.Combine(fixture.Root, "logs"), "C*.log"))
				using (StreamReader reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
					n += reader.ReadToEnd().Split(new string[] { "start completed" }, StringSplitOptions.None).Length - 1;
			return n;
		}
	}
}
