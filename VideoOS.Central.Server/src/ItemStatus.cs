/*
 * Keeps one in-memory table of monitored items (cameras, inputs, outputs, events, plug-in items)
 * and drives status changes into the event log, the SQL store, alarms, plug-ins and maps. Items
 * enter through initCamera or initItem, which also restore saved snooze and alarm-disable times
 * from SQL. Status reports then pass through EventFromItem, EventFromItemChangeOnly or the
 * Update*Available* methods, and all of these funnel into checkStoreEventAndAlarm. Operator
 * commands arrive through SetItemStatusRequest. A background thread, started in the constructor,
 * ends snoozes and alarm pauses whose tick value has passed and stops only through close.
 */
using System;
using System.Collections.Generic;
using VideoOS.Central.Shared.Command;
using System.Collections;
using VideoOS.Central.Server.Managers;
using VideoOS.Central.Server.PlugIn;
using VideoOS.Central.Shared;
using VideoOS.Central.Shared.Info;
using VideoOS.Central.PlugIn;
using System.Threading;

namespace VideoOS.Central.Server
{
    /// <summary>
    /// Every shared table is guarded by locking on the instance itself through SyncRoot. The
    /// background thread takes the same lock once a second, so long work done under this lock
    /// delays expiry checks.
    /// </summary>
    class ItemStatus
    {
        private Server main;
        /// <summary>
        /// Maps the item ID string to its BaseItem. It is the single lookup table used by every
        /// method below.
        /// </summary>
        private Hashtable _items = new Hashtable();
        /// <summary>
        /// Maps item ID to the snooze-until value as a long in UTC DateTime ticks. The timeout
        /// thread removes entries once that time has passed, except entries holding -1.
        /// </summary>
        private Hashtable _snoozeItems = new Hashtable();
        /// <summary>
        /// Maps item ID to the alarm-disable-until value in UTC ticks. The value -1 is never
        /// expired by the timeout thread, the same as in _snoozeItems.
        /// </summary>
        private Hashtable _disabledItems = new Hashtable();
        /// <summary>
        /// Set by the constructor, so the most recently constructed instance is the one getInstance
        /// returns.
        /// </summary>
        private static ItemStatus instance;
        private Thread timeoutCheckThread;
        /// <summary>
        /// Polled by the timeout thread between its one-second sleeps. Setting it through close
        /// ends the loop after at most one more pass.
        /// </summary>
        private bool exit;

        /// <summary>
        /// The instance is registered before the thread starts, so getInstance already returns it
        /// while the first timeout pass runs.
        /// </summary>
        internal ItemStatus(Server main)
        {
            this.main = main;
            instance = this;

            timeoutCheckThread = new Thread(new ThreadStart(timeoutCheckThreadFunction));
            timeoutCheckThread.Name = "cleanUpThread";
            timeoutCheckThread.Start();

        }

        /// <summary>
        /// Returns null until an ItemStatus has been constructed.
        /// </summary>
        internal static ItemStatus getInstance()
        {
            return instance;
        }

        /// <summary>
        /// Returns the instance itself, so callers outside this class can lock on it to make
        /// several calls atomic with the methods here. Monitor locks are reentrant, so nested
        /// locking from those methods does not deadlock.
        /// </summary>
        internal object SyncRoot
        {            
            get 
            {            
               return this; 
            }
        }

