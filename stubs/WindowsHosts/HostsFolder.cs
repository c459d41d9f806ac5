/*
 * Stands in for the stores that Windows keeps for its service control manager and for the IIS
 * metabase: small XML files in one folder, named by the environment variable CENTRAL_HOSTS_DIR
 * (default /etc/mono/registry/hosts, beside Mono's registry). Every read and write takes a lock on
 * the file, so the installers, the service processes and the tests may share it.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml;

// As the framework assemblies it stands in for.
[assembly: CLSCompliant(true)]

namespace WindowsHosts
{
	internal static class HostsFolder
	{
		internal const string Variable = "CENTRAL_HOSTS_DIR";

		internal static string Folder
		{
			get
			{
				string dir = Environment.GetEnvironmentVariable(Variable);
				return string.IsNullOrEmpty(dir) ? "/etc/mono/registry/hosts" : dir;
			}
		}

		static readonly object gate = new object();

		/// <summary>
		/// Runs use on the file's document (made by fresh when the file is new or empty) under the
		/// file's lock, and writes the document back when save is true.
		/// </summary>
		internal static T Use<T>(string file, Func<XmlDocument> fresh, bool save, Func<XmlDocument, T> use)
		{
			lock (gate)
			{
				Directory.CreateDirectory(Folder);
				using (FileStream fs = new FileStream(Path.Combine(Folder, file), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
				{
					while (true)
					{
						try { fs.Lock(0, 1); break; }
						catch (IOException) { Thread.Sleep(20); }
					}
					try
					{
						XmlDocument doc;
						if (fs.Length == 0)
						{
							doc = fresh();
							save = true;
						}
						else
						{
							doc = new XmlDocument();
							doc.Load(fs);
						}
						T result = use(doc);
						if (save)
						{
							fs.SetLength(0);
							doc.Save(fs);
						}
						return result;
					}
					finally
					{
						fs.Unlock(0, 1);
					}
				}
			}
		}
	}
}
