/*
 * Integration tests that drive the running central server through its remoting Command object, as
 * a logged-in client would, against a StandInServer process started in recorder mode on free
 * ports. The constructor ensures the SumCheck parameter is set, registers a TCP client channel
 * once per process, logs a session in and writes a JPEG into the image folder that the process
 * serves. Dispose deletes the hosts and alarm definitions tied to this instance's host, logs out,
 * kills the process and removes the temp directory. Helpers write the recorder XML, start the
 * process, collect its stdout, feed it status lines on stdin and wrap execute requests. Some tests
 * reach non-public server members through reflection. xUnit keeps tests of the Server collection
 * from running in parallel, so they share one ServerFixture in turn.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Security.Principal;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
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
	/// The recording and management server paths of the started server, asked through its Command as a
	/// client asks, against the recorder stand-in (StandInServer recorder) started as a process on a free
	/// port for each test, serving a data file and a JPEG the test writes.
	/// </summary>
	[Collection("Server")]
	public class RecorderTests : IDisposable
	{
		/// <summary>
		/// Reflection flags for reaching the server's non-public members, such as getSQLmanager,
		/// StoreImage and receiveHTTPResponse, and the non-public constructors of its image
		/// clients.
		/// </summary>
		const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
		/// <summary>
		/// xUnit builds a new instance for each test, so every test gets fresh ids, and database
		/// rows from other tests or runs never match them.
		/// </summary>
		readonly string Recorder = Guid.NewGuid().ToString(), Camera = Guid.NewGuid().ToString(), Input = Guid.NewGuid().ToString(),
			OutputId = Guid.NewGuid().ToString(), EventType = Guid.NewGuid().ToString(), Slave = Guid.NewGuid().ToString();
		readonly ServerFixture fixture;
		/// <summary>
		/// Holds recorder.xml, cameras.txt and images/&lt;camera&gt;/ for one test; Dispose deletes
		/// it recursively.
		/// </summary>
		readonly string dir = Path.Combine(Path.GetTempPath(), "central-recorder-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// host is the ConfigHost id every test saves and Dispose deletes, and AlarmOn also uses it
		/// as the alarm definition's name. session is passed on every Command call.
		/// </summary>
		readonly Guid host = Guid.NewGuid(), session = Guid.NewGuid();
		readonly ICommand command;
		/// <summary>
		/// port is the recorder process's HTTP port. slavePort appears only in the second
		/// recorder's uri, so a host whose ISPort equals it can only have come from that slave.
		/// </summary>
		readonly int port = ServerFixture.FreePort(), slavePort = ServerFixture.FreePort();
		readonly byte[] jpeg;
		/// <summary>
		/// Stays null in tests that never call StartStandIn, which is why Dispose checks it.
		/// </summary>
		Process standIn;
		/// <summary>
		/// OutputDataReceived fires on another thread, so every read and write of this writer locks
		/// on it.
		/// </summary>
		readonly StringWriter standInOutput = new StringWriter();

		public RecorderTests(ServerFixture fixture)
		{
			this.fixture = fixture;
			// Folder that StartStandIn passes to the process as its image root.
			Directory.CreateDirectory(Path.Combine(dir, "images", Camera));
			// Without a key the server connects two hosts during the trial that the wizard's Agree starts.
			if (String.IsNullOrEmpty(Util.LoadAndDecryptParameter("SumCheck")))
			{
				// Set only when the parameter is empty, so later instances skip it. The restart
				// lets the server pick up the new value.
				Util.SaveAndEncryptParameter("SumCheck", DateTime.Now.Ticks.ToString());
				fixture.Restart();
			}
			// Channel registration is process-wide, and registering a second channel with the same
			// name throws, so the channel is registered only once across all test instances.
			if (ChannelServices.GetChannel("testclient") == null)
			{
				Hashtable props = new Hashtable();
				props["name"] = "testclient";
				ChannelServices.RegisterChannel(new TcpClientChannel(props, null), false);
			}
			// Returns a remoting proxy without connecting; the userLogin below is the first real
			// call.
			command = (ICommand)Activator.GetObject(typeof(ICommand), "tcp://localhost:" + ServerProxy.TcpRemotingPort + "/Command");
			command.userLogin(new GenericPrincipal(new GenericIdentity("tester"), new string[0]), session, true);
			// An encoded blank 32×24 bitmap. The same bytes are written for the process to serve
			// and are expected back unchanged from the server.
			using (Bitmap b = new Bitmap(32, 24))
			using (MemoryStream ms = new MemoryStream())
			{
				b.Save(ms, ImageFormat.Jpeg);
				jpeg = ms.ToArray();
			}
			// An hour ahead, so a request at or after the alarm time finds it at once.
			long ms1970 = (DateTime.UtcNow.AddHours(1).Ticks - new DateTime(1970, 1, 1).Ticks) / TimeSpan.TicksPerMillisecond;
			// The file is named by milliseconds since the Unix epoch: ticks are divided by 10,000,
			// so an instant one second after the epoch, plus the hour, gives 3601000.jpg.
			File.WriteAllBytes(Path.Combine(dir, "images", Camera, ms1970 + ".jpg"), jpeg);
		}

		public void Dispose()
		{
			// The slave host's guid is assigned by the server, so it is found by its port rather
			// than by id.
			foreach (ConfigHost ch in command.getAllObjects(typeof(ConfigHost), null, session))
				if (ch.ISPort == slavePort.ToString())
					command.deleteHost(ch.GuidHost, session);
			command.deleteHost(host, session);
			// Alarm definitions also get server-assigned ids, so they are found by the name
			// AlarmOn gives them.
			foreach (ConfigAlarmDetail cad in command.getAllObjects(typeof(ConfigAlarmDetail), null, session))
				if (cad.name == host.ToString())
					command.deleteObject(typeof(ConfigAlarmDetail), cad.id.ToString(), null, session);
			command.userLogout(session);
			if (standIn != null && !standIn.HasExited)
				standIn.Kill();
			// Runs last, after the process has been told to stop.
			Directory.Delete(dir, true);
		}

		/// <summary>
		/// The stand-in's data: one recorder (a camera, an input, an output), one event type, and a
		/// second recorder that systeminfo.xml lists as a slave engine and GetConfiguration leaves out
		/// (it has no description).
		/// </summary>
		string WriteData(int sessionMinutes)
		{
			// sessionminutes is the value AStatusCallWithAnExpiredTokenLogsInAgain varies: 0
			// before taking the token it calls expired, and 60 afterwards. Both users share the
			// credentials AddHost uses.
			string data = Path.Combine(dir, "recorder.xml");
			File.WriteAllText(data, "<recorderdata sessionminutes='" + sessionMinutes + "' version='1'><user name='admin' password='secret'/><user name='op' password='secret'/>"
				+ "<eventtype id='" + EventType + "' name='Door forced'/>"
				+ "<recorder id='" + Recorder + "' name='Recorder 1' description='Hall' timezone='UTC' uri='http://127.0.0.1:" + port + "/' mac='02:00:00:00:00:01'>"
				+ "<camera id='" + Camera + "' name='Entrance' ptz='yes' pan='absolute'/><input id='" + Input + "' name='Door contact'/>"
				+ "<output id='" + OutputId + "' name='Siren'/></recorder>"
				+ "<recorder id='" + Slave + "' name='Slave' uri='http://localhost:" + slavePort + "/'/></recorderdata>");
			// The stand-in reads the file again when its time changes.
			File.SetLastWriteTimeUtc(data, DateTime.UtcNow.AddMinutes(sessionMinutes));
			// For example, WriteData(0) followed by WriteData(60) stamps times an hour apart, so
			// the change is seen even when both writes land within the same second.
			return data;
		}

		void StartStandIn()
		{
			string data = WriteData(60);
			// Located relative to the test binary's folder, four levels up, and run under mono.
			string exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/StandInServer/bin/Debug/net48/StandInServer.exe"));
			// Arguments are the mode "recorder", the HTTP port, the data file and the image root.
			// Stdin is redirected so Status can send lines, and stdout so Output can read them.
			standIn = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" recorder " + port + " \"" + data + "\" \"" + Path.Combine(dir, "images") + "\"")
				{ UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
			standIn.OutputDataReceived += (s, e) => { lock (standInOutput) standInOutput.WriteLine(e.Data); };
			standIn.BeginOutputReadLine();
			// Polls the collected output for "listening". The failure message includes everything
			// printed so far.
			Assert.True(ServerFixture.Wait(() => Output().Contains("listening"), 20), "the stand-in did not start: " + Output());
		}

		/// <summary>Saves a host on the stand-in as a client saves it; centralPort is its status or event port.</summary>
		void AddHost(ConfigHost.ServerType type, int centralPort)
		{
			// The op and admin credentials match the two users in recorder.xml. centralPort and
			// the recorder port are both passed as strings.
			command.saveObject(typeof(ConfigHost), host.ToString(), new ConfigHost(host, "127.0.0.1", "op", "secret", centralPort.ToString(),
				"admin", "secret", port.ToString(), true, "", type, ""), session);
		}

		/// <summary>A management host, until its recorder is connected.</summary>
		void AddManagementServer()
		{
			StartStandIn();
			// Both ports are the same recorder port here. The connection is then checked on the
			// recorder's session, keyed by the recorder's id rather than the host's.
			AddHost(ConfigHost.ServerType.MasterServer, port);
			Assert.True(ServerFixture.Wait(() => Connected(Recorder), 30), "the recorder did not connect: " + Output());
		}

		/// <summary>An alarm definition named after the test's host (the server gives it an id).</summary>
		void AlarmOn(string source, string msg)
		{
			// Sources are the table's keys, each with an empty value.
			Hashtable sources = new Hashtable();
			sources[source] = "";
			// Id 0 and an empty key string leave the id to the server. The name is the host guid,
			// which is how Dispose finds the definition.
			command.saveObject(typeof(ConfigAlarmDetail), "", new ConfigAlarmDetail(0, host.ToString(), "", msg, sources, new Hashtable(), 1, "", false,
				"", 0, "", "", Guid.Empty, new Hashtable(), null, null, ConfigAlarmDetail.EnableRule.Always, 100, 0), session);
		}

		ServerResponse Execute(int request, object obj, string idString = null, long idLong = 0)
		{
			ServerRequest r = new ServerRequest();
			r.request = request;
			// The response code is set to the request code. idString and idLong carry the item id
			// for requests that take one.
			r.response = request;
			r.obj = obj;
			r.idString = idString;
			r.idLong = idLong;
			return command.execute(r, session);
		}

		string Output()
		{
			lock (standInOutput)
				return standInOutput.ToString();
		}

		void Status(string line)
		{
			// Flushed so the process reads the line at once. Tests send "event …" and "camera …"
			// lines here.
			standIn.StandardInput.WriteLine(line);
			standIn.StandardInput.Flush();
		}

		void Request(string what, ItemType type, string id, long until = 0)
		{
			// Sends request 31 with a command word such as SNOOZE or AUX2OFF. until is a tick
			// value used by SNOOZE and DISABLEALARMS and is 0 otherwise. The response is ignored.
			Execute(31, new ItemStatusRequest(what, new ItemID(type, id), null, until));
		}

		ISQLmanager Sql()
		{
			// Calls the in-process Server object directly, so status reads bypass Command.
			return (ISQLmanager)typeof(Server).GetMethod("getSQLmanager", Any).Invoke(fixture.Server, null);
		}

		ServerSessionInfo Session(string guid)
		{
			// Sessions are keyed by id string: the recorder's id under a management host, and the
			// host's own id for an image-server host. Null when none exists.
			return (ServerSessionInfo)command.getObject(typeof(ServerSessionInfo), guid, session);
		}

		bool Connected(string guid)
		{
			ServerSessionInfo ssi = Session(guid);
			return ssi != null && ssi.getState() == ServerSessionInfo.SessionState.connected;
		}

		[Fact]
		public void AManagementServerBringsItsRecordersAndTheirDevices()
		{
			AddManagementServer();
			ArrayList tree = null;
			// Polls until the tree has at least three entries; the assignment inside the lambda
			// keeps the last answer for the checks below.
			Assert.True(ServerFixture.Wait(() => (tree = (ArrayList)Execute(35, null).obj).Count >= 3, 10), "no tree");
			// Single also fails if the recorder appears twice. Recorders hang under the host, and
			// cameras under the recorder.
			BaseInfo recorder = tree.Cast<BaseInfo>().Single(b => b.itemID.ID == Recorder);
			Assert.Equal(host.ToString(), recorder.parentID.ID);
			Assert.Equal("Recorder 1", recorder.name);
			BaseInfo camera = tree.Cast<BaseInfo>().Single(b => b.itemID.ID == Camera);
			Assert.Equal(ItemType.Camera, camera.itemID.TypeOfID);
			Assert.Equal(Recorder, camera.parentID.ID);
			BaseItem output = (BaseItem)Execute(5, null, OutputId).obj;
			Assert.True(output.Type == ItemType.Output && output.AvailableOnServer && output.Enabled, "the output is not available");
			Assert.Equal(ItemType.Event, ((BaseItem)Execute(5, null, EventType).obj).Type);
		}
	
		[Fact]
		public void MotionOnARecorderCameraGivesAnAlarmWithAPreview()
		{
			AddManagementServer();
			AlarmOn(Camera, "Motion Detected");
			// Waits until the process has logged the subscription, so the event line is not sent
			// before the server listens for it.
			Assert.True(ServerFixture.Wait(() => Output().Contains("SubscribeEventStatus"), 10), "no event subscription: " + Output());

			Status("event 0000000b-0000-0000-0000-000000000007 " + Camera);
			AlarmAndDetailResponse alarm = null;
			// Keeps the polled answer so its alarm key can be used for the preview and bookmark
			// requests.
			Assert.True(ServerFixture.Wait(() => (alarm = (AlarmAndDetailResponse)Execute(54, null, Camera).obj) != null && alarm.ai != null, 10), "no alarm: " + Output());
			ImageResponse preview = null;
			Assert.True(ServerFixture.Wait(() => (preview = (ImageResponse)Execute(50, new ArrayList { alarm.ai.key }).obj).image != null, 10), "no preview in " + fixture.Root + ": " + Output());
			// FF D8 is the JPEG start-of-image marker, so the preview is a JPEG.
			Assert.Equal(new byte[] { 0xFF, 0xD8 }, preview.image.Take(2));

			AlarmManagementInfo bookmarks = new AlarmManagementInfo();
			bookmarks.AlarmId = alarm.ai.key;
			bookmarks.Bookmarks.Add(new Bookmark(DateTime.UtcNow));
			command.saveObject(typeof(AlarmManagementInfo), "", bookmarks, session);
			BookmarkId bookmark = new BookmarkId();
			bookmark.AlarmId = alarm.ai.key;
			// The BookmarkId takes the time of the bookmark just saved, so it names exactly that
			// bookmark.
			bookmark.Time = ((Bookmark)bookmarks.Bookmarks[0]).Time;
			bookmark.CameraGuid = Camera;
			Assert.True(ServerFixture.Wait(() => ((ImageResponse)Execute(52, bookmark).obj).image != null, 10), "no bookmark image: " + Output());

			Status("camera " + Camera + " 1 1 1");
			// After the camera status line, the camera item must report itself not operative.
			Assert.True(ServerFixture.Wait(() => !((BaseItem)Execute(5, null, Camera).obj).Operativ, 10), "the camera's error was not seen: " + Output());
		}

		/// <summary>
		/// Another alarm's preview of the same day whose key begins with the alarm's key (alarm 12 and
		/// alarm 123) is not the alarm's: saving the alarm's bookmarks keeps it and the alarm's own
		/// preview, and cleaning the alarm up leaves it.
		/// </summary>
		[Fact]
		public void TheAlarmWithALongerKeyKeepsItsPreview()
		{
			AddManagementServer();
			AlarmOn(Camera, "Motion Detected");
			Assert.True(ServerFixture.Wait(() => Output().Contains("SubscribeEventStatus"), 10), "no event subscription: " + Output());
			Status("event 0000000b-0000-0000-0000-000000000007 " + Camera);
			AlarmInfo ai = null;
			Assert.True(ServerFixture.Wait(() => (ai = ((AlarmAndDetailResponse)Execute(54, null, Camera).obj).ai) != null, 10), "no alarm: " + Output());
			Execute(108, null, null, ai.key);
			// Previews live under fixture.Root/alarms/<alarm date>/alarm<key>.jpg. Appending "7"
			// makes a key that starts with this one: key 12 gives alarm12.jpg and alarm127.jpg, so
			// any prefix match on "alarm12" would take both.
			string day = Path.Combine(fixture.Root, "alarms", new DateTime(ai.ticks).ToString("yyyy-MM-dd"));
			string preview = Path.Combine(day, "alarm" + ai.key + ".jpg"), other = Path.Combine(day, "alarm" + ai.key + "7.jpg");
			Assert.True(ServerFixture.Wait(() => File.Exists(preview), 10), "no preview: " + Output());
			// Written only once the alarm's own preview exists, so both files are present before
			// the bookmarks are saved.
			File.WriteAllBytes(other, jpeg);

			AlarmManagementInfo bookmarks = new AlarmManagementInfo();
			bookmarks.AlarmId = ai.key;
			command.saveObject(typeof(AlarmManagementInfo), "", bookmarks, session);
			Assert.True(File.Exists(other) && File.Exists(preview), "saving the bookmarks deleted a preview");
			AlarmCleanupRequest cleanup = new AlarmCleanupRequest();
			// The clean-up targets every alarm of this alarm's definition.
			cleanup.alarmDefinitionId = ai.alarmRule;
			cleanup.deleteAll = true;
			Execute(105, cleanup);
			Assert.False(File.Exists(preview));
			Assert.True(File.Exists(other), "the clean-up deleted it");
		}
	
		[Fact]
		public void ALiveImageComesFromTheRecorder()
		{
			AddManagementServer();
			ImageViaIPRequest request = new ImageViaIPRequest();
			request.IP = Camera;
			// The bytes must equal the file written in the constructor, with nothing re-encoded.
			Assert.Equal(jpeg, ((ImageViaIPResponse)Execute(51, request).obj).image);
			Assert.Equal(jpeg, command.getImage(new Guid(Recorder), Camera, DateTime.UtcNow.Ticks).image);

			LiveVideoRequest live = new LiveVideoRequest();
			live.deviceId = Camera;
			live.live = true;
			ImageServerInfo info = ((LiveVideoResponse)Execute(100, live).obj).list[0];
			// The expected URL is the recorder's uri from recorder.xml plus the command service
			// path.
			Assert.Equal("http://127.0.0.1:" + port + "/servercommandservice/servercommandservice.asmx", info.url);
			Assert.Equal(new Guid(Camera), info.cameraGuid);
		}

		/// <summary>
		/// An enabled camera that stops is not responding, and an input event that comes again with the
		/// same sequence number is reported once.
		/// </summary>
		[Fact]
		public void AStoppedCameraIsNotRespondingAndARepeatedInputEventIsReportedOnce()
		{
			AddManagementServer();
			AlarmOn(Input, "External Event");
			Assert.True(ServerFixture.Wait(() => Output().Contains("SubscribeDeviceStatus"), 10), "no device subscription: " + Output());
			Status("event " + EventType + " " + Input + " 5");
			AlarmAndDetailResponse first = null;
			Assert.True(ServerFixture.Wait(() => (first = (AlarmAndDetailResponse)Execute(54, null, Input).obj) != null && first.ai != null, 10), "no alarm: " + Output());
			Status("event " + EventType + " " + Input + " 5");
			// The camera line follows the repeated event on the same stdin, so waiting for the
			// camera change below gives the repeat time to be handled before the key is compared.
			Status("camera " + Camera + " 1 0 0");
			Assert.True(ServerFixture.Wait(() => !((BaseItem)Execute(5, null, Camera).obj).Operativ, 10), "the stopped camera was not seen: " + Output());
			// Still the first alarm's key, so the repeated sequence number did not produce a newer
			// alarm.
			Assert.Equal(first.ai.key, ((AlarmAndDetailResponse)Execute(54, null, Input).obj).ai.key);
		}

		/// <summary>
		/// A recorder whose web server name does not resolve here still gives the previews of its alarms,
		/// which come through the management server.
		/// </summary>
		[Fact]
		public void ARecorderWhoseNameDoesNotResolveGivesPreviews()
		{
			StartStandIn();
			string data = Path.Combine(dir, "recorder.xml");
			// Only the first recorder's uri changes. Names under .invalid are reserved never to
			// resolve.
			File.WriteAllText(data, File.ReadAllText(data).Replace("http://127.0.0.1:", "http://recorder-1.invalid:"));
			// 61 minutes differs from the 60-minute stamp set at start, so the process reloads the
			// file.
			File.SetLastWriteTimeUtc(data, DateTime.UtcNow.AddMinutes(61));
			AddHost(ConfigHost.ServerType.MasterServer, port);
			Assert.True(ServerFixture.Wait(() => Connected(Recorder), 30), "the recorder did not connect: " + Output());
			AlarmOn(Camera, "Motion Detected");
			Assert.True(ServerFixture.Wait(() => Output().Contains("SubscribeEventStatus"), 10), "no event subscription: " + Output());

			Status("event 0000000b-0000-0000-0000-000000000007 " + Camera);
			AlarmAndDetailResponse alarm = null;
			Assert.True(ServerFixture.Wait(() => (alarm = (AlarmAndDetailResponse)Execute(54, null, Camera).obj) != null && alarm.ai != null, 10), "no alarm: " + Output());
			// Allows a longer wait than the local-preview test, since the image comes through the
			// management server.
			Assert.True(ServerFixture.Wait(() => ((ImageResponse)Execute(50, new ArrayList { alarm.ai.key }).obj).image != null, 20), "no preview: " + Output());
		}

		/// <summary>The map service asks a token's server about the token only when that server is configured.</summary>
		[Fact]
		public void TheMapServiceChecksATokenOnlyWithAConfiguredServer()
		{
			StartStandIn();
			// Logs in to the recorder directly, getting a token before any host is configured for
			// it.
			VideoOS.Common.CommandApi.CommandService login = new VideoOS.Common.CommandApi.CommandService("127.0.0.1", port.ToString(), new NetworkCredential("admin", "secret"));
			login.Login(host);
			// The map service listens at this fixed address of the started server.
			IMapCommand map = new ChannelFactory<IMapCommand>(new BasicHttpBinding(), new EndpointAddress("http://localhost:22331/Central/MapService")).CreateChannel();
			FaultException<MapServiceFault> fault = Assert.Throws<FaultException<MapServiceFault>>(() => map.GetAllObjectsOnVisualElement(login.LoginToken, ""));
			Assert.Equal(FaultType.InvalidToken, fault.Detail.ErrorReason);

			AddHost(ConfigHost.ServerType.MasterServer, port);
			// The same token, after the host is saved, gets an answer instead of a fault.
			Assert.NotNull(map.GetAllObjectsOnVisualElement(login.LoginToken, ""));
		}

		[Fact]
		public void OutputsEventsAndAuxAreTriggeredOnTheRecorder()
		{
			AddManagementServer();
			ActivateOutputRequest output = new ActivateOutputRequest();
			output.itemID = new ItemID(ItemType.Output, OutputId);
			Execute(106, output);
			// The process reports the output, named by id and name, with a duration of 1000 ms.
			Assert.True(ServerFixture.Wait(() => Output().Contains("OUTPUT " + OutputId + " Siren for 1000 ms"), 10), "no output: " + Output());

			Request("ACTIVATEEVENT", ItemType.Event, EventType);
			Assert.True(ServerFixture.Wait(() => Output().Contains("EVENT " + EventType + " Door forced"), 20), "no event: " + Output());
			Request("AUX2OFF", ItemType.Camera, Camera);
			Assert.True(ServerFixture.Wait(() => Output().Contains("PTZ Entrance PTZ_AUX_2_OFF"), 10), "no aux: " + Output());
		}

		[Fact]
		public void SnoozesAndADisabledServerSurviveARestart()
		{
			AddManagementServer();
			long hour = DateTime.UtcNow.AddHours(1).Ticks;
			Request("SNOOZE", ItemType.Server, Recorder, hour);
			Request("SNOOZE", ItemType.Camera, Camera, hour);
			Request("DISABLESERVER", ItemType.Server, Recorder);
			// Checked without waiting, so DISABLESERVER takes effect within the request itself.
			Assert.Equal(ServerSessionInfo.SessionState.serverDisabled, Session(Recorder).getState());

			fixture.Restart();
			// The server's sessions do not outlast the restart, so the test session logs in again.
			command.userLogin(new GenericPrincipal(new GenericIdentity("tester"), new string[0]), session, true);
			Assert.True(ServerFixture.Wait(() => Session(Recorder) != null && Execute(5, null, Camera).obj != null, 30), "the recorder was not imported again: " + Output());
			// The exact tick value is kept across the restart.
			Assert.Equal(hour, ((BaseItem)Execute(5, null, Camera).obj).SnoozeUntil);
			Assert.Equal(ServerSessionInfo.SessionState.serverDisabled, Session(Recorder).getState());

			Request("ENABLESERVER", ItemType.Server, Recorder);
			Assert.True(ServerFixture.Wait(() => Connected(Recorder), 30), "the recorder did not connect again: " + Output());
			// The first view-state character is '3', the value SnoozeAndAlarmPauseEndAtTheirTime
			// sees while a snooze runs and which turns to '1' when it ends.
			Assert.Equal('3', Session(Recorder).getViewState()[0]);
		}

		[Fact]
		public void SnoozeAndAlarmPauseEndAtTheirTime()
		{
			AddManagementServer();
			// Two seconds ahead, so the wait below sees both end.
			long soon = DateTime.UtcNow.AddSeconds(2).Ticks;
			Request("SNOOZE", ItemType.Server, Recorder, soon);
			Request("DISABLEALARMS", ItemType.Camera, Camera, soon);
			// readStatus returns the stored tick itself, and 0 once the status has ended.
			Assert.Equal(soon, Sql().readStatus(Recorder, AlarmStatusType.ServerSnooze));
			Assert.Equal(soon, Sql().readStatus(Camera, AlarmStatusType.CameraDisable));
			Assert.Equal('3', Session(Recorder).getViewState()[0]);

			Assert.True(ServerFixture.Wait(() => Sql().readStatus(Recorder, AlarmStatusType.ServerSnooze) == 0 && Sql().readStatus(Camera, AlarmStatusType.CameraDisable) == 0, 10), "not ended");
			Assert.Equal('1', Session(Recorder).getViewState()[0]);
		}

		[Fact]
		public void AStatusCallWithAnExpiredTokenLogsInAgain()
		{
			StartStandIn();
			VideoOS.Common.CommandApi.CommandService scs = new VideoOS.Common.CommandApi.CommandService("127.0.0.1", port.ToString(), new NetworkCredential("admin", "secret"));
			scs.Login(host);
			// The lookup configuration is set while the session still uses the 60-minute setting.
			scs.SetLookupConfiguration(scs.GetConfiguration());
			// With a zero-minute setting, the next login yields the token kept as expired;
			// rewriting with 60 lets the following login work again.
			WriteData(0);
			scs.Login(host);
			string expired = scs.LoginToken;
			WriteData(60);

			// The status session is started with the CommandService still holding the expired
			// token.
			Guid statusSession = new RecorderStatusServiceCentral(scs, new Guid(Recorder), host).StartStatusSession();
			Assert.True(ServerFixture.Wait(() => Output().Contains("STATUS SESSION " + statusSession + " started"), 5), Output());
			Assert.NotEqual(expired, scs.LoginToken);
		}

		/// <summary>
		/// An image's answer is stored as the alarm's preview only when its Current (time) and
		/// Content-Length headers are there.
		/// </summary>
		[Fact]
		public void APreviewNeedsTheImagesTimeAndLengthHeaders()
		{
			Assembly server = typeof(Server).Assembly;
			// Built through a non-public constructor with a free port nobody listens on, then
			// closed, so only StoreImage is exercised.
			ImageServerClientBase client = (ImageServerClientBase)Activator.CreateInstance(server.GetType("VideoOS.Central.Server.ImageServerClientBasic"), Any, null,
				new object[] { host, "127.0.0.1", ServerFixture.FreePort(), "admin", "secret", ConfigHost.ServerType.ImageServer, true }, null);
			client.Close();
			DateTime now = DateTime.UtcNow;
			// Gives a key from 1,000,000,000 to 1,999,999,999 that changes from run to run: ticks
			// ending in 123456789 give 1123456789, so the preview path has not been used before.
			long key = 1000000000 + now.Ticks % 1000000000;
			AlarmInfo ai = new AlarmInfo(0, key, host, "", "", "", "", 1, now.Ticks, now.Ticks, AlarmInfo.stateEnum.New, "", new Hashtable(), 0, 0);
			object request = Activator.CreateInstance(server.GetType("VideoOS.Central.Server.ImageRequest"), Any, null, new object[] { ai }, null);
			MethodInfo store = typeof(ImageServerClientBase).GetMethod("StoreImage", Any);
			string preview = Path.Combine(fixture.Root, "alarms", now.ToString("yyyy-MM-dd"), "alarm" + key + ".jpg");

			// With only type and length headers, no preview file may be written.
			store.Invoke(client, new object[] { request, jpeg, new ArrayList { "Content-Type: image/jpeg", "Content-Length: " + jpeg.Length } });
			Assert.False(File.Exists(preview));
			// Adding the Current header makes the same call write the file.
			store.Invoke(client, new object[] { request, jpeg, new ArrayList { "Content-Type: image/jpeg", "Content-Length: " + jpeg.Length, "Current: 1700000000000" } });
			Assert.True(File.Exists(preview));
		}

		/// <summary>
		/// An image's answer whose header lines come in two pieces is read whole by the image client of a
		/// domain user (ImageServerClientAD).
		/// </summary>
		[Fact]
		public void AnImageWhoseHeadersComeInTwoPiecesIsReadWhole()
		{
			// Port 0 lets the system choose a free port.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			// The user has a domain part, which selects the AD client type.
			ImageServerClientBase client = (ImageServerClientBase)Activator.CreateInstance(typeof(Server).Assembly.GetType("VideoOS.Central.Server.ImageServerClientAD"), Any, null,
				new object[] { host, "127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, @"CENTRAL\admin", "secret", ConfigHost.ServerType.ImageServer, true }, null);
			client.Close();
			using (Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
			{
				sock.Connect(listener.LocalEndpoint);
				using (Socket peer = listener.AcceptSocket())
				{
					// The first header line, "Content-Type: image/jpeg\r\n", is 26 bytes, so the
					// first 30 bytes end four bytes into "Content-Length" and split that line.
					byte[] answer = Encoding.ASCII.GetBytes("Content-Type: image/jpeg\r\nContent-Length: " + jpeg.Length + "\r\nCurrent: 1700000000000\r\n\r\n").Concat(jpeg).ToArray();
					peer.Send(answer, 30, SocketFlags.None);
					// The rest is sent after 500 ms from another task while receiveHTTPResponse
					// blocks on the socket.
					Task rest = Task.Delay(500).ContinueWith(t => peer.Send(answer, 30, answer.Length - 30, SocketFlags.None));
					// The two nulls are out parameters; Invoke writes them back into this array as
					// the header list and the body.
					object[] args = { sock, null, null };
					bool read = (bool)client.GetType().GetMethod("receiveHTTPResponse", Any).Invoke(client, args);
					// Waits for the second send to finish before asserting.
					rest.Wait();
					Assert.True(read);
					Assert.Contains("Current: 1700000000000", ((ArrayList)args[1]).Cast<string>());
					// Only the first jpeg.Length bytes of the body are compared.
					Assert.Equal(jpeg, ((byte[])args[2]).Take(jpeg.Length));
				}
			}
			listener.Stop();
		}

		/// <summary>
		/// An image-server host (status from the event-server stand-in, images from the recorder stand-in,
		/// a user without a domain): its engine name and a preview of an alarm come through systeminfo.xml
		/// and the methodcall protocol.
		/// </summary>
		[Fact]
		public void AnImageServerGivesItsEngineNameAndPreviews()
		{
			StartStandIn();
			string cameras = Path.Combine(dir, "cameras.txt");
			// A new camera id each time, so the alarms of earlier runs in the database are not this camera's.
			string cam = "C" + port, item = "ES1_" + cam + "_Entrance";
			// The camera line maps the event server's camera to the recorder camera's guid.
			File.WriteAllText(cameras, "id=ES1\nname=Site\nclassification=EventServer\nCamera;" + cam + ";Entrance;Enabled;" + Camera + "\n");
			string exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/StandInServer/bin/Debug/net48/StandInServer.exe"));
			int eventPort = ServerFixture.FreePort();
			// The event-mode process authenticates with op/secret and reads cameras.txt. Its
			// output is not collected.
			Process events = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" event " + eventPort + " op secret \"" + cameras + "\"")
				{ UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
			try
			{
				// The alarm definition is saved before the host, so it exists when events arrive.
				AlarmOn(item, "Motion Started");
				// Status comes from the event process's port; images come from the recorder port
				// that AddHost always passes.
				AddHost(ConfigHost.ServerType.ImageServer, eventPort);
				Assert.True(ServerFixture.Wait(() => Connected(host.ToString()) && Execute(5, null, item).obj != null, 30), "no event server");
				// The engine name is filled in later from the recorder, so it is polled.
				Assert.True(ServerFixture.Wait(() => ((ConfigHost)command.getObject(typeof(ConfigHost), host.ToString(), session)).EngineName == "Recorder 1", 30), "no engine name: " + Output());
				Assert.Equal(jpeg, command.getImage(host, item, DateTime.UtcNow.Ticks).image);

				// A camera line on the event process's stdin raises the motion event.
				events.StandardInput.WriteLine(cam + " Motion Started");
				events.StandardInput.Flush();
				AlarmAndDetailResponse alarm = null;
				Assert.True(ServerFixture.Wait(() => (alarm = (AlarmAndDetailResponse)Execute(54, null, item).obj) != null && alarm.ai != null, 10), "no alarm");
				ImageResponse preview = null;
				Assert.True(ServerFixture.Wait(() => (preview = (ImageResponse)Execute(50, new ArrayList { alarm.ai.key }).obj).image != null, 20), "no preview in " + fixture.Root + ": " + Output());

				ActivateOutputRequest output = new ActivateOutputRequest();
				output.itemID = new ItemID(ItemType.Output, OutputId);
				Execute(106, output);
				// Through an image-server host, the process logs the output differently, naming it
				// via the camera.
				Assert.True(ServerFixture.Wait(() => Output().Contains("OUTPUT Siren " + OutputId + " via Entrance"), 10), "no output: " + Output());
			}
			finally
			{
				// In finally, so the extra process is killed even when an assertion fails.
				events.Kill();
			}
		}

		[Fact]
		public void TestingAHostListsWhatItsImageServerOffers()
		{
			StartStandIn();
			// Tests a host that is never saved. The first entry is the server itself, and its
			// cameras are parented to the given host id.
			ArrayList offered = command.checkImageServerConfig(new ConfigHost(host, "127.0.0.1", "", "", "0", "admin", "secret", port.ToString(), false, "", ConfigHost.ServerType.ImageServer, ""));
			BaseInfo server = offered.Cast<BaseInfo>().First();
			Assert.Equal("Recorder 1", server.name);
			Assert.Contains(offered.Cast<BaseInfo>(), b => b.itemID.TypeOfID == ItemType.Camera && b.itemID.ID == Camera && b.parentID.ID == host.ToString());
		}

		/// <summary>An image server's answer that comes in pieces, a header line split between two reads, is read whole.</summary>
		[Fact]
		public void AnAnswerInPiecesIsReadWhole()
		{
			StartStandIn();
			TcpListener slow = new TcpListener(IPAddress.Loopback, 0);
			slow.Start();
			new Thread(() =>
			{
				using (TcpClient c = slow.AcceptTcpClient())
				{
					NetworkStream s = c.GetStream();
					// Consumes the client's request with one read before answering.
					s.Read(new byte[4096], 0, 4096);
					WebClient wc = new WebClient();
					wc.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("admin:secret"));
					// Fetches the real systeminfo.xml from the recorder process with Basic
					// authentication, to relay it slowly.
					byte[] body = wc.DownloadData("http://127.0.0.1:" + port + "/systeminfo.xml");
					byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + body.Length + "\r\n\r\n");
					// "HTTP/1.1 200 OK\r\n" is 17 bytes, so 20 bytes end three bytes into the
					// Content-Length line.
					s.Write(head, 0, 20);
					Thread.Sleep(500);
					s.Write(head, 20, head.Length - 20);
					s.Write(body, 0, body.Length);
					// Keeps the connection open for a moment before disposing, so the client can
					// finish reading.
					Thread.Sleep(500);
				}
			}).Start();
			ArrayList offered = command.checkImageServerConfig(new ConfigHost(host, "127.0.0.1", "", "", "0", "admin", "secret",
				((IPEndPoint)slow.LocalEndpoint).Port.ToString(), false, "", ConfigHost.ServerType.ImageServer, ""));
			// Stopped only after checkImageServerConfig has returned.
			slow.Stop();
			Assert.Equal("Recorder 1", offered.Cast<BaseInfo>().First().name);
		}

		[Fact]
		public void TheSlavesOfAnImageServerBecomeHosts()
		{
			StartStandIn();
			// The status port is a free port nobody listens on; the slaves come from the
			// recorder's systeminfo.xml.
			AddHost(ConfigHost.ServerType.ImageServer, ServerFixture.FreePort());
			Assert.True(ServerFixture.Wait(() => Session(host.ToString()) != null, 10), "no session");
			// After request 20 on the host, the slave must exist as a host.
			Execute(20, null, host.ToString());
			// Single fails if the slave was added twice.
			ConfigHost slave = command.getAllObjects(typeof(ConfigHost), null, session).Cast<ConfigHost>().Single(ch => ch.ISPort == slavePort.ToString());
			Assert.Equal("localhost", slave.Address);
			Assert.Equal(ConfigHost.ServerType.ImageServer, slave.Type);
		}
	}
}
