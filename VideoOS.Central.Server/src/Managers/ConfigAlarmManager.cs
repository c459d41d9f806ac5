using System;
using System.Collections;
using System.Xml;

using VideoOS.Central.Shared;
using VideoOS.Central.Shared.Util;
using VideoOS.Central.Shared.Command;
using VideoOS.Central.Server.PlugIn;

namespace VideoOS.Central.Server.Managers
{
    /// <summary>
    /// The manager (singleton) is responsible for the set of alarm defintions (configuration), their persistence and informing interested parties of updates
    /// </summary>
    class ConfigAlarmManager
    {
        Hashtable _AlarmDefinitions;
		Hashtable _AlarmDefinitionEnabled;			// cached values
		int maxId = 0;
		
		internal bool shouldSave = false;
		internal long lastChange = 0;				// used to tell all, when we have a change
		internal long lastDisableEnableChange = 0;	// used to tell all, when we have a disable/enable change
		
		static ConfigAlarmManager instance;
		
		/// <summary>
		/// Constructs a new manager.
		/// </summary>
        internal ConfigAlarmManager()
        {
			_AlarmDefinitions = new Hashtable();
			_AlarmDefinitionEnabled = new Hashtable();
        }

		/// <summary>
		/// The single instance of the manager - this is a singleton implementation.
		/// </summary>
		internal static ConfigAlarmManager Instance
		{
			get { 
				if (instance == null)
					instance = new ConfigAlarmManager();
				
				return instance; 
			}
		}

		/// <summary>
		/// Create a (new) definition. If not created, then update it.
		/// </summary>
		/// <param name="cad"></param>
		/// <param name="log">Should we log the creation/update?</param>
		/// <param name="userName">The name of the user making the create/modification</param>
		internal void setCreateAlarm(ConfigAlarmDetail cad, bool log, string userName)
		{
			lock (_AlarmDefinitions.SyncRoot)
			{
				// make sure, that the max id is known
				if (cad.id < 1)	// new id - make a uniq id here...
					cad.id = maxId = ++maxId;
				else
					if (cad.id > maxId)
						maxId = cad.id;
				
				if (_AlarmDefinitions[cad.id] == null)
				{
					_AlarmDefinitions.Add(cad.id, cad);
					string entry = String.Format("Alarm definition created {0} ", cad.name);
					
					if (log)
						Log.Entry(new SimpleLogEntry(SimpleLogEntry.LogContent.Config, entry, DateTime.Now.ToUniversalTime(), "By:" + userName));
				}
				else
				{
					_AlarmDefinitions[cad.id] = cad;
					string entry = String.Format("Alarm definition updated {0} ", cad.name);
					if (log)
						Log.Entry(new SimpleLogEntry(SimpleLogEntry.LogContent.Config, entry, DateTime.Now.ToUniversalTime(), "By:" + userName));
				}
			}
			long enabled = Server.Instance.getSQLmanager().readStatus("" + cad.id, AlarmStatusType.AlarmEnable);
			if (enabled == (int)AlarmEnableStatus.Disabled)
				_AlarmDefinitionEnabled[cad.id] = false;
			else
				_AlarmDefinitionEnabled[cad.id] = true;
			
			shouldSave = true;
			lastChange = DateTime.Now.ToUniversalTime().Ticks;
			lastDisableEnableChange = DateTime.Now.ToUniversalTime().Ticks;
		}

		/// <summary>
		/// A copy of the entire list of defintions - no enabled info!
		/// </summary>
		/// <returns></returns>
        internal ArrayList getAlarmAll()
        {
        	lock (_AlarmDefinitions.SyncRoot)
			{
				ArrayList list = new ArrayList(_AlarmDefinitions.Values);
				lastDisableEnableChange = DateTime.Now.ToUniversalTime().Ticks;
				return list;
			}
        }

        /// <summary>
        /// get a specific definition - NOTE: do not manipulate the contents!
		/// </summary>
		/// <param name="id">id of the definition</param>
		/// <returns>definition, or null if unknown</returns>
        internal ConfigAlarmDetail getConfigAlarmDetail(int id)
        {
			return (ConfigAlarmDetail)_AlarmDefinitions[id];
		}
		
		/// <summary>
		/// Get a collection of all disabled id's
		/// </summary>
		/// <returns></returns>
		internal ConfigAlarmDisabled getConfigAlarmDisabled ()
		{
			Hashtable ids = new Hashtable();
			lock (_AlarmDefinitions.SyncRoot)
			{
				foreach (ConfigAlarmDetail alarm in _AlarmDefinitions.Values)
				{
					if (! GetDefinitionEnabled(alarm.id))
						ids.Add(alarm.id, "");
				}
			}
			return new ConfigAlarmDisabled(ids);
		}		


