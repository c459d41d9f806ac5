/*
 * Checks that configuration changes a client makes through the remoting ICommand proxy reach the
 * server's configuration file and come back after a restart. The changes cover general settings, a
 * damaged file, hosts, alarm definitions, message filters, time profiles, video destinations,
 * priorities, folders, images, sounds and the test plug-in's items. Each test instance logs in one
 * session. Restart restarts the fixture's server and logs in again before any further call. Config
 * reads the XML file as plain text so tests can search for exact element strings, and Execute
 * sends numbered requests and returns only the response object.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Security.Principal;
using System.Threading;
using VideoOS.Central.PlugIn;
using VideoOS.Central.ServerAPI;
using VideoOS.Central.Shared;
using VideoOS.Central.Shared.Command;
using VideoOS.Central.Shared.Config;
using VideoOS.Central.Shared.Info;
using VideoOS.Central.Shared.Util;
using VideoOS.Central.Util;
using Xunit;

namespace Central.Tests
{
	/// <summary>
	/// The configuration jobs of a client over remoting (Command): each change is in the configuration file
	/// after a save and is there again after a restart. The plug-in is the test project's own
	/// (ConfigurationPlugIn.cs, built into plugin/).
	/// </summary>
	[Collection("Server")]
	public class ConfigurationTests : IDisposable
	{
		/// <summary>
		/// Must equal TestPlugIn.Id, or saves and reads of plug-in configuration would not reach
		/// the test plug-in.
		/// </summary>
		static readonly Guid PlugInId = new Guid("6a1f0c52-8d1e-4f0b-9a47-3c2e5b7d9e01");
		readonly ServerFixture fixture;
		readonly Guid session = Guid.NewGuid();
		/// <summary>
		/// Not readonly because Login replaces the proxy after every restart.
		/// </summary>
		ICommand command;

		public ConfigurationTests(ServerFixture fixture)
		{
			this.fixture = fixture;
			Login();
		}

		public void Dispose()
		{
			command.userLogout(session);
		}

		void Login()
		{
			// Registering the same channel name twice throws, so the channel is registered once
			// per process and later logins only create a proxy.
			if (ChannelServices.GetChannel("configclient") == null)
			{
				Hashtable props = new Hashtable();
				props["name"] = "configclient";
				ChannelServices.RegisterChannel(new TcpClientChannel(props, null), false);
			}
			command = (ICommand)Activator.GetObject(typeof(ICommand), "tcp://localhost:" + ServerProxy.TcpRemotingPort + "/Command");
			command.userLogin(new GenericPrincipal(new GenericIdentity("tester"), new string[0]), session, true);
		}

		void Restart()
		{
			fixture.Restart();
			Login();
		}

		string ConfigFile
		{
			// The file the server writes under the fixture's root, in its config folder.
			get { return Path.Combine(fixture.Root, "config", CentralConstants.ConfigFileName + ".xml"); }
		}

		string Config()
		{
			// A missing file reads as empty text, so a Contains check fails with a message instead
			// of throwing.
			return File.Exists(ConfigFile) ? File.ReadAllText(ConfigFile) : "";
		}

		/// <summary>
		/// Time profiles bind their calendar to a WinForms control, which needs a display under Mono: without
		/// one, an Xvfb that ends 30 s after its last client (this process) leaves.
		/// </summary>
		static void Display()
		{
			// Does nothing when a display is already set, including one set by an earlier call in
			// this process, so at most one Xvfb is started.
			if (Environment.GetEnvironmentVariable("DISPLAY") != null)
				return;
			// -displayfd 1 makes Xvfb write the display number it picked to its standard output,
			// and -nolisten tcp keeps it off the network.
			Process xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -terminate 30 -nolisten tcp") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
			// ReadLine blocks until Xvfb reports its number. For example, "1" becomes DISPLAY=:1.
			Environment.SetEnvironmentVariable("DISPLAY", ":" + xvfb.StandardOutput.ReadLine());
		}

		object Execute(int request, object obj, long idLong = 0)
		{
			ServerRequest r = new ServerRequest();
			r.request = request;
			r.obj = obj;
			r.idLong = idLong;
			// Only the response object is returned; the rest of the ServerResponse is not used by
			// these tests.
			return command.execute(r, session).obj;
		}

		/// <summary>What the status poll hands every client of the given kind.</summary>
		T Update<T>()
		{
			// Request 3 is the status poll. Single throws unless exactly one object of type T is
			// in objectsToUpdate.
			StatusContentRequest poll = new StatusContentRequest();
			return ((StatusContentResponse)Execute(3, poll)).objectsToUpdate.OfType<T>().Single();
		}

		/// <summary>
		/// Id 0 asks the server to assign the next id. Guid.Empty means no time profile; otherwise
		/// the enable rule ties firing to that profile being active.
		/// </summary>
		static ConfigAlarmDetail Definition(int id, string name, string source, Guid timeProfile)
		{
			Hashtable sources = new Hashtable();
			sources[source] = "";
			return new ConfigAlarmDetail(id, name, "", "Door forced", sources, new Hashtable(), 2, "", false, "", 0, "", "", timeProfile,
				new Hashtable(), null, null, ConfigAlarmDetail.EnableRule.WhenDefinitionIsEnabledAndTimeProfileIsActive, 100, 0);
		}

		ConfigAlarmDetail[] Definitions()
		{
			return command.getAllObjects(typeof(ConfigAlarmDetail), null, session).Cast<ConfigAlarmDetail>().ToArray();
		}

		int Alarms(int definition)
		{
			// The per-state counts of request 104 are summed into one total. For example,
			// {1,0,2,0} gives 3.
			return ((ArrayList)Execute(104, null, definition)).Cast<int>().Sum();
		}

		/// <summary>A connection of the test plug-in, which makes it an item of the plug-in.</summary>
		Guid AddDoor(string name)
		{
			// The new connection id becomes the item's Guid, because the test plug-in defines its
			// item under the connection id.
			Guid door = Guid.NewGuid();
			PlugInParameter p = new PlugInParameter();
			p.Key = "name";
			p.Value = name;
			command.saveObject(typeof(PlugInServerConfiguration), null, new PlugInServerConfiguration(PlugInId, door, new ArrayList { p }), session);
			return door;
		}

		PlugInItem[] Doors()
		{
			// "PLUGINITEMS" lists plug-in items rather than strings, so the results are cast to
			// PlugInItem.
			return command.getAllObjects(typeof(string), "PLUGINITEMS", session).Cast<PlugInItem>().ToArray();
		}

		void Command(Guid item, string text)
		{
			// Request 32 carries a command text for a plug-in item. The tests later find the same
			// text as the item's last event, or as the message that raises an alarm.
			PlugInCommand c = new PlugInCommand();
			c.itemID = item;
			c.command = text;
			Execute(32, c);
		}

		[Fact]
		public void GeneralSettingsAreSavedAndTheLicenceCheckStillRefuses()
		{
			GeneralSettings gs = (GeneralSettings)command.getObject(typeof(GeneralSettings), 0, session);
			gs.daysToKeepLog = 45;
			// A made-up key. After the restart ELKservers stays 0 and the trial mode stays on, so
			// the key is saved but not accepted.
			gs.ELK = "AAAA-BBBB-CCCC-DDDD";
			command.saveObject(typeof(GeneralSettings), null, gs, session);
			// The server writes the file some time after the save, so the check polls. The 15-unit
			// limit leaves a margin over the 10 seconds named in the message.
			Assert.True(ServerFixture.Wait(() => Config().Contains("<logDays>45</logDays>"), 15), "not saved within the 10 s: " + Config());
			Assert.Contains("<ELK>AAAA-BBBB-CCCC-DDDD</ELK>", Config());

			Restart();
			gs = (GeneralSettings)command.getObject(typeof(GeneralSettings), 0, session);
			Assert.Equal(45, gs.daysToKeepLog);
			Assert.Equal(0, gs.ELKservers);
			Assert.True(ServerFixture.Wait(() => ((GeneralSettings)command.getObject(typeof(GeneralSettings), 0, session)).DemoMode, 5), "not in trial");
		}

		[Fact]
		public void TheConfigurationFallsBackToPreviousWhenDamaged()
		{
			GeneralSettings gs = (GeneralSettings)command.getObject(typeof(GeneralSettings), 0, session);
			gs.daysToKeepLog = 51;
			command.saveObject(typeof(GeneralSettings), null, gs, session);
			Assert.True(ServerFixture.Wait(() => Config().Contains("<logDays>51</logDays>"), 15));
			gs.daysToKeepLog = 52;
			command.saveObject(typeof(GeneralSettings), null, gs, session);
			// Stopping must write the unsaved 52, as the next line checks, so the file is known to
			// hold 52 before it is damaged.
			fixture.Stop();
			Assert.Contains("<logDays>52</logDays>", Config());
			// Truncated XML that cannot be parsed. The server then starts from the previous good
			// configuration, which holds 51 and not 52.
			File.WriteAllText(ConfigFile, "<centralconfig><generalSettings><logDays>5");

			fixture.Start();
			Login();
			Assert.Equal(51, ((GeneralSettings)command.getObject(typeof(GeneralSettings), 0, session)).daysToKeepLog);
		}

		[Fact]
		public void HostsAreAddedChangedAndDeleted()
		{
			Guid id = Guid.NewGuid();
			// Ports "1" and an empty path are enough here, because the host only has to be stored,
			// not connected.
			ConfigHost host = new ConfigHost(id, "127.0.0.1", "op", "secret", "1", "op", "secret", "1", false, "", ConfigHost.ServerType.ImageServer, "Site A");
			command.saveObject(typeof(ConfigHost), null, host, session);
			host.Path = "Site B";
			command.saveObject(typeof(ConfigHost), null, host, session);
			Assert.Contains(command.getAllObjects(typeof(ConfigHost), null, session).Cast<ConfigHost>(), h => h.GuidHost == id);

			Restart();
			Assert.Contains("<guid>" + id + "</guid>", Config());
			Assert.Equal("Site B", ((ConfigHost)command.getObject(typeof(ConfigHost), id.ToString(), session)).Path);

			command.deleteHost(id, session);
			Assert.Null(command.getObject(typeof(ConfigHost), id.ToString(), session));
			Restart();
			// After the delete and a second restart the host's Guid must not appear anywhere in
			// the file.
			Assert.DoesNotContain(id.ToString(), Config());
		}

		[Fact]
		public void AlarmDefinitionsGetTheNextIdAndAreEnabledDisabledChangedAndDeleted()
		{
			// DefaultIfEmpty(0) lets Max work when no definition exists yet.
			int max = Definitions().Select(d => d.id).DefaultIfEmpty(0).Max();
			command.saveObject(typeof(ConfigAlarmDetail), null, Definition(0, "Fence", "door", Guid.Empty), session);
			command.saveObject(typeof(ConfigAlarmDetail), null, Definition(0, "Gate", "door", Guid.Empty), session);
			// Both saves used id 0. The server gives each one the next free number in order, so
			// Gate is Fence plus one.
			int fence = Definitions().Single(d => d.name == "Fence").id, id = Definitions().Single(d => d.name == "Gate").id;
			Assert.True(fence > max);
			Assert.Equal(fence + 1, id);

			ItemID definition = new ItemID(ItemType.AlarmDefinition, id.ToString());
			// Request 31 on the definition item. The value 2 puts its id in the
			// ConfigAlarmDisabled list, and 0 takes it out again.
			Execute(31, new ItemStatusRequest("", definition, null, 2));
			Assert.True(Update<ConfigAlarmDisabled>().ids.ContainsKey(id));
			Execute(31, new ItemStatusRequest("", definition, null, 0));
			Assert.False(Update<ConfigAlarmDisabled>().ids.ContainsKey(id));

			// Saving with an existing id replaces that definition instead of adding a new one.
			command.saveObject(typeof(ConfigAlarmDetail), null, Definition(id, "Gate 2", "door", Guid.Empty), session);
			Restart();
			// The file must hold the id directly followed by the new name.
			Assert.Contains("<id>" + id + "</id><name>Gate 2</name>", Config());
			Assert.Equal("Gate 2", ((ConfigAlarmDetail)command.getObject(typeof(ConfigAlarmDetail), id, session)).name);

			command.deleteObject(typeof(ConfigAlarmDetail), id.ToString(), null, session);
			command.deleteObject(typeof(ConfigAlarmDetail), fence.ToString(), null, session);
			Assert.Null(command.getObject(typeof(ConfigAlarmDetail), id, session));
		}

		[Fact]
		public void MessageFiltersAreSet()
		{
			command.setMsgFilter("Tamper", true, session);
			Assert.True(((ConfigFilterDetail)command.getObject(typeof(ConfigFilterDetail), "Tamper", session)).eventEnable);
			command.setMsgFilter("Tamper", false, session);
			Assert.Contains(command.getAllObjects(typeof(ConfigFilterDetail), null, session).Cast<ConfigFilterDetail>(), f => f.msg == "Tamper" && !f.eventEnable);

			Restart();
			Assert.Contains("<msg><id>Tamper</id><idClose /><enable>False</enable>", Config());
			Assert.False(((ConfigFilterDetail)command.getObject(typeof(ConfigFilterDetail), "Tamper", session)).eventEnable);
			// The fixture's root is a fresh install: its default filters pair the output messages too.
			Assert.Equal("Output Deactivated", ((ConfigFilterDetail)command.getObject(typeof(ConfigFilterDetail), "Output Activated", session)).msgClose);
		}

		static string Calendar(DateTime start, DateTime end, string more)
		{
			// The "s" format writes local time without a zone, for example 2020-01-02T13:05:00.
			// more adds the all-day or recurrence attributes.
			return "<calendar><appointment start=\"" + start.ToString("s") + "\" end=\"" + end.ToString("s") + "\" " + more + "/></calendar>";
		}

		[Fact]
		public void TimeProfilesAreSavedChangedAndDeleted()
		{
			// Saving a time profile needs a display under Mono, so one is set up before the first
			// save.
			Display();
			Guid id = Guid.NewGuid();
			DateTime today = DateTime.Today;
			TimeProfile profile = new TimeProfile(id, "Weekdays", "", Calendar(today, today, "allday=\"yes\""), "");
			command.saveObject(typeof(TimeProfile), null, profile, session);
			profile.Name = "Working days";
			command.saveObject(typeof(TimeProfile), null, profile, session);

			Restart();
			Assert.Contains("<id>" + id + "</id><name>Working days</name>", Config());
			Assert.Contains(command.getAllObjects(typeof(TimeProfile), null, session).Cast<TimeProfile>(), p => p.Id == id && p.Name == "Working days");

			command.deleteObject(typeof(TimeProfile), id.ToString(), null, session);
			Assert.DoesNotContain(command.getAllObjects(typeof(TimeProfile), null, session).Cast<TimeProfile>(), p => p.Id == id);
		}

		[Fact]
		public void ADefinitionLimitedToATimeProfileFiresOnlyInsideIt()
		{
			Display();
			Guid door = AddDoor("Back door");
			DateTime now = DateTime.Now, today = DateTime.Today;
			// Today all day is inside. Yesterday all day is outside. A daily two-hour window
			// around this time last week repeats today and is inside. A weekly window on
			// tomorrow's weekday is outside, which matches the inside array.
			string[] calendars =
			{
				Calendar(today, today, "allday=\"yes\""),
				Calendar(today.AddDays(-1), today.AddDays(-1), "allday=\"yes\""),
				Calendar(now.AddDays(-7).AddHours(-1), now.AddDays(-7).AddHours(1), "recurrence=\"daily\""),
				Calendar(now.AddDays(-7).AddHours(-1), now.AddDays(-7).AddHours(1), "recurrence=\"weekly\" days=\"" + now.AddDays(1).DayOfWeek + "\""),
			};
			bool[] inside = { true, false, true, false };
			// Earlier runs may have left alarms under the same definition ids, so each count is
			// taken before the command and compared as a difference.
			int[] ids = new int[calendars.Length], before = new int[calendars.Length];
			for (int i = 0; i < calendars.Length; i++)
			{
				Guid profile = Guid.NewGuid();
				command.saveObject(typeof(TimeProfile), null, new TimeProfile(profile, "Profile " + i, "", calendars[i], ""), session);
				command.saveObject(typeof(ConfigAlarmDetail), null, Definition(0, "Door " + profile, door.ToString(), profile), session);
				ids[i] = Definitions().Single(d => d.name == "Door " + profile).id;
				before[i] = Alarms(ids[i]);
			}

			Command(door, "Door forced");
			for (int i = 0; i < calendars.Length; i++)
			{
				// The failure message names the calendar whose definition fired wrongly.
				Assert.True(Alarms(ids[i]) == before[i] + (inside[i] ? 1 : 0), calendars[i]);
				command.deleteObject(typeof(ConfigAlarmDetail), ids[i].ToString(), null, session);
			}
			command.deleteObject(typeof(PlugInServerConfiguration), door.ToString(), null, session);
		}

		[Fact]
		public void VideoDestinationsAreSavedAndShowACamera()
		{
			// Without a key the server connects two hosts during the trial that the wizard's Agree starts.
			if (String.IsNullOrEmpty(Util.LoadAndDecryptParameter("SumCheck")))
			{
				// Any non-empty value makes the parameter present; Restart lets the server start
				// with it.
				Util.SaveAndEncryptParameter("SumCheck", DateTime.Now.Ticks.ToString());
				Restart();
			}
			// A listener on a free loopback port acts as the video wall. The server connects to it
			// when asked to show a camera.
			TcpListener matrix = new TcpListener(IPAddress.Loopback, 0);
			matrix.Start();
			Guid id = Guid.NewGuid();
			VideoDestinationDetail wall = new VideoDestinationDetail(id, "Wall", "127.0.0.1", "1", "wallpass", "12", "640x480", "F5");
			command.saveObject(typeof(VideoDestinationDetail), null, wall, session);
			// The destination is first saved with port "1" and then changed to the listener's
			// port, which tests an update of an existing destination.
			wall.port = ((IPEndPoint)matrix.LocalEndpoint).Port.ToString();
			command.saveObject(typeof(VideoDestinationDetail), null, wall, session);
			Restart();
			Assert.Contains("<port>" + wall.port + "</port>", Config());
			Assert.Equal(wall.port, ((VideoDestinationDetail)command.getObject(typeof(VideoDestinationDetail), id.ToString(), session)).port);

			// A camera of a host: the event server stand-in's
			string dir = Path.Combine(fixture.Root, "event-standin");
			// The camera line's fifth field is a fixed Guid, and the connect line sent to the wall
			// must carry that same Guid.
			Directory.CreateDirectory(dir);
			File.WriteAllText(Path.Combine(dir, "cameras.txt"), "id=ES9\nname=Gate site\nclassification=EventServer\naliveinterval=60\n" +
				"Camera;CAM1;Gate;Enabled;0c7ad5a3-5a8b-4c3e-9d27-6f1e2b3c4d5e\n");
			string exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/StandInServer/bin/Debug/net48/StandInServer.exe"));
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			Guid host = Guid.NewGuid();
			// cameras.txt is a relative path, resolved against WorkingDirectory, which is the dir
			// that holds the file.
			using (Process eventServer = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" event " + port + " op secret cameras.txt")
				{ WorkingDirectory = dir, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true }))
			{
				try
				{
					eventServer.StandardOutput.ReadLine();
					command.saveObject(typeof(ConfigHost), null, new ConfigHost(host, "127.0.0.1", "op", "secret", port.ToString(), "op", "secret", "1",
						false, "Gate site", ConfigHost.ServerType.ImageServer, ""), session);
					Assert.True(ServerFixture.Wait(() => command.getCameraListForHost(host, session).Count > 0, 30), "no camera from the event server");
					string camera = (string)command.getCameraListForHost(host, session)[0];

					LiveVideoRequest show = new LiveVideoRequest();
					show.deviceId = camera;
					show.windowId = id.ToString();
					// Request 40 asks for the camera on the window whose id is the destination's
					// id.
					Execute(40, show);
					matrix.Server.ReceiveTimeout = 30000;
					using (TcpClient peer = matrix.AcceptTcpClient())
					{
						StreamReader reader = new StreamReader(peer.GetStream());
						StreamWriter writer = new StreamWriter(peer.GetStream()) { AutoFlush = true, NewLine = "\n" };
						// The exchange is tab-separated and ends each line with \n. The server
						// first sends hello with the wall's password, then after OK sends connect
						// with the camera Guid, empty fields, the saved 12 and 640x480, and the
						// camera's name.
						Assert.Equal("hello\twallpass", reader.ReadLine());
						writer.WriteLine("OK smart matrix");
						Assert.Equal("connect\t0c7ad5a3-5a8b-4c3e-9d27-6f1e2b3c4d5e\t\t\t\t\t12\t640x480\tGate", reader.ReadLine());
						writer.WriteLine("OK");
					}
				}
				finally
				{
					command.deleteHost(host, session);
					eventServer.Kill();
					matrix.Stop();
				}
			}
			command.deleteObject(typeof(VideoDestinationDetail), id.ToString(), null, session);
			Assert.Empty(command.getAllObjects(typeof(VideoDestinationDetail), null, session).Cast<VideoDestinationDetail>().Where(d => d.id == id));
		}

		[Fact]
		public void PrioritiesAndFoldersReachTheClients()
		{
			PriorityDefinition priorities = new PriorityDefinition();
			// Index 0 is written as name1 and read back as PriorityText(1), so the texts are
			// stored at zero-based positions and read back one-based.
			priorities.priorityText[0] = "Fire";
			command.saveObject(typeof(PriorityDefinition), null, priorities, session);
			ConfigFolders folders = new ConfigFolders();
			folders.AddFolder("servers", "North/Depot");
			// Folders go through request 102, not saveObject. The status poll then hands them to
			// every client.
			Execute(102, folders);
			Assert.Equal("Fire", Update<PriorityDefinition>().PriorityText(1));
			Assert.Contains("North/Depot", Update<ConfigFolders>().FolderNodes("servers").Cast<string>());

			Restart();
			Assert.Contains("<name1>Fire</name1>", Config());
			Assert.Contains("<folders><servers><path>North/Depot</path></servers></folders>", Config());
			Assert.Equal("Fire", Update<PriorityDefinition>().PriorityText(1));
		}

		[Fact]
		public void ImagesAndSoundsAreStoredListedAndDeleted()
		{
			byte[] png = { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 }, wav = { 0x52, 0x49, 0x46, 0x46, 4, 5 };
			// The file name picks the store: the .png lands in the IMAGES list and the .wav in
			// SOUNDS, and the .wav is written to the root's sounds folder.
			command.saveObject(typeof(byte), "logo.png", png, session);
			command.saveObject(typeof(byte), "bell.wav", wav, session);
			Assert.Contains("logo.png", command.getAllObjects(typeof(string), "IMAGES", session).Cast<string>());
			Assert.Contains("bell.wav", command.getAllObjects(typeof(string), "SOUNDS", session).Cast<string>());
			Assert.Equal(png, (byte[])command.getObject(typeof(byte), "logo.png", session));
			Assert.Equal(wav, File.ReadAllBytes(Path.Combine(fixture.Root, "sounds", "bell.wav")));

			// Deleting uses the singular keys IMAGE and SOUND, while listing uses IMAGES and
			// SOUNDS.
			command.deleteObject(typeof(string), "IMAGE", "logo.png", session);
			command.deleteObject(typeof(string), "SOUND", "bell.wav", session);
			Assert.Empty(command.getAllObjects(typeof(string), "IMAGES", session));
			Assert.Empty(command.getAllObjects(typeof(string), "SOUNDS", session));
		}

		[Fact]
		public void PlugInsListTheirTypesAndItemsTakeTheirConfigurationAndCommands()
		{
			// The test plug-in declares exactly one item type, so Single fails if any other
			// plug-in is loaded.
			PlugInItemTypeDefinition type = command.getAllObjects(typeof(string), "PLUGINTYPES", session).Cast<PlugInItemTypeDefinition>().Single();
			Assert.Equal(PlugInId, type.PlugInGuid);
			// The layout is the parameter-key-to-kind table the plug-in gives for its connections;
			// "name" maps to "text".
			Assert.Equal("text", ((Hashtable)command.getObject(typeof(PlugInItemTypeDefinition), PlugInId.ToString(), session))["name"]);

			Guid door = AddDoor("Front door");
			Assert.Contains(Doors(), d => d.Guid == door && d.Name == "Front door");
			Command(door, "Door forced");
			PlugInServerConfiguration config = (PlugInServerConfiguration)command.getObject(typeof(PlugInServerConfiguration), door.ToString(), session);
			// The command text comes back to the plug-in as an event, and the plug-in stores it as
			// the connection's "last event" parameter.
			Assert.Contains(config.Parameters.Cast<PlugInParameter>(), p => p.Key == "last event" && (string)p.Value == "Door forced");

			Restart();
			// The plug-in's connections are written into the server's file as connection elements
			// keyed by id.
			Assert.Contains("<connection id=\"" + door + "\">", Config());
			Assert.Contains(Doors(), d => d.Guid == door);

			command.deleteObject(typeof(PlugInServerConfiguration), door.ToString(), null, session);
			Assert.DoesNotContain(Doors(), d => d.Guid == door);
			Restart();
			Assert.DoesNotContain(door.ToString(), Config());
		}

		[Fact]
		public void APlugInThatFailsToSaveLeavesTheSavedConfiguration()
		{
			Guid door = AddDoor("Side door"), broken = Guid.NewGuid();
			// The door must be in the file before the broken save, so that its later absence would
			// mean the file was overwritten.
			Assert.True(ServerFixture.Wait(() => Config().Contains(door.ToString()), 15), "not saved within the 10 s");
			// The test plug-in fails to write a parameter without a value.
			PlugInParameter empty = new PlugInParameter();
			empty.Key = "note";
			// The parameter has no Value, so the plug-in's ConfigurationSave throws when it calls
			// ToString on it.
			command.saveObject(typeof(PlugInServerConfiguration), null, new PlugInServerConfiguration(PlugInId, broken, new ArrayList { empty }), session);
			try
			{
				// Passes only if the door stays in the file for the whole wait, which shows that
				// the failed save left the previous file in place.
				Assert.False(ServerFixture.Wait(() => !Config().Contains(door.ToString()), 15), "saved without the plug-in's connections");
			}
			finally
			{
				// The broken connection is removed first, and then the door, so both are gone
				// whichever assertion failed.
				command.deleteObject(typeof(PlugInServerConfiguration), broken.ToString(), null, session);
				command.deleteObject(typeof(PlugInServerConfiguration), door.ToString(), null, session);
			}
		}
	}
}
