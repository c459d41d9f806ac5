/*
 * Loads server plug-ins from the "plugin" folder beside the executable when the shared instance is
 * built. It calls Init on each with a common events object and indexes them by their guid. Their
 * item type definitions are checked and kept in a type table. Items form a two-level tree:
 * top-level items keyed by guid, each holding its children in Children. Most operations go from
 * item to PlugInType to type definition to PlugInGuid to the owning plug-in. Connection settings
 * travel to and from XML per plug-in, and the change ticks and shouldSave flag record edits for
 * callers.
 */
using System.Collections;
using System;
using System.Xml;
using System.Windows.Forms;
using System.IO;

using VideoOS.Central.Shared;
using VideoOS.Central.Shared.Command;
using VideoOS.Central.Util;
using VideoOS.Central.Server.Managers;
using VideoOS.Central.PlugIn;
using VideoOS.Central.PluginLoad;

namespace VideoOS.Central.Server.PlugIn
{
    class PluginManager
    {        
        /// <summary>
        /// Handed to every plug-in in Init. It wraps this manager so that plug-in callbacks reach
        /// it.
        /// </summary>
        private PlugInEvents _plugInEvents;
        /// <summary>
        /// Keyed by each plug-in's guid(). A duplicate guid makes Add throw, which ends the loop in
        /// LoadPlugins and skips BuildPlugInTypes.
        /// </summary>
        private Hashtable _plugInServers = new Hashtable();
        /// <summary>
        /// Holds only top-level items keyed by guid. Children sit in each item's Children table,
        /// and lookups go at most one level down.
        /// </summary>
        private Hashtable _items = new Hashtable();
        /// <summary>
        /// Maps a type guid to its definition, holding only types that passed the icon checks in
        /// BuildPlugInTypes.
        /// </summary>
        private Hashtable _plugInTypes = new Hashtable();

        /// <summary>
        /// Set by NewConfigEvent and cleared by getXML.
        /// </summary>
        public bool shouldSave = false;
        /// <summary>
        /// UTC ticks of the latest change to items, icons or configuration.
        /// </summary>
        public long lastChanged;
        /// <summary>
        /// UTC ticks of the latest add or delete in the item tree; renames and icon changes do not
        /// touch it.
        /// </summary>
        internal long lastHiarchyChange;

        // singleton holder
        internal static readonly PluginManager Instance = new PluginManager();

