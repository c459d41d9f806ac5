using System;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Security.Principal;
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
	/// Users and roles through the started server's remoting Command, with this machine's local accounts
	/// (those of every Debian machine) as the directory: the user selection holds the users root, bin and sys
	/// and the group daemon (whose member is the user daemon). Cameras are put on a configured host through
	/// ItemStatus, alarms stored through the SQLmanager.
	/// </summary>
	[Collection("Server")]
	public class UserRoleTests : IDisposable
	{
		const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
		readonly ServerFixture fixture;
		readonly ICommand cmd;
		readonly Guid admin = Guid.NewGuid(), host = Guid.NewGuid();
		readonly string bin, sys, daemonGroup, entrance, yard;
		readonly ArrayList sessions = new ArrayList(), roles = new ArrayList(), selectionBefore;
		Process standIn;

		public UserRoleTests(ServerFixture fixture)
		{
			this.fixture = fixture;
			if (ChannelServices.GetChannel("testclient") == null)
			{
				Hashtable props = new Hashtable();
				props["name"] = "testclient";
				ChannelServices.RegisterChannel(new TcpClientChannel(props, null), false);
			}
			cmd = (ICommand)Activator.GetObject(typeof(ICommand), "tcp://localhost:" + ServerProxy.TcpRemotingPort + "/Command");
			cmd.userLogin(new GenericPrincipal(new GenericIdentity("tester"), new string[0]), admin, true);
			Filter(admin);

			selectionBefore = cmd.getUserSelection();
			bin = Sid("bin");
			sys = Sid("sys");
			ArrayList selection = new ArrayList();
			foreach (string name in new string[] { "root", "bin", "sys" })
				selection.Add(new string[] { "WinNT://" + Environment.MachineName + "/" + name, name, "False", Sid(name) });
			string[] group = { "WinNT://" + Environment.MachineName + "/daemon", "daemon", "True", "" };
			selection.Add(group);
			cmd.updateUserSelection(selection);
			// The group's SID as the directory gives it (its WinNT path names the user daemon first).
			foreach (DataRow r in ((DataSet)Exec(admin, 36).obj).Tables["Group"].Rows)
				if ((string)r["Name"] == "daemon")
					group[3] = daemonGroup = (string)r["SID"];
			cmd.updateUserSelection(selection);

			entrance = "UR_" + host.ToString("N") + "_Entrance";
			yard = "UR_" + host.ToString("N") + "_Yard";
		}

		public void Dispose()
		{
			foreach (Guid s in sessions)
				cmd.userLogout(s);
			foreach (Guid r in roles)
				if (cmd.getObject(typeof(CentralRole), r.ToString(), admin) != null)
					cmd.deleteObject(typeof(CentralRole), r.ToString(), null, admin);
			cmd.deleteHost(host, admin);
			if (standIn != null && !standIn.HasExited)
				standIn.Kill();
			cmd.updateUserSelection(selectionBefore);
			cmd.userLogout(admin);
		}

		static string Sid(string name)
		{
			System.DirectoryServices.DirectoryEntry de = new System.DirectoryServices.DirectoryEntry("WinNT://" + Environment.MachineName + "/" + name);
			return new SecurityIdentifier((byte[])de.Properties["objectSID"].Value, 0).Value;
		}

		ServerResponse Exec(Guid session, int request, object obj = null, long idLong = 0)
		{
			ServerRequest r = new ServerRequest();
			r.request = request;
			r.response = 4711;
			r.obj = obj;
			r.idLong = idLong;
			return cmd.execute(r, session);
		}

		string Login(string name, bool isLocalAdmin = false)
		{
			Guid session = Guid.NewGuid();
			sessions.Add(session);
			return cmd.userLogin(new GenericPrincipal(new GenericIdentity(name), new string[0]), session, isLocalAdmin);
		}

		Guid Session(string name, bool isLocalAdmin = false)
		{
			Assert.NotNull(Login(name, isLocalAdmin));
			Filter((Guid)sessions[sessions.Count - 1]);
			return (Guid)sessions[sessions.Count - 1];
		}

		CentralRole Role(string function, string member, params string[] cameras)
		{
			CentralRole role = new CentralRole(Guid.NewGuid(), "role " + roles.Count);
			role.setFunction(function, true);
			role.addUser(member, member);
			role.addItem(host.ToString(), "server");
			foreach (string camera in cameras)
				role.addItem(camera, "camera");
			cmd.saveObject(typeof(CentralRole), null, role, admin);
			roles.Add(role.guid);
			return role;
		}

		static object Call(object target, string method, params object[] args)
		{
			return target.GetType().GetMethod(method, Any).Invoke(target, args);
		}

		static object Manager(string type)
		{
			return typeof(Server).Assembly.GetType("VideoOS.Central.Server." + type).GetProperty("Instance", Any).GetValue(null, null);
		}

		/// <summary>A host (its event server is not reachable) with the cameras Entrance and Yard.</summary>
		void Cameras()
		{
			cmd.saveObject(typeof(ConfigHost), null, new ConfigHost(host, "127.0.0.1", "op", "secret", ServerFixture.FreePort().ToString(), "op", "secret", ServerFixture.FreePort().ToString(),
				false, "Site", ConfigHost.ServerType.ImageServer, ""), admin);
			object items = Call(fixture.Server, "GetItemStatus");
			Call(items, "initItem", new Camera(host, "Site", ItemType.Camera, entrance, "Entrance", Guid.NewGuid()));
			Call(items, "initItem", new Camera(host, "Site", ItemType.Camera, yard, "Yard", Guid.NewGuid()));
		}

		string[] Tree(Guid session)
		{
			return ((ArrayList)Exec(session, 35).obj).Cast<BaseInfo>().Select(b => b.itemID.ID).ToArray();
		}

		static string[] Names(object roles)
		{
			return ((IEnumerable)roles).Cast<CentralRole>().Select(r => r.getRoleName()).Distinct().OrderBy(n => n).ToArray();
		}

		/// <summary>Stores an alarm of the camera as the event path does; its key comes back in the admin's poll.</summary>
		long Alarm(string camera)
		{
			((ISQLmanager)Call(fixture.Server, "getSQLmanager")).storeAlarm(host, "Site", camera, camera, ItemType.Camera, "A1", "Motion", 1,
				DateTime.UtcNow.Ticks, "", "Motion", "", null, 0);
			return ((ArrayList)Poll(admin).alarms).Cast<AlarmInfo>().Where(a => a.cameraId == camera).Max(a => a.key);
		}

		/// <summary>The session's client shows the new alarms.</summary>
		void Filter(Guid session)
		{
			LoadFilter filter = new LoadFilter();
			filter.endTimeTick = DateTime.MaxValue.Ticks;
			filter.states = new Hashtable();
			filter.states[AlarmInfo.stateEnum.New] = "";
			Exec(session, 101, filter);
		}

		StatusContentResponse Poll(Guid session)
		{
			return (StatusContentResponse)Exec(session, 3, new StatusContentRequest()).obj;
		}

		[Fact]
		public void UserInARoleLogsInWithItsNameAndLogsOut()
		{
			CentralRole role = Role("client", bin);
			Guid session = Guid.NewGuid();
			sessions.Add(session);

			Assert.Equal(bin, cmd.userLogin(new GenericPrincipal(new GenericIdentity("bin"), new string[0]), session, false));
			Assert.Equal("bin", cmd.getDisplayName(session));
			Assert.Equal(new[] { role.getRoleName() }, Names(Exec(session, 37).obj));
			Assert.Equal(new[] { role.getRoleName() }, Names(Exec(session, 60).obj));

			cmd.userLogout(session);
			Assert.Equal("N/A", cmd.getDisplayName(session));
			Assert.Equal(888, Exec(session, 999).response);
		}

		[Fact]
		public void UserInNoRoleIsRefused()
		{
			Assert.Null(Login("sys"));
			Assert.Equal(888, Exec((Guid)sessions[0], 999).response);
		}

		/// <summary>The account the install wizard stores (its WindowsIdentity name); the admin role is made again as at a first start.</summary>
		void DefaultAdminRole()
		{
			string before = Util.ReadRegistryValue("admin");
			Util.WriteRegistryValue("admin", WindowsIdentity.GetCurrent().Name);
			try
			{
				cmd.deleteObject(typeof(CentralRole), CentralRole.ADMINGUID.ToString(), null, admin);
				object roleManager = Manager("Managers.RoleManager");
				Call(roleManager, "loadXML", new object[] { null });
				Call(roleManager, "checkForDefaultCreate");
			}
			finally
			{
				Util.WriteRegistryValue("admin", before ?? "");
			}
		}

		[Fact]
		public void InstallingAccountGetsTheDefaultAdminRole()
		{
			DefaultAdminRole();
			Assert.True(((CentralRole)cmd.getObject(typeof(CentralRole), CentralRole.ADMINGUID.ToString(), admin)).isAllowedBySID(Sid(Environment.UserName), "superuser"));
			Guid session = Session(Environment.UserName);
			Assert.Equal(new[] { "admin" }, Names(Exec(session, 60).obj));
		}

		[Fact]
		public void InstallingAccountIsAnAdministratorAfterARestart()
		{
			// A restart loads the admin role as saved (Administrators and the installing account) and the saved
			// selection: the default one less the installing account, which is not saved.
			ArrayList saved = new ArrayList { new string[] { "WinNT://" + Environment.MachineName + "/Administrators", "Administrators", "True", CentralRole.SID_Administrators } };
			Exec(admin, 36);
			cmd.updateUserSelection(saved);
			DefaultAdminRole();
			cmd.updateUserSelection(saved);
			Guid session = Session(Environment.UserName);
			Assert.Equal(new[] { "admin" }, Names(Exec(session, 60).obj));
		}

		[Fact]
		public void UserSelectionIsReadFromTheDirectory()
		{
			Assert.Equal(new[] { "root", "bin", "sys", "daemon" }, cmd.getUserSelection().Cast<string[]>().Select(u => u[1]).ToArray());
			DataSet directory = (DataSet)Exec(admin, 36).obj;
			Assert.Equal(new[] { "bin", "daemon", "root", "sys" }, directory.Tables["User"].Rows.Cast<DataRow>().Select(r => (string)r["Name"]).OrderBy(n => n).ToArray());
			DataRow member = directory.Tables["Member"].Rows.Cast<DataRow>().Single();
			Assert.Equal(new[] { daemonGroup, Sid("daemon") }, new[] { member["GroupSID"], member["UserSID"] });
		}

		[Fact]
		public void RolesAreSavedReadAndDeleted()
		{
			CentralRole role = Role("client", bin, "camera 1");
			CentralRole read = (CentralRole)cmd.getObject(typeof(CentralRole), role.guid.ToString(), admin);
			Assert.Equal(new object[] { role.getRoleName(), bin, "camera" }, new object[] { read.getRoleName(), read.getMembers().Single(), read.itemInfoTable["camera 1"] });
			Assert.Contains(role.guid, cmd.getAllObjects(typeof(string), "ROLES", admin).Cast<Guid>());

			cmd.roleModify(role.guid, "ADDUSER", sys, null, admin);
			Assert.Equal(new[] { bin, sys }.OrderBy(s => s), ((CentralRole)cmd.getObject(typeof(CentralRole), role.guid.ToString(), admin)).getMembers().OrderBy(s => s));

			cmd.deleteObject(typeof(CentralRole), role.guid.ToString(), null, admin);
			Assert.Null(cmd.getObject(typeof(CentralRole), role.guid.ToString(), admin));
			Assert.DoesNotContain(role.guid, cmd.getAllObjects(typeof(string), "ROLES", admin).Cast<Guid>());
		}

		[Fact]
		public void AllowedUsersOfAnItemAreTheMembersOfItsRoles()
		{
			Role("client", bin, "camera 1");
			Role("client", daemonGroup, "camera 1", "camera 2");

			// Members of the admin role (a superuser role allows every item) are named too.
			string[] first = cmd.getAllowedUserList("camera 1", false).Cast<string>().ToArray();
			Assert.Equal(new[] { true, true, false }, new[] { first.Contains("bin"), first.Contains("daemon"), first.Contains("sys") });
			Assert.Equal(2, cmd.getAllowedUserList("camera 2", true).Cast<string>().Count(n => n == "daemon"));
			Hashtable both = new Hashtable();
			both["camera 1"] = "";
			both["camera 2"] = "";
			string[] all = cmd.getAllowedUserList(both, false).Cast<string>().ToArray();
			Assert.Equal(new[] { true, false }, new[] { all.Contains("daemon"), all.Contains("bin") });
		}

		/// <summary>Two clients call at once for 3 s; then both must end (a lock order cycle hangs them).</summary>
		static void BothAnswered(Action first, Action second)
		{
			int[] answers = new int[2];
			bool stop = false;
			Thread[] clients = {
				new Thread(() => { while (!stop) { first(); answers[0]++; } }),
				new Thread(() => { while (!stop) { second(); answers[1]++; } }) };
			foreach (Thread t in clients)
			{
				t.IsBackground = true;
				t.Start();
			}
			Thread.Sleep(3000);
			stop = true;
			Assert.True(clients.All(t => t.Join(10000)), "no answer after " + answers[0] + " and " + answers[1]);
		}

		[Fact]
		public void TwoOperatorsAskingForAHostsCamerasAndItsAllowedUsersAtOnceAreBothAnswered()
		{
			Cameras();
			Hashtable belowHost = new Hashtable();
			belowHost[host + ":*"] = "";
			BothAnswered(() => cmd.getCameraListForHost(host, admin), () => cmd.getAllowedUserList(belowHost, false));
			Assert.Equal(2, cmd.getCameraListForHost(host, admin).Count);
		}

		[Fact]
		public void SavingAServerBasedRoleWhileAnotherClientPollsTheHostsAnswersBoth()
		{
			Cameras();
			CentralRole role = Role("client", bin);
			role.serverBasedAccess = true;
			BothAnswered(() => cmd.saveObject(typeof(CentralRole), null, role, admin), () => Exec(admin, 34));
			Assert.Contains(host, ((ArrayList)Exec(admin, 34).obj).Cast<ServerSessionInfo>().Select(s => s.serverGuid));
		}

		[Fact]
		public void RoleWithOneCameraLimitsTheItemTreeAndTheAlarms()
		{
			Cameras();
			Role("client", bin, entrance);
			Guid session = Session("bin");

			Assert.Equal(new[] { host.ToString(), entrance }, Tree(session));
			long entranceAlarm = Alarm(entrance), yardAlarm = Alarm(yard);
			long[] seen = ((ArrayList)Poll(session).alarms).Cast<AlarmInfo>().Select(a => a.key).ToArray();
			Assert.Contains(entranceAlarm, seen);
			Assert.DoesNotContain(yardAlarm, seen);
		}

		[Fact]
		public void RemovingAUserFromARoleTakesEffectAtTheNextPoll()
		{
			Cameras();
			CentralRole role = Role("client", bin, entrance);
			Guid session = Session("bin");
			long since = Poll(session).thisUpdate;

			cmd.roleModify(role.guid, "REMOVEUSER", bin, null, admin);
			StatusContentRequest request = new StatusContentRequest();
			request.since = since;
			Assert.True(((StatusContentResponse)Exec(session, 3, request).obj).roleHiarchy);
			Assert.Empty(Tree(session));
			Assert.Empty(Names(Exec(session, 37).obj));
		}

		[Fact]
		public void LogoutFreesTheUsersAlarmReservation()
		{
			Cameras();
			Role("client", bin, entrance);
			Guid session = Session("bin");
			long alarm = Alarm(entrance);

			Assert.NotNull(Exec(session, 54, null, alarm).obj);
			Assert.Contains(alarm, Poll(admin).reservedAlarms.Cast<AlarmReservation>().Where(r => r.reservedBy == session).Select(r => r.alarmId));
			cmd.userLogout(session);
			Assert.DoesNotContain(Poll(admin).reservedAlarms.Cast<AlarmReservation>(), r => r.reservedBy == session);
		}

		[Fact]
		public void SuperuserSeesEveryRoleAndItem()
		{
			Cameras();
			CentralRole other = Role("client", sys, entrance);
			Role("superuser", bin);
			Guid session = Session("bin");

			Assert.Contains(other.getRoleName(), Names(Exec(session, 37).obj));
			Assert.Contains(yard, Tree(session));
		}

		[Fact]
		public void GroupMembershipGivesARole()
		{
			CentralRole role = Role("client", daemonGroup);
			Guid session = Session("daemon");
			Assert.Equal(new[] { role.getRoleName() }, Names(Exec(session, 37).obj));
		}

		[Fact]
		public void LocalAdminCannotBeRemovedFromARole()
		{
			Guid session = Session("sys", true);
			cmd.roleModify(CentralRole.ADMINGUID, "REMOVEUSER", sys, null, admin);
			Assert.Contains("admin", Names(Exec(session, 60).obj));
		}

		[Fact]
		public void LocalAdminWhoIsADirectoryUserJoinsOnlyTheAdminRole()
		{
			CentralRole role = Role("client", bin);
			Assert.Equal(sys, Login("sys", true));
			Assert.False(((CentralRole)cmd.getObject(typeof(CentralRole), role.guid.ToString(), admin)).isUserMember(sys));
		}

		/// <summary>
		/// A server-based role takes the items its image-server login sees once the server is up: a management
		/// server (the stand-in server's recorder mode) configured after the role.
		/// </summary>
		[Fact]
		public void ServerBasedRoleIsRebuiltWhenItsServerIsUp()
		{
			CentralRole role = new CentralRole(Guid.NewGuid(), "by login");
			role.setFunction("client", true);
			role.serverBasedAccess = true;
			role.setImageServer("admin", "secret");
			cmd.saveObject(typeof(CentralRole), null, role, admin);
			roles.Add(role.guid);

			string dir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/StandInServer"));
			int port = ServerFixture.FreePort();
			standIn = Process.Start(new ProcessStartInfo("mono", "\"" + dir + "/bin/Debug/net48/StandInServer.exe\" recorder " + port + " recorder.xml images")
				{ UseShellExecute = false, WorkingDirectory = dir + "/recorder-sample", RedirectStandardInput = true });
			Thread.Sleep(2000);
			cmd.saveObject(typeof(ConfigHost), null, new ConfigHost(host, "127.0.0.1", "admin", "secret", port.ToString(), "admin", "secret", port.ToString(),
				false, "Site", ConfigHost.ServerType.MasterServer, ""), admin);

			DateTime end = DateTime.Now.AddSeconds(60);
			while (DateTime.Now < end && ((CentralRole)cmd.getObject(typeof(CentralRole), role.guid.ToString(), admin)).itemInfoTable.Count == 0)
				Thread.Sleep(200);
			Hashtable items = ((CentralRole)cmd.getObject(typeof(CentralRole), role.guid.ToString(), admin)).itemInfoTable;
			Assert.Equal("server", items[host.ToString()]);
			Assert.Contains("camera", items.Values.Cast<string>());
		}
	}
}
