/*
 * Stands in for System.Management (WMI), whose GetInstances throws under Mono. The classes
 * Win32_NetworkAdapter and Win32_NetworkAdapterConfiguration are answered from this machine's
 * network interfaces in /sys/class/net: MacAddress (upper case, colon separated; null for an
 * all-zero address), IPEnabled (the interface is up), AdapterType ("Ethernet 802.3" for ARP type 1)
 * and NetConnectionStatus (0 disconnected, 2 connected, 7 media disconnected).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
	public class ManagementObject
	{
		readonly Dictionary<string, object> properties;

		internal ManagementObject(Dictionary<string, object> properties)
		{
			this.properties = properties;
		}

		public object this[string propertyName]
		{
			get { return properties[propertyName]; }
		}
	}

	public class ManagementObjectCollection : IEnumerable
	{
		readonly List<ManagementObject> items;

		internal ManagementObjectCollection(List<ManagementObject> items)
		{
			this.items = items;
		}

		public IEnumerator GetEnumerator()
		{
			return items.GetEnumerator();
		}
	}

	public class ManagementClass
	{
		const string Net = "/sys/class/net";
		readonly string path;

		public ManagementClass(string path)
		{
			this.path = path;
		}

		public ManagementObjectCollection GetInstances()
		{
			if (path != "Win32_NetworkAdapter" && path != "Win32_NetworkAdapterConfiguration")
				throw new NotSupportedException("Class not answered here: " + path);
			List<ManagementObject> all = new List<ManagementObject>();
			string[] interfaces = Directory.GetDirectories(Net);
			Array.Sort(interfaces, StringComparer.Ordinal);
			foreach (string dir in interfaces)
			{
				string mac = Read(dir, "address").ToUpperInvariant();
				bool up = (Convert.ToInt32(Read(dir, "flags"), 16) & 1) != 0;
				Dictionary<string, object> p = new Dictionary<string, object>();
				p["MacAddress"] = mac.Trim('0', ':').Length == 0 ? null : mac;
				if (path == "Win32_NetworkAdapterConfiguration")
					p["IPEnabled"] = up;
				else
				{
					p["AdapterType"] = Read(dir, "type") == "1" ? "Ethernet 802.3" : null;
					p["NetConnectionStatus"] = (ushort)(!up ? 0 : Read(dir, "operstate") == "down" ? 7 : 2);
				}
				all.Add(new ManagementObject(p));
			}
			return new ManagementObjectCollection(all);
		}

		static string Read(string dir, string file)
		{
			return File.ReadAllText(Path.Combine(dir, file)).Trim();
		}
	}
}
