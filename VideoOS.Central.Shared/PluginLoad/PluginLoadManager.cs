/*
 * Finds plug-ins: loads the DLLs of a folder and keeps their public, non-abstract classes that
 * implement a given interface (or derive from a given class), then hands back one instance of
 * each. Load problems do not stop the search: they are kept in LastMessages for the caller to
 * log, unless the caller asks for them to be thrown.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;

namespace VideoOS.Central.PluginLoad
{
	public static class PluginLoadManager
	{
		private static ArrayList types = new ArrayList();
		/// <summary>
		/// The instance kept for each type found.
		/// </summary>
		private static Hashtable instances = new Hashtable();
		private static string[] lastMessages = new string[0];

		/// <summary>
		/// The problems of the last LoadFromFolder, one text each.
		/// </summary>
		public static string[] LastMessages
		{
			get { return lastMessages; }
		}

		/// <summary>
		/// A folder that does not exist holds no plug-ins. createInstances makes each instance now,
		/// so that a failing constructor is reported here.
		/// </summary>
		public static void LoadFromFolder(string folder, string searchPattern, Type pluginType, bool includeSubfolders, bool throwOnError, bool createInstances)
		{
			ArrayList messages = new ArrayList();
			try
			{
				if (!Directory.Exists(folder))
					return;
				foreach (string file in Directory.GetFiles(folder, searchPattern, includeSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
				{
					try
					{
						foreach (Type type in Assembly.LoadFrom(file).GetExportedTypes())
						{
							if (!type.IsClass || type.IsAbstract || !pluginType.IsAssignableFrom(type) || types.Contains(type))
								continue;
							types.Add(type);
							if (createInstances)
								instances[type] = Activator.CreateInstance(type);
						}
					}
					catch (Exception e)
					{
						if (throwOnError)
							throw;
						messages.Add(file + ": " + e.Message);
					}
				}
			}
			finally
			{
				lastMessages = (string[])messages.ToArray(typeof(string));
			}
		}

		/// <summary>
		/// One instance of every type found that is a pluginType: the kept instance, or a new
		/// one for each call when newInstances is set.
		/// </summary>
		public static PluginCollection GetPluginsOfType(Type pluginType, bool newInstances)
		{
			PluginCollection plugins = new PluginCollection();
			foreach (Type type in types)
			{
				if (!pluginType.IsAssignableFrom(type))
					continue;
				object plugin = newInstances ? null : instances[type];
				if (plugin == null)
				{
					plugin = Activator.CreateInstance(type);
					if (!newInstances)
						instances[type] = plugin;
				}
				plugins.Add(plugin);
			}
			return plugins;
		}
	}

	public class PluginCollection : CollectionBase
	{
		public void Add(object plugin)
		{
			List.Add(plugin);
		}
	}
}