		/// <summary>
		/// Creates or refreshes the camera stored under cameraID and applies the reported status,
		/// all under SyncRoot. The event and alarm path runs only when the reported Enabled or
		/// Disabled status differs from the camera's current Enabled flag and engineName is
		/// non-null. The map is told whenever StatusView changed, and the camera is returned.
		/// </summary>
		internal BaseItem initCamera(Guid serverGuid, string server, bool serverEventEnable, string classification, string cameraID, string name, string cameraStatus, 
                                    string parm, string link, string alarmID, DateTime dateTime, string engineName, Guid cameraGuid, int subType)
		{
            lock (SyncRoot)
            {
                // The cast assumes anything stored under a camera ID is a Camera. A different
                // BaseItem type under the same key would throw InvalidCastException.
                Camera camera = (Camera)_items[cameraID];
                if (camera != null)
                {
                    // A camera that now reports from a different server is dropped and rebuilt
                    // below. Old settings therefore do not carry over, and the configuration is
                    // marked as changed.
                    if (!camera.ParentGuid.Equals(serverGuid))
                    {
                        _items.Remove(cameraID);
                        camera = null;
                        main.getServerController().setConfigChange();
                    }
                }
                
                // A new camera keeps "xx" as its old status view. A newly created camera therefore
                // normally counts as changed for the map, and checkStoreEventAndAlarm can still
                // read its second character.
                string oldstatusview = "xx";
                if (camera == null)
                {
                    // New cameras start as available. They pick up any snooze or alarm pause saved
                    // in SQL, so a server restart does not lose them.
                    camera = new Camera(serverGuid, server, VideoOS.Central.Shared.Util.Convert.ToItemType(classification), cameraID, name, cameraGuid);
                    camera.SubType = subType;
                    camera.AvailableOnServer = true;
                    _items.Add(cameraID, camera);

                    // Snooze 
                    camera.DisableNewAlarmsUntil = main.getSQLmanager().readStatus(cameraID, AlarmStatusType.CameraDisable);
                    // A nonzero saved value is copied into _disabledItems so the timeout thread
                    // can end the pause later. The same pattern follows for the snooze time.
                    if (camera.DisableNewAlarmsUntil != 0)
                    {
                        if (_disabledItems[cameraID] == null)
                        {
                            _disabledItems.Add(cameraID, camera.DisableNewAlarmsUntil);
                        }
                        else
                        {
                            _disabledItems[cameraID] = camera.DisableNewAlarmsUntil;
                        }
                    }


                    

                    long snooze = main.getSQLmanager().readStatus(cameraID, AlarmStatusType.CameraSnooze);
                    if (snooze != 0)
                    {
                        camera.SnoozeUntil = snooze;
                        if (_snoozeItems[cameraID] == null)
                        {
                            _snoozeItems.Add(cameraID, snooze);
                        }
                        else
                        {
                            _snoozeItems[cameraID] = snooze;
                        }
                    }
                    
                    
                    // A non-null engineName marks the config for saving. Every newly created
                    // camera flags a config change either way.
                    if (engineName != null)
                    {
                        main.getConfig().setSave();
                    }
                    main.getServerController().setConfigChange();
                }
                else
                {
                    // For an existing camera, only a name change or a camera returning from
                    // unavailable triggers a config change. Status and Guid updates alone do not.
                    bool nameChanged = camera.Name != name;
                    camera.Name = name;
                    oldstatusview = camera.StatusView;
                    if (camera.Type != ItemType.CameraEvent || subType != 1)        // Not for Action Cameras
                    {
                        if (cameraGuid != Guid.Empty)
                            camera.Guid = cameraGuid;
                    }
                    camera.SubType = subType;
                    if (!camera.AvailableOnServer || nameChanged)
                    {
                        main.getServerController().setConfigChange();
                    }
                }


                // All three branches set the status. Only the mismatch branch logs and checks
                // alarms. Example: camera.Enabled is true and "Disabled" arrives, so the else
                // branch runs checkStoreEventAndAlarm. A repeated "Enabled" on an enabled camera
                // just updates status. Any other status text always takes the else branch.
                if (cameraStatus == "Enabled" && camera.Enabled)
                {
                    camera.setStatus(cameraStatus, parm, link);
                }
                else if (cameraStatus == "Disabled" && !camera.Enabled)
                {
                    camera.setStatus(cameraStatus, parm, link);
                }
                else
                {
                    camera.setStatus(cameraStatus, parm, link);
                    if (engineName != null)
                        checkStoreEventAndAlarm(serverGuid, engineName, serverEventEnable, camera, oldstatusview, cameraStatus, link, alarmID, dateTime);
                }
                string newstatusview = camera.StatusView;
                if (!newstatusview.Equals(oldstatusview))
                    MapManager.Instance.statusChanged(this, cameraID);
                return camera;
            }
		}

