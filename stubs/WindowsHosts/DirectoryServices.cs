/*
 * Stands in for System.DirectoryServices (ADSI), which under Mono binds LDAP paths only. Two
 * providers answer here: IIS://localhost/... from the IIS metabase file (Metabase.cs), and
 * WinNT://machine/name and LDAP://<SID=...> from this machine's local users and groups
 * (LocalAccounts.cs). Property values are cached in the entry until CommitChanges, as in ADSI.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using WindowsHosts;

namespace System.DirectoryServices
{
	public class PropertyValueCollection
	{
		internal readonly List<object> Values = new List<object>();
		internal bool Changed;

		/// <summary>Null without a value, the value itself for one, an object[] for several.</summary>
		public object Value
		{
			get { return Values.Count == 0 ? null : Values.Count == 1 ? Values[0] : Values.ToArray(); }
		}

		public object this[int index]
		{
			get { return Values[index]; }
			set { Values[index] = value; Changed = true; }
		}

		public int Count
		{
			get { return Values.Count; }
		}

		public int Add(object value)
		{
			Values.Add(value);
			Changed = true;
			return Values.Count - 1;
		}

		public void RemoveAt(int index)
		{
			Values.RemoveAt(index);
			Changed = true;
		}

		internal void Put(params object[] values)
		{
			Values.Clear();
			Values.AddRange(values);
			Changed = true;
		}
	}

	public class PropertyCollection
	{
		internal readonly Dictionary<string, PropertyValueCollection> Values =
			new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

		public PropertyValueCollection this[string propertyName]
		{
			get
			{
				PropertyValueCollection v;
				if (!Values.TryGetValue(propertyName, out v))
					Values[propertyName] = v = new PropertyValueCollection();
				return v;
			}
		}

		public bool Contains(string propertyName)
		{
			PropertyValueCollection v;
			return Values.TryGetValue(propertyName, out v) && v.Count > 0;
		}
	}

	public class DirectoryEntries : IEnumerable
	{
		readonly DirectoryEntry parent;

		internal DirectoryEntries(DirectoryEntry parent)
		{
			this.parent = parent;
		}

		/// <summary>A new child; it is stored by its CommitChanges.</summary>
		public DirectoryEntry Add(string name, string schemaClassName)
		{
			return new DirectoryEntry(parent.ChildPath(name), schemaClassName);
		}

		public DirectoryEntry Find(string name, string schemaClassName)
		{
			DirectoryEntry child = new DirectoryEntry(parent.ChildPath(name));
			if (!DirectoryEntry.Exists(child.Path) || !string.Equals(child.SchemaClassName, schemaClassName, StringComparison.OrdinalIgnoreCase))
				throw new COMException("The system cannot find the path specified: " + child.Path, unchecked((int)0x80070003));
			return child;
		}

		/// <summary>Deletes the child and everything below it.</summary>
		public void Remove(DirectoryEntry entry)
		{
			Metabase.Delete(Metabase.Location(entry.Path));
		}

		public IEnumerator GetEnumerator()
		{
			ArrayList children = new ArrayList();
			foreach (string name in Metabase.ChildNames(Metabase.Location(parent.Path)))
				children.Add(new DirectoryEntry(parent.ChildPath(name)));
			return children.GetEnumerator();
		}
	}

	public class DirectoryEntry
	{
		string newClass;
		PropertyCollection properties;

		public DirectoryEntry(string path)
		{
			Path = path;
		}

		internal DirectoryEntry(string path, string newClass)
		{
			Path = path;
			this.newClass = newClass;
		}

		public string Path { get; private set; }

		bool Iis
		{
			get { return Path.StartsWith("IIS:", StringComparison.OrdinalIgnoreCase); }
		}

		internal string ChildPath(string name)
		{
			return Path.TrimEnd('/') + "/" + name;
		}

		public static bool Exists(string path)
		{
			if (path.StartsWith("IIS:", StringComparison.OrdinalIgnoreCase))
				return Metabase.SchemaClass(Metabase.Location(path)) != null;
			return LocalAccounts.Find(path) != null;
		}

		public string Name
		{
			get
			{
				if (Iis)
					return Path.TrimEnd('/').Substring(Path.TrimEnd('/').LastIndexOf('/') + 1);
				return LocalAccounts.Bind(Path).EntryName;
			}
		}

		public string SchemaClassName
		{
			get
			{
				// WinNT and LDAP paths both give "Group" or "User" here, while the real LDAP
				// provider gives the lower-case class names "group" and "user".
				if (!Iis)
					return LocalAccounts.Bind(Path).IsGroup ? "Group" : "User";
				return newClass ?? Metabase.SchemaClass(Metabase.Location(Path));
			}
		}

		public DirectoryEntry Parent
		{
			get { return new DirectoryEntry(Path.Substring(0, Path.TrimEnd('/').LastIndexOf('/'))); }
		}

		public DirectoryEntries Children
		{
			get { return new DirectoryEntries(this); }
		}

		public PropertyCollection Properties
		{
			get
			{
				if (properties == null)
					properties = Iis ? Metabase.Load(Metabase.Location(Path), newClass == null) : LocalAccounts.Bind(Path).Properties();
				return properties;
			}
		}

		/// <summary>
		/// The metabase methods AppCreate(inProcess), which makes the entry an application, and
		/// PutEx(1 = clear, property name, value), which removes the property from the entry.
		/// </summary>
		public object Invoke(string methodName, params object[] args)
		{
			// Only AppCreate, and PutEx with control code 1, are answered, and other calls throw
			// NotSupportedException. The real Invoke calls any named method of the underlying ADSI
			// object.
			if (string.Equals(methodName, "AppCreate", StringComparison.OrdinalIgnoreCase))
			{
				Properties["AppRoot"].Put(Metabase.Location(Path));
				Properties["AppIsolated"].Put(Convert.ToBoolean(args[0]) ? 0 : 1);
			}
			else if (string.Equals(methodName, "PutEx", StringComparison.OrdinalIgnoreCase) && Convert.ToInt32(args[0]) == 1)
				Properties[(string)args[1]].Put();
			else
				throw new NotSupportedException("Method not answered here: " + methodName);
			return null;
		}

		public void CommitChanges()
		{
			Metabase.Commit(Metabase.Location(Path), newClass, Properties);
			newClass = null;
		}

		public void Close()
		{
			properties = null;
		}
	}
}
