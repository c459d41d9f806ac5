/*
 * Stands in for the Windows account directory behind DirectoryEntry("WinNT://machine/name") and
 * DirectoryEntry("LDAP://<SID=...>"): this machine's local users (/etc/passwd) and groups
 * (/etc/group). Their SIDs are S-1-5-21-0-0-0-<1000000+uid> for users and
 * S-1-5-21-0-0-0-<2000000+gid> for groups. An entry has the properties "name" and "objectSID"
 * (the SID in binary form). The built-in group Administrators (WinNT://machine/Administrators,
 * LDAP://<SID=S-1-5-32-544>) is this machine's administrators group, with that SID.
 */
using System;
using System.DirectoryServices;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace WindowsHosts
{
	internal class LocalAccount
	{
		internal const string SidPrefix = "S-1-5-21-0-0-0-";
		internal const string AdministratorsSid = "S-1-5-32-544";

		internal string AccountName;
		internal bool IsGroup;
		internal long Id;
		internal bool ByLdap;

		internal string Sid
		{
			get { return Id < 0 ? AdministratorsSid : SidPrefix + ((IsGroup ? 2000000 : 1000000) + Id); }
		}

		/// <summary>WinNT names the account by its name, LDAP by its relative distinguished name.</summary>
		internal string EntryName
		{
			get { return ByLdap ? "CN=" + AccountName : AccountName; }
		}

		internal PropertyCollection Properties()
		{
			SecurityIdentifier sid = new SecurityIdentifier(Sid);
			byte[] binary = new byte[sid.BinaryLength];
			sid.GetBinaryForm(binary, 0);
			PropertyCollection props = new PropertyCollection();
			props["name"].Values.Add(AccountName);
			props["objectSID"].Values.Add(binary);
			return props;
		}
	}

	internal static class LocalAccounts
	{
		/// <summary>The account a path names, or null when there is none.</summary>
		internal static LocalAccount Find(string path)
		{
			if (path.StartsWith("WinNT://", StringComparison.OrdinalIgnoreCase))
			{
				string name = path.TrimEnd('/').Substring(path.TrimEnd('/').LastIndexOf('/') + 1);
				if (string.Equals(name, "Administrators", StringComparison.OrdinalIgnoreCase))
					return Administrators();
				return Match("/etc/passwd", false, name, -1) ?? Match("/etc/group", true, name, -1);
			}
			if (path.StartsWith("LDAP://<SID=", StringComparison.OrdinalIgnoreCase) && path.EndsWith(">"))
			{
				string sid = path.Substring("LDAP://<SID=".Length).TrimEnd('>');
				if (sid == LocalAccount.AdministratorsSid)
				{
					LocalAccount admins = Administrators();
					admins.ByLdap = true;
					return admins;
				}
				long rid;
				if (!sid.StartsWith(LocalAccount.SidPrefix, StringComparison.OrdinalIgnoreCase)
					|| !long.TryParse(sid.Substring(LocalAccount.SidPrefix.Length), out rid) || rid < 1000000)
					return null;
				LocalAccount a = rid >= 2000000 ? Match("/etc/group", true, null, rid - 2000000) : Match("/etc/passwd", false, null, rid - 1000000);
				if (a != null)
					a.ByLdap = true;
				return a;
			}
			throw new NotSupportedException("Only WinNT:// and LDAP://<SID=...> paths are answered here: " + path);
		}

		/// <summary>The built-in Administrators group (no id of its own).</summary>
		static LocalAccount Administrators()
		{
			return new LocalAccount { AccountName = "Administrators", IsGroup = true, Id = -1 };
		}

		internal static LocalAccount Bind(string path)
		{
			LocalAccount a = Find(path);
			if (a == null)
				throw new COMException("There is no such object: " + path, unchecked((int)0x80072030));
			return a;
		}

		/// <summary>The line of file (name:x:id:...) with the given name (ignoring case) or id.</summary>
		static LocalAccount Match(string file, bool isGroup, string name, long id)
		{
			foreach (string line in File.ReadAllLines(file))
			{
				string[] f = line.Split(':');
				long lineId;
				if (f.Length < 3 || !long.TryParse(f[2], out lineId))
					continue;
				if (name != null ? string.Equals(f[0], name, StringComparison.OrdinalIgnoreCase) : lineId == id)
					return new LocalAccount { AccountName = f[0], IsGroup = isGroup, Id = lineId };
			}
			return null;
		}
	}
}