        /// <summary>
        /// Registers a non-camera item, or merges a fresh report into the stored one. The existence
        /// check runs outside the lock; the Add and the restore of the item's SQL snooze and pause
        /// times into the timeout tables are locked. The new item then gets an "Enabled" event.
        /// </summary>
        internal void initItem(BaseItem item)
        {
            long snooze;
            if (_items[item.Id] == null)
            {
                lock (SyncRoot)
                {
                    _items.Add(item.Id, item);

                    // Snooze 
                    item.DisableNewAlarmsUntil = main.getSQLmanager().readStatus(item.Id, AlarmStatusType.CameraDisable);
                    if (item.DisableNewAlarmsUntil != 0)
                    {
                        if (_disabledItems[item.Id] == null)
                        {
                            _disabledItems.Add(item.Id, item.DisableNewAlarmsUntil);
                        }
                        else
                        {
                            _disabledItems[item.Id] = item.DisableNewAlarmsUntil;
                        }
                    }

                    snooze = main.getSQLmanager().readStatus(item.Id, AlarmStatusType.CameraSnooze);
                    if (snooze != 0)
                    {
                        item.SnoozeUntil = snooze;
                        if (_snoozeItems[item.Id] == null)
                        {
                            _snoozeItems.Add(item.Id, snooze);
                        }
                        else
                        {
                            _snoozeItems[item.Id] = snooze;
                        }
                    }
                }

                // Without a known config host, events are attributed to an empty engine name, and
                // logging falls back to EventLogManager.DefaultLogging.
                string engineName = "";
                bool eventEnable = EventLogManager.DefaultLogging;
                ConfigHost host = ServerConfigManager.Instance.getConfigHost(item.ParentGuid);
                if (host != null)
                {
                    engineName = host.EngineName;
                    eventEnable = host.EventEnable;
                }
                EventFromItem(item, "Enabled", null, item.ParentGuid, engineName, eventEnable, DateTime.Now.ToUniversalTime());

                
                main.getServerController().setConfigChange();
                main.getServerController().setConfigChange();
            } else
            {
                // The stored object is kept and updated in place, so references held elsewhere
                // stay valid. The incoming item is used only for its values.
                BaseItem oldItem = (BaseItem)_items[item.Id];
                oldItem.SubType = item.SubType;     // Various sub types

                // The update runs on any visible change, while the stored item is flagged Unknown,
                // or while it is snoozed with -1. That value is logged elsewhere as snoozed until
                // next time operational.
                if (oldItem.Name != item.Name || oldItem.AvailableOnServer != item.AvailableOnServer 
                    || oldItem.Enabled != item.Enabled || oldItem.Operativ != item.Operativ || oldItem.Unknown 
                    || oldItem.SnoozeUntil == -1)
                {
                    bool oldEnabled = oldItem.Enabled;
                    bool configChanged = oldItem.Name != item.Name || !oldItem.AvailableOnServer.Equals(item.AvailableOnServer );
                    oldItem.Name = item.Name;
                    oldItem.Enabled = item.Enabled;
                    oldItem.Operativ = item.Operativ;
                    oldItem.Unknown = false;

                    // oldEnabled is read before Enabled is overwritten, so an item that was
                    // disabled and is now reported again gets a fresh "Enabled" event and a status
                    // change. An unavailable item, or one snoozed with -1, gets the same.
                    if (!oldItem.AvailableOnServer || !oldEnabled || oldItem.SnoozeUntil == -1)
                    {
                        oldItem.AvailableOnServer = true;
                        string engineName = "";
                        bool eventEnable = EventLogManager.DefaultLogging;
                        ConfigHost host = ServerConfigManager.Instance.getConfigHost(item.ParentGuid);
                        if (host != null)
                        {
                            engineName = host.EngineName;
                            eventEnable = host.EventEnable;
                        }
                        EventFromItem(item, "Enabled", null, item.ParentGuid, engineName, eventEnable, DateTime.Now.ToUniversalTime());
                        configChanged = true;
                        main.getServerController().setStatusChange();
                    }
                    if (configChanged)
                        main.getServerController().setConfigChange();
                    MapManager.Instance.statusChanged(this, item.Id);
                }
            }
        }

        /// <summary>
        /// Only update Item, no actions
        /// </summary>
        /// <param name="item"></param>
        /// <param name="status"></param>
        /// <param name="parm"></param>
        /// <param name="serverGuid"></param>
        /// <param name="serverName"></param>
        /// <param name="serverEventEnable"></param>
        /// <param name="dateTime"></param>
        internal void EventFromItemChangeOnly(BaseItem item, string status, string parm, Guid serverGuid, string serverName, bool serverEventEnable, DateTime dateTime)
        {
            // Applies the status, then runs logging, alarms and the map update only when
            // StatusView actually changed. Repeated identical reports therefore cost nothing. parm
            // is passed on as the link and the item ID as the alarm ID.
            string oldstatusview = item.StatusView;
            item.setStatus(status, parm, null);
            string newstatusview = item.StatusView;
            if (!newstatusview.Equals(oldstatusview))
            {
                checkStoreEventAndAlarm(serverGuid, serverName, serverEventEnable, item, oldstatusview, status, parm, item.Id, dateTime);
                MapManager.Instance.statusChanged(this, item.Id);
            }
        }

        /// <summary>
        /// Unlike EventFromItemChangeOnly, this always runs checkStoreEventAndAlarm, even when the
        /// status view is unchanged. Each call can therefore store an event and raise alarms again.
        /// </summary>
        internal void EventFromItem(BaseItem item, string status, string parm, Guid serverGuid, string serverName, bool serverEventEnable, DateTime dateTime)
        {
            string oldstatusview = item.StatusView;
            item.setStatus(status, parm, null);

            checkStoreEventAndAlarm(serverGuid, serverName, serverEventEnable, item, oldstatusview, status, parm, item.Id, dateTime);

            // Motion start and end are excluded from the map notification.
            if (!status.Equals("Motion Detected") && !status.Equals("Motion End"))
                MapManager.Instance.statusChanged(this, item.Id);
        }

