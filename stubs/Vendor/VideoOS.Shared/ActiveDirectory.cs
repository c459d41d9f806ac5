/*
 * Stand-in for the maker's VideoOS.Shared.ActiveDirectory library: the users and groups the Central
 * server may give roles to (ActiveDirectoryUpdateThread, RoleManager, UserManager, Command,
 * UserSelectionManager). There is no Active Directory here: Syncronize fills the data set from this
 * machine's local accounts, /etc/passwd and /etc/group, for the selected names only. A selected
 * user is added; a selected group is added with its members (the users named in its /etc/group line
 * and the users whose primary group it is), each member also added as a user. A selected name that
 * is not found locally is left out. Windows' built-in group Administrators (S-1-5-32-544, named so
 * in a path or by that SID) is this machine's administrators: root and the members of the group sudo.
 *
 * SIDs are made from the numeric ids so that they stay the same from run to run:
 *   user  S-1-5-21-0-0-0-<1000000+uid>      group  S-1-5-21-0-0-0-<2000000+gid>
 * (binary form: revision 1, 5 sub-authorities, authority 5, sub-authorities 21, 0, 0, 0, <rid>,
 * each little-endian; GetSID reads that form). The DirectoryEntry stand-in (WinNT:// and
 * LDAP://<SID=..> paths) gives the same SIDs.
 * A selection's account name is the last part of its path (WinNT://machine/name or WinNT://name),
 * or the account with the SID in an LDAP://<SID=...> path, or else its name without a domain;
 * names are compared without regard to case. A user's DomainUserName is its name as this machine's
 * WindowsIdentity gives it (under Mono the bare name, no domain part), as the install wizard stores it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Principal;
using VideoOS.Shared.ActiveDirectory.DataSet;

namespace VideoOS.Shared.ActiveDirectory.DataSet
{
	/// <summary>Tables User (SID, Name, DomainUserName), Group (SID, Name), Member (GroupSID, UserSID), SyncItem (Id, Path, Name, IsGroup).</summary>
	[Serializable]
	public class SecurityDataset : System.Data.DataSet
	{
		public SecurityDataset()
		{
			DataSetName = "SecurityDataset";
			Tables.Add("User").Columns.AddRange(new[] { new DataColumn("SID"), new DataColumn("Name"), new DataColumn("DomainUserName") });
			Tables.Add("Group").Columns.AddRange(new[] { new DataColumn("SID"), new DataColumn("Name") });
			Tables.Add("Member").Columns.AddRange(new[] { new DataColumn("GroupSID"), new DataColumn("UserSID") });
			Tables.Add("SyncItem").Columns.AddRange(new[] { new DataColumn("Id", typeof(Guid)), new DataColumn("Path"), new DataColumn("Name"), new DataColumn("IsGroup", typeof(bool)) });
		}

		protected SecurityDataset(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}

namespace VideoOS.Shared.ActiveDirectory
{
	public class SecurityManager
	{
		internal readonly SecurityDataset ds;

		public SecurityManager(SecurityDataset dataset)
		{
			ds = dataset;
		}

		public UserCollection Users
		{
			get
			{
				UserCollection users = new UserCollection();
				foreach (DataRow r in ds.Tables["User"].Rows)
					users.Add(new User((string)r["SID"], (string)r["Name"], (string)r["DomainUserName"]));
				return users;
			}
		}

		public GroupCollection Groups
		{
			get
			{
				UserCollection all = Users;
				GroupCollection groups = new GroupCollection();
				foreach (DataRow g in ds.Tables["Group"].Rows)
				{
					UserCollection members = new UserCollection();
					foreach (DataRow m in ds.Tables["Member"].Rows)
						if ((string)m["GroupSID"] == (string)g["SID"] && all[(string)m["UserSID"]] != null)
							members.Add(all[(string)m["UserSID"]]);
					groups.Add(new Group((string)g["SID"], (string)g["Name"], members));
				}
				return groups;
			}
		}

		public SyncronizationItems ActiveDirectorySyncronizationItems
		{
			get { return new SyncronizationItems(ds.Tables["SyncItem"]); }
		}

		/// <summary>The SIDs of the groups in the data set that have the user as a member.</summary>
		public ArrayList GroupsForUser(string sid)
		{
			ArrayList groups = new ArrayList();
			foreach (DataRow m in ds.Tables["Member"].Rows)
				if ((string)m["UserSID"] == sid)
					groups.Add((string)m["GroupSID"]);
			return groups;
		}
	}

	public class SyncronizationItems
	{
		readonly DataTable table;

		internal SyncronizationItems(DataTable table)
		{
			this.table = table;
		}

		public void Add(Guid id, string path, string name, bool isGroup)
		{
			table.Rows.Add(id, path, name, isGroup);
		}
	}

	public class User
	{
		internal User(string sid, string name, string domainUserName)
		{
			SID = sid;
			Name = name;
			DomainUserName = domainUserName;
		}

		public string SID { get; private set; }
		public string Name { get; private set; }
		public string DomainUserName { get; private set; }
	}

	public class Group
	{
		internal Group(string sid, string name, UserCollection users)
		{
			SID = sid;
			Name = name;
			Users = users;
		}

		public string SID { get; private set; }
		public string Name { get; private set; }
		public UserCollection Users { get; private set; }
	}

	/// <summary>Keyed by SID; the indexers give null for an unknown key.</summary>
	public class UserCollection
	{
		readonly Dictionary<string, User> users = new Dictionary<string, User>();

		internal void Add(User u)
		{
			users[u.SID] = u;
		}

		public User this[string sid]
		{
			get { User u; return sid != null && users.TryGetValue(sid, out u) ? u : null; }
		}

		/// <summary>By the principal's name, the account's name as this machine gives it.</summary>
		public User this[IPrincipal principal]
		{
			get
			{
				string name = principal.Identity.Name;
				foreach (User u in users.Values)
					if (String.Equals(u.DomainUserName, name, StringComparison.OrdinalIgnoreCase))
						return u;
				return null;
			}
		}

		public ICollection Values
		{
			get { return new ArrayList(users.Values); }
		}
	}

	public class GroupCollection
	{
		readonly Dictionary<string, Group> groups = new Dictionary<string, Group>();

		internal void Add(Group g)
		{
			groups[g.SID] = g;
		}

		public Group this[string sid]
		{
			get { Group g; return sid != null && groups.TryGetValue(sid, out g) ? g : null; }
		}

		public ICollection Values
		{
			get { return new ArrayList(groups.Values); }
		}
	}

	public class ActiveDirectory
	{
		const string SidPrefix = "S-1-5-21-0-0-0-";
		const string AdministratorsSid = "S-1-5-32-544";
		readonly SecurityManager securityManager;

		public ActiveDirectory(SecurityManager securityManager)
		{
			this.securityManager = securityManager;
		}

		/// <summary>The string form (S-1-...) of a binary SID.</summary>
		public static string GetSID(byte[] objectSid)
		{
			return new SecurityIdentifier(objectSid, 0).Value;
		}

		/// <summary>A line of /etc/passwd or /etc/group: name, id, primary group (users) or members (groups).</summary>
		class Account
		{
			internal string name, sid, gid;
			internal string[] members;
		}

		public void Syncronize()
		{
			List<Account> users = new List<Account>();
			foreach (string[] f in Read("/etc/passwd"))
				users.Add(new Account { name = f[0], sid = SidPrefix + (1000000 + long.Parse(f[2])), gid = f[3] });
			List<Account> groups = new List<Account>();
			foreach (string[] f in Read("/etc/group"))
				groups.Add(new Account { name = f[0], sid = SidPrefix + (2000000 + long.Parse(f[2])), gid = f[2], members = f[3].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries) });
			Account sudo = groups.Find(g => g.name == "sudo");
			groups.Insert(0, new Account { name = "Administrators", sid = AdministratorsSid, gid = sudo == null ? null : sudo.gid,
				members = new[] { "root" }.Concat(sudo == null ? new string[0] : sudo.members).ToArray() });

			SecurityDataset ds = securityManager.ds;
			ds.Tables["User"].Clear();
			ds.Tables["Group"].Clear();
			ds.Tables["Member"].Clear();
			foreach (DataRow item in ds.Tables["SyncItem"].Rows)
			{
				Account a = Find((bool)item["IsGroup"] ? groups : users, (string)item["Path"], (string)item["Name"]);
				if (a == null)
					continue;
				if (!(bool)item["IsGroup"])
				{
					AddUser(ds, a);
					continue;
				}
				if (!ds.Tables["Group"].Rows.Cast<DataRow>().Any(r => (string)r["SID"] == a.sid))
					ds.Tables["Group"].Rows.Add(a.sid, a.name);
				foreach (Account u in users)
				{
					if (u.gid != a.gid && Array.IndexOf(a.members, u.name) < 0)
						continue;
					AddUser(ds, u);
					if (!ds.Tables["Member"].Rows.Cast<DataRow>().Any(r => (string)r["GroupSID"] == a.sid && (string)r["UserSID"] == u.sid))
						ds.Tables["Member"].Rows.Add(a.sid, u.sid);
				}
			}
		}

		static void AddUser(SecurityDataset ds, Account u)
		{
			if (!ds.Tables["User"].Rows.Cast<DataRow>().Any(r => (string)r["SID"] == u.sid))
				ds.Tables["User"].Rows.Add(u.sid, u.name, u.name);
		}

		static Account Find(List<Account> accounts, string path, string name)
		{
			path = path ?? "";
			int sid = path.IndexOf("<SID=", StringComparison.OrdinalIgnoreCase);
			if (sid >= 0)
			{
				string s = path.Substring(sid + 5).TrimEnd('>');
				return accounts.Find(a => a.sid == s);
			}
			if (path.StartsWith("WinNT://", StringComparison.OrdinalIgnoreCase) && path.Length > 8)
				name = path.Substring(path.LastIndexOf('/') + 1);
			else
				name = (name ?? "").Substring((name ?? "").LastIndexOf('\\') + 1);
			return accounts.Find(a => String.Equals(a.name, name, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>The colon-separated fields of each line with at least four of them.</summary>
		static IEnumerable<string[]> Read(string file)
		{
			foreach (string line in File.ReadAllLines(file))
			{
				string[] f = line.Split(':');
				long id;
				if (f.Length >= 4 && long.TryParse(f[2], out id))
					yield return f;
			}
		}
	}
}
