/*
 * Runs the server side of a remoted client API: each public method takes the caller's session
 * Guid, resolves the user through UserManager, and forwards the work to manager singletons held by
 * the Server. execute dispatches on a numeric request code, while getObject, getAllObjects,
 * saveObject and deleteObject choose a manager by comparing the requested Type against a fixed
 * list. userLogin must register a session before execute accepts requests, and userLogout removes
 * it again. buildStatusContent serves polling: it compares the client's since ticks with each
 * manager's change stamp and fills only the sections that changed. Images and sounds are read,
 * written and deleted as files under ROOT, and every file name goes through ResolveFile first.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Security.Principal;
using System.IO;

using VideoOS.Central.Server.Managers;
using VideoOS.Central.Shared;
using VideoOS.Central.Shared.Command;
using VideoOS.Central.Shared.Info;
using VideoOS.Central.Shared.Alarm;
using VideoOS.Central.Shared.Config;

namespace VideoOS.Central.Server
{
    public class Command : VideoOS.Central.ServerAPI.MarshalByRefObjectLifeTime, VideoOS.Central.ServerAPI.ICommand
    {
        private Config.Config config;
        private ItemStatus itemStatus;
        private ServerController serverController;       
        /// <summary>
        /// Base directory that "images" and "sounds" are appended to by plain string concatenation,
        /// so it has to end with a path separator for file paths to land inside it.
        /// </summary>
        private string ROOT;
		private Managers.MapManager mapManager;        
        private Server server;

        public Command(string ROOT)
        {
            // References are captured once from the Server singleton. close() later nulls config,
            // itemStatus, serverController and mapManager but leaves server set, so any method
            // that uses a cleared field throws NullReferenceException after close.
            server = Server.Instance;
            config = server.getConfig();
            itemStatus = server.GetItemStatus();
            serverController = server.getServerController();
            this.ROOT = ROOT;
			mapManager = Managers.MapManager.Instance;
        }

        /// <summary>
        /// The session must already be known to UserManager, normally through userLogin; otherwise
        /// the reply carries code 888 and nothing else. Most data-returning cases echo
        /// serverRequest.response and correlationId so the client can match the reply to its
        /// request, while most cases without a payload send correlation 0. Any exception thrown
        /// inside the switch, including a failed cast of serverRequest.obj, is logged and turned
        /// into an empty reply, so callers never see it.
        /// </summary>
        public ServerResponse execute(ServerRequest serverRequest, Guid SessionId)
        {
            if (UserManager.getInstance().get(SessionId) == null)
            {
                return new ServerResponse(888, null, 0);
            }
            try
            {
            // Resolved once here and used by the cases that record who made a change, such as 20
            // and 31.
            string name = UserManager.getInstance().getNameForSessionId(SessionId);

            switch (serverRequest.request)
            {
                case 1:
                    return new ServerResponse(serverRequest.response, mapManager.getMapInfo(serverRequest.idString, SessionId), serverRequest.correlationId);
                case 2:
                    {
                        // Only needed to satisfy getLatest's out parameter; the value is dropped
                        // here, and buildStatusContent is where it gets reported.
                        int maxPriority;
                        return new ServerResponse(serverRequest.response, server.getAlarmManager().getLatest(SessionId, serverRequest.idLong, out maxPriority), serverRequest.correlationId);
                    }
                case 3:
                    // A payload that is not a StatusContentRequest throws InvalidCastException
                    // here, which the catch below turns into an empty reply. buildStatusContent
                    // itself returns null on its own failures.
                    return new ServerResponse(serverRequest.response, buildStatusContent((StatusContentRequest)serverRequest.obj, SessionId), serverRequest.correlationId);
                case 4:
                    return new ServerResponse(serverRequest.response, buildMapDraw(serverRequest.idString, SessionId), serverRequest.correlationId);
                case 6:
                    // idString must parse as a Guid; otherwise the Guid constructor throws
                    // FormatException and the catch returns an empty reply.
                    return new ServerResponse(serverRequest.response, serverController.getServerSessionInfo(new Guid(serverRequest.idString)), serverRequest.correlationId);
                case 5:
                    return new ServerResponse(serverRequest.response, itemStatus.Item(serverRequest.idString), serverRequest.correlationId);
                case 20:
                    serverController.detectSlaves(new Guid(serverRequest.idString), name);
                    return new ServerResponse(serverRequest.response, null, 0);

                case 100:
                    return new ServerResponse(serverRequest.response, buildLiveVideoResponse((LiveVideoRequest)serverRequest.obj), serverRequest.correlationId);

                case 30:
                    server.getAlarmManager().setAlarmStates((MassAlarmChangeRequest)serverRequest.obj);
                    return new ServerResponse(serverRequest.response, null, 0);

                case 31:
                    // The request is routed by item type: server items go to the server
                    // controller, alarm definitions are enabled or disabled, and every other item
                    // type goes to item status.
                    if (((ItemStatusRequest)serverRequest.obj).itemID.TypeOfID == ItemType.Server)
                        serverController.setServerStatusRequest((ItemStatusRequest)serverRequest.obj, SessionId);
                    else
                    {
						if (((ItemStatusRequest)serverRequest.obj).itemID.TypeOfID == ItemType.AlarmDefinition)
						{
							// A snoozeUntil value of 2 disables the definition and any other value
							// enables it; the session user's name is passed along with the change.
							ConfigAlarmManager.Instance.SetDefinitionEnable(((ItemStatusRequest)serverRequest.obj).itemID.IDint, ((ItemStatusRequest)serverRequest.obj).snoozeUntil == 2 ? false : true, name);
						}
						else
                        server.GetItemStatus().SetItemStatusRequest((ItemStatusRequest)serverRequest.obj, SessionId);
                    }
                    return new ServerResponse(serverRequest.response, null, 0);
                case 32:
                    PlugIn.PluginManager.Instance.SendCommand((PlugInCommand)serverRequest.obj);
                    return new ServerResponse(serverRequest.response, null, 0);
                case 34:
                    return new ServerResponse(serverRequest.response, serverController.getAllServerSessionInfo(SessionId), serverRequest.correlationId);
                case 35:
                    return new ServerResponse(serverRequest.response, buildBaseInfo(SessionId), serverRequest.correlationId);
                case 37:
                    // Roles are gathered from the user's SID together with the groups the security
                    // manager reports for that SID.
                    string sid = UserManager.getInstance().getSIDForSession(SessionId);
                    return new ServerResponse(serverRequest.response, RoleManager.Instance.getAllRolesForUser(sid,server.getSecurityManager().GroupsForUser(sid)), serverRequest.correlationId);
                case 40:
                    LiveVideoRequest lvr = (LiveVideoRequest)serverRequest.obj;
                    VideoActivator.getInstance().show(null, lvr.deviceId, lvr.windowId);
                    return new ServerResponse(serverRequest.response, null, 0);
                case 50:
                    // The payload must be an ArrayList of boxed long alarm ids; see
                    // getImage(ArrayList) for how one preview is picked from them.
                    return new ServerResponse(serverRequest.response, getImage((ArrayList)serverRequest.obj), serverRequest.correlationId);
                case 51:
                    ImageViaIPRequest iviar = (ImageViaIPRequest)serverRequest.obj;
                    ArrayList headers = null;
                    // headers is filled by getImageViaIP's out parameter and stays null when no
                    // camera or image server client is found.
                    byte[] image = getImageViaIP(iviar.IP, out headers);
                    return new ServerResponse(serverRequest.response, new ImageViaIPResponse(iviar.IP, iviar.ix1, iviar.ix2, image, headers), serverRequest.correlationId);
                case 52:
                    return new ServerResponse(serverRequest.response, getBookmarkImage((BookmarkId)serverRequest.obj), serverRequest.correlationId);
                case 53:
                    // This case leaves the switch with break instead of returning, so control
                    // reaches the final return after the try and the reply has no payload and
                    // correlation 0.
                    server.getAlarmManager().ReTagImage((BookmarkId)serverRequest.obj);
                    break;
                case 54:
                    long alarmid = serverRequest.idLong;
                    // An idLong of 0 asks for the latest alarm for the idString key, resolved per
                    // session before the alarm info and its read headers are fetched.
                    if (alarmid == 0)
                    {
                        alarmid = server.getAlarmManager().getLatestAlarm(SessionId, serverRequest.idString);
                    }
                    AlarmInfo ai = server.getAlarmManager().getAlarmInfo(alarmid);
                    ArrayList alarmheaders = server.getAlarmManager().read(alarmid, SessionId);
                    return new ServerResponse(serverRequest.response, new AlarmAndDetailResponse(ai, alarmheaders), serverRequest.correlationId);
                case 33:
                    return new ServerResponse(serverRequest.response,
                      server.getAlarmManager().getAlarmManagementInfo("" + serverRequest.idLong),
                      serverRequest.correlationId);
                case 101:
                    // The filter is stored on the session's UserInfo. get is not null-checked here
                    // because the session test at the top already found it on entry.
                    UserManager.getInstance().get(SessionId).LoadFilter = (LoadFilter)serverRequest.obj;
                    return new ServerResponse(serverRequest.response, null, serverRequest.correlationId);

                case 102:
                    // Only an exact ConfigFolders instance is stored; a subclass or any other type
                    // is ignored, yet a reply is still sent. A null obj throws here, and the catch
                    // turns that into an empty reply.
                    if (serverRequest.obj.GetType() == typeof(ConfigFolders))
                    {
                        Managers.FolderManager.Instance.ConfigFolders = (ConfigFolders)serverRequest.obj;
                    }
                    return new ServerResponse(serverRequest.response, null, 0);
                case 103:
                    server.getAlarmManager().CancelAlarmLoad(SessionId);
                    return new ServerResponse(serverRequest.response, null, 0);
                case 104:
                    return new ServerResponse(serverRequest.response, AlarmManager.Instance.getAlarmStatistics(serverRequest.idLong), serverRequest.correlationId);
                case 105:
                    return new ServerResponse(serverRequest.response, AlarmManager.Instance.CleanupRequest(SessionId, (AlarmCleanupRequest)serverRequest.obj), 0);
                case 106:
                    // ActivateOutput swallows its own exceptions, so this case always answers with
                    // an empty reply.
                    ActivateOutput(((ActivateOutputRequest)serverRequest.obj).itemID);
                    return new ServerResponse(serverRequest.response, null, 0);
                case 107:
                    return new ServerResponse(serverRequest.response, mapManager.buildMapTree(SessionId), serverRequest.correlationId);
                case 36:
                    return new ServerResponse(serverRequest.response, server.getSecurityManagerDto().DataSet, serverRequest.correlationId);
                case 108:
                    server.getAlarmManager().alarmUnlock(serverRequest.idLong);
                    return new ServerResponse(serverRequest.response, null, 0);
                case 60:
                    return new ServerResponse(serverRequest.response, Managers.RoleManager.Instance.GetActiveRolesForUser(UserManager.getInstance().getSIDForSession(SessionId)), serverRequest.correlationId);

                // Answers with an empty reply and does no work.
                case 999:
                    return new ServerResponse(serverRequest.response, null, 0);
                }
            }
            catch (Exception ex)
            {
                // Only the exception message and stack trace are logged; the request code is not
                // recorded.
                VideoOS.Central.Server.Log.Error("CommandEx", "Exception:" + ex.Message + "\r\n" + ex.StackTrace); 
            }
            // Reached for unknown request codes, for case 53, and after any exception caught
            // above.
            return new ServerResponse(serverRequest.response, null, 0);
        }

        /// <summary>
        /// id is read differently per type: it is parsed as a Guid for ConfigHost,
        /// ServerSessionInfo, CentralRole and the two plug-in types, used as a file name for byte,
        /// and used as a plain key otherwise. FormatException from Guid parsing reaches the caller.
        /// Types not in the list give null.
        /// </summary>
        public object getObject(Type type, string id, Guid SessionId)
        {
            if (type == typeof(ConfigHost))
                return Managers.ServerConfigManager.Instance.getConfigHost(new Guid(id));
            if (type == typeof(ServerSessionInfo))
                return serverController.getServerSessionInfo(new Guid(id));
            else if (type == typeof(byte))
                return readFile(id);
            else if (type == typeof(ConfigFilterDetail))
                return ConfigFilterManager.Instance.getMsgDetail(id);
            else if (type == typeof(Camera) || type == typeof(BaseItem))
                return itemStatus.Item(id);
            else if (type == typeof(BaseInfo))
                return itemStatus.GetBaseInfo(id);
            else if (type == typeof(CentralRole))
                return RoleManager.Instance.getRole(new Guid(id));
            else if (type == typeof(ImageServerInfo))
                return serverController.getImageServerInfo(id);
            else if (type == typeof(VideoDestinationDetail))
                return DestinationManager.Instance.getDestination(id);
            else if (type == typeof(VideoOS.Central.PlugIn.PlugInItemTypeDefinition))
                return PlugIn.PluginManager.Instance.PlugInLayout(new Guid(id));
            else if (type == typeof(PlugInServerConfiguration))
                return PlugIn.PluginManager.Instance.GetConfig(new Guid(id));
            else if (type == typeof(MapInfo))
                return mapManager.getMapInfo(id, SessionId);
            else if (type == typeof(AlarmManagementInfo))
                return server.getAlarmManager().getAlarmManagementInfo(id);
            return null;
        }

        /// <summary>
        /// For typeof(string), ids 1, 2 and 3 return the demo mode text, the server's domain name
        /// and the assembly file version. Any other id, like any type not in the list, falls
        /// through to null.
        /// </summary>
        public object getObject(Type type, int id, Guid SessionId)
        {
            if (type == typeof(ConfigAlarmDetail))
                return ConfigAlarmManager.Instance.getConfigAlarmDetail(id);
            else if (type == typeof(GeneralSettings))
                return config.getGeneralSettings();
            else if (type == typeof(string))
            {
                if (id == 1)
                    return serverController.DemoModeString;
                else if (id == 2)
                    return server._domainName;
                else if (id == 3)
                    return VideoOS.Central.Configuration.AssemblyInfo.FileVersion;
            }
            return null;
        }

        public void setMsgFilter(string msg, bool check, Guid SessionId)
        {
            // The filter is recorded with the fixed source tag "SCI", whatever session made the
            // call.
            ConfigFilterManager.Instance.addSetMsgFilter(msg, "", check, "SCI");
        }

        /// <summary>
        /// The caller's SID is resolved up front and used only by the CentralRole branch. id
        /// matters only for MapObjectPosition, where it names the object to find on all maps, and
        /// for string, where it selects a named list. Types not in the list and unknown string keys
        /// return null.
        /// </summary>
        public ArrayList getAllObjects(Type type, string id, Guid SessionId)
        {
            string sid = UserManager.getInstance().getSIDForSession(SessionId);

            if (type == typeof(ConfigHost))
                return Managers.ServerConfigManager.Instance.getAllConfigHost(SessionId);
            else if (type == typeof(ConfigAlarmDetail))
                return ConfigAlarmManager.Instance.getAlarmAll();
            else if (type == typeof(ConfigFilterDetail))
                return ConfigFilterManager.Instance.getFilterAll();
            else if (type == typeof(BaseInfo))
                return buildBaseInfo(SessionId);
            else if (type == typeof(TimeProfile))
                return TimeProfileManager.Instance.timeProfileList();
            else if (type == typeof(CentralRole))
                return RoleManager.Instance.getAllRolesForUser(sid,server.getSecurityManager().GroupsForUser(sid));
            else if (type == typeof(VideoDestinationDetail))
                return DestinationManager.Instance.getAllDestinations();
            else if (type == typeof(MapObjectPosition))
                return mapManager.getObjectOnAllMaps(id);
            else if (type == typeof(MapInfo))
                return mapManager.buildMapTree(SessionId);
            else if (type == typeof(string))
            {
                if (id.Equals("IMAGES"))
                {
                    ArrayList list = new ArrayList();
                    // GetFiles throws DirectoryNotFoundException when the folder is missing, and
                    // that exception reaches the caller.
                    DirectoryInfo d = new DirectoryInfo(ROOT + "images");
                    // The pattern lists only files directly inside the folder, and each entry
                    // holds the bare file name without its directory.
                    FileInfo[] fis = d.GetFiles("*.*");
                    foreach (FileInfo fi in fis)
                    {
                        list.Add(fi.Name);
                    }
                    return list;
                }
                else if (id.Equals("SOUNDS"))
                {
                    ArrayList list = new ArrayList();
                    // Built in the same way as the images list, using the sounds folder under
                    // ROOT.
                    DirectoryInfo d = new DirectoryInfo(ROOT + "sounds");
                    FileInfo[] fis = d.GetFiles("*.*");
                    foreach (FileInfo fi in fis)
                    {
                        list.Add(fi.Name);
                    }
                    return list;
                }
                else if (id.Equals("ROLES"))
                    return RoleManager.Instance.getAllRoleIds();
				else if (id.Equals("PLUGINTYPES"))
					return PlugIn.PluginManager.Instance.PlugInTypes;
				else if (id.Equals("PLUGINITEMS"))
					return PlugIn.PluginManager.Instance.PlugInItems(SessionId);
            }
            return null;
        }

        /// <summary>
        /// The session user's name is passed to the managers that record who made a change. Types
        /// not in the list are ignored without an error.
        /// </summary>
        public void saveObject(Type type, string id, object obj, Guid SessionId)
        {
            string name = UserManager.getInstance().getNameForSessionId(SessionId);

            if (type == typeof(byte))
            {
                FileStream fs;
                // A case-insensitive WAV suffix routes the file to sounds and anything else to
                // images. For example, "Alarm.wav" lands in ROOT\sounds\Alarm.wav and "floor.png"
                // in ROOT\images\floor.png. ResolveFile throws before anything is created if the
                // name resolves outside its folder, and File.Create overwrites an existing file.
                if (id.ToUpper().EndsWith("WAV"))
                {
                    fs = File.Create(ResolveFile("sounds", id));
                }
                else
                {
                    fs = File.Create(ResolveFile("images", id));
                }
                // Closing the BinaryWriter also closes the FileStream it wraps, so the fs.Close
                // that follows has no further effect.
                BinaryWriter bw = new BinaryWriter(fs);
                bw.Write((byte[])obj);
                bw.Close();
                fs.Close();
            }
            else if (type == typeof(GeneralSettings))
            {
                config.setGeneralSettings((GeneralSettings)obj, name);
            }
            else if (type == typeof(PriorityDefinition))
            {
                Managers.PriorityDefinitionManager.Instance.setPriorityDefinition((PriorityDefinition)obj, name);
            }
            else if (type == typeof(CentralRole))
            {
                // The same follow-up step runs in deleteObject and roleModify: every role change
                // is followed by clearing all map status.
                RoleManager.Instance.updateRole((CentralRole)obj, name);
                Managers.MapManager.Instance.clearAllMapStatus();
            }
            else if (type == typeof(ConfigHost))
            {
                Managers.ServerConfigManager.Instance.setConfigHost((ConfigHost)obj, name);
            }
            else if (type == typeof(MapObjectPosition))
            {
				// itemStatus is passed along with the new position together with the session
				// user's name.
				mapManager.updateMapObjectPosition((MapObjectPosition)obj, itemStatus, name);
            }
			else if (type == typeof(MapInfo))
            {
				mapManager.saveMap((MapInfo)obj, name);
            }
			else if (type == typeof(ConfigAlarmDetail))
            {
                // The definition is saved through setCreateAlarm with its flag set to true.
                ConfigAlarmManager.Instance.setCreateAlarm((ConfigAlarmDetail)obj, true, name);
            }
			else if (type == typeof(TimeProfile))
            {
                Managers.TimeProfileManager.Instance.update((TimeProfile)obj, name);
            }
			else if (type == typeof(VideoDestinationDetail))
            {
                DestinationManager.Instance.saveDestination((VideoDestinationDetail)obj);
            }
            else if (type == typeof(PlugInServerConfiguration))
            {
                PlugIn.PluginManager.Instance.SetConfig((PlugInServerConfiguration)obj);
            }
            else if (type == typeof(AlarmManagementInfo))
            {
                server.getAlarmManager().saveAlarmManagementInfo((AlarmManagementInfo)obj, name);
            }
        }

        /// <summary>
        /// id1 is the main key, such as a map id, role Guid, alarm number, destination, time
        /// profile Guid, camera id, plug-in item Guid or a string command. id2 is the second key,
        /// such as a position or file name. Only the "MAP" branch returns a manager result; every
        /// other branch returns false, whether or not it deleted anything.
        /// </summary>
        public bool deleteObject(Type type, string id1, string id2, Guid SessionId)
        {
            string name = UserManager.getInstance().getNameForSessionId(SessionId);

            if (type == typeof(MapObjectPosition))
            {
				Map theMap = mapManager.getMap(id1);
                // Returns false when the map is unknown, and nothing is deleted.
                if (theMap == null)
                    return false;
                theMap.deleteMapObjectPosition(id2, name);
                // After the position is removed, the map is redisplayed, its status is
                // recalculated, and shouldSave is set on the map manager.
                theMap.reDisplay();
                mapManager.statusChangedOnMap(itemStatus, id1);
				mapManager.shouldSave = true;              
            }
			else if (type == typeof(CentralRole))
            {
                RoleManager.Instance.removeRole(new Guid(id1), name);
                Managers.MapManager.Instance.clearAllMapStatus();
            }
			else if (type == typeof(ConfigAlarmDetail))
            {
                // Int32.Parse throws FormatException for non-numeric ids, and that exception
                // reaches the caller.
                ConfigAlarmManager.Instance.deleteAlarm(Int32.Parse(id1), name);
            }
			else if (type == typeof(VideoDestinationDetail))
            {
                DestinationManager.Instance.deleteDestination(id1);
            }
			else if (type == typeof(TimeProfile))
            {
                Managers.TimeProfileManager.Instance.remove(new Guid(id1), name);
            }
			else if (type == typeof(Camera))
            {
				// The camera is removed from every map before its configuration is deleted, and
				// both steps record the session user.
				mapManager.DeleteItemOnAllMaps(id1, ItemStatus.getInstance(), name);
                Managers.ServerConfigManager.Instance.deleteCamera(id1, name);
            }
			else if (type == typeof(PlugInServerConfiguration))
            {
				// Guid.Empty is passed as the first argument, and the plug-in item Guid comes from
				// id1.
				PlugIn.PluginManager.Instance.DeleteItem(Guid.Empty, new Guid(id1), name);
			}
            else if (type == typeof(string))
            {
                if (id1 == "MAP")
                {
					// The result of deleteMap is passed straight back as this method's result.
					return mapManager.deleteMap(id2, name);
                }
                else if (id1 == "IMAGE")
                {
                    try
                    {
                        // Any failure, including ResolveFile's ArgumentException for a name
                        // outside the folder, is logged and swallowed, and the method still
                        // returns false.
                        File.Delete(ResolveFile("images", id2));
                    }
                    catch (Exception e)
                    {
                        VideoOS.Central.Server.Log.Error("Command Image delete", e.Message);
                    }
                }
                else if (id1 == "SOUND")
                {
                    try
                    {
                        File.Delete(ResolveFile("sounds", id2));
                    }
                    catch (Exception e)
                    {
                        VideoOS.Central.Server.Log.Error("Command Sound delete", e.Message);
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// For a master server, every host whose GuidParent equals guid is deleted first, using
        /// Guid.Empty as the session, and then the host itself is deleted with the caller's
        /// session. For other host types, or when getConfigHost returns null, only the final delete
        /// runs.
        /// </summary>
        public void deleteHost(Guid guid, Guid SessionId)
        {
            ConfigHost host = Managers.ServerConfigManager.Instance.getConfigHost(guid);
            if (host != null && host.Type == ConfigHost.ServerType.MasterServer)
            {
                // delete alla recorders that have this xpserver as parent
                ArrayList list = Managers.ServerConfigManager.Instance.getAllConfigHost(Guid.Empty);
                foreach (ConfigHost ch in list)
                {
                    if (ch.GuidParent == guid)
                        Managers.ServerConfigManager.Instance.deleteConfigHost(ch.GuidHost, Guid.Empty);
                }
            }
            Managers.ServerConfigManager.Instance.deleteConfigHost(guid, SessionId);
            System.Diagnostics.Trace.Write("XPserver delete complete");
        }

        public void newAlarmEntry(long id, string description, AlarmInfo.stateEnum newState, string newOwner, string author, int priority)
        {
            // Forwards to the alarm manager with its final flag set to true.
            server.getAlarmManager().newEntry(id, description, newState, newOwner, author, priority, true);
        }

        /// <summary>
        /// Under .NET Remoting a null lease means this object has an unlimited lifetime and is not
        /// collected while clients still hold proxies to it.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }



        /// <summary>
        /// Renames and restyles the map with the given id, and does nothing when id is null or the
        /// map is unknown. When the parent changes, the map's icon position moves from the old
        /// parent map to the new one; lastChanged is raised, so buildStatusContent reports
        /// mapHiarchy to polling clients.
        /// </summary>
        public void updateMap(string name, string parent, string id, Color color, string background, Guid SessionId)
        {
            Map theMap = mapManager.getMap(id);
            if (id != null && theMap != null)
            {
                string user = UserManager.getInstance().getNameForSessionId(SessionId);
                theMap.setName(name);
                string oldParent = theMap.getParent();
                // A null parent, or the current parent, leaves the hierarchy as it is.
                if (parent != null && !parent.Equals(oldParent))
                {
                    theMap.setParent(parent);
                    // Stored as UTC ticks so it can be compared directly with the client's since
                    // value in buildStatusContent.
                    mapManager.lastChanged = DateTime.Now.ToUniversalTime().Ticks;
                    Map oldMap = mapManager.getMap(oldParent);
                    MapObjectPosition mop = oldMap.getMapObjectPosition(id);
                    if (mop == null)
                        mop = new MapObjectPosition(parent, new ItemID(ItemType.Map, id), 40, 40, "");
                    // The position is removed from the old map before its map field is changed and
                    // it is added to the new map, so it ends up on exactly one of the two.
                    oldMap.deleteMapObjectPosition(id, user);
                    mop.map = parent;
                    Map newMap = mapManager.getMap(parent);
                    newMap.addCamera(mop, user);
                    // Status is recalculated for both parent maps, because each one lost or gained
                    // an entry.
                    mapManager.statusChangedOnMap(itemStatus, oldParent);
                    mapManager.statusChangedOnMap(itemStatus, parent);
                }
                theMap.setColor(color);
                theMap.setBackgroundFile(background);
                mapManager.shouldSave = true;
            }
        }
        
        public ArrayList getMapChilds(string id)
        {
            return mapManager.getChilds(id);
        }

        /// <summary>
        /// Returns null for an unknown map. Otherwise the map builds the list for this session
        /// using RoleManager, and buildMapDraw iterates that list.
        /// </summary>
        public ArrayList getCameraList(string mapId, Guid SessionId)
        {
            Map theMap = mapManager.getMap(mapId);
            if (theMap == null)
                return null;
            return theMap.getCameraList(SessionId, RoleManager.Instance);
        }
        public ArrayList getCameraListForHost(Guid guid, Guid SessionId)
        {
            return itemStatus.GetAllItemsForParent(guid, SessionId, Managers.RoleManager.Instance);
        }

        /// <summary>
        /// Returns null unless the server session is connected, an image server client exists for
        /// it, and cameraId is known to item status. The reply has alarm id 0, and GetImage fills
        /// both the image and the headers for the given ticks.
        /// </summary>
        public ImageResponse getImage(Guid guid, string cameraId, long ticks)
        {
            ServerSessionInfo ssi = server.getServerController().getServerSessionInfo(guid);
            if (ssi.getState() != ServerSessionInfo.SessionState.connected)
                return null;
            IImageServerClient isc = server.getServerController().getImageServerClient(guid, false);
            if (isc != null)
            {
                BaseItem bi = itemStatus.Item(cameraId);
                if (bi != null)
                {
                    ImageResponse response = new ImageResponse(0, null, null);
                    response.image = isc.GetImage(cameraId, bi.Name, ticks, out response.headers);
                    return response;
                }
            }
            return null;
        }


        /// <summary>
        /// The image is filled only when a preview is stored under this alarm id; otherwise the
        /// reply carries the id with a null image.
        /// </summary>
        public ImageResponse getImage(long alarmId)
        {
            ImageResponse response = new ImageResponse(alarmId, null, null);
            if (PreviewManager.Instance.exists(alarmId)) // tag was available on disk
            {
                response.image = PreviewManager.Instance.getPreview(alarmId);
            }
            
            return response;
        }

        /// <summary>
        /// Walks the alarm ids in order and stops at the first one that yields an image. A preview
        /// stored under the alarm id wins; failing that, the first name in that alarm's preview
        /// list is used. For example, [7, 9], where 7 has nothing and 9 lists ["a","b"], gives
        /// alarmId 9 with the image of "a".
        /// </summary>
        public ImageResponse getImage(ArrayList alarmIds)
        {
            ImageResponse response = new ImageResponse(0, null, null);
            // Each element is unboxed to long, so an element boxed as int throws
            // InvalidCastException. If no id yields an image, alarmId holds the last id examined,
            // and for an empty list it stays 0.
            foreach (long a in alarmIds)
            {
                response.alarmId = a;
                if (PreviewManager.Instance.exists(a)) // image was available on disk
                {
                    response.image = PreviewManager.Instance.getPreview(a);
                    break;
                }
                else // image was not retagged, so get the first tagged preview.
                {
                    string[] imageNames = PreviewManager.Instance.getPreviewList(a);
                    if (imageNames != null && imageNames.Length > 0)
                    {
                            response.image = PreviewManager.Instance.getPreview(imageNames[0]);
                            break;
                    }
                }

            }
            return response;
                
        }        

        public ImageResponse getBookmarkImage(BookmarkId bookmarkId)
        {
            ImageResponse response = new ImageResponse(0, null, null);

            // The preview file name is built from the bookmark's alarm id, time and camera Guid,
            // and the reply's alarm id stays 0.
            string filename = PreviewManager.Instance.ConstructFilename(bookmarkId.AlarmId, bookmarkId.Time, bookmarkId.CameraGuid);
            response.image = PreviewManager.Instance.getPreview(filename);
                
            return response;
        }


        /// <summary>
        /// Types are matched exactly: strings are logged as Info under "Client", a SimpleLogEntry
        /// is written as it is, and anything else, including subclasses, is logged through
        /// ToString. roleModify and userLogin log through this method too. A null entry throws
        /// NullReferenceException.
        /// </summary>
        public void Log(object logEntry)
        {
            if (logEntry.GetType() == typeof(string))
            {
                VideoOS.Central.Server.Log.Info("Client", (string)logEntry);
            }
            else if (logEntry.GetType() == typeof(SimpleLogEntry))
            {
                VideoOS.Central.Server.Log.Entry((SimpleLogEntry)logEntry);
            }
            else
                VideoOS.Central.Server.Log.Info("Client", logEntry.ToString());
        }

        public ArrayList getUserSelection()
        {
            return UserSelectionManager.Instance.getUserSelection();
        }
        public void updateUserSelection(ArrayList userChoice)
        {
            // A null selection skips the update, but the security manager DTO is refreshed either
            // way.
            if (userChoice != null)
            {
                UserSelectionManager.Instance.updateUserSelection(userChoice);
            }
            server.securityManagerDtoRefresh();
        }

        /// <summary>
        /// Matches the exact runtime type: a CentralRole checks image server configuration for the
        /// role, and a ConfigHost checks that host. Any other type returns null, and a null obj
        /// throws.
        /// </summary>
        public ArrayList checkImageServerConfig(object obj)
        {
            if (obj.GetType() == typeof(CentralRole))
            {
                return serverController.checkImageServerConfig((CentralRole)obj);

            }
            else if (obj.GetType() == typeof(ConfigHost))
            {
                return serverController.checkImageServer((ConfigHost)obj);

            }

            return null;
        }

        /// <summary>
        /// "ADDUSER" adds the SID in parm to the role under the name UserManager gives for it.
        /// "REMOVEUSER" removes that SID unless it belongs to a local administrator. Both cases log
        /// the change with the session user's name. Exceptions are logged and rethrown with their
        /// stack intact, including a NullReferenceException when getRole returns null in those two
        /// branches.
        /// </summary>
        public Guid roleModify(Guid id, string func, string parm, CentralRole centralRoleUpdate, Guid SessionId)
        {
            try
            {
                string user = UserManager.getInstance().getNameForSessionId(SessionId);
                CentralRole role = Managers.RoleManager.Instance.getRole(id);
                if (func.Equals("ADDUSER"))
                {
                    string name = UserManager.getInstance().getNameForSID(parm);
                    role.addUser(parm, name);
                    string msg = String.Format("User {0} added to role {1}", name, role.getRoleName());
                    Log(new SimpleLogEntry(SimpleLogEntry.LogContent.System, msg, DateTime.Now.ToUniversalTime(), "By:" + user));
                }
                else if (func.Equals("REMOVEUSER"))
                {
					if (!UserManager.getInstance().IsUserLocalAdmin(parm))
					{
						role.removeUser(parm);
						string msg = String.Format("User {0} removed from role {1}", UserManager.getInstance().getNameForSID(parm), role.getRoleName());
						Log(new SimpleLogEntry(SimpleLogEntry.LogContent.System, msg, DateTime.Now.ToUniversalTime(), "By:" + user));
					}
                }
                // These steps run for every func value, including unknown ones and a skipped
                // removal. A newer lastModify makes buildStatusContent flag the role, user and map
                // hierarchies for every polling client.
                Managers.RoleManager.Instance.lastModify = DateTime.Now.ToUniversalTime().Ticks;
				Managers.RoleManager.Instance.shouldSave = true;
                // This overload clears map status for the SID in parm only.
                Managers.MapManager.Instance.clearAllMapStatus(parm);
                return id;
            }
            catch (Exception exc)
            {
                VideoOS.Central.Server.Log.Error("RoleModify", exc.Message + exc.StackTrace);
                throw;
            }
        }

        public ArrayList getAllowedUserList(string someId, bool groupsToo)
        {
            return Managers.RoleManager.Instance.getAllowedUserList(someId, groupsToo);
        }

        public ArrayList getAllowedUserList(Hashtable sources, bool groupsToo)
        {
            return Managers.RoleManager.Instance.getAllowedUserList(sources, groupsToo);
        }


        /// <summary>
        /// Looks up the principal in the security manager's user table. A local administrator is
        /// always let in and joins the admin role temporarily. Any other user must be known and
        /// must belong to at least one role, directly or through groups. Returns the SID on success
        /// and null on failure, and on failure the security DTO is refreshed.
        /// </summary>
        public string userLogin(IPrincipal principal, Guid SessionId, bool isLocalAdmin)
        {
            try
            {
                string msg = "";
                VideoOS.Shared.ActiveDirectory.SecurityManager sm = server.getSecurityManager();
                VideoOS.Shared.ActiveDirectory.User user = (VideoOS.Shared.ActiveDirectory.User)sm.Users[principal];
                if (isLocalAdmin)
                {
					if (user != null)
					{
						// A known local administrator is registered under the directory name and
						// SID that are already on record.
						return addUserToAdminRole(user.Name, SessionId, user.SID);
					}
					else
					{
						string name = principal.Identity.Name;
						
						string displayName = name;
						string winnt = name;
						VideoOS.Central.Server.Log.Entry(new SimpleLogEntry(SimpleLogEntry.LogContent.UserAction, "Local Administrator granted access:" + name, DateTime.Now.ToUniversalTime(), "ServerProxy/cmd"));
						// Fallback SID used when the directory lookup below fails: the account
						// name prefixed with "N-".
						String uSID = "N-" + name;
						try
						{
							winnt = "WinNT://" + name.Replace('\\', '/');
							System.DirectoryServices.DirectoryEntry entry = new System.DirectoryServices.DirectoryEntry(winnt);
							displayName = entry.Name+" ("+name.Replace('\\', '/')+")";
							byte[] objectSID = (byte[])(entry.Properties["objectSID"].Value);
							// The binary objectSID property is converted to SID text. Any
							// exception leaves the display name as the raw name and keeps the "N-"
							// fallback SID.
							uSID = VideoOS.Shared.ActiveDirectory.ActiveDirectory.GetSID(objectSID);
						}
						catch (Exception)
						{
						}
						return addUserToAdminRole(displayName, SessionId, uSID);
					}
				}
                if (user != null)
                {
                    ArrayList groups = server.getSecurityManager().GroupsForUser(user.SID);
                    ArrayList roles = RoleManager.Instance.getAllRolesForUser(user.SID, groups);
                    // A user who belongs to no role is treated as a failed login; otherwise the
                    // user is added temporarily to each of those roles.
                    if (roles.Count == 0)
                        user = null;
                    else 
                    {
                        foreach (CentralRole cr in roles)
                        {
                            cr.addUserTemp(user.SID, user.Name);
                        }
                    }
                }
                if (user != null)
                {
                    msg = "Login check for:" + user.Name + " - Successfull";
                    Log(new SimpleLogEntry(SimpleLogEntry.LogContent.UserAction, msg, DateTime.Now.ToUniversalTime(), "ServerProxy"));
                    // The session is registered without admin rights.
                    UserManager.getInstance().add(user.SID, false, SessionId, user.Name);
                    // The SERVERHIARCHY indicator makes buildStatusContent report serverHiarchy
                    // through UserManager.Indicator for this session.
                    UserManager.getInstance().get(SessionId).indicators["SERVERHIARCHY"] = "True";
                    return user.SID;
                }
                else
                {
                    msg = "Login check for:" + principal.Identity.Name + " - FAILED";
                    Log(new SimpleLogEntry(SimpleLogEntry.LogContent.UserAction, msg, DateTime.Now.ToUniversalTime(), "ServerProxy/cmd"));
                    server.securityManagerDtoRefresh();
                    return null;
                }
            }
            catch (Exception exc)
            {
                VideoOS.Central.Server.Log.Error("UserLogin", exc.Message + exc.StackTrace);
                throw exc;
            }
        }

        /// <summary>
        /// The session is registered with the admin flag before the admin role is looked up. Any
        /// exception is logged at Info level and yields null, which userLogin passes on as a failed
        /// login.
        /// </summary>
        private string addUserToAdminRole(string name, Guid SessionId, string UserSID)
        {
            try
            {
                UserManager.getInstance().add(UserSID, true, SessionId, name);
                CentralRole cr = RoleManager.Instance.getRole(CentralRole.ADMINGUID);
                cr.addUserTemp(UserSID, name);
                return UserSID;
            }
            catch (Exception exc)
            {
                VideoOS.Central.Server.Log.Info("AddUserToAdminRole", "Exception:" + exc.Message + exc.StackTrace);
                return null;
            }
        }


        public string getDisplayName(Guid SessionId)
        {
            return UserManager.getInstance().getNameForSessionId(SessionId);
        }

        /// <summary>
        /// Does nothing for an unknown session. The order matters: the session is removed before
        /// its SID's remaining sessions are counted, so the closing session is not counted.
        /// Temporary role membership is dropped only when that SID has no sessions left.
        /// </summary>
        public void userLogout(Guid SessionId)
        {
            UserInfo ui = UserManager.getInstance().get(SessionId);
            if (ui != null)
            {
                string msg = "User logged out:" + UserManager.getInstance().getNameForSessionId(SessionId);
                Log(new SimpleLogEntry(SimpleLogEntry.LogContent.UserAction, msg, DateTime.Now.ToUniversalTime(), "Command"));
                AlarmManager.Instance.userLogout(SessionId);
                Managers.MapManager.Instance.clearAllMapStatus(SessionId);
                UserManager.getInstance().remove(SessionId);
                if (UserManager.getInstance().getSessionsForSID(ui.SID).Count == 0)
                {
                    RoleManager.Instance.RemoveUserFromTemp(ui.SID);
                } 
            }
        }


        /// <summary>
        /// Looks the item up by its ID and fires an event on its parent server's image server
        /// client, with the item's Id parsed as a Guid. Every exception is swallowed, including a
        /// parse failure.
        /// </summary>
        private void ActivateOutput(ItemID itemID)
        {
            try
            {
                BaseItem bi = ItemStatus.getInstance().Item(itemID.ID);
                if (bi != null)
                {
                    IImageServerClient isc = server.getServerController().getImageServerClient(bi.ParentGuid, false);
                    if (isc != null)
                    {
                        isc.ActivateEvent(new Guid(bi.Id));
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The IP string is tried first as an item status key and then through the server
        /// controller's camera lookup. The image is requested at the current UTC time, and headers
        /// stays null when nothing is found.
        /// </summary>
        private byte[] getImageViaIP(string IP, out ArrayList headers)
        {
            headers = null;
            BaseItem bi = ItemStatus.getInstance().Item(IP);
            if (bi == null)
            {
                bi = server.getServerController().getCamera(IP);
            }
            if (bi == null)
                return null;

            IImageServerClient isc = server.getServerController().getImageServerClient(bi.ParentGuid, false);
            if (isc != null)
            {
                return isc.GetImage(bi.Id, bi.Name, DateTime.Now.ToUniversalTime().Ticks, out headers);
            }

            return null;
        }


        /// <summary>
        /// The same WAV suffix rule as saveObject picks the folder. Any failure, including
        /// ResolveFile's rejection of a name, is logged and returns null.
        /// </summary>
        private byte[] readFile(string id)
        {
            try
            {
                FileStream fs;
                if (id.ToUpper().EndsWith("WAV"))
                {
                    fs = File.OpenRead(ResolveFile("sounds", id));
                }
                else
                {
                    fs = File.OpenRead(ResolveFile("images", id));
                }
                BinaryReader br = new BinaryReader(fs);
                // Convert.ToInt32 throws OverflowException for files larger than int.MaxValue
                // bytes, and the catch below turns that into null.
                int length = Convert.ToInt32(fs.Length);
                byte[] content = br.ReadBytes(length);
                br.Close();
                fs.Close();
                return content;
            }
            catch (Exception)
            {
                VideoOS.Central.Server.Log.Error("FileRead", "File not found:" + id);
                return null;
            }
        }

        /// <summary>
        /// Both paths are normalized with Path.GetFullPath, which collapses ".." segments. A result
        /// is accepted only if it starts with the base folder, compared case-insensitively, and is
        /// longer than it. With ROOT "C:\app\" and folder "images", "a.png" gives
        /// "C:\app\images\a.png"; "..\cfg.xml" gives "C:\app\cfg.xml" and is rejected; an id that
        /// adds nothing beyond the folder is also rejected.
        /// </summary>
        private string ResolveFile(string folder, string id)
        {
            string baseDir = Path.GetFullPath(ROOT + folder + "\\");
            string full = Path.GetFullPath(baseDir + id);
            if (!full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) || full.Length == baseDir.Length)
                throw new ArgumentException("File name not within folder " + folder + ": " + id);
            return full;
        }

        /// <summary>
        /// Each section is flagged or filled only when its manager's change stamp is newer than
        /// scReq.since. Reservations, removed alarms, changed maps, map count, demo mode and max
        /// priority are sent on every poll. Any exception, including the "Server gone" check, is
        /// logged and yields null.
        /// </summary>
        private StatusContentResponse buildStatusContent(StatusContentRequest scReq, Guid SessionId)
        {
            try
            {
                StatusContentResponse statusResponse = new StatusContentResponse();
                long since = scReq.since;
                int maxPriority = 0;

                if (server == null || server.getServerController() == null)
                    throw new Exception("Server gone");

                // The server's current UTC ticks at the time this reply is built.
                statusResponse.thisUpdate = DateTime.Now.ToUniversalTime().Ticks;

                statusResponse.host = server.getServerController().lastStatusChange > since ? true : false;
                // Set either by a newer hierarchy stamp or by the session's SERVERHIARCHY
                // indicator that userLogin sets.
                statusResponse.serverHiarchy = (Managers.ServerConfigManager.Instance.serverHierarchyChanged > since) || UserManager.getInstance().Indicator(SessionId, "SERVERHIARCHY");
                statusResponse.mapHiarchy = mapManager.lastChanged > since ? true : false;

                if (scReq.activeCameraId != null)
                {
                    statusResponse.item = itemStatus.Item(scReq.activeCameraId);
                }
                if (scReq.activeHostId != null && scReq.activeHostId != "")
                {
                    statusResponse.serverSessionInfo = serverController.getServerSessionInfo(new Guid(scReq.activeHostId));
                }
                if (scReq.currMapId != null)
                {
                    // A full map draw is added only for requested maps that exist and changed
                    // after since; unknown map ids are skipped.
                    foreach (string mapId in scReq.currMapId)
                    {
                        Map map = mapManager.getMap(mapId);
                        if (map != null && map.lastChanged > since)
                        {
                            statusResponse.objectsToUpdate.Add(buildMapDraw(mapId, SessionId));
                        }
                    }
                }
                if (server.getADupdate().lastUpdate > since)
                    statusResponse.userHiarchy = true;

                long sinceAlarm = since;
                // A newer role stamp raises the role, user and map hierarchy flags together.
                if (Managers.RoleManager.Instance.lastModify > since)
                {
                    statusResponse.roleHiarchy = true;
                    statusResponse.userHiarchy = true;
                    statusResponse.mapHiarchy = true;
                }

                // When redisplayAlarms is set on the response, sinceAlarm drops to 0 so getLatest
                // fetches alarms from the start.
                if (statusResponse.redisplayAlarms)
                {
                    sinceAlarm = 0;
                }
                
                // Alarms are fetched when any of three triggers holds; the UserInfo lookup assumes
                // the session is still registered.
                if (server.getAlarmManager().lastChange > sinceAlarm    // there is alarms marked as changed 
                    || server.getAlarmManager().anySavedAlarms(SessionId)  // there is saved alarms list
                    || UserManager.getInstance().get(SessionId).lastLoadFilter > since) // if filter list has changed
                {
                    statusResponse.alarms = server.getAlarmManager().getLatest(SessionId, sinceAlarm, out maxPriority);
                    statusResponse.alarmsPending = server.getAlarmManager().getQueueLength(SessionId);
                }

                if (Managers.ConfigAlarmManager.Instance.lastChange > since)
                    statusResponse.alarmDefinitions = true;
                statusResponse.reservedAlarms = server.getAlarmManager().getReservations();
                statusResponse.removeAlarms = server.getAlarmManager().getRemovedAlarms(SessionId);
                statusResponse.changedMaps = mapManager.getChangedMaps(since, SessionId);
                statusResponse.mapCount = mapManager.getMapCount(since);
                statusResponse.destinations = Managers.DestinationManager.Instance.newDestinations > since ? true : false;
                statusResponse.plugInChanged = PlugIn.PluginManager.Instance.lastChanged > since ? true : false;
                statusResponse.timeProfileChanged = TimeProfileManager.Instance.lastModify > since ? true : false;

                statusResponse.info = new Hashtable();
                statusResponse.info.Add("DEMOMODE", serverController.DemoModeString);
                // Stays 0 unless getLatest ran above and set it.
                statusResponse.info.Add("MAXPRIORITY", maxPriority);
                // Uses >= here and in the next check, so a stamp equal to since is sent again,
                // while the other checks use a strict >.
                if (Managers.FolderManager.Instance.lastUpdate >= since)
                    statusResponse.objectsToUpdate.Add(Managers.FolderManager.Instance.ConfigFolders);
                if (Managers.PriorityDefinitionManager.Instance.priorityDefinitionChanged >= since)
                    statusResponse.objectsToUpdate.Add(Managers.PriorityDefinitionManager.Instance.getPriorityDefinition());
                if (ConfigAlarmManager.Instance.lastDisableEnableChange > since)
                    statusResponse.objectsToUpdate.Add(ConfigAlarmManager.Instance.getConfigAlarmDisabled());

                return statusResponse;
            }
            catch (Exception exc)
            {
                VideoOS.Central.Server.Log.Error("Command::buildStatusResponse", "Exception:" + exc + "\r\n" + exc.StackTrace.ToString());
                return null;
            }
        }

        /// <summary>
        /// Returns null for an unknown map or on any exception. Each visible item with a position
        /// is described in one of three ways: ids starting with "map" get MapInfo; Server items get
        /// a BaseInfo built from their session info; all other items take BaseInfo from item
        /// status. Hashtable.Add throws on a duplicate id, which makes the whole result null.
        /// </summary>
        private MapDrawResponse buildMapDraw(string mapId, Guid SessionId)
        {
            try
            {
                Map map = mapManager.getMap(mapId);
                if (map == null)
                    return null;
                MapDrawResponse mdr = new MapDrawResponse();

                mdr.mapInfo = mapManager.getMapInfo(mapId, SessionId);
                mdr.mapObjectPositions = new Hashtable();
                mdr.baseInfos = new Hashtable();
                mdr.mapInfos = new Hashtable();

                ArrayList cams = getCameraList(mapId, SessionId);
                foreach (string camId in cams)
                {
                    MapObjectPosition mop = map.getMapObjectPosition(camId);
                    if (mop != null)
                    {
                        mdr.mapObjectPositions.Add(camId, mop);

                        if (camId.StartsWith("map"))
                        {
                            MapInfo mi = mapManager.getMapInfo(camId, SessionId);
                            if (mi != null)
                            {
                                mdr.mapInfos.Add(camId, mi);
                            }
                        }
                        else if (mop.itemID.TypeOfID == ItemType.Server)
                        {
                            // Fake up a camera info from the status for the XPserver
                            Guid serverId = new Guid(camId);
                            // A server with no session info keeps its position entry but gets no
                            // BaseInfo.
                            ServerSessionInfo ssi = serverController.getServerSessionInfo(serverId);
                            if (ssi != null)
                            {
                                string status = ssi.getViewState();
                                ConfigHost ch = Managers.ServerConfigManager.Instance.getConfigHost(serverId);
                                string name = ssi.engineName;
                                if (name == "")
                                    name = ch.EngineName.Length > 0 ? ch.EngineName : ch.Address;

                                ItemID parentId = null;
                                mdr.baseInfos.Add(camId, new BaseInfo(new ItemID(ItemType.Server, camId), parentId, name, status, false, false, ssi.iconIndex));
                            }
                        }
                        else
                        {

                            mdr.baseInfos.Add(camId, itemStatus.GetBaseInfo(camId));
                        }
                    }
                }
                return mdr;
            }
            catch (Exception exc)
            {
                VideoOS.Central.Server.Log.Error("Command::buildMapResponse", "Exception:" + exc + "\r\n" + exc.StackTrace.ToString());
                return null;
            }
        }

        /// <summary>
        /// Builds a flat list of every host the session may see, each followed by its allowed
        /// cameras. A recorder points to its parent host, and each camera entry points to its host.
        /// Exceptions are logged and rethrown.
        /// </summary>
        public ArrayList buildBaseInfo(Guid SessionId)
        {
            try
            {
                ArrayList itemInfos = new ArrayList();
                ArrayList hosts = Managers.ServerConfigManager.Instance.getAllConfigHost(SessionId);
                foreach (ConfigHost ch in hosts)
                {
                    if (RoleManager.Instance.isServerAllowedBySession(SessionId, ch.GuidHost.ToString()))
                    {
                        // Only recorders get a parent; every other host type gets null.
                        ItemID parentId = ch.Type == ConfigHost.ServerType.Recorder ? new ItemID(ItemType.Server, ch.GuidParent.ToString()) : null;
                        ItemID hostId = new ItemID(ItemType.Server, ch.GuidHost.ToString());

                        // The display name is the engine name, or the address when the engine name
                        // is empty.
                        itemInfos.Add(new BaseInfo(hostId, parentId, ch.EngineName.Length > 0 ? ch.EngineName : ch.Address, "", false, true, 0, ch.Path));

                        ArrayList cameras = getCameraListForHost(ch.GuidHost, SessionId);
                        if (cameras != null)
                        {
                            foreach (string camId in cameras)
                            {
                                if (RoleManager.Instance.isCameraAllowedBySession(SessionId, camId))
                                {
                                    BaseInfo camInfo = itemStatus.GetBaseInfo(camId);
                                    if (camInfo != null)
                                    {
                                        itemInfos.Add(new BaseInfo(camInfo.itemID, hostId, camInfo.name, camInfo.statusView, camInfo.toDelete, true, camInfo.iconIndex));
                                    }
                                }
                            }
                        }

                    }
                }

                System.Diagnostics.Trace.Write("Build base info: Host count=" + hosts.Count + ", elements=" + itemInfos.Count);
                return itemInfos;
            }
            catch (Exception exc)
            {
                VideoOS.Central.Server.Log.Info("BuildItemInfo", exc.Message + exc.StackTrace);
                throw exc;
            }
        }

        /// <summary>
        /// Returns null when there is neither a device nor an alarm, when there is no alarm and the
        /// request is not live, or when the alarm id is unknown. An alarm without link sources, or
        /// a plain device request, yields a single camera slot, and the device falls back to the
        /// alarm's camera. A linked alarm yields one slot for the main device plus one per link
        /// source.
        /// </summary>
        private LiveVideoResponse buildLiveVideoResponse(LiveVideoRequest lvreq)
        {
            if (lvreq.deviceId == null && lvreq.alarmId == 0)
                return null;
            if (lvreq.alarmId == 0 && !lvreq.live)
                return null;

            long start = DateTime.Now.Ticks;
            ImageServerInfo[] list = null;
            AlarmInfo ai = null;
            int imageQuality = 100;
            int frameRate = 0;
            if (lvreq.alarmId != 0)
            {
                ai = server.getAlarmManager().getAlarmInfo(lvreq.alarmId);
            }
            if (lvreq.alarmId == 0 || ( ai != null && (ai.linkSources == null || ai.linkSources.Count == 0)) )
            {
                if (lvreq.deviceId == null && ai != null)
                    lvreq.deviceId = ai.cameraId;

                BaseItem theItem = itemStatus.Item(lvreq.deviceId);
                if (theItem != null && theItem.Type == ItemType.Camera)
                {
                    list = new ImageServerInfo[1];
                    list[0] = BuildImageServerInfo(theItem);
                }
            }
            else
            {
                if (ai == null)
                    return null;

                // Slot 0 holds the main device; slot i+1 holds link source i. A slot stays null
                // when its item is missing or is the main camera itself, and slot 0 stays null
                // when the device is not a camera.
                list = new ImageServerInfo[ai.linkSources.Count + 1];
                BaseItem mainItem = itemStatus.Item(lvreq.deviceId);
                string mainCameraId = "";
                if (mainItem != null && mainItem.Type == ItemType.Camera)
                {
                    list[0] = BuildImageServerInfo(mainItem);
                    mainCameraId = mainItem.Id;
                }
                ArrayList sourceIds = new ArrayList(ai.linkSources.Keys);
                for (int i = 0; i < sourceIds.Count; ++i)
                {
                    BaseItem camItem = itemStatus.Item((string)sourceIds[i]);
                    if (camItem != null && camItem.Id != mainCameraId)
                    {
                        list[i + 1] = BuildImageServerInfo(camItem);
                    }
                }

                DateTime fixAlarmTime = new DateTime(ai.ticks);
                fixAlarmTime = fixAlarmTime.ToLocalTime();
                start = fixAlarmTime.Ticks;
            }

            // Live playback gets start 0. For an alarm, start is the alarm ticks minus the rule's
            // pre-buffer, converted to local ticks.
            if (lvreq.live)
                start = 0;
            else if (ai != null)
            {
                long preBuffer = 0;
                ConfigAlarmDetail cad = ConfigAlarmManager.Instance.getConfigAlarmDetail(ai.alarmRule);
                if (cad != null)
                {
                    // preBuffer is in seconds. For example, 5 becomes 5 × 10,000,000 = 50,000,000
                    // ticks. Without a rule, imageQuality stays 100 and frameRate stays 0.
                    preBuffer = TimeSpan.TicksPerSecond * cad.preBuffer;
                    imageQuality = cad.imageQuality;
                    frameRate = cad.frameRate;
                }
                DateTime fixTime = new DateTime(ai.ticks - preBuffer);
                fixTime = fixTime.ToLocalTime();
                start = fixTime.Ticks;
            }

            return new LiveVideoResponse(list, lvreq.live, start, lvreq.windowId, ai, imageQuality, frameRate);
        }

        /// <summary>
        /// Returns null when the camera's parent has no image server client. WaitForConfig is
        /// called before the device mappings and camera configuration are read. cameraId is formed
        /// from the engine name and the camera name, so "Rec1" and "Door" give "Rec1.Door".
        /// </summary>
        private ImageServerInfo BuildImageServerInfo(BaseItem camera)
        {
            ImageServerInfo isr = serverController.getImageServerInfo(camera.Id);
            IImageServerClient isc = serverController.getImageServerClient(camera.ParentGuid, false);
            if (isc == null)
                return null;
            isc.WaitForConfig();
            isr.cameraId = serverController.engineNames[camera.ParentGuid] + "." + camera.Name;
            isr.cameraGuid = camera.Guid;
            isr.cameraName = camera.Name;
            BaseItem bi = itemStatus.Item(camera.Id);
            isr.properties = bi.Properties;
            // For each mapping whose second Guid is this camera, the camera configuration whose
            // guid matches the first Guid is found. An 'A' entry is stored under the microphone
            // keys and an 'L' entry under the speaker keys, and only the first matching
            // configuration is used.
            foreach (GuidPair gp in isc.DeviceMappings)
            {
                if (camera.Guid == gp.guid2)
                {
                    foreach (ImageServerCameraConfig iscc in isc.CameraConfig)
                    {
                        if (iscc.guid == gp.guid1.ToString())
                        {
                            if (isr.properties == null)
                                isr.properties = new Hashtable();
                            if (iscc.itemType == 'A')
                            {
                                isr.properties["microphone"] = iscc.guid;
                                isr.properties["microphonename"] = iscc.name;
                            }
                            else if (iscc.itemType == 'L')
                            {
                                isr.properties["speaker"] = iscc.guid;
                                isr.properties["speakername"] = iscc.name;
                            }
                            break;
                        }
                    }
                }
            }
            return isr;
        }

        public void close()
        {
            // The server field is left set, while every method that uses one of these four fields
            // throws NullReferenceException after this call.
            config = null;
            itemStatus = null;
            serverController = null;
            mapManager = null;
        }
    }
}
