using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using VideoOS.Central.Server;
using VideoOS.Central.ServerAPI;
using VideoOS.Central.Shared.Alarm;
using VideoOS.Central.Shared.Command;
using VideoOS.Central.Shared.Info;
using VideoOS.Central.Util;
using Xunit;

namespace Central.Tests
{
	/// <summary>
	/// Events from the event-server stand-in (started by each test) becoming alarms in the started server,
	/// and the alarm handling of a remoting client (Command): list, read with its reservation, unlock,
	/// update, mass update, count, bookmarks, clean-up; the trial's two hosts, auto-close and expiry.
	/// Alarms are told apart by their camera ids, which name a server id of the test's own.
	/// </summary>
	[Collection("Server")]
	public class AlarmTests : IDisposable
	{
		/// <summary>
		/// Covers private and static members too, so OldAlarmsExpire can reach the alarm manager's
		/// singleton property and its getAlarmInfo overload by reflection.
		/// </summary>
		const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
		readonly ServerFixture fixture;
		readonly ICommand cmd;
		/// <summary>
		/// admin does most of the work; other acts as a second client, and whether its read gets
		/// details shows whether an alarm is reserved by another session.
		/// </summary>
		readonly Guid admin = Guid.NewGuid(), other = Guid.NewGuid();
		readonly string dir = Path.Combine(Path.GetTempPath(), "central-alarm-" + Guid.NewGuid().ToString("N"));
		readonly Dictionary<Process, StringBuilder> standIns = new Dictionary<Process, StringBuilder>();
		/// <summary>
		/// Hosts and definitions are recorded as soon as they are created, so Dispose deletes them
		/// even when an assertion fails part-way.
		/// </summary>
		readonly List<Guid> hosts = new List<Guid>();
		readonly List<int> definitions = new List<int>();
		/// <summary>
		/// Latest copy of every alarm seen in the admin's list, by key. Entries are replaced when
		/// an alarm comes again and are never removed, so a cleaned-up alarm stays here with its
		/// last state.
		/// </summary>
		readonly Dictionary<long, AlarmInfo> alarms = new Dictionary<long, AlarmInfo>();

		public AlarmTests(ServerFixture fixture)
		{
			this.fixture = fixture;
			Directory.CreateDirectory(dir);
			// Without a key the server connects two hosts during the trial that the wizard's Agree starts.
			if (String.IsNullOrEmpty(Util.LoadAndDecryptParameter("SumCheck")))
			{
				Util.SaveAndEncryptParameter("SumCheck", DateTime.Now.Ticks.ToString());
				// The restart happens only when the parameter was written just now, so the server
				// starts with it present.
				fixture.Restart();
			}
			// Registering a second channel with the same name throws, so the channel is registered
			// once per process and reused by later test instances.
			if (ChannelServices.GetChannel("testclient") == null)
			{
				Hashtable props = new Hashtable();
				props["name"] = "testclient";
				ChannelServices.RegisterChannel(new TcpClientChannel(props, null), false);
			}
			// A proxy to the server's well-known Command object on its remoting port; the
			// connection is made on the first call.
			cmd = (ICommand)Activator.GetObject(typeof(ICommand), "tcp://localhost:" + ServerProxy.TcpRemotingPort + "/Command");
			foreach (Guid session in new Guid[] { admin, other })
			{
				cmd.userLogin(new GenericPrincipal(new GenericIdentity("tester"), new string[0]), session, true);
				// The filter names every alarm state and the latest end time DateTime allows, so
				// request 101 leaves no alarm out by state or time.
				LoadFilter lf = new LoadFilter();
				lf.states = new Hashtable();
				foreach (AlarmInfo.stateEnum state in Enum.GetValues(typeof(AlarmInfo.stateEnum)))
					lf.states[state] = "";
				lf.endTimeTick = DateTime.MaxValue.Ticks;
				Exec(session, 101, lf);
			}
		}

		public void Dispose()
		{
			foreach (int id in definitions)
				cmd.deleteObject(typeof(ConfigAlarmDetail), id.ToString(), null, admin);
			foreach (Guid host in hosts)
				cmd.deleteHost(host, admin);
			foreach (Process p in standIns.Keys)
				if (!p.HasExited)
					p.Kill();
			cmd.userLogout(admin);
			cmd.userLogout(other);
			Directory.Delete(dir, true);
		}

