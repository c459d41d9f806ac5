using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using VideoOS.Central.Server;
using VideoOS.Central.Shared.Command;
using VideoOS.Central.Util;
using Xunit;

namespace Central.Tests
{
	/// <summary>
	/// The event-server path of the started server (ServerController → PacketHandler → HostSession) against
	/// the event-server stand-in (StandInServer event), started as a process on a free port for each test.
	/// </summary>
	[Collection("Server")]
	public class EventPathTests : IDisposable
	{
		const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
		readonly ServerFixture fixture;
		readonly string dir = Path.Combine(Path.GetTempPath(), "central-event-" + Guid.NewGuid().ToString("N"));
		readonly Guid host = Guid.NewGuid();
		Process standIn;
		readonly StringWriter standInOutput = new StringWriter();

		public EventPathTests(ServerFixture fixture)
		{
			this.fixture = fixture;
			Directory.CreateDirectory(dir);
			// Without a key the server connects two hosts during the trial that the wizard's Agree starts.
			if (String.IsNullOrEmpty(Util.LoadAndDecryptParameter("SumCheck")))
			{
				Util.SaveAndEncryptParameter("SumCheck", DateTime.Now.Ticks.ToString());
				fixture.Restart();
			}
		}

		public void Dispose()
		{
			Call(Static("Managers.ServerConfigManager"), "deleteConfigHost", host, Guid.Empty);
			if (standIn != null && !standIn.HasExited)
				standIn.Kill();
			Directory.Delete(dir, true);
		}

		static object Call(object target, string method, params object[] args)
		{
			return target.GetType().GetMethod(method, Any, null, Array.ConvertAll(args, a => a.GetType()), null).Invoke(target, args);
		}

		static object Static(string type)
		{
			return typeof(Server).Assembly.GetType("VideoOS.Central.Server." + type).GetProperty("Instance", Any).GetValue(null, null);
		}

		/// <summary>
		/// Starts the stand-in with one camera and configures it as a host (type 1, as the XML stores
		/// an event server) whose image-server port is closed.
		/// </summary>
		void Connect(string password, int aliveInterval, string id = "ES1")
		{
			string data = Path.Combine(dir, "cameras.txt");
			File.WriteAllText(data, "id=" + id + "\nname=Site\nclassification=EventServer\naliveinterval=" + aliveInterval + "\nCamera;CAM1;Front door;Enabled\n");
			string exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/StandInServer/bin/Debug/net48/StandInServer.exe"));
			int port = ServerFixture.FreePort();
			standIn = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" event " + port + " op secret \"" + data + "\"")
				{ UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
			standIn.OutputDataReceived += (s, e) => { lock (standInOutput) standInOutput.WriteLine(e.Data); };
			standIn.BeginOutputReadLine();
			Assert.True(ServerFixture.Wait(() => Output().Contains("listening"), 20), "the stand-in did not start: " + Output());

			ConfigHost ch = new ConfigHost(host, "127.0.0.1", "op", password, port.ToString(), "op", "secret", ServerFixture.FreePort().ToString(),
				true, "Site", ConfigHost.ServerType.ImageServer, "");
			Call(Static("Managers.ServerConfigManager"), "setConfigHost", ch, "test");
		}

		string Output()
		{
			lock (standInOutput)
				return standInOutput.ToString();
		}

		ServerSessionInfo Session()
		{
			return (ServerSessionInfo)Call(Call(fixture.Server, "getServerController"), "getServerSessionInfo", host);
		}

		bool Connected()
		{
			ServerSessionInfo ssi = Session();
			return ssi != null && ssi.getState() == ServerSessionInfo.SessionState.connected;
		}

		BaseItem Camera()
		{
			return (BaseItem)Call(Call(fixture.Server, "GetItemStatus"), "Item", "ES1_CAM1_Front door");
		}

		int StoredEvents(string status)
		{
			using (SqlConnection c = ((ISQLmanager)Call(fixture.Server, "getSQLmanager")).getOpenConnection())
			{
				SqlCommand count = new SqlCommand("SELECT COUNT(*) FROM EVENTS WHERE serverGuid=@guid AND camera=@camera AND status=@status", c);
				count.Parameters.AddWithValue("@guid", host.ToString());
				count.Parameters.AddWithValue("@camera", "ES1_CAM1_Front door");
				count.Parameters.AddWithValue("@status", status);
				return Convert.ToInt32(count.ExecuteScalar());
			}
		}

		[Fact]
		public void SignsInListsTheCamerasAndStoresABubble()
		{
			Connect("secret", 60);
			Assert.True(ServerFixture.Wait(Connected, 30), "no sign-in: " + Output());
			Assert.True(ServerFixture.Wait(() => Camera() != null && Camera().ParentGuid == host && Camera().AvailableOnServer, 10), "no status list: " + Output());

			Call(Static("Managers.ConfigFilterManager"), "addSetMsgFilter", "Motion Started", "", true, "SCIO");
			standIn.StandardInput.WriteLine("CAM1 Motion Started");
			standIn.StandardInput.Flush();
			Assert.True(ServerFixture.Wait(() => StoredEvents("Motion Started") == 1, 10), "the event was not stored: " + Output());
		}

		[Fact]
		public void ALongServerIdInThreeByteCharactersIsReadAndSentBackWhole()
		{
			// 24000 bytes: the replies naming the id span several reads, one of which ends inside a
			// character, and the server's requests naming it are over 10000 bytes.
			Connect("secret", 60, new string('\u76e3', 8000));
			Assert.True(ServerFixture.Wait(() => Output().Contains("<statuslist>"), 30), "no status list");
		}

		[Fact]
		public void AWrongPasswordClosesTheConnection()
		{
			Connect("wrong", 60);
			Assert.True(ServerFixture.Wait(() => Output().Contains("<status>Error</status>"), 30), "no sign-in reply: " + Output());
			Assert.True(ServerFixture.Wait(() => Output().Contains("connection closed"), 10), "the connection stayed open: " + Output());
			Assert.False(Connected());
		}

		[Fact]
		public void ASilentEventServerTimesOut()
		{
			Connect("secret", 1);
			Assert.True(ServerFixture.Wait(Connected, 30), "no sign-in: " + Output());
			Assert.True(ServerFixture.Wait(() => Camera() != null && Camera().ParentGuid == host, 10), "no status list: " + Output());
			// Alive messages every half second keep the session for more than the two intervals.
			Thread.Sleep(3000);
			Assert.True(Connected());

			// Stopped, the stand-in keeps its connection open but sends nothing more.
			Process.Start("kill", "-STOP " + standIn.Id).WaitForExit();
			Assert.True(ServerFixture.Wait(() => !Connected(), 10), "the silent host stayed connected");
		}
	}
}
