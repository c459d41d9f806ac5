/*
 * Keeps the recording-server host settings in memory, keyed by host GUID, and turns them and their
 * devices into XML and back. setConfigHost and deleteConfigHost change the table under this
 * object's lock, then notify the server controller outside the lock and raise shouldSave. getXML
 * clears shouldSave once it has written the state out. Devices are not stored here: loadXML hands
 * each device to ItemStatus through initCamera, and getXML reads them back from ItemStatus per
 * host, so both stores must hold the same hosts. serverHierarchyChanged holds the UTC ticks of the
 * last new host or path change.
 */
using System; 
using System.Collections;
using System.IO;
using VideoOS.Central.Server.Config;
using VideoOS.Central.Shared.Command;
using VideoOS.Central.Shared.Info;
using System.Xml;
using VideoOS.Central.Shared.Util;

namespace VideoOS.Central.Server.Managers
{
	/// <summary>
	/// One shared instance, reached through Instance, is created on first use.
	/// </summary>
	class ServerConfigManager
	{
		static ServerConfigManager instance=null;

		/// <summary>
		/// Set by every change to hosts or devices and cleared only by getXML, so it is true while
		/// the in-memory configuration differs from the last XML produced.
		/// </summary>
		internal bool		shouldSave;

		/// <summary>
		/// UTC ticks of the last time a host was added or had its path changed; 0 until then.
		/// </summary>
		internal long		serverHierarchyChanged = 0;
		
		/// <summary>
		/// Access to lock, for events
		/// </summary>
		internal object SyncRoot
		{
			// The instance itself is the lock object, so outside code that locks SyncRoot blocks
			// all host-table access here.
			get{return this;}
		}
		/// <summary>
		/// Maps host GUID to ConfigHost.
		/// </summary>
		Hashtable hosts = new Hashtable();

		/// <summary>
		/// Constructor
		/// </summary>
		internal ServerConfigManager()
		{
			hosts = new Hashtable();
		}

		/// <summary>
		/// Singleton
		/// </summary>
		static internal ServerConfigManager Instance
		{
			get
			{
				if (instance == null)
					instance = new ServerConfigManager();
				return instance;
			}
		}

		/// <summary>
		/// Set config parameters for a ConfigHost, both for new and edit.
		/// </summary>
		/// <param name="setCh"></param>
		internal void setConfigHost(ConfigHost setCh, string userName)
		{
			Guid guid;
			bool newPath = false;
			lock(SyncRoot) 
			{
				// The incoming GuidHost decides between create and update: an unknown GUID means a
				// new host.
				ConfigHost ch =  (ConfigHost)hosts[setCh.GuidHost];
               
				if (ch == null) //new host
				{
					// The passed object itself is stored, so the caller's setCh and the stored
					// host are the same instance from now on.
					hosts.Add(setCh.GuidHost, setCh); //use config to create new ConfigHost in our hosts hashtable.
					ch = setCh;
					string str = string.Format("Server {0} created",ch.Address);
					Log.Entry(new SimpleLogEntry(SimpleLogEntry.LogContent.UserData, str,DateTime.Now.ToUniversalTime(), "By:" + userName));
					newPath=true;
				}
				else 
				{
					// A changed address clears EngineName, so the engine name tied to the old
					// address is not kept.
					if (ch.Address!= setCh.Address)//reset engine path
					{
						ch.EngineName="";
					}
					// Only these fields are copied on edit; GuidParent and EngineName keep their
					// stored values (EngineName is cleared above when the address changes).
					ch.Address = setCh.Address;
					ch.CentralUser = setCh.CentralUser;
					ch.CentralPassword = setCh.CentralPassword;
					ch.CentralPort = setCh.CentralPort;
					ch.ISUser = setCh.ISUser;
					ch.ISPassword = setCh.ISPassword;
					ch.ISPort = setCh.ISPort;
					ch.EventEnable = setCh.EventEnable;
					// A new host or a changed path both mark the server hierarchy as changed
					// below.
					if (ch.Path != setCh.Path)
						newPath=true;
					ch.Path = setCh.Path;
					ch.Type = setCh.Type;
					string str = string.Format("Server {0} updated",ch.Address);
					Log.Entry(new SimpleLogEntry(SimpleLogEntry.LogContent.UserData, str,DateTime.Now.ToUniversalTime(), "By:" + userName));
				}

				guid = ch.GuidHost;
			}

			// The controller is told after the lock is released, using the GUID captured inside
			// it.
			Server.Instance.getServerController().newHostConfigEvent(guid);

			if(newPath)
			{
				// Watchers compare this tick value with the one they saw last to detect a new host
				// or a moved path.
				serverHierarchyChanged=DateTime.Now.ToUniversalTime().Ticks;	
			}
			
			shouldSave = true;
			
		}