        /// <summary>
        /// Remove a configured alarm definition
        /// </summary>
        /// <param name="id"></param>
        internal void deleteAlarm(int id, string userName)
        {
            ConfigAlarmDetail cad;
            lock (_AlarmDefinitions.SyncRoot)
            {
                cad = (ConfigAlarmDetail)_AlarmDefinitions[id];
                if (cad == null)
                    return;

                string entry = String.Format("Alarm definition deleted {0} ", cad.name);
                Log.Entry(new SimpleLogEntry(SimpleLogEntry.LogContent.Config, entry, DateTime.Now.ToUniversalTime(), "By:" + userName));
                _AlarmDefinitions.Remove(id);
                _AlarmDefinitionEnabled.Remove(id);
            }

            Server.Instance.getSQLmanager().deleteStatus("" + id, AlarmStatusType.AlarmEnable);

            shouldSave = true;
            lastChange = DateTime.Now.ToUniversalTime().Ticks;
        }

        /// <summary>
        /// Enable or disable a definition, if not already matching the current value
        /// </summary>
        /// <param name="id"></param>
        /// <param name="enabled"></param>
        /// <param name="userName"></param>
        internal void SetDefinitionEnable(int id, bool enabled, string userName)
        {
            ConfigAlarmDetail cad = getConfigAlarmDetail(id);
            if (_AlarmDefinitionEnabled[id] != null && (bool)_AlarmDefinitionEnabled[id] != enabled)
            {
                Server.Instance.getSQLmanager().saveStatus("" + cad.id, AlarmStatusType.AlarmEnable, cad.name, enabled ? (int)AlarmEnableStatus.Enabled : (int)AlarmEnableStatus.Disabled);
                string entry = String.Format("Alarm definition {0} - now {1}", cad.name, enabled ? "Enabled" : "Disabled"); // NO DONT DO LOCALIZATION!
                Log.Entry(new SimpleLogEntry(SimpleLogEntry.LogContent.Config, entry, DateTime.Now.ToUniversalTime(), "By:" + userName));
                _AlarmDefinitionEnabled[id] = enabled;
				lastDisableEnableChange = DateTime.Now.ToUniversalTime().Ticks;
			}
        }

        /// <summary>
        /// Convenience method to get enabled state
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        internal bool GetDefinitionEnabled(int id)
        {
            return (bool)_AlarmDefinitionEnabled[id];
        }

        /// <summary>
        /// Check if a event match a predefined alarm filter
        /// </summary>
        /// <param name="msg">Event name</param>
        /// <param name="serverGuid">The server that the event originated from</param>
        /// <param name="cameraid">The cameraid (item id, camera or plugin) within the server that the event originated from</param>
        /// <param name="itemtype">The itemtype (camera, microphone, input, output, plugin or server) of the origin</param>
        /// <returns>An ArrayList of Configured Alarm Detail that match</returns>
        internal ArrayList checkAlarmFilter(string msg, Guid serverGuid, string cameraid, VideoOS.Central.Shared.Info.ItemType itemType)
        {
            ArrayList list = new ArrayList();
            string itemTypeClassification = VideoOS.Central.Shared.Util.Convert.ToClassification(itemType);
            if (itemTypeClassification == "" && itemType == Shared.Info.ItemType.PlugInItem)
                itemTypeClassification = PluginManager.Instance.PlugInTypeToClassification(serverGuid, cameraid);

            CheckAlarmDefinitionEnableActions(msg, serverGuid, cameraid, itemType);

            bool enabled;
            lock (_AlarmDefinitions.SyncRoot)
            {
                foreach (ConfigAlarmDetail cad in _AlarmDefinitions.Values)
                {
                    enabled = false;
                    switch (cad.enableRule)
                    {
                        case ConfigAlarmDetail.EnableRule.WhenDefinitionIsEnabled:
                            enabled = GetDefinitionEnabled(cad.id);
                            break;
                        case ConfigAlarmDetail.EnableRule.WhenDefinitionIsEnabledAndTimeProfileIsActive:
                            enabled = GetDefinitionEnabled(cad.id) && TimeProfileManager.Instance.activeNow(cad.timeProfileId);
                            break;
                        case ConfigAlarmDetail.EnableRule.Always:
                            enabled = GetDefinitionEnabled(cad.id);
                            break;
                    }
                    if (enabled && msg.StartsWith(cad.msg))
                    {
                        if (cad.sources[cameraid] != null)
                            list.Add(cad);
                        else if (cad.sources[serverGuid.ToString() + ":*"] != null && cameraid != "")
                            list.Add(cad);
                        else if (cad.sources[serverGuid.ToString()] != null && cameraid == "")
                            list.Add(cad);
                        else if (cad.sources[itemTypeClassification + ":*"] != null)
                            list.Add(cad);
                    }
                }
            }
            return list;
        }

