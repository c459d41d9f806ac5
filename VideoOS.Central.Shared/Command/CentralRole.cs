/*
 * A role: the users and groups (by SID) that are members, the functions it allows ("config",
 * "client", "superuser", ...), the items (cameras and servers) it gives access to, and the image
 * server login used to find those items when access follows the servers. Members added for a
 * login only (addUserTemp) count as members until removed and are not saved.
 */
using System;
using System.Collections;

namespace VideoOS.Central.Shared.Command
{
	[Serializable]
	public class CentralRole
	{
		/// <summary>
		/// The built-in administrator role.
		/// </summary>
		public static readonly Guid ADMINGUID = new Guid("5d268d83-3d96-47db-9657-7f090e910448");
		/// <summary>
		/// The well-known SID of the local Administrators group.
		/// </summary>
		public const string SID_Administrators = "S-1-5-32-544";

		public Guid guid;
		private string name;
		public string imageServerUser = "";
		public string imageServerPassword = "";
		/// <summary>
		/// The role's items follow what imageServerUser may see on each server.
		/// </summary>
		public bool serverBasedAccess;
		/// <summary>
		/// Item id to its kind, "camera" or "server".
		/// </summary>
		public Hashtable itemInfoTable = new Hashtable();
		/// <summary>
		/// Member SID to display name.
		/// </summary>
		public Hashtable users = new Hashtable();
		/// <summary>
		/// The allowed functions (each key maps to true).
		/// </summary>
		public Hashtable functions = new Hashtable();
		private Hashtable tempUsers = new Hashtable();

		public CentralRole(Guid guid, string name)
		{
			this.guid = guid;
			this.name = name;
		}

		public string getRoleName()
		{
			return name;
		}

		public string[] getMembers()
		{
			string[] members = new string[users.Count];
			users.Keys.CopyTo(members, 0);
			return members;
		}

		public void addItem(string id, string type)
		{
			itemInfoTable[id] = type;
		}

		public void addUser(string sid, string name)
		{
			users[sid] = name;
		}

		public void removeUser(string sid)
		{
			users.Remove(sid);
			tempUsers.Remove(sid);
		}

		public void setUsers(Hashtable users)
		{
			this.users = users;
		}

		public void addUserTemp(string sid, string name)
		{
			tempUsers[sid] = name;
		}

		public void removeUserTemp(string sid)
		{
			tempUsers.Remove(sid);
		}

		public void setFunction(string function, bool allowed)
		{
			if (allowed)
				functions[function] = true;
			else
				functions.Remove(function);
		}

		public void setImageServer(string user, string password)
		{
			imageServerUser = user;
			imageServerPassword = password;
		}

		public bool isUserMember(string sid)
		{
			return sid != null && (users.ContainsKey(sid) || tempUsers.ContainsKey(sid));
		}

		/// <summary>
		/// The SID is a member and the role allows the function.
		/// </summary>
		public bool isAllowedBySID(string sid, string function)
		{
			return isUserMember(sid) && functions.ContainsKey(function);
		}

		/// <summary>
		/// A superuser role gives access to every item.
		/// </summary>
		public bool isItemAllowed(string id)
		{
			return functions.ContainsKey("superuser") || (id != null && itemInfoTable.ContainsKey(id));
		}
	}
}