        public PluginManager()
        {
            _plugInEvents = new PlugInEvents(this);
            // Scans the folder for *.dll files that provide IPlugInServer. Load problems are
            // collected in LastMessages and logged below rather than thrown.
            PluginLoadManager.LoadFromFolder(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugin"), "*.dll", typeof(IPlugInServer), false, false, true);
            foreach (string error in PluginLoadManager.LastMessages)
            {
                Log.Error("LoadPlugin", error);
            }
            // Load all plugins in order...
            LoadPlugins();
        }

        private void LoadPlugins()
        {
            try
            {
                PluginCollection servers = PluginLoadManager.GetPluginsOfType(typeof(IPlugInServer), false);
                foreach (IPlugInServer server in servers)
                {
                    // Init runs before the plug-in is registered, so a plug-in whose Init throws
                    // is never added, and loading of the remaining plug-ins stops.
                    server.Init(_plugInEvents);
                    _plugInServers.Add(server.guid(), server);
                }

                // Types are built only after every plug-in is registered, because BuildPlugInTypes
                // reads them all from _plugInServers.
                BuildPlugInTypes();
            }
            catch (Exception e)
            {
                Log.Error("LoadPlugin", "Exception:" + e.Message + e.StackTrace);
            }
        }
        /// <summary>
        /// Expects child elements named "plugin", each holding "guid" and "connections". The inner
        /// XML of "connections" goes to the plug-in with that guid. Other nodes are ignored, and a
        /// null config does nothing.
        /// </summary>
        internal void loadXML(XmlElement config)
        {
            try
            {

                if (config == null)
                    return;

                foreach (XmlNode plugNode in config)
                {
                    if (plugNode.Name == "plugin")
                    {
                        XmlNode nodeGuid = plugNode.SelectSingleNode("guid");
                        XmlNode nodeConnection = plugNode.SelectSingleNode("connections");
                        Guid guid = Guid.Empty;
                        try
                        {
                            // A missing guid node makes InnerText throw; the catch leaves guid as
                            // Empty, so the entry is skipped by the check below.
                            guid = new Guid(nodeGuid.InnerText);
                        }
                        catch (Exception) { }
                        if (nodeGuid != null && nodeConnection != null && guid != Guid.Empty)
                        {
                            foreach (IPlugInServer server in _plugInServers.Values)
                            {
                                if (guid.Equals(server.guid()))
                                {
                                    server.ConfigurationLoad(nodeConnection.InnerXml);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("PlugInManager", "Load exception:" + e.Message + e.StackTrace);
            }
        }

        /// <summary>
        /// Builds by string concatenation the same shape that loadXML reads, for example
        /// "&lt;plugins&gt;&lt;plugin&gt;&lt;guid&gt;…&lt;/guid&gt;&lt;connections&gt;…&lt;/connections&gt;&lt;/plugin&gt;&lt;/plugins&gt;".
        /// ConfigurationSave output is inserted as raw markup, so it must itself be well-formed
        /// XML. If one plug-in throws, the exception goes on to the caller, so no configuration
        /// without the rest is returned and shouldSave stays set.
        /// </summary>
        internal string getXML()
        {
            string retStr = "<plugins>";
            try
            {
                foreach (IPlugInServer server in _plugInServers.Values)
                {
                    retStr += "<plugin><guid>" + server.guid().ToString() + "</guid><connections>" + server.ConfigurationSave() + "</connections></plugin>";
                }
            }
            catch (Exception)
            {
                throw;
            }

            retStr += "</plugins>";
            shouldSave = false;
            return retStr;
        }

        internal void AfterLoad()
        {
            try
            {
                // An exception from one plug-in stops the loop, so later plug-ins miss AfterLoad.
                foreach (IPlugInServer server in _plugInServers.Values)
                {
                    server.AfterLoad();
                }
            }
            catch (Exception e)
            {
                Log.Error("PlugIn:afterload", e.Message + e.StackTrace);
            }
        }
        internal void Close()
        {
            try
            {
                // The same applies here: the first plug-in that throws ends the loop, and the
                // error is discarded.
                foreach (IPlugInServer server in _plugInServers.Values)
                {
                    server.Close();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// config.PlugInType is used as the plug-in guid key. Parameters are re-keyed by parm.Key,
        /// and a repeated key makes Add throw, which is logged, and then nothing is saved.
        /// </summary>
        internal void SetConfig(PlugInServerConfiguration config)
        {
            try
            {
                IPlugInServer server = _plugInServers[config.PlugInType] as IPlugInServer;
                if (server != null)
                {
                    Hashtable configNVP = new Hashtable();

                    foreach (PlugInParameter parm in config.Parameters)
                    {
                        configNVP.Add(parm.Key, parm);
                    }

                    server.SaveServerConnection(config.ConnectionId, configNVP);
                }
            }
            catch (Exception e)
            {
                Log.Error("SaveServerConnection", e.Message + e.StackTrace);
            }
        }
        /// <summary>
        /// Only top-level items are found through _items. A missing item, type or plug-in raises a
        /// NullReferenceException in the chain, which turns into a null result.
        /// </summary>
        internal PlugInServerConfiguration GetConfig(Guid id)
        {
            try
            {
                PlugInItem item = _items[id] as PlugInItem;
                PlugInItemTypeDefinition type = _plugInTypes[item.PlugInType] as PlugInItemTypeDefinition;
                IPlugInServer server = _plugInServers[type.PlugInGuid] as IPlugInServer;
                return new PlugInServerConfiguration(type.PlugInGuid, id, new ArrayList(server.ServerConnectionConfig(id).Values));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Expects the item's type to be present in _plugInTypes. Only the plug-in lookup is
        /// null-checked.
        /// </summary>
        internal void UserCommandEnable(PlugInItem item)
        {
            PlugInItemTypeDefinition type = _plugInTypes[item.PlugInType] as PlugInItemTypeDefinition;
            IPlugInServer server = _plugInServers[type.PlugInGuid] as IPlugInServer;

            if (server != null)
            {
                server.OpenServerConnection(item.Guid);
            }
        }
        internal void UserCommandDisable(PlugInItem item)
        {
            PlugInItemTypeDefinition type = _plugInTypes[item.PlugInType] as PlugInItemTypeDefinition;
            IPlugInServer server = _plugInServers[type.PlugInGuid] as IPlugInServer;
            if (server != null)
            {
                server.CloseServerConnection(item.Guid);
            }
        }
        /// <summary>
        /// Finds the item at either level, then passes its parent guid, its own guid and the
        /// command text to the owning plug-in's context-menu handler. Unknown ids are ignored.
        /// </summary>
        internal void SendCommand(PlugInCommand plugInCommand)
        {
            PlugInItem item = PlugInItem(plugInCommand.itemID);
            if (item != null)
            {
                PlugInItemTypeDefinition type = _plugInTypes[item.PlugInType] as PlugInItemTypeDefinition;
                IPlugInServer server = _plugInServers[type.PlugInGuid] as IPlugInServer;
                server.UserContextMenuAction(item.ParentGuid, item.Guid, plugInCommand.command);
            }
        }

        /// <summary>
        /// Filters only top-level items by session permission. Children travel inside their
        /// parent's Children table.
        /// </summary>
        internal ArrayList PlugInItems(Guid sessionId)
        {
            ArrayList retList = new ArrayList();
            foreach (PlugInItem item in _items.Values)
            {
                if (RoleManager.Instance.isCameraAllowedBySession(sessionId, item.Id))
                    retList.Add(item);
            }
            return retList;
        }
        /// <summary>
        /// Queries the plug-ins live instead of reading _plugInTypes, so types that failed the icon
        /// checks are listed too. Any exception gives null rather than a partial list.
        /// </summary>
        internal ArrayList PlugInTypes
        {
            get
            {
                try
                {
                    ArrayList types = new ArrayList();
                    foreach (IPlugInServer server in _plugInServers.Values)
                    {
                        ArrayList serverTypes = server.Types();
                        foreach (Guid guid in serverTypes)
                        {
                            types.Add(server.TypeDefinition(guid));
                        }
                    }
                    return types;
                }
                catch (Exception e)
                {
                    Log.Error("PlugInType", "Getting Types and TypeDefinition resulted in:" + e.Message + e.StackTrace);
                    return null;
                }
            }
        }

        internal Hashtable PlugInLayout(Guid pluginGuid)
        {
            // An unknown guid yields null from the table, and the call on it throws to the caller.
            return ((IPlugInServer)_plugInServers[pluginGuid]).ServerConfigurationLayout();
        }

        /// <summary>
        /// id must parse as a Guid; a bad format is caught, logged, and returns "", as does an item
        /// that is not found.
        /// </summary>
        internal string PlugInTypeToClassification(Guid serverGuid, string id)
        {
            try
            {
                Guid guid = new Guid(id);
                PlugInItem item = PlugInItem(serverGuid, guid);
                if (item == null)
                    return "";
                PlugInItemTypeDefinition type = _plugInTypes[item.PlugInType] as PlugInItemTypeDefinition;

                return type.Name;
            }
            catch (Exception e)
            {
                Log.Error("PlugInTypeToClass", e.Message + e.StackTrace);
                return "";
            }
        }

        /// <summary>
        /// A type is kept only if MaxIconIndex is at least 1 and each of the three icon arrays has
        /// at least MaxIconIndex entries. For example, MaxIconIndex 3 with only two 16x16 icons is
        /// logged and left out. The table is replaced, not merged.
        /// </summary>
        private void BuildPlugInTypes()
        {
            try
            {
                _plugInTypes = new Hashtable();
                foreach (IPlugInServer server in _plugInServers.Values)
                {
                    ArrayList serverTypes = server.Types();
                    foreach (Guid guid in serverTypes)
                    {
                        PlugInItemTypeDefinition type = server.TypeDefinition(guid);
                        if (type.MaxIconIndex < 1)
                        {
                            Log.Error("PluginLoad", "A minimum of 1 icon is required");
                        }
                        else
                        {
                            if (type.Icon16x16.Length < type.MaxIconIndex ||
                                type.Icon24x24.Length < type.MaxIconIndex ||
                                type.Icon32x32.Length < type.MaxIconIndex)
                            {
                                Log.Error("PluginLoad", "The defined max iconIndex does not correlate with the number of icons available in the table definition.");
                            }
                            else
                            {
                                _plugInTypes.Add(guid, type);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("BuildPlugInTypes", e.Message + e.StackTrace);
            }
        }

        internal void NewConfigEvent()
        {
            shouldSave = true;
            this.lastChanged = System.DateTime.Now.ToUniversalTime().Ticks;
        }


        /// <summary>
        /// A top-level item is added only when absent, and an existing one is left as it is. A
        /// child must sit under a top-level parent: an existing child is only renamed, and a
        /// missing parent is logged. In every case the timestamps are updated and initItem receives
        /// the newly built item.
        /// </summary>
        internal void DefineNewItem(Guid type, string name, Guid id, Guid parent)
        {
            PlugInItem item = new PlugInItem(parent, parent.ToString(), type, id.ToString(), name, id);
            item.AvailableOnServer = true;
            if (parent == Guid.Empty)
            {
                if (_items[id] == null)
                    _items.Add(id, item);
            }
            else
            {
                PlugInItem parentItem = _items[parent] as PlugInItem;
                if (parentItem == null)
                {
                    Log.Error("PlugInManager", "Parent not found for:" + name);
                }
                else
                {
                    PlugInItem oldItem = parentItem.Children[id] as PlugInItem;
                    if (oldItem == null)
                        parentItem.Children.Add(id, item);
                    else
                        oldItem.Name = name;
                }
            }
            this.lastChanged = System.DateTime.Now.ToUniversalTime().Ticks;
            ItemStatus.getInstance().initItem(item);

            this.lastHiarchyChange = System.DateTime.Now.ToUniversalTime().Ticks;
        }

        /// <summary>
        /// Renames in place and touches only lastChanged, because the tree shape is unchanged.
        /// Unknown items are ignored.
        /// </summary>
        internal void UpdateItem(Guid parent, Guid id, string name)
        {
            PlugInItem item = null;
            if (parent == Guid.Empty)
            {
                item = _items[id] as PlugInItem;
            }
            else
            {
                PlugInItem parentItem = _items[parent] as PlugInItem;
                if (parentItem != null)
                {
                    item = parentItem.Children[id] as PlugInItem;
                }
            }
            if (item != null)
            {
                item.Name = name;
                this.lastChanged = System.DateTime.Now.ToUniversalTime().Ticks;
            }
        }

        /// <summary>
        /// Deleting a top-level item also tells its plug-in to drop its configuration, writes a log
        /// entry, removes each child through the child branch, and clears the item from all maps.
        /// Timestamps change even when nothing was found.
        /// </summary>
        internal void DeleteItem(Guid parent, Guid id, string userName)
        {
            PlugInItem item = null;
            if (parent == Guid.Empty)
            {
                item = _items[id] as PlugInItem;
                if (item != null)
                {
                    PlugInItemTypeDefinition type = _plugInTypes[item.PlugInType] as PlugInItemTypeDefinition;
                    IPlugInServer server = _plugInServers[type.PlugInGuid] as IPlugInServer;
                    if (server != null)
                    {
                        server.DeleteServerConfiguration(item.Guid);
                    }
                    // log entry when deleting
                    DateTime time = DateTime.Now;
                    time = time.ToUniversalTime();

                    SimpleLogEntry newLogEntry = new SimpleLogEntry(SimpleLogEntry.LogContent.NonGuiClient, "PlugInServer deleted", time, "PlugInManager");
                    Log.Entry(newLogEntry);

                    // The keys are copied first because the recursive calls remove children, and
                    // enumerating a Hashtable while it changes throws.
                    ArrayList keys = new ArrayList(item.Children.Keys);
                    foreach (Guid childId in keys)
                    {
                        this.DeleteItem(id, childId, userName);
                    }
                    // MAP
                    MapManager.Instance.DeleteItemOnAllMaps(id.ToString(), ItemStatus.getInstance(), userName);

                    _items.Remove(id);
                }
            }
            else
            {
                PlugInItem parentItem = _items[parent] as PlugInItem;
                if (parentItem != null)
                {
                    item = parentItem.Children[id] as PlugInItem;
                    if (item != null)
                    {
                        // MAP
                        MapManager.Instance.DeleteItemOnAllMaps(id.ToString(), ItemStatus.getInstance(), userName);

                        parentItem.Children.Remove(id);
                    }
                }
            }
            this.lastChanged = System.DateTime.Now.ToUniversalTime().Ticks;
            this.lastHiarchyChange = System.DateTime.Now.ToUniversalTime().Ticks;
        }

        internal void SetIconIndex(Guid parentId, Guid id, int iconIndex)
        {
            PlugInItem item = PlugInItem(parentId, id);
            if (item != null)
            {
                PlugInItemTypeDefinition type = _plugInTypes[item.PlugInType] as PlugInItemTypeDefinition;
                // Accepts only indexes below MaxIconIndex; with MaxIconIndex 3, that is 0 to 2.
                // lastChanged moves only on an actual change.
                if (type != null && iconIndex < type.MaxIconIndex)
                {
                    if (item.IconIndex != iconIndex)
                    {
                        item.IconIndex = iconIndex;
                        this.lastChanged = System.DateTime.Now.ToUniversalTime().Ticks;
                    }
                }
            }
        }

        internal PlugInItem PlugInItem(Guid parentId, Guid id)
        {
            PlugInItem item = (PlugInItem)_items[parentId];
            // Passing the same guid as both parent and id returns the top-level item itself.
            if (parentId.Equals(id))
                return item;
            if (item != null)
            {
                return (PlugInItem)item.Children[id];
            }
            return null;
        }

        /// <summary>
        /// Searches top-level items and their direct children. The first match in Hashtable
        /// enumeration order wins.
        /// </summary>
        internal PlugInItem PlugInItem(Guid id)
        {
            foreach (PlugInItem item in _items.Values)
            {
                if (item.Guid == id)
                    return item;
                PlugInItem child = (PlugInItem)item.Children[id];
                if (child != null)
                    return child;
            }
            return null;
        }

        /// <summary>
        /// p.Server names the top-level item, whose name is passed along. serverEnabled is always
        /// false here. Events for unknown items are logged at info level and dropped.
        /// </summary>
        internal void PlugInEvent(PlugInStateEvent p)
        {
            BaseItem item = PlugInItem(p.Server, p.Item);
            BaseItem server = _items[p.Server] as BaseItem;
            string serverName = "";
            bool serverEnabled = false;
            if (server != null)
            {
                serverName = server.Name;
            }
            if (item != null)
                ItemStatus.getInstance().EventFromItem(item, p.NewState, p.Parm, p.Server, serverName, serverEnabled, p.Time);
            else
                Log.Info("PlugInEvent", "Event from non-exsisting item. Event=" + p.NewState);
        }

        internal void GeneralEventNotification(Guid server, string serverName, string item, string itemName, string eventText, DateTime dateTime)
        {
            // Broadcasts to every plug-in. There is no catch, so an exception from one stops the
            // rest and reaches the caller.
            foreach (IPlugInServer plugInServer in _plugInServers.Values)
            {
                plugInServer.GeneralEventNotification(server, serverName, item, itemName, eventText, dateTime);
            }

        }
    }
}
