/*
 * Keeps every map in a table keyed by map id. Each map names its parent id, so the maps form a
 * tree under "root", and a map is also shown as an item on its parent map. Methods lock the
 * instance (SyncRoot), and edits set shouldSave and lastChanged; getXML serializes all maps and
 * clears shouldSave, while loadXML rebuilds maps from configuration. When an item's status
 * changes, each map holding it recalculates its per-session status, and any change is pushed up
 * the parent chain for that session. buildMapTree assembles a nested MapInfo tree for a session,
 * hiding maps it may not access unless it has config rights.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using VideoOS.Central.Shared;
using VideoOS.Central.Shared.Command;
using System.Xml;
using VideoOS.Central.Util;

namespace VideoOS.Central.Server.Managers
{
	internal class MapManager 
	{
		/// <summary>
		/// Single shared instance returned by Instance.
		/// </summary>
		readonly static MapManager instance = new MapManager();
		private Hashtable		maps;
		/// <summary>
		/// Set by edits and cleared only by getXML.
		/// </summary>
		internal bool			shouldSave;
		
		/// <summary>
		/// UTC ticks of the last structural change; getMapCount compares a caller's timestamp
		/// against it.
		/// </summary>
		internal long			lastChanged;
		
		internal MapManager()
		{
			maps=new Hashtable();
		}

		internal static MapManager Instance
		{
			get
			{
				return instance;
			}
		}

		/// <summary>
		/// Locks are taken on the instance itself. C# locks are reentrant, so a method that holds
		/// the lock and calls another locking method on the same thread, as saveMap does with
		/// updateMapObjectPosition, does not deadlock.
		/// </summary>
		internal object SyncRoot
		{
			get
			{
				return this;
			}
		}

		/// <summary>
		/// Hashtable.Add throws ArgumentException when the id already exists, and the flags are
		/// then left untouched.
		/// </summary>
		internal void  addMap(Map map)
		{
			lock(SyncRoot)
			{
				maps.Add(map.getId(), map); 
				shouldSave=true;
				lastChanged= DateTime.Now.ToUniversalTime().Ticks; 
			}
		}

		/// <summary>
		/// Updates the map with mapInfo.id if it exists; otherwise creates it and places it as an
		/// item at (30, 30) on its parent map. Returns false when the parent id is unknown (except
		/// for the map "root") or when a map would be its own parent, and true otherwise.
		/// </summary>
		internal bool saveMap(MapInfo mapInfo, string userName)
		{
			lock(SyncRoot)
			{
				if (mapInfo.parent==null) mapInfo.parent="";
                if (!mapInfo.id.Equals("root") && maps[mapInfo.parent]==null) 
				{
					// Wrong - parent does not exist
					return false;
				}
				if (mapInfo.id == mapInfo.parent)	// prevent root from being its own parent
				{
					return false;
				}
				string id=mapInfo.id;
				if (maps[id]!=null)
				{
					Map m=(Map)maps[id];
					m.setName(mapInfo.name);
					m.setBackgroundFile(mapInfo.backgroundFile);
					m.setColor(mapInfo.color);

					m.FontSize = mapInfo.fontSize;
					m.FontName = mapInfo.fontName;
					m.FontStyle = mapInfo.fontStyle;

					if(m.getParent() != mapInfo.parent)
						lastChanged= DateTime.Now.ToUniversalTime().Ticks; 

					string entry = string.Format("Map updated: {0}", mapInfo.name);
					Log.Entry( new SimpleLogEntry(SimpleLogEntry.LogContent.Config, entry, DateTime.Now.ToUniversalTime(), "Config"));
				}
				else
				{
					// An empty id gets the first free name of the form mapN: with map1 and map2
					// taken, the new id is map3, even if map4 exists.
					if (id=="")
					{
						// generate new id
						int start=1;

						while(maps["map"+start]!=null)
						{
							start++;
						}
						id="map"+start;
					}

					Map m=new Map(mapInfo.parent, id);
					m.setName(mapInfo.name);
					m.setBackgroundFile(mapInfo.backgroundFile);
					m.setColor(mapInfo.color);
					m.FontSize = mapInfo.fontSize;
					m.FontName = mapInfo.fontName;
					m.FontStyle = mapInfo.fontStyle;

					maps.Add(id, m);

					// Adds the new map as an item on its parent, which also recalculates the
					// parent's status for all sessions.
					updateMapObjectPosition(new MapObjectPosition(mapInfo.parent,
                        new VideoOS.Central.Shared.Info.ItemID(VideoOS.Central.Shared.Info.ItemType.Map, id), 30, 30, ""), ItemStatus.getInstance(), userName);

					string entry = string.Format("Map created: {0}", mapInfo.name);
					Log.Entry( new SimpleLogEntry(SimpleLogEntry.LogContent.Config, entry, DateTime.Now.ToUniversalTime(), "Config"));
				}
				shouldSave=true;
				lastChanged= DateTime.Now.ToUniversalTime().Ticks; 
				return true;
			}
		}

		/// <summary>
		/// color is parsed as a hexadecimal ARGB value, so "FF00FF00" becomes opaque green; text
		/// that does not parse leaves Color.Red. A duplicate id throws from Hashtable.Add.
		/// </summary>
		internal Map createMap(string name, string parent,string id, string color, string background)
		{
			lock(SyncRoot)
			{
				Map m=new Map(parent, id);
				m.setBackgroundFile(background);
				m.setName(name);
				int cInt=255;
				Color c=Color.Red;
				try
				{
					cInt=Int32.Parse(color, System.Globalization.NumberStyles.HexNumber);
					c=Color.FromArgb(cInt);
				}
				catch(Exception)
				{}

				m.setColor(c);

				maps.Add(id, m); 
				shouldSave=true; 
				lastChanged= DateTime.Now.ToUniversalTime().Ticks; 
				return m;
			}
		}

		internal Map getMap(string id)
		{
			lock(SyncRoot)
			{
				return (Map)maps[id];
			}
		}

		/// <summary>
		/// Copies the map's fields and its status for the given session into a new MapInfo; returns
		/// null for an unknown id.
		/// </summary>
		internal MapInfo getMapInfo(string id, Guid SessionId)
		{
			lock(SyncRoot)
			{
				Map m=(Map)maps[id];
				if (m!=null)
				{
					MapInfo mi=new MapInfo(m.getName(), m.getParent(),
						m.getId(), m.getColor(),
						m.getBackgroundFile(), m.getStatus(SessionId), m.getBackgroundFileDate());
					mi.fontStyle = m.FontStyle;
					mi.fontSize = m.FontSize;
					mi.fontName = m.FontName;
					return mi;
				}
				return null;
			}
		}

		/// <summary>
		/// Returns false for a null or unknown id, for a map that still has child maps, or for one
		/// where anyCameras reports true. On success the map is removed, and its item entry on the
		/// parent map is deleted as well.
		/// </summary>
		internal bool deleteMap(string id, string userName)
		{
			lock(SyncRoot)
			{
				if (id==null) return false;
				Map theMap=(Map)maps[id];
				if (theMap==null) return false;

				if (getChilds(id).Count!=0)
				{
					//no delete of map with children.
					return false;
				}
				if (theMap.anyCameras())
				{
					//no delete of map with cameras on it.
					return false;
				}
				string entry = string.Format("Map deleted: {0}", theMap.getName());
				Log.Entry( new SimpleLogEntry(SimpleLogEntry.LogContent.Config, entry, DateTime.Now.ToUniversalTime(), "By:"+userName));

				//have to find the parent map to remove the state.
				string par=theMap.getParent();
				maps.Remove(id);
				theMap=(Map)maps[par];
				if (theMap!=null)
				{
					theMap.deleteMapObjectPosition(id, userName);
				}
				lastChanged= DateTime.Now.ToUniversalTime().Ticks; 
				shouldSave=true;
				return true;
			}
		}

		/// <summary>
		/// Unknown map ids are ignored. After adding the item, the map is redisplayed and its
		/// status recalculated for all sessions, which may propagate to its ancestors.
		/// </summary>
		internal void updateMapObjectPosition(MapObjectPosition mop, ItemStatus itemStatus, string userName)
		{
			Map theMap=getMap(mop.map);
            if (theMap == null)
            {
                return;
            }
            theMap.addCamera(mop, userName);
			theMap.reDisplay();
			statusChangedOnMap(itemStatus, mop.map);
			shouldSave=true;
		}

		/// <summary>
		/// Removes the item from every map holding a position for it and recalculates the status of
		/// each such map.
		/// </summary>
		internal void DeleteItemOnAllMaps(string itemId, ItemStatus itemStatus, string userName)
		{
			lock(SyncRoot)
			{
				foreach(Map m in maps.Values)
				{
					if (m.getMapObjectPosition(itemId) != null)
					{
						m.deleteMapObjectPosition(itemId, userName);
						statusChangedOnMap(itemStatus, m.getId());
					}
				}
			}
		}

		internal ArrayList getObjectOnAllMaps(string id)
		{
			ArrayList al=new ArrayList();

			lock(SyncRoot)
			{
				foreach(Map m in maps.Values)
				{
					MapObjectPosition sop=m.getMapObjectPosition(id);
					if (sop != null)
						al.Add(sop);
				}
			}
			return al;
		}

		/// <summary>
		/// Linear scan returning the ids of maps whose parent equals id; an empty list means no
		/// children. id must not be null, since id.Equals is called on it.
		/// </summary>
		internal ArrayList getChilds(string id)
		{
			lock(SyncRoot)
			{
				ArrayList al=new ArrayList();
				foreach(Map m in maps.Values)
				{
					if(id.Equals(m.getParent()))
					{
						al.Add(m.getId());
					}
				}
				return al;
			}
		}

		/// <summary>
		/// Returns true when a map with a different id already has newname; the comparison is
		/// case-sensitive. Passing the edited map's own id lets a map keep its name.
		/// </summary>
		internal bool checkUsed(string newname, string newid)
		{
            lock (SyncRoot)
            {
                foreach (string id in maps.Keys)
                {
                    Map m = (Map)maps[id];
                    if (m.getName().Equals(newname) && !m.getId().Equals(newid))
                    {
                        //name already used.
                        return true;
                    }
                }

                return false;
            }
		}

		//*******************************************************
		//
		// Methods dealing with status
		//

		internal void statusChanged(ItemStatus itemStatus, string itemId)
		{
			// Recalculates, for every session, each map on which the item has a position.
			lock(SyncRoot)
			{
				foreach (Map m in maps.Values)
				{
					MapObjectPosition mop=m.getMapObjectPosition(itemId);
					if (mop!=null)
					{
						statusChangedOnMapLocked(Guid.Empty, itemStatus, m.getId());
					}
				}
			}
		}

		internal void statusChangedOnMap(ItemStatus itemStatus, string mapId)
		{
			lock(SyncRoot)
			{
				statusChangedOnMapLocked(Guid.Empty, itemStatus, mapId);
			}
		}

		// This method is always called when 'SyncRoot' is held.
		private void statusChangedOnMapLocked(Guid SessionId, ItemStatus itemStatus, string mapId)
		{
			// Guid.Empty means every current session; otherwise only the given one. For each
			// session, the status before and after reCalculateStatus is compared, and only a
			// change recurses to the parent map for that same session. Propagation therefore stops
			// at the first ancestor whose status stays the same or whose parent id is not in the
			// table.
			Map m=(Map)maps[mapId];
			if (m!=null)
			{
				ArrayList sessions;
				if (SessionId == Guid.Empty)
				{
					sessions = UserManager.getInstance().getAllSessions();
				}
				else
				{
					sessions = new ArrayList();
					sessions.Add(SessionId);
				}

				foreach(Guid sid in sessions)
				{
					string oldStatus=m.getCurrentStatus(sid);
					m.reCalculateStatus(sid, itemStatus, this, RoleManager.Instance);

					string newStatus=m.getStatus(sid);
					if (newStatus != oldStatus)
					{
						// Status was changed
						if (m.getParent() != null)
						{
							statusChangedOnMapLocked(sid, itemStatus, m.getParent());
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns null, not an empty list, when no map has a lastChanged newer than since.
		/// </summary>
		internal ArrayList getChangedMaps(long since, Guid SessionId)
		{
			lock(SyncRoot)
			{
				ArrayList changedMaps = null;
				foreach(Map m in maps.Values)
				{
					if (m.lastChanged > since)
					{
						if (changedMaps == null)
							changedMaps = new ArrayList();

						changedMaps.Add(Instance.getMapInfo(m.getId(), SessionId));
					}
				}
				return changedMaps;
			}

		}

		/// <summary>
		/// Returns 0 when a change happened after lastCheck, otherwise the number of maps.
		/// </summary>
		internal int getMapCount(long lastCheck)
		{
			if (lastChanged>lastCheck)
				return 0;

			return maps.Count;
		}

		/// <summary>
		/// Finds every session belonging to the user with this SID and clears that session's status
		/// on all maps.
		/// </summary>
		internal void clearAllMapStatus(string SID)
		{
			ArrayList allSessions=UserManager.getInstance().getAllSessions();
			foreach(Guid SessionID in allSessions)
			{
				UserInfo ui=UserManager.getInstance().get(SessionID);
				if (ui!=null	&&	ui.SID==SID)
				{
					lock(SyncRoot)
					{
						foreach(Map m in maps.Values)
						{
							m.clearStatus(ui.SessionId);
						}
					}
				}
			}
		}

		internal void clearAllMapStatus()
		{
			lock(SyncRoot)
			{
				foreach(Map m in maps.Values)
				{
					m.clearStatus(Guid.Empty);
				}
			}
		}

		internal void clearAllMapStatus(Guid SessionId)
		{
			foreach(Map m in maps.Values)
			{
				m.clearStatus(SessionId);
			}
		}
	
		/// <summary>
		/// The session counts as a config user when the admin role grants its SID the "config"
		/// right; the tree always starts at the map with id "root".
		/// </summary>
		internal ArrayList buildMapTree(Guid SessionId)
		{
			ArrayList al=new ArrayList();
			bool configUser=RoleManager.Instance.getRole(CentralRole.ADMINGUID).
				isAllowedBySID(UserManager.getInstance().getSIDForSession(SessionId), "config");
			al.Add(buildMapChildren("root", SessionId, configUser));
			return al;
		}

		/// <summary>
		/// Children are built before the decision to keep them, so a hidden child also hides its
		/// whole subtree. For a non-config user, a child is kept only when its status string has a
		/// third character 'Y'; a status of two characters or fewer always excludes it.
		/// </summary>
		internal MapInfo buildMapChildren(string id, Guid SessionId, bool configUser)
		{
			MapInfo mi=getMapInfo(id, SessionId);
			if (mi==null) return null;

			mi.children=new Hashtable();
			ArrayList childs=getChilds(id);
			foreach (string s in childs)
			{
				MapInfo child=buildMapChildren(s, SessionId, configUser);
				if (child!=null)
				{
					if (configUser || (child.status.Length>2 && child.status[2] == 'Y'))
					{	// Config-users have access to every map, other users only to the ones accessible
						mi.children.Add(s, child);
					}
				}
			}
			return mi;
		}

		/// <summary>
		/// Each child element of node describes one map. mapId, parentId, color, background and
		/// name are read directly, while path and the font fields go through NodeUtil. Only object
		/// positions are parsed inside a try, so a bad position is logged and skipped while the
		/// rest of the map still loads.
		/// </summary>
		internal void loadXML(XmlElement node)
		{
			if (node == null)
				return;

			foreach( XmlElement e in node )
			{
				string mapId=e["mapId"].InnerText;
				string parentId=e["parentId"].InnerText;
				string color=e["color"].InnerText;
				string background=e["background"].InnerText;
				string name=e["name"].InnerText;
				string path = Config.NodeUtil.InnerText(e, "path");

				Map m=createMap(name, parentId, mapId, color, background);
				m.path = path;
				m.FontName = Config.NodeUtil.InnerText(e,"fontName");
				m.FontSize = 0;
				try { m.FontSize = Convert.ToSingle(Config.NodeUtil.InnerText(e, "fontSize", "0.0f")); } catch(Exception){}
				m.FontStyle = Config.NodeUtil.InnerText(e, "fontStyle");

				foreach(XmlNode position in e.SelectNodes("objectPosition"))
				{
					try
					{
						// After MigrationID, a leading "host" is cut off below, so "hostcam1"
						// becomes "cam1".
						string camId = ServerConfigManager.MigrationID(position["id"].InnerText);
						// Migration - remove the hostX prefix and make it a single server.
						if (camId.StartsWith("host"))
							camId = camId.Substring(4);
						string positionMapId=position["mapId"].InnerText;
						int x=Int32.Parse(position["x"].InnerText, System.Globalization.NumberStyles.Integer);
						int y=Int32.Parse(position["y"].InnerText, System.Globalization.NumberStyles.Integer);
						string attr=Config.NodeUtil.InnerText(position, "attr");
						VideoOS.Central.Shared.Info.ItemType itemType = (VideoOS.Central.Shared.Info.ItemType)Int32.Parse(position["type"].InnerText, System.Globalization.NumberStyles.Integer);
						VideoOS.Central.Shared.Info.ItemID itemID = new VideoOS.Central.Shared.Info.ItemID(itemType, camId);
						// SubType is taken from the live item when ItemStatus knows one; otherwise
						// the ItemID keeps its default.
						BaseItem baseItem = ItemStatus.getInstance().Item(camId);
                        if (baseItem != null)
                        {
                            itemID.SubType = baseItem.SubType;
                        }
						// Skips a position that would place a map on itself or on one of its own
						// descendants, which would create a cycle in the tree.
						if (validateMapRecursive(positionMapId, camId))
						{
							m.addCamera(new MapObjectPosition(positionMapId, itemID, x, y, attr), "");
                        }
					}
					catch (Exception le)
					{
						Log.Info("ConfigLoad", "Map Object ignored " + le.Message);
					}
				}
			}

			// The configuration was changed, flag for next notifyDriver request
			lastChanged= DateTime.Now.ToUniversalTime().Ticks; 
		}

		/// <summary>
		/// Only ids starting with "map" are checked; any other item is allowed. Example: with map2
		/// a child of map1, placing map1 on map2 returns false, because walking up from map2
		/// reaches map1.
		/// </summary>
		internal bool validateMapRecursive(string mapId, string itemId)
		{
			if (itemId.StartsWith("map"))
			{
				Map m;
				lock(SyncRoot)
				{
					m = (Map)maps[mapId];
					while (m!=null)
					{
						if (m.getId()==itemId)
							return false;

						if (m.getParent()!=null)
						{
							m=(Map)maps[m.getParent()];
						}
						else
							m=null;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Map order follows Hashtable enumeration and is not defined. shouldSave is cleared here,
		/// so only the next edit sets it again.
		/// </summary>
		internal string getXML()
		{
			lock(SyncRoot)
			{
				System.Text.StringBuilder sb = new System.Text.StringBuilder();
				sb.Append("<maps>");

				foreach (Map m in maps.Values)
				{
					sb.Append(m.getXML());
				}

				sb.Append("</maps>");
				shouldSave=false;
				return sb.ToString();
			}
		}
	}//end class MapManager.
}//end namespace.