		/// <summary>
		/// Delete host and clear all cam info, for that host.
		/// </summary>
		/// <param name="guid"></param>
		internal void deleteConfigHost(Guid guid, Guid SessionId)
		{
			// The user name serves only the audit log entries.
			string userName = UserManager.getInstance().getNameForSessionId(SessionId);
			ConfigHost ch = null;
			lock(SyncRoot) 
			{
				ch = (ConfigHost)hosts[guid];
				if (ch == null)
				{
					// An unknown GUID returns with nothing logged and shouldSave unchanged.
					return;
				}
				string s = string.Format("Server {0} deleted",ch.Address);
				Log.Entry(new SimpleLogEntry(SimpleLogEntry.LogContent.UserData, s,DateTime.Now.ToUniversalTime(), "By:" + userName));
			}

			// Dependent data goes first: the host's items, then their icons on every map, and only
			// then the host entry and its stored status. The lock is not held during the first two
			// steps.
			Server.Instance.GetItemStatus().DeleteAllItemsForParent(ch.GuidHost, userName);
			
			// Delete the devices from all the maps
			MapManager.Instance.DeleteItemOnAllMaps(guid.ToString(), Server.Instance.GetItemStatus(), userName);
			
			lock(SyncRoot) 
			{
				hosts.Remove(ch.GuidHost);
				// Status rows are deleted by the host GUID in string form.
				Server.Instance.getSQLmanager().deleteStatus(guid.ToString());
				shouldSave = true;
			}

			// The controller is signalled once the host is fully removed.
			Server.Instance.getServerController().setConfigChange();
		}

		/// <summary>
		/// Returns configuration info for a ConfigHost
		/// </summary>
		/// <param name="guid"></param>
		/// <returns></returns>
		internal ConfigHost getConfigHost(Guid guid)
		{
			ConfigHost ch = null;
			lock(SyncRoot) 
			{
				ch = (ConfigHost)hosts[guid];
			}
			return ch;
		}

		/// <summary>
		/// Returns configuration info for the ConfigHost with the given address
		/// </summary>
		/// <param name="address"></param>
		/// <returns></returns>
		internal ConfigHost getConfigHost(string address)
		{
			ConfigHost ret = null;
			lock(SyncRoot) 
			{
				// Linear scan that compares Address with exact, case-sensitive string equality. It
				// returns the first match in Hashtable order, or null if there is none.
				foreach (ConfigHost ch in hosts.Values)
				{
					if (ch.Address == address)
					{
						ret = ch;
						break;
					}
				}
			}
			return ret;
		}

		/// <summary>
		/// Only hosts that the session's role allows are returned; the list is empty when none are
		/// allowed.
		/// </summary>
		internal ArrayList getAllConfigHost(Guid SessionId)
		{
			ArrayList list = new ArrayList();
			lock(SyncRoot) 
			{
				foreach (ConfigHost ch in hosts.Values)
				{
					if (RoleManager.Instance.isServerAllowedBySession(SessionId, ch.GuidHost.ToString()))
						list.Add(ch);
				}
			}
			return list;
		}

		/// <summary>
		/// Remove a camera
		/// </summary>
		/// <param name="id"></param>
		internal void deleteCamera(string id, string userName)
		{
			// An id unknown to ItemStatus ends here, with no log entry and no change mark.
			BaseItem cam = Server.Instance.GetItemStatus().Item(id);
			if (cam == null)
			{
				return;
			}
			string s = string.Format("Server element {0} deleted",cam.Name);
			Log.Entry(new SimpleLogEntry(SimpleLogEntry.LogContent.UserData, s,DateTime.Now.ToUniversalTime(), "By:" + userName));

			// The log entry is written first, while the item's name can still be read.
			Server.Instance.GetItemStatus().DeleteItem(id, userName);
			shouldSave = true;
			Server.Instance.getServerController().setConfigChange();
		}

