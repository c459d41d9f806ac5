/*
 * Holds one site map: its background image or color, its font settings, and the positions of
 * devices, servers and linked maps, keyed by item id. Each map caches a three-character status per
 * session, which reCalculateStatus builds from the items the session may see and from linked maps'
 * own status, so status rolls up through the map tree. Every change stamps lastChanged with UTC
 * ticks so that changes can be published. All maps share MapManager.Instance as their lock, so map
 * edits and status work run one at a time together with the manager.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Xml;
using VideoOS.Central.Server.Managers;
using VideoOS.Central.Shared.Command;
using VideoOS.Central.Shared.Info;
using VideoOS.Central.Shared.Util;

namespace VideoOS.Central.Server
{
	/// <summary>
	/// Map class handles background image and position of cameras.
	/// Every map has an Id and each camera position (x,y).
	/// </summary>
	internal class Map 
	{
		/// <summary>
		/// Id of the map this map is placed on.
		/// </summary>
		string parent;
		string name;
		string fontName = "";
		string fontStyle = "";
		internal string path;
		Color color;
		string backgroundFile;
		string Id;
		/// <summary>
		/// Item id to MapObjectPosition for every object placed on this map.
		/// </summary>
		Hashtable items;
		float fontSize;
		/// <summary>
		/// Session GUID to cached three-character status; a missing entry means no status has been
		/// calculated yet.
		/// </summary>
		Hashtable statusPerUser;
		/// <summary>
		/// UTC ticks of the last change to content, settings or status.
		/// </summary>
		internal long lastChanged;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="parent">Map on which this map is placed</param>
		/// <param name="Id">Map identifier</param>
		internal Map (string parent, string Id)
		{
			this.parent = parent;
			name = "unnamed";
			statusPerUser = new Hashtable();
			color = Color.Blue;
			backgroundFile = null;
			items = new Hashtable();
			this.Id = Id;
			path = "";
		}

		/// <summary>
		/// Change parameter lastChanged to trig publishing of changes
		/// </summary>
		internal void reDisplay()
		{
			// Only the timestamp changes; the map's data stays as it is.
			lastChanged = DateTime.Now.ToUniversalTime().Ticks;
		}

		/// <summary>
		/// Name of the map
		/// </summary>
		/// <returns></returns>
		internal string getName()
		{
			return name;
		}

		/// <summary>
		/// Set the map name
		/// </summary>
		/// <param name="name"></param>
		internal void setName(string name)
		{
			this.name = name;
		}

		/// <summary>
		/// This function is used to reevaluate the status of the map based on the 
		/// set of objects that are on the map. It is also called by getStatus()
		/// when no status has been calculated yet for the session.
		/// </summary>
		internal string reCalculateStatus(Guid SessionId, ItemStatus itemStatus, MapManager mapManager, RoleManager roleManager)
		{
			// The first two characters each start at their lowest value and keep the highest
			// character seen, compared by char code. The third becomes 'Y' once a visible non-map
			// object, or a linked map reporting 'Y', is found. Example: an enabled camera with
			// "4B" and a linked map with "2C" give "4CY".
			char camStat = '1';
			char camEvnt = 'A';
			char mapStat = 'N';
	
			ArrayList cameraIdsToDelete = new ArrayList();

			lock (SyncRoot)
			{
				foreach (string cameraId in items.Keys)
				{
					MapObjectPosition cp = (MapObjectPosition)items[cameraId];
					// Objects the session may not see are skipped entirely, so two sessions can
					// get different statuses for the same map.
					if (roleManager.isCameraAllowedBySession(SessionId, cameraId))
					{
						if (cp.itemID.TypeOfID == ItemType.Map)
						{
							Map subMap = mapManager.getMap(cameraId);
							if (subMap != null)
							{
								// A linked map counts only when validateMapRecursive accepts it
								// for this map; otherwise its icon is marked for removal.
								if (mapManager.validateMapRecursive(Id, cp.itemID.ID))
								{
									// getStatus may recalculate the linked map, so status rolls up
									// recursively through the map tree.
									string subMapStatus = subMap.getStatus(SessionId);
									if (subMapStatus[0] > camStat) camStat = subMapStatus[0];
									if (subMapStatus[1] > camEvnt) camEvnt = subMapStatus[1];
									// Status strings with only two characters skip the
									// third-character check.
									if (subMapStatus.Length > 2 && subMapStatus[2] == 'Y') mapStat = 'Y';
								}
								else
								{
                                    // Can't delete the item directly here, as the enumerator is currently
                                    // enumarating over the values
                                    cameraIdsToDelete.Add(cp.itemID.ID);
								}
							}
						}
						else
						{
							// Any visible non-map object sets the third character to 'Y', even one
							// that ItemStatus does not know.
							mapStat = 'Y';
							BaseItem camera = itemStatus.Item(cameraId);
							if (camera != null)
							{
								string state = camera.StatusView;
								
								// A disabled camera still counts when its first status character
								// is '2'; the characters '3', '5' and '6' never raise the first
								// position.
								if (camera.Enabled || state[0] == '2')
								{
									if (state[0] != '3' && state[0] != '5' && 
										state[0] != '6' && state[0] > camStat) camStat = state[0];
								}
								// The second character counts even for disabled cameras.
								if (state[1] > camEvnt) camEvnt = state[1];
							}
							else if (cp.itemID.TypeOfID == ItemType.Server)
							{
								// An id unknown to ItemStatus but typed Server takes its state
								// from the controller's session info, or "2A" when there is none.
								ServerSessionInfo si = Server.Instance.getServerController().getServerSessionInfo(new Guid(cp.itemID.ID));
								string state = "2A";
								if (si != null)
								{
									state = si.getViewState();
								}
								if (state[0] > camStat) camStat = state[0];
								if (state[1] > camEvnt) camEvnt = state[1];
							}
						}
					}
				}

                // Removal waits until the loop ends, because a Hashtable cannot be changed while
                // it is being enumerated.
                foreach (string cameraIdToDelete in cameraIdsToDelete)
                {
                    // Delete the item
                    Log.Info("Map", "Delete recursive map icon:" + cameraIdToDelete);
                    deleteMapObjectPosition(cameraIdToDelete, "System");
                }

				// The status is cached for the session before it is returned, which also stamps
				// lastChanged.
				setStatus(SessionId, "" + camStat + camEvnt + mapStat);
				return "" + camStat + camEvnt + mapStat;
			}
		}

		/// <summary>
		/// This function is used to set the recalling status to the same value as the one calculated by reCalculateStatus().
		/// </summary>
		/// <param name="status"></param>
		private void setStatus(Guid SessionId, string status)
		{
			// Replaces the session's existing entry or adds a new one.
			string val = (string)statusPerUser[SessionId];
			if (val != null)
			{
				statusPerUser[SessionId] = status;
			}
			else
			{
				statusPerUser.Add(SessionId, status);
			}
			
			lastChanged = DateTime.Now.ToUniversalTime().Ticks;			
		}

		/// <summary>
		/// Return the last calculated status (not recalculating)
		/// </summary>
		/// <returns></returns>
		internal string getCurrentStatus(Guid SessionId)
		{
			// Before any calculation for this session, "00N" is returned and no calculation is
			// started.
			string val = (string)statusPerUser[SessionId];
			if (val == null)
				return "00N";
			return val;			
		}

		/// <summary>
		/// Return the current status, calculating it if none is known yet
		/// </summary>
		/// <returns></returns>
		internal string getStatus(Guid SessionId)
		{
			// A missing entry triggers a full recalculation using the shared singletons; later
			// calls return the cached value until clearStatus removes it.
			string val = (string)statusPerUser[SessionId];
			if (val == null)
			{
				val = reCalculateStatus(SessionId, ItemStatus.getInstance(), MapManager.Instance, RoleManager.Instance);
			}
			return val;
		}

		/// <summary>
		/// Clears all users with this SessionId from status information
		/// </summary>
		internal void clearStatus(Guid SessionId)
		{
			// Guid.Empty clears every session's cached status; any other GUID clears only that
			// session.
			if (SessionId == Guid.Empty)
				statusPerUser.Clear();
			else if (statusPerUser[SessionId] != null)
				statusPerUser.Remove(SessionId);

			lastChanged = DateTime.Now.ToUniversalTime().Ticks;			
		}
		/// <summary>
		/// Set a background image for the map.
		/// </summary>
		/// <param name="bf"></param>
		internal void setBackgroundFile(string bf)
		{
			// Empty or whitespace-only names are stored as null, meaning no background; null stays
			// null.
			if (bf != null && bf.Trim().Length == 0)
				backgroundFile = null;
			else
				backgroundFile = bf;
			lastChanged = DateTime.Now.ToUniversalTime().Ticks;
		}

		/// <summary>
		/// Return the background image file.
		/// </summary>
		/// <returns></returns>
		internal string getBackgroundFile()
		{
			return backgroundFile;
		}

		/// <summary>
		/// Sets the background color for the map. This is only shown if no background image is defined.
		/// </summary>
		/// <param name="color"></param>
		internal void setColor(Color color)
		{
			this.color = color;
		}

		/// <summary>
		/// Return the background color for the map.
		/// </summary>
		/// <returns></returns>
		internal Color getColor()
		{
			return color;
		}

		/// <summary>
		/// For clients to check wheter image has been updated
		/// </summary>
		/// <returns></returns>
		internal long getBackgroundFileDate()
		{
			try
			{
				// The file is looked up in the images folder under the server root path; any
				// exception gives 0.
				DateTime fileDate =  File.GetLastWriteTimeUtc(Server.Instance.RootPath + "images\\" + backgroundFile);
				return fileDate.Ticks;
			}
			catch (Exception)
			{
				return 0;
			}
		}

		/// <summary>
		/// Access to the Map Id
		/// </summary>
		/// <returns></returns>
		internal string getId()
		{
			return Id;
		}

        internal string FontName
        {
            set { fontName = value; }
            get { return fontName; }
        }

        internal float FontSize
        {
            set { fontSize = value; }
            get { return fontSize; }
        }

        internal string FontStyle
        {
            set { fontStyle = value; }
            get { return fontStyle; }
        }

		/// <summary>
		/// Are there any camera positions on this map?
		/// </summary>
		/// <returns></returns>
		internal bool anyCameras()
		{
			// True when any object, linked maps included, is placed on this map.
			if (items.Count == 0)
				return false;
			return true;
		}

		/// <summary>
		/// Get the ids of all objects on this map that the session is allowed to see
		/// </summary>
		internal ArrayList getCameraList(Guid SessionID, RoleManager roleManager)
		{
			ArrayList list = new ArrayList();

			lock (SyncRoot)
			{
				foreach (string item in items.Keys)
				{
					// Each object id, including ids of linked maps, is checked against the
					// session's role.
					if (roleManager.isCameraAllowedBySession(SessionID, item))
					{
						list.Add(item);
					}
				}
			}
			return list;
		}

		/// <summary>
		/// add a MapObjectPosition to this map
		/// </summary>
		/// <param name="cp"></param>
		internal bool addCamera(MapObjectPosition cp, string userName)
		{
			lock (SyncRoot)
			{
				try
				{
					// Unless the position names this map as its map, the call logs an error and
					// returns false; any exception also gives false.
					if (Id == cp.map)
					{
						// A position whose item id equals this map's own id is only logged, yet
						// the call still returns true and stamps lastChanged.
						if (Id == cp.itemID.ID)
						{
							Log.Info("Map", "AddCamera function with duplicate Map Icon:" + Id + ", " + cp.map);
						}
						else if (items[cp.itemID.ID] != null)
						{
							// An existing entry for the same item id is replaced, so an object has
							// at most one position per map.
							items[cp.itemID.ID] = cp;
						}
						else
						{
							items.Add(cp.itemID.ID, cp);
						}
						lastChanged = DateTime.Now.ToUniversalTime().Ticks;
						// After storing the position, the item is reported to
						// MapManager.statusChanged.
						MapManager.Instance.statusChanged(ItemStatus.getInstance(), cp.itemID.ID);
						// An empty user name skips the audit log entry.
						if (userName != "")
							Log.Entry(new SimpleLogEntry(SimpleLogEntry.LogContent.UserData, "Map:"+ name +",Object added:" + getNameFromId(cp.itemID.ID),DateTime.Now.ToUniversalTime(), "By:" + userName));
						return true;
					}
					Log.Error("Map", "addCamera to wrong Map.  cp id=" + cp.itemID.ID + ", onMap=" + Id + ", cpParent=" + cp.map);
					return false;
				}
				catch (Exception)
				{
					return false;
				}
			}
		}

		/// <summary>
		/// Returns information about an object on this map
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		internal MapObjectPosition getMapObjectPosition(string id)
		{
			lock (SyncRoot)
			{
				return (MapObjectPosition)items[id];
			}
		}

		/// <summary>
		/// Remove one object (camera, hyperlink, relay...) from this map
		/// </summary>
		/// <param name="id"></param>
		internal void deleteMapObjectPosition(string id, string userName)
		{
			lock (SyncRoot)
			{
				// The name is resolved before removal for the log; removing an id that is not
				// present still logs and stamps lastChanged.
				string idName = getNameFromId(id);
				items.Remove(id);
				lastChanged = DateTime.Now.ToUniversalTime().Ticks;
				string s = "Object:" + idName + " removed from MAP:"+ name;
				Log.Entry(new SimpleLogEntry(SimpleLogEntry.LogContent.UserData, s,DateTime.Now.ToUniversalTime(), "By:" + userName));
			}
		}

		/// <summary>
		/// For Administration (getting all cameras on map)
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		internal string getNameFromId(string id)
		{
			if (id == null) 
				return "N/A";
			// Ids beginning with "MAP" are returned unchanged; other ids resolve to the item's
			// name, falling back to the id itself.
			if (id.StartsWith("MAP"))
				return id;
			BaseItem ba = ItemStatus.getInstance().Item(id);
			if (ba != null)
				return ba.Name;
			return id;
		}

		/// <summary>
		/// Parent map (null if this is the root)
		/// </summary>
		/// <returns></returns>
		internal string getParent()
		{
			return parent;
		}

		/// <summary>
		/// setting the parent map
		/// </summary>
		/// <param name="parent"></param>
		internal void setParent(string parent)
		{
			this.parent = parent;
		}

		/// <summary>
		/// For client API MultiMap (displaying Map structure).
		/// </summary>
		/// <returns></returns>
		internal string getXML()
		{
			lock (SyncRoot)
			{
				MemoryStream ms = new MemoryStream();
                XmlTextWriter writer = new XmlTextWriter(ms, System.Text.Encoding.UTF8);
				writer.WriteStartElement("map");
				writer.WriteElementString("mapId", Id);
				writer.WriteElementString("parentId",parent);
				writer.WriteElementString("name",name);
				// The color is written as hex ARGB; for example, Color.Blue gives ff0000ff.
				writer.WriteElementString("color",System.Convert.ToString(color.ToArgb(),16));
				writer.WriteElementString("background", backgroundFile);
				writer.WriteElementString("path", path);
                writer.WriteElementString("fontName", fontName);
                writer.WriteElementString("fontSize", fontSize.ToString());
                writer.WriteElementString("fontStyle", fontStyle);


				// One objectPosition element is written per placed object, with its type stored as
				// the ItemType's integer value.
				foreach (MapObjectPosition sp in items.Values)
				{
					writer.WriteStartElement("objectPosition");
					writer.WriteElementString("mapId", sp.map);
					writer.WriteElementString("id", sp.itemID.ID);
					writer.WriteElementString("x", "" + sp.x);
					writer.WriteElementString("y", "" + sp.y);
					writer.WriteElementString("type", "" + (int)sp.itemID.TypeOfID);
					writer.WriteElementString("attr", sp.attr);
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
				writer.Flush();
				ms.Seek(0,SeekOrigin.Begin);

				StreamReader sr = new StreamReader(ms, System.Text.Encoding.UTF8);
				
				return sr.ReadToEnd();
			}
		}
		/// <summary>
		/// Static and set to MapManager.Instance, so every map locks the same object as the
		/// manager.
		/// </summary>
		private static object SyncRoot = MapManager.Instance;
	}
}