		/// <summary>
		/// Wraps a request number, an optional payload and a long id (the alarm key or definition
		/// id in these tests) into a ServerRequest and executes it for the given session.
		/// </summary>
		ServerResponse Exec(Guid session, int request, object obj = null, long idLong = 0)
		{
			ServerRequest r = new ServerRequest();
			r.request = request;
			r.response = 4711;
			r.obj = obj;
			r.idLong = idLong;
			return cmd.execute(r, session);
		}

		string Output(Process p)
		{
			lock (standIns[p])
				return standIns[p].ToString();
		}

		/// <summary>
		/// Starts a stand-in event server with the cameras CAM1 (Front door) and CAM2 (Yard) under a new
		/// server id, and configures it as a host; returns the server id (the start of its camera ids).
		/// </summary>
		string EventServer(out Process standIn, out Guid host)
		{
			// AL plus six upper-case hex digits, such as AL3F9C0A. Camera ids are formed as
			// id_camera_name, for example AL3F9C0A_CAM1_Front door, so no two tests share an
			// alarm.
			string id = "AL" + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpper();
			string data = Path.Combine(dir, id + ".txt");
			File.WriteAllText(data, "id=" + id + "\nname=Site\nclassification=EventServer\naliveinterval=60\nCamera;CAM1;Front door;Enabled\nCamera;CAM2;Yard;Enabled\n");
			string exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/StandInServer/bin/Debug/net48/StandInServer.exe"));
			int port = ServerFixture.FreePort();
			// The arguments are the event mode, the port, the op/secret credentials and the data
			// file. Standard input is redirected so Send can write events, and standard output so
			// the test can watch for "listening".
			Process p = standIn = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" event " + port + " op secret \"" + data + "\"")
				{ UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
			StringBuilder output = standIns[p] = new StringBuilder();
			// The handler runs on another thread. At the end of the stream e.Data is null, which
			// appends an empty line.
			p.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
			p.BeginOutputReadLine();
			Assert.True(ServerFixture.Wait(() => Output(p).Contains("listening"), 20), "the stand-in did not start: " + Output(p));

			host = Guid.NewGuid();
			hosts.Add(host);
			cmd.saveObject(typeof(ConfigHost), host.ToString(), new ConfigHost(host, "127.0.0.1", "op", "secret", port.ToString(), "op", "secret",
				ServerFixture.FreePort().ToString(), true, "Site", ConfigHost.ServerType.ImageServer, ""), admin);
			return id;
		}

		/// <summary>An event server whose sign-in and status list (camera CAM1) the server has taken.</summary>
		string ConnectedEventServer(out Process standIn, out Guid host)
		{
			string id = EventServer(out standIn, out host);
			// An out parameter cannot be captured by a lambda, so host is copied into h first.
			Guid h = host;
			// A connected session alone is not enough: the test also waits for the CAM1 item,
			// which appears only once the status list has been taken.
			Assert.True(ServerFixture.Wait(() => State(h) == ServerSessionInfo.SessionState.connected, 30), "no sign-in: " + Output(standIn));
			Assert.True(ServerFixture.Wait(() => cmd.getObject(typeof(BaseItem), id + "_CAM1_Front door", admin) != null, 10),
				"no status list: " + Output(standIn));
			return id;
		}

		/// <summary>
		/// Returns null while the server holds no session info for the host, for example just after
		/// the host is saved.
		/// </summary>
		ServerSessionInfo.SessionState? State(Guid host)
		{
			ServerSessionInfo ssi = (ServerSessionInfo)cmd.getObject(typeof(ServerSessionInfo), host.ToString(), admin);
			return ssi == null ? (ServerSessionInfo.SessionState?)null : ssi.getState();
		}

		static void Send(Process standIn, string line)
		{
			standIn.StandardInput.WriteLine(line);
			standIn.StandardInput.Flush();
		}

		/// <summary>Saves a definition as a client does (id 0: the server gives it one) and returns its id.</summary>
		int Definition(string source, string msg, bool autoClose)
		{
			// A unique name is the only way to find the id the server assigns. Single throws if
			// the name does not match exactly one definition.
			string name = "Def " + Guid.NewGuid().ToString("N");
			Hashtable sources = new Hashtable();
			sources[source] = "";
			cmd.saveObject(typeof(ConfigAlarmDetail), "", new ConfigAlarmDetail(0, name, "for the test", msg, sources, new Hashtable(), 2, "op1",
				autoClose, "", 0, "", "", Guid.Empty, new Hashtable(), new List<string>(), new List<string>(), ConfigAlarmDetail.EnableRule.WhenDefinitionIsEnabled, 100, 0), admin);
			int id = cmd.getAllObjects(typeof(ConfigAlarmDetail), "", admin).Cast<ConfigAlarmDetail>().Single(d => d.name == name).id;
			definitions.Add(id);
			return id;
		}