		/// <summary>
		/// Loads configuration information from XmlNode
		/// </summary>
		/// <param name="node"></param>
		internal void loadXML(XmlElement node)
		{
			if (node == null)
				return;

			ItemStatus itemStatus = Server.Instance.GetItemStatus();

			// Each child of the root is one host. Its GUID comes from the file, or is generated
			// fresh when empty, so the host always gets a key.
			foreach (XmlNode hostNode in node)
			{
				string id="none";

				string sGuid = NodeUtil.InnerText(hostNode, "guid");
				Guid thisGuid;
				if (sGuid=="")
				{
					thisGuid = Guid.NewGuid();
				}
				else
				{
					thisGuid = new Guid(sGuid);
				}

				string sGuidParent = NodeUtil.InnerText(hostNode, "guidParent");
				Guid thisGuidParent;
				if (sGuidParent=="")
				{
					// An empty parent GUID becomes Guid.Empty.
					thisGuidParent = Guid.Empty;
				}
				else
				{
					thisGuidParent = new Guid(sGuidParent);
				}

                id = NodeUtil.InnerText(hostNode, "id");
               
				string user = NodeUtil.InnerText(hostNode, "user");
				string password = NodeUtil.InnerText(hostNode, "pass");
				string port = NodeUtil.InnerText(hostNode, "port");
				string IMuser = NodeUtil.InnerText(hostNode, "IMuser");
				string IMpassword = NodeUtil.InnerText(hostNode, "IMpass");
				string IMport = NodeUtil.InnerText(hostNode, "IMport");
				string engineName = NodeUtil.InnerText(hostNode, "engineName");
				string path = NodeUtil.InnerText(hostNode, "path");
				// A missing engine name falls back to the host address read from id.
				if (engineName=="")
					engineName = id;
				// Only the exact text "True", as written by bool.ToString in getXML, enables
				// events; anything else, including "true", disables them.
				bool eventsEnabled =  "True".Equals(NodeUtil.InnerText(hostNode, "event"));
				
				// The server type defaults to 1 when the element is absent.
				ConfigHost.ServerType serverType = (ConfigHost.ServerType)NodeUtil.InnerInt(hostNode, "serverType", 1);
				
                ConfigHost ch = new ConfigHost(thisGuid, id, user, password, port, IMuser, IMpassword, IMport, eventsEnabled, engineName, serverType, path);
				ch.GuidParent = thisGuidParent;
				// Adds to the existing table rather than replacing it; a GUID already present
				// makes Hashtable.Add throw.
				hosts.Add(thisGuid, ch);

				// Every child of the host is visited, including scalar elements such as user or
				// port. Those have no id child, so only camera elements pass the sId check below.
				foreach (XmlNode cameraNode in hostNode)
				{
					string sId = NodeUtil.InnerText(cameraNode, "id");
					string sName = NodeUtil.InnerText(cameraNode, "name");
					string sClass = NodeUtil.InnerText(cameraNode, "classification");
					string relatedid = NodeUtil.InnerText(cameraNode, "relateditemid");
					Guid sGuidItem = Guid.Empty;
                    try
                    {
                        // A missing or malformed device GUID leaves Guid.Empty instead of failing
                        // the load.
                        sGuidItem = new Guid(NodeUtil.InnerText(cameraNode, "guid"));
                    }
                    catch(Exception) {}
					int subType = NodeUtil.InnerInt(cameraNode, "subtype", 0);
					
					if (sId.Length != 0) 
					{
						/// Migration: Before 2.2b, the managers were controlled from server. It lead to having more information
						/// in the configuration in server. PIRElemnts had the Device Info in them to get the controller connected.
						/// The PIRElement needs a new ID which is the same as the PIR ID.
						if (sClass == "PIRElement")
						{
							// The stored id is rewritten by MigrationID; see that method for the
							// rule.
							sId = MigrationID(sId);
						}
						
						// The device is registered in ItemStatus under this host and takes the
						// host's event setting; the returned item is then filled in further.
						BaseItem item = itemStatus.initCamera(thisGuid, id, ch.EventEnable, sClass, sId, sName, "Unknown", null, null, null, new DateTime().ToUniversalTime(), null, sGuidItem, subType);
                        item.RelatedItemId = relatedid;

						XmlNode properties = cameraNode["properties"];
                        if (properties != null && properties.FirstChild != null)
						{
							Hashtable table = new Hashtable();
							foreach (XmlElement property in properties.ChildNodes)
							{
								// Each child element becomes one property keyed by its element
								// name; a repeated name makes Hashtable.Add throw.
								table.Add(property.Name, property.InnerText);
							}

							item.Properties = table;
						}
					}
				}
			}
		}

        /// <summary>
        /// Maps each old id that MigrationID rewrote to its new id; unchanged ids are not added.
        /// </summary>
        static public Hashtable ConvertedIDs = new Hashtable();
        /// <summary>
        /// MIGRATION
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static string MigrationID(string id)
        {
            // Only ids that contain "__" and are longer than 29 characters are rewritten. The
            // result keeps the text before the first underscore at or after index 28 and drops the
            // character at index 13. Example: a 40-character id whose first such underscore is at
            // index 30 gives the first 30 characters minus index 13, which is 29 characters.
            if (id != null && id.Contains("__") && id.Length > 29)
            {
                // IndexOf returns -1 when no underscore follows index 28, and the id is then
                // returned unchanged.
                int index = id.IndexOf('_', 28);
                if (index > 0)
                {
                    string prefix = id.Substring(0, index);
                    string newId = prefix.Substring(0, 13) + prefix.Substring(14);
                    ConvertedIDs[id] = newId;
                    return newId;
                }
            }
            return id;
        }