        /// <summary>
        /// Handles one status report in a fixed order: the text event log, the SQL event store,
        /// closing of open alarms, new alarms, then the plug-in notification. The plug-in
        /// notification runs on every call regardless of filters. oldStat must hold at least two
        /// characters whenever a configured alarm fires, or indexing it throws.
        /// </summary>
        internal void checkStoreEventAndAlarm(Guid serverGuid, string serverName, bool serverEventEnable, BaseItem item, string oldStat, string cameraStatus, string link, string alarmID,
                    DateTime dateTime)
        {
            if (serverEventEnable)
            {
                EventLogManager.Instance.WriteLine(dateTime, serverName, item.Name, cameraStatus);
            }

#region Eventfilter            
            // Events reach SQL only when the event filter accepts this status and server logging
            // is enabled. The text log above depends on logging alone.
            if (ConfigFilterManager.Instance.checkEventFilter(cameraStatus))
            {
                if (serverEventEnable)
                    main.getSQLmanager().storeEvent(serverGuid, serverName, item.Id, item.Type, alarmID, cameraStatus, 3, dateTime.Ticks, link);
            }
#endregion

            // When the filter returns a non-empty opening message for this status, the alarm
            // manager is asked to treat the report as its closing message. Null or empty means the
            // status closes nothing.
            string openTrigger = ConfigFilterManager.Instance.findOpeningMsg(cameraStatus);
            if (openTrigger != null && openTrigger.Length > 0)
            {
                main.getAlarmManager().checkClosingMsg(item.Id, item.ParentGuid, openTrigger, cameraStatus, dateTime.Ticks);
            }

#region alarmfilter
            // Each configured alarm matching this status, server, item and type is stored and
            // acted on separately. Null entries in the list are skipped. A pause until next time
            // operational (-1) ends with the first report that finds the item operational.
            if (item.DisableNewAlarmsUntil == -1 && item.Enabled && item.Operativ && !item.Unknown)
                item.DisableNewAlarmsUntil = 0;
            ArrayList alarms = ConfigAlarmManager.Instance.checkAlarmFilter(cameraStatus, serverGuid, item.Id, item.Type);
            foreach (ConfigAlarmDetail alarm in alarms)
            {
                if (alarm != null)
                {
                    // Alarms are raised only when the disable-until value lies before the event
                    // time and is not -1, so 0 always lets them through. Once one alarm passes, the
                    // field is reset to 0, ending the pause for the remaining alarms and later reports.
                    if (item.DisableNewAlarmsUntil != -1 && item.DisableNewAlarmsUntil < dateTime.Ticks)
                    {
                        item.DisableNewAlarmsUntil = 0;
                        string extraInfo = "";
                        
                        main.getSQLmanager().storeAlarm(serverGuid, serverName, item.Id, item.Name, item.Type, cameraStatus, alarm.name,
                            alarm.priority, dateTime.Ticks, link, alarm.name + "\r\n" + alarm.descr + extraInfo, alarm.operators, alarm.linkSources, alarm.id);
                        // Management state is rechecked unless the second character of the old
                        // status view is 'E'. The "xx" used for new cameras always takes the
                        // recheck.
                        if (oldStat[1] != 'E')
                        {
                            main.getAlarmManager().reCheckManagementState(item.Id);
                        }
                        main.getAlarmManager().PerformAlarmAction(alarm, item.Id);
                    }
                }
            }
#endregion

            PluginManager.Instance.GeneralEventNotification(serverGuid, serverName, item.Id, item.Name, cameraStatus, dateTime);

        }