		/// <summary>The admin's alarm list (execute 2), which sends each alarm again when it changed.</summary>
		AlarmInfo[] Alarms(string camera)
		{
			// The list returns only alarms that changed, so each result is merged over the cache
			// and alarms that did not change keep their earlier copy.
			foreach (AlarmInfo ai in (ArrayList)Exec(admin, 2).obj)
				alarms[ai.key] = ai;
			// Ordered by key, so Alarm's LastOrDefault picks the highest matching key.
			return alarms.Values.Where(a => a.cameraId == camera).OrderBy(a => a.key).ToArray();
		}

		AlarmInfo Alarm(string camera, Func<AlarmInfo, bool> match)
		{
			AlarmInfo found = null;
			// Wait's result is ignored. The assertion below reports the missing alarm with its
			// camera.
			ServerFixture.Wait(() => (found = Alarms(camera).LastOrDefault(match)) != null, 10);
			Assert.True(found != null, "no such alarm of " + camera);
			return found;
		}

		/// <summary>The definition's alarms per state (execute 104), less those counted before.</summary>
		int[] Statistics(int definition, int[] before = null)
		{
			int[] counts = ((ArrayList)Exec(admin, 104, null, definition).obj).Cast<int>().ToArray();
			// Subtracts element-wise per state. For example, before {3,1,0,0} and counts {4,1,0,0}
			// give {1,0,0,0}.
			return before == null ? counts : counts.Select((n, i) => n - before[i]).ToArray();
		}

		/// <summary>Two "Door Forced" alarms of CAM1 of a connected event server, the older first.</summary>
		long[] TwoAlarms()
		{
			Process standIn;
			Guid host;
			string camera = ConnectedEventServer(out standIn, out host) + "_CAM1_Front door";
			Definition(camera, "Door Forced", false);
			Send(standIn, "CAM1 Door Forced");
			long first = Alarm(camera, a => true).key;
			Send(standIn, "CAM1 Door Forced");
			// The second wait skips the first key, so the two sends are known to have made two
			// separate alarms rather than one alarm seen twice.
			return new[] { first, Alarm(camera, a => a.key != first).key };
		}

		[Fact]
		public void AnEventBecomesAnAlarmThatOperatorsReadUpdateAndClose()
		{
			Process standIn;
			Guid host;
			string id = ConnectedEventServer(out standIn, out host);
			string camera = id + "_CAM1_Front door";
			int definition = Definition(camera, "Door Forced", false);
			// Alarms of earlier runs in the same database may name a definition of the same id.
			int[] before = Statistics(definition);

			Send(standIn, "CAM1 Door Forced");
			AlarmInfo ai = Alarm(camera, a => true);
			// The definition's id, its owner "op1" and its priority 2 are all carried onto the
			// alarm.
			Assert.Equal(definition, ai.alarmRule);
			Assert.Equal(host, ai.serverGuid);
			Assert.Equal(AlarmInfo.stateEnum.New, ai.state);
			Assert.Equal("op1", ai.owner);
			Assert.Equal(2, ai.priority);
			Assert.Equal(new[] { 1, 0, 0, 0 }, Statistics(definition, before));

			// Another camera, another message: the definition passes neither.
			Send(standIn, "CAM2 Door Forced");
			Send(standIn, "CAM1 Tamper");
			// The absence of an alarm cannot be polled for, so the test pauses and then checks
			// once.
			Thread.Sleep(3000);
			Assert.Single(Alarms(camera));
			Assert.Empty(Alarms(id + "_CAM2_Yard"));

			// Reading reserves the alarm: a second session gets no history until it is unlocked.
			AlarmAndDetailResponse read = (AlarmAndDetailResponse)Exec(admin, 54, null, ai.key).obj;
			Assert.Equal(ai.key, read.ai.key);
			Assert.Single(read.details);
			// While admin holds the reservation, the other session gets the alarm but null
			// details.
			Assert.Null(((AlarmAndDetailResponse)Exec(other, 54, null, ai.key).obj).details);
			// Request 108 releases admin's reservation. After that, the other session's read
			// returns details.
			Exec(admin, 108, null, ai.key);
			Assert.NotNull(((AlarmAndDetailResponse)Exec(other, 54, null, ai.key).obj).details);

			// One call changes the state, owner and priority, and adds a history entry that the
			// next read shows first, at details[0].
			cmd.newAlarmEntry(ai.key, "taken over", AlarmInfo.stateEnum.InProgress, "op2", "tester", 3);
			read = (AlarmAndDetailResponse)Exec(admin, 54, null, ai.key).obj;
			Assert.Equal(AlarmInfo.stateEnum.InProgress, read.ai.state);
			Assert.Equal("op2", read.ai.owner);
			AlarmDetail entry = (AlarmDetail)read.details[0];
			Assert.Equal("taken over", entry.text);
			Assert.Equal(AlarmInfo.stateEnum.InProgress, entry.state);
			Assert.Equal(3, entry.priority);
			Assert.Equal(new[] { 0, 1, 0, 0 }, Statistics(definition, before));

			// The mass change takes a list of keys and the target state as an int. The owner set
			// by the previous update, op2, is kept.
			Exec(admin, 30, new MassAlarmChangeRequest(new ArrayList { ai.key }, (int)AlarmInfo.stateEnum.ManualClosed, "tester"));
			Assert.Equal("op2", Alarm(camera, a => a.state == AlarmInfo.stateEnum.ManualClosed).owner);
			Assert.Equal(new[] { 0, 0, 1, 0 }, Statistics(definition, before));
			// One history entry per change: one after the event, one after the update and one
			// after the close.
			Assert.Equal(3, ((AlarmAndDetailResponse)Exec(admin, 54, null, ai.key).obj).details.Count);
		}