        // If the alarmFilter catch an alarmEnable or AlarmDisable event, we enable or disable the definition.
        // This enable / disable only happens on External events for now.
        private void CheckAlarmDefinitionEnableActions(string msg, Guid serverGuid, string cameraid, VideoOS.Central.Shared.Info.ItemType itemType)
        {
            if (itemType == VideoOS.Central.Shared.Info.ItemType.ExternalEvent && msg == "External Event")
            {
                lock (_AlarmDefinitions.SyncRoot)
                {
                    foreach (ConfigAlarmDetail cad in _AlarmDefinitions.Values)
                    {
                        if (cad.alarmEnableEventId != null && cad.alarmEnableEventId.Contains(cameraid))
                            SetDefinitionEnable(cad.id, true, msg);
                        if (cad.alarmDisableEventId != null && cad.alarmDisableEventId.Contains(cameraid))
                            SetDefinitionEnable(cad.id, false, msg);
                    }
                }
            }
        }

        /// <summary>
        /// Loads the manager with configuration data (XMLnode).
        /// </summary>
        /// <param name="node"></param>
        internal void loadXML(XmlElement node)
        {
            if (node == null) return;

            foreach (XmlNode n in node)
            {
                if (n.Name.Equals("alarm"))
                {
                    int id = System.Convert.ToInt16(Config.NodeUtil.InnerText(n, "id"), 10);
                    String name = Config.NodeUtil.InnerText(n, "name");
                    String descr = Config.NodeUtil.InnerText(n, "descr");

                    String msg = Config.NodeUtil.InnerText(n, "msg");
                    int priority = Config.NodeUtil.InnerInt(n, "priority", 1);
                    String oper = Config.NodeUtil.InnerText(n, "oper");
                    Hashtable sources = Config.NodeUtil.InnerList(n["sources"], "source");
                    Hashtable source_server_migrated = new Hashtable();
                    foreach (String src in sources.Keys)
                    {
                        source_server_migrated.Add(ServerConfigManager.MigrationID(src), sources[src]);
                    }
                    Hashtable links = Config.NodeUtil.InnerList(n["links"], "link");
                    Boolean autoClose = Config.NodeUtil.InnerText(n, "autoClose").Equals("True");
                    String destination = Config.NodeUtil.InnerText(n, "destination");
                    int preBuffer = Config.NodeUtil.InnerInt(n, "prebuffer", 0);
                    String color = Config.NodeUtil.InnerText(n, "color");
                    String group = Config.NodeUtil.InnerText(n, "group");
                    int imageQuality = Config.NodeUtil.InnerInt(n, "imageQuality", 100);
                    int frameRate = Config.NodeUtil.InnerInt(n, "frameRate", 0);

                    // Default rule is WhenDefinitionIsEnabled
                    ConfigAlarmDetail.EnableRule enableRule = (ConfigAlarmDetail.EnableRule)Config.NodeUtil.InnerInt(n, "enableRule", (int)ConfigAlarmDetail.EnableRule.WhenDefinitionIsEnabled);

                    // If there is a TimeProfile, then the time profile rule applies.
                    Guid guid = Guid.Empty;
                    try
                    {
                        guid = new Guid(Config.NodeUtil.InnerText(n, "timeprofileid"));
                        if (guid != Guid.Empty)
                            enableRule = ConfigAlarmDetail.EnableRule.WhenDefinitionIsEnabledAndTimeProfileIsActive;
                    }
                    catch (Exception)
                    {
                        // do nothing.
                    }

                    System.Collections.Generic.List<string> alarmEnableEvents = Config.NodeUtil.InnerStringList(n["alarmEnableEvents"]);
                    System.Collections.Generic.List<string> alarmDisableEvents = Config.NodeUtil.InnerStringList(n["alarmDisableEvents"]);

                    Hashtable triggers = Config.NodeUtil.InnerListAttr(n["triggers"], "event", "eventid", "serverid");

                    // If it's a Camera Deleted event, then it was a TriggeredEvent, otherwise it's a AlarmEvent
                    // The Client always shows them as Triggered, so as long as we save the string Camera Deleted we will always get them as Triggered Events!
                    // 4.0a was released with two unreleased strings Started and Stopped that was changed to Enabled and Disabled before delivery.
                    if (msg == "Camera Deleted")
                        msg = "Deleted";
                    if (msg == "Stopped")
                        msg = "Disabled";
                    if (msg == "Started")
                        msg = "Enabled";
                    
                    ConfigAlarmDetail alarm = new ConfigAlarmDetail(id, name, descr, msg, source_server_migrated, links, priority, oper, autoClose, destination, preBuffer, color, group, 
                                                                    guid, triggers, alarmEnableEvents, alarmDisableEvents, enableRule, imageQuality, frameRate);
                    setCreateAlarm(alarm, false, "");
                }
            }
        }


        /// <summary>
        /// Serializes the manager's defintions
        /// </summary>
        /// <returns></returns>
        internal string getXML()
        {
            ArrayList cadlist;
            string res;
            lock (_AlarmDefinitions.SyncRoot)
            {
                res = "<alarmlist>";
                cadlist = getAlarmAll();
                foreach (ConfigAlarmDetail cad in cadlist)
                    res += cad.getXML();
                res += "</alarmlist>";
                shouldSave = false;
            }
            return res;
        }
    }
}
