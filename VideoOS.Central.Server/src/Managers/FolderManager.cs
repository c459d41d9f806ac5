/*
 * Singleton holder of the folder configuration, which it loads from and writes to the "folders"
 * section of the central configuration XML. The config's save check reads its shouldSave flag.
 * Replacing ConfigFolders marks the flag and stamps lastUpdate in UTC ticks, and getXML clears it.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Collections;

using VideoOS.Central.Shared.Command;

namespace VideoOS.Central.Server.Managers
{
	internal class FolderManager
	{
		public long lastUpdate = 0;
		public bool shouldSave = false;

		internal static FolderManager Instance
		{
			get { return FolderManager.instance; }
		}
		static FolderManager instance = new FolderManager();
		private ConfigFolders configFolders = new ConfigFolders();

		internal FolderManager()
		{
		}

		internal object SyncRoot
		{
			get { return this; }
		}


		public ConfigFolders ConfigFolders
		{
			get
			{
				return configFolders;
			}
			set
			{
				configFolders = value;
				shouldSave = true;
				lastUpdate = DateTime.Now.ToUniversalTime().Ticks;
			}
		}

		/// <summary>
		/// Each child of "folders" names a node, and each grandchild's inner text is one path.
		/// Paths are added to the existing content, which is not cleared first. For example,
		/// &lt;cams&gt;&lt;path&gt;a&lt;/path&gt;&lt;/cams&gt; adds path a under cams. A null node
		/// or a differently named element is ignored.
		/// </summary>
		internal void loadXML(XmlElement node)
		{
			if (node != null && node.Name == "folders")
			{
				foreach (XmlNode array in node)
				{
					foreach (XmlNode child in array)
					{
						configFolders.AddFolder(array.Name, child.InnerText);
					}
				}
			}
		}

		/// <summary>
		/// Writes the section to memory without an XML declaration and reads it back as a string.
		/// shouldSave is cleared here, before the caller writes the file.
		/// </summary>
		public string getXML()
		{
			MemoryStream stm = new MemoryStream();
			XmlTextWriter w = new XmlTextWriter(stm, Encoding.UTF8);

			w.WriteStartElement("folders");

			foreach(string name in configFolders.NodeNames())
			{
				w.WriteStartElement(name);
				ArrayList paths = configFolders.FolderNodes(name);
				foreach (string path in paths)
				{
					w.WriteElementString("path", path);
				}

				w.WriteEndElement();
			}

			w.WriteEndElement();
			w.Flush(); 

			shouldSave = false;

			stm.Seek(0, SeekOrigin.Begin);
			StreamReader sr = new StreamReader(stm, Encoding.UTF8);
			return sr.ReadToEnd();
		}
	}
}
