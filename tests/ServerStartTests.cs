using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Security.Principal;
using System.Windows.Forms;
using VideoOS.Central.Server;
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

		[Fact]
		public void AFailedStartFromTheWindowLeavesItOpen()
		{
			WizardServiceTests.Display();
			fixture.Stop();
			TcpListener busy = new TcpListener(IPAddress.Any, 22331);
			busy.Start();
			try
			{
				using (Form window = (Form)Activator.CreateInstance(typeof(MainForm), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { fixture.Server }, null))
				using (Timer ok = new Timer())
				{
					// The error box is answered as a user answers it.
					int answered = 0;
					ok.Interval = 200;
					ok.Tick += (s, e) => { foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != window).ToArray()) { box.Close(); answered++; } };
					ok.Start();
					typeof(MainForm).GetMethod("StartStopButton_Click", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(window, new object[] { null, EventArgs.Empty });
					Assert.Equal(1, answered);
					Assert.False(fixture.Server.running);
				}
			}
			finally
			{
				busy.Stop();
				fixture.Start();
			}
		}

		[Fact]
		public void AWindowThatCannotOpenLeavesItsErrorInTheLog()
		{
			// With no display the window's construction throws, before anything has started the log.
			string root = Path.Combine(Path.GetTempPath(), "central-window-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(root);
			string rootpath = VideoOS.Central.Util.Util.ReadRegistryValue("rootpath");
			try
			{
				ProcessStartInfo window = new ProcessStartInfo("mono", "\"" + fixture.Server.GetType().Assembly.Location + "\" -x /ROOTPATH=" + root) { UseShellExecute = false };
				window.EnvironmentVariables["DISPLAY"] = "";
				using (Process server = Process.Start(window))
					Assert.True(server.WaitForExit(60000));
				Assert.Contains("Window exception", File.ReadAllText(Directory.GetFiles(Path.Combine(root, "logs"), "C*.log").Single()));
			}
			finally
			{
				if (rootpath != null)
					VideoOS.Central.Util.Util.WriteRegistryValue("rootpath", rootpath);
				else
					VideoOS.Central.Util.Util.RemoveRegistryValue("rootpath");
				Directory.Delete(root, true);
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
