/*
 * Stands in for the IIS metabase behind DirectoryEntry("IIS://localhost/W3SVC/..."): the file
 * metabase.xml in the hosts folder (see HostsFolder). One element per key, named by its schema class,
 * with its metabase path and its own properties as attributes, e.g.
 *   <IIsWebVirtualDir Location="/LM/W3SVC/1/Root/Central" Path="/x/IIS/Central" AuthFlags="20" />
 * Paths compare ignoring case. A key shows the properties of the keys above it unless it sets them
 * itself. AuthAnonymous/AuthBasic/AuthNTLM are bits of AuthFlags, AccessRead/AccessWrite/
 * AccessExecute/AccessSSL/AccessScript bits of AccessFlags; lists are kept one value a line.
 * A new file holds what a fresh IIS has: the service W3SVC and site 1 "Default Web Site".
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;

namespace WindowsHosts
{
	internal static class Metabase
	{
		static readonly string[] Ints = { "AuthFlags", "AccessFlags", "AppIsolated" };
		static readonly string[] Bools = { "ContentIndexed", "EnableDefaultDoc", "EnableDirBrowsing" };
		static readonly string[] Lists = { "ServerBindings", "ScriptMaps" };
		static readonly Dictionary<string, KeyValuePair<string, int>> Bits = new Dictionary<string, KeyValuePair<string, int>>(StringComparer.OrdinalIgnoreCase)
		{
			{ "AuthAnonymous", new KeyValuePair<string, int>("AuthFlags", 0x1) },
			{ "AuthBasic", new KeyValuePair<string, int>("AuthFlags", 0x2) },
			{ "AuthNTLM", new KeyValuePair<string, int>("AuthFlags", 0x4) },
			{ "AccessRead", new KeyValuePair<string, int>("AccessFlags", 0x1) },
			{ "AccessWrite", new KeyValuePair<string, int>("AccessFlags", 0x2) },
			{ "AccessExecute", new KeyValuePair<string, int>("AccessFlags", 0x4) },
			{ "AccessSSL", new KeyValuePair<string, int>("AccessFlags", 0x8) },
			{ "AccessScript", new KeyValuePair<string, int>("AccessFlags", 0x200) },
		};

		static XmlDocument Fresh()
		{
			XmlDocument doc = new XmlDocument();
			XmlElement root = (XmlElement)doc.AppendChild(doc.CreateElement("MetaBase"));
			Add(root, "IIsWebService", "/LM/W3SVC", "AuthFlags", "1", "AccessFlags", "513", "AppPoolId", "DefaultAppPool",
				"DefaultDoc", "Default.htm", "EnableDefaultDoc", "TRUE", "EnableDirBrowsing", "FALSE", "ContentIndexed", "TRUE");
			Add(root, "IIsWebServer", "/LM/W3SVC/1", "ServerComment", "Default Web Site", "ServerBindings", ":80:");
			// The site root maps to wwwroot in the hosts folder, while a fresh IIS maps it to
			// inetpub\wwwroot on the system drive.
			Add(root, "IIsWebVirtualDir", "/LM/W3SVC/1/ROOT", "Path", Path.Combine(HostsFolder.Folder, "wwwroot"), "AppRoot", "/LM/W3SVC/1/ROOT");
			return doc;
		}

		static XmlElement Add(XmlElement root, string schemaClass, string location, params string[] attributes)
		{
			XmlElement e = (XmlElement)root.AppendChild(root.OwnerDocument.CreateElement(schemaClass));
			e.SetAttribute("Location", location);
			for (int i = 0; i < attributes.Length; i += 2)
				e.SetAttribute(attributes[i], attributes[i + 1]);
			return e;
		}

		static T Use<T>(bool save, Func<XmlDocument, T> use)
		{
			return HostsFolder.Use("metabase.xml", Fresh, save, use);
		}

		/// <summary>"IIS://localhost/W3SVC/1/Root" gives "/LM/W3SVC/1/Root".</summary>
		internal static string Location(string adsPath)
		{
			string rest = adsPath.Substring("IIS://".Length).TrimEnd('/');
			int slash = rest.IndexOf('/');
			string host = slash < 0 ? rest : rest.Substring(0, slash);
			// A host other than localhost or this machine's name throws here, while IIS's ADSI
			// provider can bind the metabase of a remote machine.
			if (!string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) && !string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
				throw new COMException("Only this machine's metabase is kept here: " + adsPath, unchecked((int)0x80070035));
			return "/LM" + (slash < 0 ? "" : rest.Substring(slash));
		}

		static string ParentOf(string location)
		{
			return location.Substring(0, Math.Max(0, location.LastIndexOf('/')));
		}

		static XmlElement Node(XmlDocument doc, string location)
		{
			foreach (XmlElement e in doc.DocumentElement.SelectNodes("*"))
				if (string.Equals(e.GetAttribute("Location"), location, StringComparison.OrdinalIgnoreCase))
					return e;
			return null;
		}

		static XmlElement Get(XmlDocument doc, string location)
		{
			XmlElement e = Node(doc, location);
			if (e == null)
				throw new COMException("The system cannot find the path specified: " + location, unchecked((int)0x80070003));
			return e;
		}

		internal static string SchemaClass(string location)
		{
			return Use(false, doc => { XmlElement e = Node(doc, location); return e == null ? null : e.Name; });
		}

		internal static List<string> ChildNames(string location)
		{
			return Use(false, doc =>
			{
				List<string> names = new List<string>();
				foreach (XmlElement e in doc.DocumentElement.SelectNodes("*"))
				{
					string l = e.GetAttribute("Location");
					if (string.Equals(ParentOf(l), location, StringComparison.OrdinalIgnoreCase))
						names.Add(l.Substring(l.LastIndexOf('/') + 1));
				}
				return names;
			});
		}

		/// <summary>The properties a key shows: its own over those of the keys above it.</summary>
		internal static PropertyCollection Load(string location, bool mustExist)
		{
			return Use(false, doc =>
			{
				if (mustExist)
					Get(doc, location);
				PropertyCollection props = new PropertyCollection();
				string[] parts = location.Split('/');
				// Every attribute of every key above shows on the keys below, including properties
				// that IIS marks as not inheritable and does not pass down.
				for (int n = 2; n <= parts.Length; n++)
				{
					XmlElement e = Node(doc, string.Join("/", parts, 0, n));
					if (e == null)
						continue;
					foreach (XmlAttribute a in e.Attributes)
						if (a.Name != "Location")
						{
							props[a.Name].Values.Clear();
							props[a.Name].Values.AddRange(FromText(a.Name, a.Value));
						}
				}
				foreach (KeyValuePair<string, KeyValuePair<string, int>> bit in Bits)
					if (props.Contains(bit.Value.Key))
						props[bit.Key].Values.Add(((int)props[bit.Value.Key][0] & bit.Value.Value) != 0);
				return props;
			});
		}

		/// <summary>
		/// Only the properties named in Lists, Ints and Bools get a typed value back. Any other
		/// property, even one that IIS types as a number or a list, reads back as a single string.
		/// </summary>
		static object[] FromText(string name, string text)
		{
			if (Array.IndexOf(Lists, name) >= 0)
				return text.Split('\n');
			if (Array.IndexOf(Ints, name) >= 0)
				return new object[] { int.Parse(text) };
			if (Array.IndexOf(Bools, name) >= 0)
				return new object[] { text == "TRUE" };
			return new object[] { text };
		}

		static string ToText(List<object> values)
		{
			List<string> text = new List<string>();
			foreach (object v in values)
				text.Add(v is bool ? ((bool)v ? "TRUE" : "FALSE") : Convert.ToString(v));
			return string.Join("\n", text);
		}

		/// <summary>
		/// Writes the changed properties to the key, creating it first (under an existing parent)
		/// when newClass is given.
		/// </summary>
		internal static void Commit(string location, string newClass, PropertyCollection props)
		{
			Use(true, doc =>
			{
				XmlElement e;
				if (newClass != null)
				{
					if (Node(doc, location) != null)
						throw new COMException("Cannot create a file when that file already exists: " + location, unchecked((int)0x800700B7));
					Get(doc, ParentOf(location));
					e = Add(doc.DocumentElement, newClass, location);
				}
				else
					e = Get(doc, location);
				foreach (KeyValuePair<string, PropertyValueCollection> p in props.Values)
				{
					if (!p.Value.Changed || Bits.ContainsKey(p.Key))
						continue;
					if (p.Value.Count == 0)
						e.RemoveAttribute(p.Key);
					else
						e.SetAttribute(p.Key, ToText(p.Value.Values));
				}
				foreach (KeyValuePair<string, KeyValuePair<string, int>> bit in Bits)
				{
					PropertyValueCollection view = props[bit.Key];
					if (!view.Changed || view.Count == 0)
						continue;
					PropertyValueCollection flags = props[bit.Value.Key];
					int value = flags.Count == 0 ? 0 : Convert.ToInt32(flags[0]);
					value = Convert.ToBoolean(view[0]) ? value | bit.Value.Value : value & ~bit.Value.Value;
					flags.Put(value);
					e.SetAttribute(bit.Value.Key, value.ToString());
				}
				foreach (PropertyValueCollection p in props.Values.Values)
					p.Changed = false;
				return 0;
			});
		}

		/// <summary>Deletes a key and the keys below it.</summary>
		internal static void Delete(string location)
		{
			Use(true, doc =>
			{
				Get(doc, location);
				List<XmlElement> gone = new List<XmlElement>();
				foreach (XmlElement e in doc.DocumentElement.SelectNodes("*"))
				{
					string l = e.GetAttribute("Location");
					if (string.Equals(l, location, StringComparison.OrdinalIgnoreCase) || l.StartsWith(location + "/", StringComparison.OrdinalIgnoreCase))
						gone.Add(e);
				}
				foreach (XmlElement e in gone)
					doc.DocumentElement.RemoveChild(e);
				return 0;
			});
		}
	}
}