		[Fact]
		public void SigningOutFreesEveryAlarmTheSessionReserved()
		{
			long[] both = TwoAlarms();
			long first = both[0], second = both[1];

			// One session reads (and so reserves) both alarms, then signs out.
			Guid reader = Guid.NewGuid();
			// A separate session, so signing it out cannot free reservations held by admin or
			// other.
			cmd.userLogin(new GenericPrincipal(new GenericIdentity("tester"), new string[0]), reader, true);
			foreach (long key in new[] { first, second })
			{
				Assert.NotNull(((AlarmAndDetailResponse)Exec(reader, 54, null, key).obj).details);
				Assert.Null(((AlarmAndDetailResponse)Exec(other, 54, null, key).obj).details);
			}
			// Signing out is the only release here; request 108 is never sent for these keys.
			cmd.userLogout(reader);
			foreach (long key in new[] { first, second })
				Assert.NotNull(((AlarmAndDetailResponse)Exec(other, 54, null, key).obj).details);
		}

		[Fact]
		public void BookmarksAreKeptUntilTheDefinitionsAlarmsAreCleanedUp()
		{
			Process standIn;
			Guid host;
			string camera = ConnectedEventServer(out standIn, out host) + "_CAM1_Front door";
			int definition = Definition(camera, "Door Forced", false);
			Send(standIn, "CAM1 Door Forced");
			long key = Alarm(camera, a => true).key;

			AlarmManagementInfo ami = new AlarmManagementInfo();
			ami.AlarmId = key;
			// A fixed time, so the bookmark read back can be compared exactly.
			DateTime time = new DateTime(2024, 5, 1, 12, 0, 0);
			ami.Bookmarks.Add(new Bookmark(time));
			cmd.saveObject(typeof(AlarmManagementInfo), key.ToString(), ami, admin);
			// Request 33 returns the alarm's management info. CreatedBy is filled in from the
			// saving session's user, "tester".
			Bookmark bookmark = ((AlarmManagementInfo)Exec(admin, 33, null, key).obj).Bookmarks.Cast<Bookmark>().Single();
			Assert.Equal(time, bookmark.Time);
			Assert.Equal("tester", bookmark.CreatedBy);

			AlarmCleanupRequest cleanup = new AlarmCleanupRequest();
			cleanup.alarmDefinitionId = definition;
			cleanup.deleteAll = true;
			// Request 105 with deleteAll removes every alarm of this definition, regardless of
			// state.
			Exec(admin, 105, cleanup);
			Assert.Equal(new[] { 0, 0, 0, 0 }, Statistics(definition));
			AlarmAndDetailResponse read = (AlarmAndDetailResponse)Exec(admin, 54, null, key).obj;
			// The alarm itself is gone, not just closed: the read returns no alarm and an empty
			// history, and its bookmarks are removed with it.
			Assert.Null(read.ai);
			Assert.Empty(read.details);
			Assert.Empty(((AlarmManagementInfo)Exec(admin, 33, null, key).obj).Bookmarks);
		}