        /// <summary>
        /// Set all sub items to a state
        /// </summary>
        /// <param name="parentGuid">Parent guid</param>
        /// <param name="server">server name</param>
        /// <param name="serverEventEnable">log enabled</param>
        /// <param name="cameraStatus">New status</param>
        /// <param name="alarmID">SetUnknown "Unknown"</param>
        internal void SetStateOnAllItems(Guid parentGuid, string server, bool serverEventEnable, string cameraStatus, string alarmID)
        {

            // Marks all items of one parent as Unknown when alarmID is "Unknown". Any other
            // alarmID changes no item here, so nothing is logged. The ID list comes from
            // GetAllItemsForParent with no role filtering, and the nested lock is allowed because
            // Monitor is reentrant.
            lock (SyncRoot)
            {

                ArrayList itemslist = GetAllItemsForParent(parentGuid, Guid.Empty, null);
                DateTime time = DateTime.Now.ToUniversalTime();
                foreach (string id in itemslist)
                {
                    BaseItem item = (BaseItem)_items[id];
                    if (item != null)
                    {
                        string oldstatusview = item.StatusView;
                        if (alarmID == "Unknown")
                        {
                            item.Unknown = true;
                        }
                        string newstatusview = item.StatusView;
                        if (!newstatusview.Equals(oldstatusview))
                        {
                            // The arguments are passed on shifted: alarmID becomes both the
                            // reported status and the alarm ID, while cameraStatus travels as the
                            // link. A null alarmID suppresses both the map update and the event.
                            if (alarmID != null)
                            {
                                MapManager.Instance.statusChanged(this, id);
                                
                                checkStoreEventAndAlarm(parentGuid, server, serverEventEnable, item, oldstatusview, alarmID, cameraStatus, alarmID, time);

                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Applies one operator command to the item named in the request. Unknown items are
        /// ignored. Each command is tested with its own if, so an unrecognised command does
        /// nothing. Snooze and pause changes update the item, the timeout table, the map and SQL,
        /// so the state survives a restart.
        /// </summary>
        internal void SetItemStatusRequest(ItemStatusRequest csr, Guid SessionId)
        {
            BaseItem item = Item(csr.itemID.ID);
            if (item == null)
                return;

            string username = UserManager.getInstance().getNameForSessionId(SessionId);
            if (csr.command.Equals("SNOOZE"))
            {
                
                if (csr.snoozeUntil > 0)
                {
                    // The tick value is treated as UTC when converted to local time, which is only
                    // used for the log text. Zero or negative values are logged as lasting until
                    // next time operational.
                    DateTime time = new DateTime(csr.snoozeUntil);
                    time = time.ToLocalTime();
                    Log.Info("By:" + username, "Item " + item.Name + " Snooze until " + time.ToString("yyyy-MM-dd") + " " + time.ToLongTimeString() + " (Local time)");
                    
                }
                else
                {
                    Log.Info("By:" + username, "Item " + item.Name + " Snooze until next time operational");
                }
                // The raw value is stored as is, including 0 or -1. -1 is never expired by the
                // timeout thread, while 0 is expired on its next pass because it lies in the past.
                item.SnoozeUntil = csr.snoozeUntil;

                lock (SyncRoot)
                {
                    if (_snoozeItems[csr.itemID.ID] != null)
                    {
                        _snoozeItems[csr.itemID.ID] = csr.snoozeUntil;
                    }
                    else
                    {
                        _snoozeItems.Add(csr.itemID.ID, csr.snoozeUntil);
                    }
                }

                MapManager.Instance.statusChanged(this, csr.itemID.ID);

                main.getSQLmanager().saveStatus(csr.itemID.ID, AlarmStatusType.CameraSnooze, item.Name, csr.snoozeUntil);

            }

            

            // Ending a snooze clears the item, the timeout entry and the SQL record together, so a
            // restart does not bring the snooze back.
            if (csr.command.Equals("SNOOZEEND"))
            {
                item.SnoozeUntil = 0;
                Log.Info("By:" + username, "Item " + item.Name + " Snooze end");

                lock (SyncRoot)
                {
                    if (_snoozeItems[csr.itemID.ID] != null)
                    {
                        _snoozeItems.Remove(csr.itemID.ID);
                    }
                }

                MapManager.Instance.statusChanged(this, csr.itemID.ID);

                main.getSQLmanager().deleteStatus(csr.itemID.ID, AlarmStatusType.CameraSnooze);
            }





            // Same flow as SNOOZE, but it sets DisableNewAlarmsUntil, which
            // checkStoreEventAndAlarm compares against each event time before raising alarms.
            if (csr.command.Equals("DISABLEALARMS"))
            {
                if (csr.snoozeUntil > 0)
                {
                    DateTime time = new DateTime(csr.snoozeUntil);
                    time = time.ToLocalTime();
                    Log.Info("By:" + username, "Item " + item.Name + " Disable alarms until " + time.ToString("yyyy-MM-dd") + " " + time.ToLongTimeString() + " (Local time)");
                }
                else
                {
                    Log.Info("By:" + username, "Item " + item.Name + " Enable alarms next time operational");
                }
                item.DisableNewAlarmsUntil = csr.snoozeUntil;

                MapManager.Instance.statusChanged(this, csr.itemID.ID);

                main.getSQLmanager().saveStatus(csr.itemID.ID, AlarmStatusType.CameraDisable, item.Name, csr.snoozeUntil);
                lock (SyncRoot)
                {
                    if (_disabledItems[csr.itemID.ID] != null)
                    {
                        _disabledItems[csr.itemID.ID] = csr.snoozeUntil;
                    }
                    else
                    {
                        _disabledItems.Add(csr.itemID.ID, csr.snoozeUntil);
                    }
                }
            }

            if (csr.command.Equals("DISABLEALARMSEND"))
            {
                item.DisableNewAlarmsUntil = 0;
                Log.Info("By:" + username, "Item " + item.Name + " Enable alarms");

                MapManager.Instance.statusChanged(this, csr.itemID.ID);

                main.getSQLmanager().deleteStatus(csr.itemID.ID, AlarmStatusType.CameraDisable);

                lock (SyncRoot)
                {
                    if (_disabledItems[csr.itemID.ID] != null)
                    {
                        _disabledItems.Remove(csr.itemID.ID);
                    }
                }


            }

            // ENABLE and DISABLE apply only when the request's ID type is PlugInItem. The cast
            // then assumes the stored item is a PlugInItem as well.
            if (csr.command.Equals("ENABLE") && csr.itemID.TypeOfID == ItemType.PlugInItem)
            {
                PluginManager.Instance.UserCommandEnable((PlugInItem)item);
                item.Enabled = true;
                MapManager.Instance.statusChanged(this, csr.itemID.ID);

                Log.Info("By:" + username, "Item " + item.Name + " Enable ");

            }

            if (csr.command.Equals("DISABLE") && csr.itemID.TypeOfID == ItemType.PlugInItem)
            {
                PluginManager.Instance.UserCommandDisable((PlugInItem)item);
                item.Enabled = false;
                MapManager.Instance.statusChanged(this, csr.itemID.ID);

                Log.Info("By:" + username, "Item " + item.Name + " Disable ");

            }

            if (csr.command.Equals("ACTIVATEEVENT"))
            {
                // Without an image server client for the item's parent, the command is silently
                // dropped and nothing is logged.
                IImageServerClient iClient = Server.Instance.getServerController().getImageServerClient(item.ParentGuid, false);

                if (iClient != null)
                {
                    Log.Info("By:" + username, "Active Event:" + item.Name);
                    iClient.ActivateEvent(item.Guid);
                }
            }
            // Expects the form AUX, then one digit, then a state. Example: "AUX2OFF" gives aux
            // number 2 and Off, while "AUX1ON" gives 1 and On. Any other state text leaves the
            // default On.
            if (csr.command.StartsWith("AUX"))
            {
                IImageServerClient iClient = Server.Instance.getServerController().getImageServerClient(item.ParentGuid, false);
                if (iClient != null)
                {
                    // A non-digit fourth character, or a command shorter than four characters,
                    // throws here. It is only logged as not working.
                    try
                    {
                        int auxnumber = Convert.ToInt32(csr.command.Substring(3, 1));
                        OnOffState auxstate = OnOffState.On;
                        switch (csr.command.Substring(4).ToUpper())
                        {
                            case "ON": auxstate = OnOffState.On; break;
                            case "OFF": auxstate = OnOffState.Off; break;
                        }
                        iClient.ActivatePTZauxEvent(item.Guid, auxnumber, auxstate);
                        Log.Info("By:" + username, "Active AUXEvent:" + csr.command + " for " + item.Name);
                    }
                    catch (Exception ex)
                    {
                        Log.Info("By:" + username, "Active AUXEvent:" + csr.command + " for " + item.Name + " - DID NOT function:" + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the IDs, not the items, of everything whose parent is parentGuid. Items with an
        /// empty parent Guid are never returned, even when parentGuid is empty. A null roleManager
        /// skips the per-session permission check.
        /// </summary>
        internal ArrayList GetAllItemsForParent(Guid parentGuid, Guid SessionId, RoleManager roleManager)
        {
            ArrayList result = new ArrayList();
            lock (SyncRoot)
            {
                ICollection c = _items.Keys;

                foreach (string id in c)
                {
                    BaseItem item = (BaseItem)_items[id];
                    if (item != null)
                    {
                        Guid cameraServer = item.ParentGuid;
                        if (cameraServer != Guid.Empty)
                        {
                            if (cameraServer.Equals(parentGuid))
                            {
                                if (roleManager == null || roleManager.isCameraAllowedBySession(SessionId, id))
                                    result.Add(id);
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Asks the alarm manager to recheck management state for every stored item while holding
        /// the lock.
        /// </summary>
        internal void AfterLoad()
        {

            lock (SyncRoot)
            {

                ICollection c = _items.Keys;
                foreach (string id in c)
                {
                    BaseItem item = (BaseItem)_items[id];
                    if (item != null )
                    {
                        Server.Instance.getAlarmManager().reCheckManagementState(id);
                    }
                }
            }
        }


        /// <summary>
        /// The keys are copied first because removing from a Hashtable while enumerating its Keys
        /// throws. Each matching item is removed from all maps and the table, and all its SQL
        /// status rows are deleted. Entries left in the snooze and pause tables are handled by the
        /// timeout thread, which checks for a missing item.
        /// </summary>
        internal void DeleteAllItemsForParent(Guid parentGuid, string userName)
        {
            lock (SyncRoot)
            {

                ArrayList list = new ArrayList(_items.Keys);

                foreach (string id in list)
                {
                    BaseItem item = (BaseItem)_items[id];
                    if (item != null)
                    {
                        Guid cameraServer = item.ParentGuid;
                        if (cameraServer != Guid.Empty)
                        {
                            if (cameraServer.Equals(parentGuid))
                            {

                                MapManager.Instance.DeleteItemOnAllMaps(id, this, userName);

                                _items.Remove(id);
                                main.getSQLmanager().deleteStatus(id);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same removal as DeleteAllItemsForParent, for a single ID. An unknown ID does nothing.
        /// </summary>
        internal void DeleteItem(string id, string userName)
        {
            lock (SyncRoot)
            {

                BaseItem item = (BaseItem)_items[id];
                if (item != null)
                {
                    MapManager.Instance.DeleteItemOnAllMaps(id, this, userName);

                    _items.Remove(id);
                    main.getSQLmanager().deleteStatus(id);
                }
            }
        }

        /// <summary>
        /// Reconciles one server's item list for all items but outputs. Listed IDs become
        /// available. An unlisted item is marked unavailable only while it is still available or
        /// enabled. Example: an enabled item missing from the list gets a "Disabled" event and
        /// alarm check. An already unavailable but enabled item repeats the event on each call.
        /// </summary>
        internal void UpdateItemAvailableList(Guid parentGuid, ArrayList itemIds)
        {
            lock (SyncRoot)
            {

                ArrayList list = new ArrayList(_items.Keys);
                DateTime time = DateTime.Now.ToUniversalTime();
                ConfigHost host = ServerConfigManager.Instance.getConfigHost(parentGuid);
                foreach (string id in list)
                {
                    BaseItem item = (BaseItem)_items[id];
                    if (item != null)
                    {
                        if (item.Type != ItemType.Output)      // Not for outputs
                        {
                            Guid cameraServer = item.ParentGuid;
                            if (cameraServer != Guid.Empty)
                            {
                                if (cameraServer.Equals(parentGuid))
                                {
                                    if (itemIds.Contains(id))
                                    {
                                        item.AvailableOnServer = true;
                                    }
                                    else if (item.AvailableOnServer || item.Enabled)
                                    {
                                        string oldstatusview = item.StatusView;
                                        item.AvailableOnServer = false;
                                        main.getServerController().setStatusChange();
                                        main.getServerController().setConfigChange();
                                        // Only enabled items report "Disabled" through the event
                                        // path. Disabled ones are just marked unavailable and
                                        // redrawn.
                                        if (item.Enabled)
                                        {
                                            checkStoreEventAndAlarm(parentGuid, host.EngineName, host.EventEnable, item, oldstatusview, "Disabled", null, "Disabled", time);
                                        }
                                        MapManager.Instance.statusChanged(this, id);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same reconciliation restricted to outputs. A listed output is forced available,
        /// operative, enabled and known, and it signals a status change and map update on every
        /// call. An unlisted output produces the "Disabled" event only once, while it is still
        /// available.
        /// </summary>
        internal void UpdateItemAvailableOutputList(Guid parentGuid, ArrayList itemIds)
        {
            lock (SyncRoot)
            {

                ArrayList list = new ArrayList(_items.Keys);
                DateTime time = DateTime.Now.ToUniversalTime();
                ConfigHost host = ServerConfigManager.Instance.getConfigHost(parentGuid);
                foreach (string id in list)
                {
                    BaseItem item = (BaseItem)_items[id];
                    if (item != null)
                    {
                        if (item.Type == ItemType.Output)
                        {
                            Guid cameraServer = item.ParentGuid;
                            if (cameraServer != Guid.Empty)
                            {
                                if (cameraServer.Equals(parentGuid))
                                {
                                    if (itemIds.Contains(id))
                                    {
                                        item.AvailableOnServer = true;
                                        item.Operativ = true;
                                        item.Enabled = true;
                                        item.Unknown = false;
                                        main.getServerController().setStatusChange();
                                        MapManager.Instance.statusChanged(this, id);
                                    }
                                    else if (item.AvailableOnServer)
                                    {
                                        string oldstatusview = item.StatusView;
                                        item.AvailableOnServer = false;
                                        main.getServerController().setStatusChange();
                                        main.getServerController().setConfigChange();
                                        checkStoreEventAndAlarm(parentGuid, host.EngineName, host.EventEnable, item, oldstatusview, "Disabled", null, "Disabled", time);
                                        MapManager.Instance.statusChanged(this, id);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same as UpdateItemAvailableOutputList for camera events of sub type 1, but without any
        /// map notification in either branch.
        /// </summary>
        internal void UpdateItemAvailableEventList(Guid parentGuid, ArrayList itemIds)
        {
            lock (SyncRoot)
            {

                ArrayList list = new ArrayList(_items.Keys);
                DateTime time = DateTime.Now.ToUniversalTime();
                ConfigHost host = ServerConfigManager.Instance.getConfigHost(parentGuid);
                foreach (string id in list)
                {
                    BaseItem item = (BaseItem)_items[id];
                    if (item != null)
                    {
                        if (item.Type == ItemType.CameraEvent && item.SubType == 1)
                        {
                            Guid cameraServer = item.ParentGuid;
                            if (cameraServer != Guid.Empty)
                            {
                                if (cameraServer.Equals(parentGuid))
                                {
                                    if (itemIds.Contains(id))
                                    {
                                        item.AvailableOnServer = true;
                                        item.Operativ = true;
                                        item.Enabled = true;
                                        item.Unknown = false;
                                        main.getServerController().setStatusChange();
                                    }
                                    else if (item.AvailableOnServer)
                                    {
                                        string oldstatusview = item.StatusView;
                                        item.AvailableOnServer = false;
                                        main.getServerController().setStatusChange();
                                        main.getServerController().setConfigChange();
                                        checkStoreEventAndAlarm(parentGuid, host.EngineName, host.EventEnable, item, oldstatusview, "Disabled", null, "Disabled", time);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the client view of an item, with its parent given as a Folder ID. The inverted
        /// AvailableOnServer flag is passed after the status view. Returns null for unknown IDs.
        /// </summary>
        internal BaseInfo GetBaseInfo(string Id)
        {
            BaseItem item = (BaseItem)_items[Id];
            if (item == null)
                return null;

            return new BaseInfo(new ItemID(item.Type, Id, item.SubType, item.Guid), new ItemID(ItemType.Folder, item.ParentGuid.ToString()), item.Name, item.StatusView, 
                    !item.AvailableOnServer, false, item.IconIndex);
        }


        /// <summary>
        /// Retrieves an item via the OUR item ID, or its Guid
        /// </summary>
        /// <param name="id">OUR item ID, or its Guid</param>
        /// <returns></returns>
        internal BaseItem Item(string id)
        {
            // Tries three lookups in order: the ID as a key, the ID parsed as a Guid and
            // reformatted, then a scan comparing each item's Guid. Example: an upper-case Guid
            // string misses the first lookup but can hit the second, because Guid.ToString yields
            // the lower-case dashed form.
            if (id == null || id == "") return null;

            // First try the easy way.
            BaseItem result = (BaseItem)_items[id];
            if (result != null)
                return result;

            if (id.Contains("-"))       // An attempt to compare two Guids is not the fastest thing to do
            {
                // Note: we may be having a guid derived from a camera on a federated Recording Server
                try
                {
                    Guid idGuid = new Guid(id);
                    // Look for exact match
                    result = (BaseItem)_items[idGuid.ToString()];
                    if (result != null)
                        return result;

                    // The full scan runs only if the lock can be taken at once. While another
                    // thread holds it, the method returns null rather than waiting.
                    if (Monitor.TryEnter(SyncRoot)) // only search when the lock is free
                    {
                        try
                        {
                            foreach (BaseItem item in _items.Values)
                            {
                                if (item.Guid == idGuid)                // Only Camer, Out and input, Others has empty Guids
                                {
                                    return item;
                                }
                            }
                        }
                        finally
                        {
                            Monitor.Exit(SyncRoot);
                        }
                    }
                }
                catch (Exception)
                {}
            }

            return null;
        }

        /// <summary>
        /// Linear scan returning the first item of that server with an exactly equal,
        /// case-sensitive name, or null.
        /// </summary>
        internal BaseItem GetItemFromName(Guid serverId, string itemName)
        {
            lock (SyncRoot)
            {
                foreach (BaseItem item in _items.Values)
                {
                    if (item.ParentGuid == serverId && item.Name == itemName)
                        return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Blocks until the timeout thread finishes, which can take up to one second of sleep plus
        /// one locked pass.
        /// </summary>
        internal void close()
        {
            if (timeoutCheckThread != null && timeoutCheckThread.IsAlive)
            {
                exit = true;
                timeoutCheckThread.Join();
            }
        }

        /// <summary>
        /// Each second, removes at most one expired snooze and one expired pause, then logs,
        /// updates the map and deletes the SQL row. Only the timeout tables are cleared here. The
        /// item's SnoozeUntil and DisableNewAlarmsUntil fields are left unchanged.
        /// </summary>
        private void timeoutCheckThreadFunction()
        {
            try
            {
                while (!exit)
                {
                    // Every 1 second should not use many resources
                    Thread.Sleep(1000);

                    lock (SyncRoot)
                    {
                        if (_snoozeItems.Count != 0)
                        {
                            DateTime now = DateTime.Now.ToUniversalTime();
                            foreach (string id in _snoozeItems.Keys)
                            {
                                long snooze = (long)_snoozeItems[id];
                                // Values are UTC ticks, so they are compared with the current UTC
                                // time. -1 is never expired.
                                if (snooze != -1 && snooze < now.Ticks)
                                {
                                    _snoozeItems.Remove(id);
                                    BaseItem item = (BaseItem)_items[id];
                                    if (item != null)
                                    {
                                        Log.Info("System", "Item " + item.Name + " Snooze ended.");
                                    }
                                    MapManager.Instance.statusChanged(this, id);
                                    main.getSQLmanager().deleteStatus(id, AlarmStatusType.CameraSnooze);
                                    // Leaving the loop right after Remove avoids enumerating a
                                    // modified Hashtable, which would throw. The cost is that
                                    // several expired snoozes end one per second.
                                    break;
                                }
                            }
                        }
                        if (_disabledItems.Count != 0)
                        {
                            DateTime now = DateTime.Now.ToUniversalTime();
                            foreach (string id in _disabledItems.Keys)
                            {
                                long snooze = (long)_disabledItems[id];
                                if (snooze != -1 && snooze < now.Ticks)
                                {
                                    _disabledItems.Remove(id);
                                    BaseItem item = (BaseItem)_items[id];
                                    if (item != null)
                                    {
                                        Log.Info("System", "Item " + item.Name + " Disabled ended.");
                                    }
                                    MapManager.Instance.statusChanged(this, id);
                                    main.getSQLmanager().deleteStatus(id, AlarmStatusType.CameraDisable);
                                    // Same one-per-pass limit for expired pauses.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (ThreadAbortException)
            {
                // Fire and forget
            }
            catch (Exception ex)
            {
                // Any other exception ends the loop for good. Snoozes and pauses then no longer
                // expire until the service restarts.
                Log.Error("ItemStatus", "Exception in cleanUp:" + ex);
            }
        }
    }
}