		/// <summary>
		/// Return all configuration information for server, formatted as a well formed XmlDocument
		/// </summary>
		/// <returns></returns>
		internal string getXML()
		{
			// The ItemStatus lock is taken before this manager's lock, so neither the hosts nor
			// their items change while the document is written.
			lock (Server.Instance.GetItemStatus().SyncRoot)
			{
				lock(SyncRoot) 
				{
					MemoryStream ms = new MemoryStream();
                    XmlTextWriter writer = new XmlTextWriter(ms, System.Text.Encoding.UTF8);
					writer.WriteStartElement("hosts");

					// The element names match the ones loadXML reads, so the output can be loaded
					// back.
					foreach (Guid g in hosts.Keys)
					{
						ConfigHost ch = (ConfigHost)hosts[g];
						writer.WriteStartElement("host");
						writer.WriteElementString("guid", ch.GuidHost.ToString());
						writer.WriteElementString("guidParent", ch.GuidParent.ToString());
                        writer.WriteElementString("id", ch.Address);
						writer.WriteElementString("user", ch.CentralUser);
						writer.WriteElementString("pass", ch.CentralPassword);
						writer.WriteElementString("port", ch.CentralPort);
						writer.WriteElementString("IMuser", ch.ISUser);
						writer.WriteElementString("IMpass", ch.ISPassword);
						writer.WriteElementString("IMport", ch.ISPort);
						writer.WriteElementString("event", ch.EventEnable.ToString());
						writer.WriteElementString("serverType", ((int)ch.Type).ToString());
						writer.WriteElementString("engineName", ch.EngineName);
						writer.WriteElementString("path", ch.Path); 

						ItemStatus itemStatus = Server.Instance.GetItemStatus();
						// Device ids are fetched per host from ItemStatus, and each id is then
						// resolved to its item.
						ArrayList items = itemStatus.GetAllItemsForParent(g, Guid.Empty, null);
						foreach (string itemId in items)
						{
							BaseItem item = Server.Instance.GetItemStatus().Item(itemId);
							writer.WriteStartElement("camera");
							writer.WriteElementString("id", item.Id);
							writer.WriteElementString("name", item.Name);
							writer.WriteElementString("classification", item.Type.ToClassification());
							writer.WriteElementString("relateditemid", item.RelatedItemId);
							writer.WriteElementString("guid", item.Guid.ToString());
							writer.WriteElementString("subtype", item.SubType.ToString());

							// Properties are written only when present, one element per key, in
							// the shape loadXML reads back.
							if (item.Properties != null && item.Properties.Count > 0)
							{
								writer.WriteStartElement("properties");
								foreach (string key in item.Properties.Keys)
								{
									writer.WriteElementString(key, (string)item.Properties[key]);
								}
								writer.WriteEndElement();
							}

							writer.WriteEndElement();
						}
						writer.WriteEndElement();
					}
					writer.WriteEndElement();
					writer.Flush();
					// Rewinds the stream so the reader sees the whole document from its start.
					ms.Seek(0, SeekOrigin.Begin);
					// Cleared inside both locks, only after the whole document has been written.
					shouldSave = false;

					StreamReader sr = new StreamReader(ms, System.Text.Encoding.UTF8);

					return sr.ReadToEnd();

				}
			}
		}

		/// <summary>
		/// Get camera name, driver, IP, port, user, pass - all needed to access a camera.
		/// </summary>
		/// <param name="cameraId"></param>
		/// <returns>Return a ConfigCameraDetail object instance</returns>
		internal ConfigCameraDetail getCameraDetail(string cameraId)
		{
			// Returns null when the camera id is unknown to ItemStatus.
			BaseItem camera = ItemStatus.getInstance().Item(cameraId);
			if (camera == null)
				return null;
			
			Guid parent = camera.ParentGuid;
			// The camera's parent server GUID picks the image server client whose camera
			// configuration is searched.
			IImageServerClient isc = Server.Instance.getServerController().getImageServerClient(parent, true);
			foreach (ImageServerCameraConfig cam in isc.CameraConfig)
			{
				// GUIDs are compared case-insensitively by upper-casing both sides, since the
				// configuration holds them as strings; no match gives null.
				if (cam.guid.ToUpper() == camera.Guid.ToString().ToUpper())
				{
					return new ConfigCameraDetail(camera.Guid, camera.Name, cam.driverType, cam.address, cam.DVRport, cam.pass);
				}
			}
			return null;
		}
	}
}