		[Fact]
		public void AClosingMessageAutoClosesTheAlarm()
		{
			Process standIn;
			Guid host;
			string camera = ConnectedEventServer(out standIn, out host) + "_CAM1_Front door";
			// Motion End closes Motion Detected in the server's message filters.
			Definition(camera, "Motion Detected", true);
			Send(standIn, "CAM1 Motion Detected");
			long key = Alarm(camera, a => a.state == AlarmInfo.stateEnum.New).key;

			Send(standIn, "CAM1 Motion End");
			// The same key shows that the closing message closed the existing alarm instead of
			// raising a new one.
			Assert.Equal(key, Alarm(camera, a => a.state == AlarmInfo.stateEnum.AutoClosed).key);
		}

		[Fact]
		public void AlarmsDisabledUntilOperationalComeBackOnceTheCameraResponds()
		{
			Process standIn;
			Guid host;
			string camera = ConnectedEventServer(out standIn, out host) + "_CAM1_Front door";
			Definition(camera, "Not Responding", false);
			// Request 31 with DISABLEALARMS targets the camera item. The following Not Responding
			// must raise nothing until Responding arrives, after which the next Not Responding
			// raises an alarm.
			Exec(admin, 31, new ItemStatusRequest("DISABLEALARMS", new ItemID(ItemType.Camera, camera), null, -1));
			Send(standIn, "CAM1 Not Responding");
			Thread.Sleep(3000);
			Assert.Empty(Alarms(camera));

			Send(standIn, "CAM1 Responding");
			Send(standIn, "CAM1 Not Responding");
			Alarm(camera, a => true);
		}

		[Fact]
		public void OldAlarmsExpire()
		{
			long[] both = TwoAlarms();
			long old = both[0], recent = both[1];

			// The first alarm was last changed two days ago; open alarms are kept for one day.
			object alarmManager = typeof(Server).Assembly.GetType("VideoOS.Central.Server.AlarmManager").GetProperty("Instance", Any).GetValue(null, null);
			MethodInfo getAlarmInfo = alarmManager.GetType().GetMethod("getAlarmInfo", Any, null, new Type[] { typeof(long) }, null);
			((AlarmInfo)getAlarmInfo.Invoke(alarmManager, new object[] { old })).lastUpdate = DateTime.UtcNow.AddDays(-2).Ticks;
			// settings keeps the values read before the change. The finally block saves it back,
			// so later tests get the previous retention.
			GeneralSettings settings = (GeneralSettings)cmd.getObject(typeof(GeneralSettings), 0, admin);
			GeneralSettings keep = (GeneralSettings)cmd.getObject(typeof(GeneralSettings), 0, admin);
			// One day of retention makes the two-day-old alarm due and leaves the recent one
			// alone.
			keep.daysToKeepOther = 1;
			cmd.saveObject(typeof(GeneralSettings), "", keep, admin);
			try
			{
				// The clean-up runs once a minute (and leaves reserved alarms alone, so nothing reads them here).
				Assert.True(ServerFixture.Wait(() => getAlarmInfo.Invoke(alarmManager, new object[] { old }) == null, 75), "the old alarm was kept");
				Assert.Empty(((AlarmAndDetailResponse)Exec(admin, 54, null, old).obj).details);
				Assert.NotNull(((AlarmAndDetailResponse)Exec(admin, 54, null, recent).obj).ai);
			}
			finally
			{
				cmd.saveObject(typeof(GeneralSettings), "", settings, admin);
			}
		}

		[Fact]
		public void TheTrialConnectsTwoHostsAndNotAThird()
		{
			Process[] standIn = new Process[3];
			Guid[] host = new Guid[3];
			for (int i = 0; i < 3; i++)
				EventServer(out standIn[i], out host[i]);
			Assert.True(ServerFixture.Wait(() => host.Count(h => State(h) == ServerSessionInfo.SessionState.connected) == 2
				&& host.Count(h => State(h) == ServerSessionInfo.SessionState.local) == 1, 30), "not two connected and one local host");
			// After a pause the count is checked again, so a third host that connected late would
			// fail the test.
			Thread.Sleep(3000);
			int third = Array.FindIndex(host, h => State(h) == ServerSessionInfo.SessionState.local);
			Assert.Equal(2, host.Count(h => State(h) == ServerSessionInfo.SessionState.connected));
			// A connection it may have had before the third host was saved is closed again.
			string output = Output(standIn[third]);
			Assert.Equal(Regex.Matches(output, "connection from").Count, Regex.Matches(output, "connection closed").Count);
		}
	}
}
