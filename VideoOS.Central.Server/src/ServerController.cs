/*
 * A background thread, started by AfterLoad, wakes once a second under SyncRoot and matches one
 * session record per configured host against the host list. Each pass it works out how many hosts
 * may hold a remote connection, queues connect and disconnect messages to the packet handler for
 * each host type, times out silent sessions and ends snooze and alarm-disable periods. Packet code
 * reports back through setState, setAlive, setAliveInterval and checkForEngineName, and user
 * commands arrive through setServerStatusRequest. The session records, the cache of image server
 * clients and lastStatusChange are shared between that thread and these callers, so most methods
 * that touch them take the same lock. State changes raise alarms through createServerAlarm, and
 * the check methods open short-lived clients to list a server's cameras, microphones, speakers and
 * sub-servers.
 */
using System;
using System.Collections;
using System.Threading;

using VideoOS.Central.Server.Config;
using VideoOS.Central.Shared.Command;
using VideoOS.Central.Shared.Info;
using VideoOS.Central.Server.PlugIn;
using VideoOS.Central.Server.Managers;

namespace VideoOS.Central.Server
{
    /// <summary>
    /// One instance per Server; it holds the session state for every configured host, keyed by host
    /// Guid.
    /// </summary>
    internal class ServerController
    {
        private Server main;
        /// <summary>
        /// Session record per host Guid. Only run adds entries, and run removes an entry once its
        /// host leaves the configuration.
        /// </summary>
        private Hashtable ServerSessionInfos = new Hashtable();
        /// <summary>
        /// Cache of open image server clients per host Guid. getImageServerClient fills it; entries
        /// are closed and removed when the host is removed or when newHostConfigEvent replaces the
        /// client. Synchronized, so getImageServerClient adds without taking SyncRoot (its callers
        /// may hold the alarm manager's lock, which run and setState take under SyncRoot).
        /// </summary>
        private Hashtable imageServerClients = Hashtable.Synchronized(new Hashtable());
        /// <summary>
        /// Last engine name seen per host Guid. run sets it for new remote sessions, and
        /// checkForEngineName compares against it to log and store a rename.
        /// </summary>
        internal Hashtable engineNames = new Hashtable();
        private ThreadStart threadStart;
        private Thread thread;
        /// <summary>
        /// Thirty days in ticks, since a tick is 100 ns: 30 × 86,400 s × 10,000,000 =
        /// 25,920,000,000,000. It is added to FirstTimeInstall to find the end of the trial.
        /// </summary>
        private long DemoGrace = (30L * 24 * 60 * 60) * 10000000;
        /// <summary>
        /// Whole days left of the trial, worked out again on each pass of run; 0 when not in trial.
        /// </summary>
        internal long DemoModeTimeOutDays = 0;
        /// <summary>
        /// One day in ticks, 864,000,000,000; the divisor that turns the remaining ticks into whole
        /// days.
        /// </summary>
        private long aDay = (24L * 60 * 60) * 10000000;
        /// <summary>
        /// Starts true so that, before the first pass of run, DemoModeString reports a trial with 0
        /// days left.
        /// </summary>
        internal bool DemoMode = true;
        /// <summary>
        /// UTC ticks of the last change to any session, to demo mode or to host data. Almost every
        /// state change in this class stamps it, and setStatusChange lets other code stamp it.
        /// </summary>
        internal long lastStatusChange = DateTime.Now.ToUniversalTime().Ticks;
        /// <summary>
        /// Set only by close; run checks it once per pass.
        /// </summary>
        private bool shutDown;

        /// <summary>
        /// Locks on the instance itself, so outside code can lock SyncRoot to hold off the run loop
        /// and the other locked methods.
        /// </summary>
        internal object SyncRoot
        {
            get { return this; }
        }

        internal ServerController(Server main)
        {
            this.main = main;
        }

        /// <summary>
        /// Empty outside trial. Inside trial, any value outside 0..30 counts as expired: after the
        /// grace period FirstTimeInstall is reset to 0, which makes the computed days a large
        /// negative number and gives "End of trial". A value of 12 gives "12 days left of trial".
        /// </summary>
        internal string DemoModeString
        {
            get
            {
                if (!DemoMode)
                    return "";
                if (DemoModeTimeOutDays < 0 || DemoModeTimeOutDays > 30)
                    return "End of trial";
                return DemoModeTimeOutDays + " days left of trial";
            }
        }

        /// <summary>
        /// Runs until shutDown is set, one pass per second, and holds SyncRoot for the whole body
        /// of each pass.
        /// </summary>
        private void run()
        {
            try
            {
                while (!shutDown)
                {
                    lock (SyncRoot)
                    {
                        Config.Config cfg = main.getConfig();
                        if (cfg != null)
                        {
                            // Every configured host of any type, in the order the manager returns
                            // them. When ELK runs out, that order decides which hosts get remote
                            // connections.
                            ArrayList serverList = ServerConfigManager.Instance.getAllConfigHost(Guid.Empty); //alla
                            // ELK acts as a budget of remote connections for this pass. Each host
                            // that is not server-disabled spends one at the bottom of the loop,
                            // and hosts met after it reaches 0 are run as local sessions.
                            int ELK = cfg.getGeneralSettings().ELKservers;
                            bool oldMode = DemoMode;
                            // Demo mode and days left are reset on each pass and set again only in
                            // the branch below, so a configured ELK of 1 or more ends trial mode
                            // at once.
                            DemoMode = false;
                            DemoModeTimeOutDays = 0;
                            // With no ELK configured, two hosts may connect during the grace
                            // period. Once FirstTimeInstall + DemoGrace is in the past the budget
                            // is 0, so every host becomes local.
                            if (ELK < 1)
                            {
                                ELK = 2; //default
                                if ((cfg.FirstTimeInstall + DemoGrace) < DateTime.Now.Ticks)
                                {
                                    ELK = 0; //no longer default
                                    // Resetting FirstTimeInstall to 0 keeps every later pass on
                                    // the expired path and makes DemoModeTimeOutDays negative.
                                    main.getConfig().FirstTimeInstall = 0; // when config exists, standard route will not be used
                                }
                                DemoMode = true;
                                // Integer division truncates: installed 10.5 days ago leaves 19.5
                                // days of ticks, which gives 19.
                                DemoModeTimeOutDays = (main.getConfig().FirstTimeInstall + DemoGrace - DateTime.Now.Ticks) / aDay;
                            }
                            // lastStatusChange moves only when the computed mode differs from the
                            // one on the previous pass.
                            if (oldMode != DemoMode)
                            {
                                lastStatusChange = DateTime.Now.ToUniversalTime().Ticks;
                            }

                            // Example with ELK 2 and hosts A, B and C all enabled: A sees 2 and
                            // connects, B sees 1 and connects, and C sees 0 and is kept local. A
                            // server-disabled host does not spend from the budget, so the next
                            // host takes its slot.
                            foreach (ConfigHost host in serverList)
                            {
                                Guid guid = host.GuidHost;
                                ServerSessionInfo ssi = (ServerSessionInfo)ServerSessionInfos[guid];
                                if (ssi == null) //new 
                                {
                                    if (ELK > 0)
                                    {
                                        lastStatusChange = DateTime.Now.ToUniversalTime().Ticks;
                                        // new connection	
                                        ssi = new ServerSessionInfo(guid);
                                        ssi.address = host.Address;
                                        ssi.engineName = host.EngineName;
                                        // Snooze and alarm-disable end times are read back from
                                        // the database, so values saved by setServerStatusRequest
                                        // survive a restart.
                                        ssi.setSnooze(main.getSQLmanager().readStatus(guid.ToString(), AlarmStatusType.ServerSnooze));
                                        ssi.setDisableNewAlarms(main.getSQLmanager().readStatus(guid.ToString(), AlarmStatusType.ServerDisable));
                                        ssi.Type = host.Type;
                                        // -1 is the marker that DISABLESERVER saves. Such a host
                                        // starts disabled and gets no connect message.
                                        if (main.getSQLmanager().readStatus(guid.ToString(), AlarmStatusType.ServerConnectionDisable) == -1)
                                        {
                                            ssi.setState(ServerSessionInfo.SessionState.serverDisabled);
                                        }
                                        else
                                        {
                                            ssi.setState(ServerSessionInfo.SessionState.toBeConnected);
                                            // The connect is queued to the packet handler for this
                                            // host's type; the session stays toBeConnected until
                                            // setState reports the outcome.
                                            main.getPacketHandler(host.Type).getQueue().enq(null, guid, host.Address, Msg.Id.OUT_CONNECT, host.Address, host);
                                        }
                                        ServerSessionInfos.Add(guid, ssi);
                                        engineNames[guid] = host.EngineName;
                                        main.getAlarmManager().reCheckManagementStateServer(guid);
                                    }
                                    else // local connection
                                    {
                                        // Over budget: the record is created in the local state,
                                        // with no connect queued and no engine name recorded, and
                                        // it carries the current demo flag.
                                        lastStatusChange = DateTime.Now.ToUniversalTime().Ticks;
                                        ssi = new ServerSessionInfo(guid);
                                        ssi.Type = host.Type;
                                        ssi.setState(ServerSessionInfo.SessionState.local); //we are a local source
                                        ServerSessionInfos.Add(guid, ssi);
                                        ssi.DemoMode = DemoMode;
                                    }
                                }
                                else if (ELK > 0)
                                {
                                    // A host that was local and now fits in the budget is first
                                    // moved to disconnected, so the check below queues a connect
                                    // in the same pass.
                                    if (ssi.getState() == ServerSessionInfo.SessionState.local) //we are no longer local source
                                    {
                                        ssi.setState(ServerSessionInfo.SessionState.disconnected);
                                    }
                                    // A disconnected host gets a new connect only when the
                                    // session's readyToConnect check passes.
                                    if (ssi.getState() == ServerSessionInfo.SessionState.disconnected && ssi.readyToConnect())
                                    {
                                        ssi.setState(ServerSessionInfo.SessionState.toBeConnected);
                                        main.getPacketHandler(host.Type).getQueue().enq(null, guid, host.Address, Msg.Id.OUT_CONNECT, host.Address, host);
                                    }
                                    else if ((ssi.getState() == ServerSessionInfo.SessionState.connected ||
                                          ssi.getState() == ServerSessionInfo.SessionState.toBeConnected) &&
                                          ssi.aliveTimeOut())
                                    {
                                        // A connected or pending session whose alive check has
                                        // timed out is dropped. A disconnect is queued and the
                                        // record is parked in timedOut, a state this loop does not
                                        // reconnect from by itself.
                                        lastStatusChange = DateTime.Now.ToUniversalTime().Ticks;
                                        main.getPacketHandler(host.Type).getQueue().enq(null, guid, null, Msg.Id.OUT_DISCONNECT, null, null);
                                        ssi.setState(ServerSessionInfo.SessionState.timedOut);
                                        Log.Info("AliveCheck", "Session timed out to server:" + ssi.address + ", no alive packet received");
                                    }
                                }
                                else // switch from connected to local, send disconnect
                                {
                                    // Over budget now: an active session is disconnected and made
                                    // local, and a disconnected one becomes local directly.
                                    // timedOut, disabled and other states are left as they are.
                                    if (ssi.getState() == ServerSessionInfo.SessionState.connected ||
                                        ssi.getState() == ServerSessionInfo.SessionState.toBeConnected)
                                    {
                                        lastStatusChange = DateTime.Now.ToUniversalTime().Ticks;
                                        main.getPacketHandler(host.Type).getQueue().enq(null, guid, null, Msg.Id.OUT_DISCONNECT, null, null);
                                        ssi.setState(ServerSessionInfo.SessionState.local);
                                    }
                                    else if (ssi.getState() == ServerSessionInfo.SessionState.disconnected)
                                    {
                                        ssi.setState(ServerSessionInfo.SessionState.local);
                                    }
                                }
                                // Disabled hosts are not counted, so they never take a connection
                                // slot.
                                if (ssi.getState() != ServerSessionInfo.SessionState.serverDisabled)
                                    ELK--; // see if thers more space for connections
                            }
                        }
                        //Check for ServerID that´s gonne + get current time					
                        ArrayList removeList = new ArrayList(ServerSessionInfos.Keys);
                        // One UTC time is used for every expiry check in this pass.
                        DateTime now = DateTime.Now.ToUniversalTime();
                        // Works on a copy of the keys so that records can be removed from
                        // ServerSessionInfos inside the loop. This part runs even when getConfig
                        // returned null.
                        foreach (Guid key in removeList)
                        {
                            // For a host removed from the configuration, a disconnect is queued,
                            // its record is dropped, and its cached client is closed and dropped.
                            if (ServerConfigManager.Instance.getConfigHost(key) == null)
                            {
                                lastStatusChange = DateTime.Now.ToUniversalTime().Ticks;
                                ServerSessionInfo ssi = (ServerSessionInfo)ServerSessionInfos[key];
                                main.getPacketHandler(ssi.Type).getQueue().enq(null, key, null, Msg.Id.OUT_DISCONNECT, null, null);
                                ServerSessionInfos.Remove(key);
                                if (imageServerClients[key] != null)
                                {
                                    IImageServerClient iscl = (IImageServerClient)imageServerClients[key];
                                    iscl.Close();
                                    imageServerClients.Remove(key);
                                }
                            }
                            else
                            {
                                ServerSessionInfo ssi = (ServerSessionInfo)ServerSessionInfos[key];
                                // When snoozeCheck reports true for this time, the end is logged,
                                // the map is told, and the stored snooze end is deleted so it is
                                // not reloaded on restart.
                                if (ssi.snoozeCheck(now.Ticks))
                                {
                                    Log.Info("System", "Server " + ssi.address + " Snooze ended.");
                                    MapManager.Instance.statusChanged(main.GetItemStatus(), key.ToString());
                                    main.getSQLmanager().deleteStatus(key.ToString(), AlarmStatusType.ServerSnooze);
                                    // break ends the scan for this pass. Other hosts whose periods
                                    // ended, and hosts still to be removed, are handled on later
                                    // passes, one second apart.
                                    break;
                                }
                                // Handled the same way as a snooze end, but for the end of a
                                // disable-new-alarms period, which is stored under ServerDisable.
                                if (ssi.disableNewAlarmCheck(now.Ticks))
                                {
                                    Log.Info("System", "Server " + ssi.address + " Disable new alarms ended.");
                                    MapManager.Instance.statusChanged(main.GetItemStatus(), key.ToString());
                                    main.getSQLmanager().deleteStatus(key.ToString(), AlarmStatusType.ServerDisable);
                                    break;
                                }
                            }
                        }
                    }
                    // Sleeps outside the lock, so other callers can take SyncRoot between passes.
                    Thread.Sleep(1000);
                }
            }
            catch (Exception e)
            {
                // Any exception ends the loop and the thread; it is only logged.
                Log.Error("ServerController", "exception:" + e);
            }
        }

        /// <summary>
        /// Starts the background loop; each call starts a new thread running run.
        /// </summary>
        internal void AfterLoad()
        {
            threadStart = new ThreadStart(run);
            thread = new Thread(threadStart);
            thread.Name = "ServerController";
            thread.Start();
        }

        /// <summary>
        /// Stamps the server hierarchy change time with UTC ticks. checkForEngineName calls this
        /// when camera properties change.
        /// </summary>
        internal void setConfigChange()
        {
            ServerConfigManager.Instance.serverHierarchyChanged = DateTime.Now.ToUniversalTime().Ticks;
        }

        internal void setStatusChange()
        {
            lastStatusChange = DateTime.Now.ToUniversalTime().Ticks;
        }

        /// <summary>
        /// Receives the outcome of connect attempts; unknown guids are ignored. A move from
        /// connected to notResponding stamps lastStatusChange, sets all the host's items to
        /// "Unknown" and raises "Server Not Responding". The alarm needs both a real state change
        /// and connected as the old state, so repeated reports raise it once.
        /// </summary>
        internal void setState(Guid guid, ServerSessionInfo.SessionState ss)
        {
            bool newHost = false;
            bool getImgClient = false;
            lock (SyncRoot)
            {
                ServerSessionInfo ssi;
                ssi = (ServerSessionInfo)ServerSessionInfos[guid];
                if (ssi != null)
                {
                    ServerSessionInfo.SessionState oldState = ssi.getState();
                    bool stateChange = ssi.setState(ss);
                    if (ss == ServerSessionInfo.SessionState.notResponding)
                    {
                        if (oldState == ServerSessionInfo.SessionState.connected)
                            lastStatusChange = DateTime.Now.ToUniversalTime().Ticks;

                        ConfigHost host = ServerConfigManager.Instance.getConfigHost(guid);
                        if (host != null)
                        {
                            main.GetItemStatus().SetStateOnAllItems(guid, host.Address, host.EventEnable, "Unknown", "Unknown");
                            if (stateChange && oldState == ServerSessionInfo.SessionState.connected)
                            {
                                createServerAlarm(ssi, "Server Not Responding", host);
                            }
                        }
                    }

                    // Every call that reports connected refreshes the stored address, reconfigures
                    // camera access and raises "Server Responding". lastStatusChange moves only
                    // when the state was not already connected.
                    if (ss == ServerSessionInfo.SessionState.connected)
                    {
                        if (oldState != ServerSessionInfo.SessionState.connected)
                            lastStatusChange = DateTime.Now.ToUniversalTime().Ticks;
                        ConfigHost host = ServerConfigManager.Instance.getConfigHost(guid);
                        ssi.address = host.Address;
                        // Only image servers ask for a full config wait when the client is fetched
                        // below.
                        if (ssi.Type == ConfigHost.ServerType.ImageServer)
                        {
                            newHost = true;
                        }

                        getImgClient = true;
                        RoleManager.Instance.autoConfigureCameraAccess(guid);
                        createServerAlarm(ssi, "Server Responding", host);
                    }
                }
            }

            // The client is fetched after the lock is released, because with needConfig it blocks
            // in WaitForConfig.
            if (getImgClient)
                getImageServerClient(guid, newHost);
        }

        /// <summary>
        /// Raises one alarm event for a host. If an opening message is found for the text, it is
        /// first passed to checkClosingMsg. Then each alarm definition that matches the text is
        /// stored and its action run, unless new alarms are disabled until a time later than now.
        /// </summary>
        internal void createServerAlarm(ServerSessionInfo ssi, string text, ConfigHost ch)
        {
            DateTime now = DateTime.Now.ToUniversalTime();

            string msg = ConfigFilterManager.Instance.findOpeningMsg(text);
            if (msg != null && msg.Length > 0)
            {
                main.getAlarmManager().checkClosingMsg(ch.GuidHost.ToString(), ch.GuidHost, msg, text, now.Ticks);
            }

            ArrayList alarmDetails = ConfigAlarmManager.Instance.checkAlarmFilter(text, ch.GuidHost, "", ItemType.Server);
            foreach (ConfigAlarmDetail cad in alarmDetails)
            {
                // A disableNewAlarmsUntil of 0 or any past time lets the alarm through, and the
                // first alarm that passes clears a past end time to 0.
                if (cad != null && ssi.disableNewAlarmsUntil < now.Ticks)
                {
                    ssi.disableNewAlarmsUntil = 0; // end disabling, since we have a new alarm
                    string viewState = ssi.getViewState();
                    string host = ch.EngineName;
                    // The host name shown in the alarm falls back to the address when the engine
                    // name is null or empty.
                    if (host == null || host == "")
                    {
                        host = ch.Address;
                    }
                    main.getSQLmanager().storeAlarm(ch.GuidHost, host, ch.GuidHost.ToString(), "", ItemType.Server, text, cad.name,
                        cad.priority, now.Ticks, "", cad.name + "\r\n" + cad.descr, cad.operators, cad.linkSources, cad.id);
                    if (viewState[1] != 'E')
                    {
                        main.getAlarmManager().reCheckManagementStateServer(ch.GuidHost);
                    }
                    main.getAlarmManager().PerformAlarmAction(cad, "");
                }
            }

            // The map, the event log (only when the host has EventEnable) and the plug-ins are
            // notified even when no alarm definition matched.
            MapManager.Instance.statusChanged(ItemStatus.getInstance(), ssi.serverGuid.ToString());
            if (ch.EventEnable)
            {
                EventLogManager.Instance.WriteLine(now, ch.EngineName, ch.EngineName, text);
            }
            PluginManager.Instance.GeneralEventNotification(ch.GuidHost, ch.EngineName,
                ch.GuidHost.ToString(), ch.EngineName,
                text, now);
        }


        /// <summary>
        /// Adds a configured image server for each slave address of a master that is not configured
        /// yet, after fetching the master's client with a config wait. Entries have the form
        /// "address:port": "rec1:81" becomes address and engine name "rec1" with image server port
        /// "81", plus the master's credentials, event flag and path. Entries without exactly one
        /// colon are skipped.
        /// </summary>
        internal void detectSlaves(Guid masterGuid, string userName)
        {
            IImageServerClient imageServer = getImageServerClient(masterGuid, true);
            main.getConfig();
            ConfigHost masterHost = ServerConfigManager.Instance.getConfigHost(masterGuid);
            if (imageServer != null)
            {
                foreach (string slave in imageServer.SlaveAddr)
                {
                    string[] parts = slave.Split(':');

                    if (parts.Length == 2 && ServerConfigManager.Instance.getConfigHost(parts[0]) == null)
                        ServerConfigManager.Instance.setConfigHost(
                            new ConfigHost(Guid.NewGuid(), parts[0], masterHost.CentralUser, masterHost.CentralPassword, masterHost.CentralPort,
                            masterHost.ISUser, masterHost.ISPassword, parts[1], masterHost.EventEnable, parts[0], ConfigHost.ServerType.ImageServer,
                            masterHost.Path), userName);
                }
            }
        }

        /// <summary>
        /// Creates or updates the configuration of a recorder under serverGuid. A new recorder
        /// takes the server's central credentials, event flag and path, uses the one port as both
        /// central and image server port, has empty image server credentials and gets serverGuid as
        /// its parent; run creates its session on the next pass. An existing recorder has its name,
        /// address and ports overwritten, and connectNow is called on its session if it has one.
        /// </summary>
        internal void addRecorder(Guid serverGuid, Guid recorderGuid, string address, int port, string name)
        {
            main.getConfig();
            ConfigHost serverHost = ServerConfigManager.Instance.getConfigHost(serverGuid);

            if (ServerConfigManager.Instance.getConfigHost(recorderGuid) == null)
            {
                ConfigHost recorderHost = new ConfigHost(recorderGuid, address, serverHost.CentralUser, serverHost.CentralPassword, "" + port,
                    "", "", "" + port, serverHost.EventEnable, name, ConfigHost.ServerType.Recorder, serverHost.Path);
                recorderHost.GuidParent = serverGuid;
                ServerConfigManager.Instance.setConfigHost(recorderHost, "System");
            }
            else
            {// if present, then update
                ConfigHost recorderHost = ServerConfigManager.Instance.getConfigHost(recorderGuid);
                recorderHost.EngineName = name;
                recorderHost.Address = address;
                recorderHost.CentralPort = ("" + port);
                recorderHost.ISPort = ("" + port);
                ServerConfigManager.Instance.setConfigHost(recorderHost, "System");
                ServerSessionInfo ssi = (ServerSessionInfo)ServerSessionInfos[recorderGuid];
                if (ssi != null)
                    ssi.connectNow();
            }
        }

        /// <summary>
        /// Deletes every configured host whose parent is serverGuid and whose Guid is not a key of
        /// recorderIds with a non-null value, so an empty table deletes all of them. The run loop
        /// then disconnects them and drops their sessions on its next pass.
        /// </summary>
        internal void checkRecorderList(Guid serverGuid, Hashtable recorderIds)
        {
            ArrayList allRecorders = ServerConfigManager.Instance.getAllConfigHost(Guid.Empty);
            foreach (ConfigHost recorder in allRecorders)
            {
                if (recorder.GuidParent == serverGuid && recorderIds[recorder.GuidHost] == null)
                {
                    ServerConfigManager.Instance.deleteConfigHost(recorder.GuidHost, Guid.Empty);
                }
            }
        }

        /// <summary>
        /// Builds a Camera object for any itemType, with serverGuid as parent and itemId as both id
        /// string and Guid. It marks the object enabled, operational and present on the server,
        /// then registers it with the item status store.
        /// </summary>
        internal BaseItem addItem(Guid serverGuid, Guid itemId, ItemType itemType, int subType, string name)
        {
            BaseItem newItem = new Camera(serverGuid, serverGuid.ToString(), itemType, itemId.ToString(), name, itemId);
            newItem.SubType = subType;
            newItem.Enabled = true;
            newItem.Operativ = true;
            newItem.AvailableOnServer = true; //if running local session more correct, but must be during config packet
            main.GetItemStatus().initItem(newItem);
            return newItem;
        }

        /// <summary>
        /// Applies a user command to one host. The item id must parse as a Guid; a bad id throws
        /// and is only logged by the catch below. Commands are compared case-sensitively, and the
        /// user name is used only in the log lines.
        /// </summary>
        internal void setServerStatusRequest(ItemStatusRequest csr, Guid SessionId)
        {
            try
            {
                string name = UserManager.getInstance().getNameForSessionId(SessionId);

                lock (SyncRoot)
                {
                    Guid guid = new Guid(csr.itemID.ID);
                    ServerSessionInfo ssi = (ServerSessionInfo)ServerSessionInfos[guid];
                    if (ssi == null)
                        return; // no longer any server with this ID
                    // For a master, the same command is first applied to each of its recorders by
                    // recursion, then to the master itself. The lock is re-entrant, and the one
                    // sub request is reused with a new item id each time because each call
                    // finishes before the next.
                    if (ssi.Type == ConfigHost.ServerType.MasterServer) //Send request to all its recorders
                    {
                        ArrayList recorders = ServerConfigManager.Instance.getAllConfigHost(Guid.Empty);
                        ItemStatusRequest sub = new ItemStatusRequest(csr.command, csr.itemID, null, csr.snoozeUntil);
                        foreach (ConfigHost host in recorders)
                        {
                            if (host.GuidParent == guid)
                            {
                                sub.itemID = new ItemID(ItemType.Server, host.GuidHost.ToString());
                                setServerStatusRequest(sub, SessionId);
                            }
                        }
                    }
                    // snoozeUntil is in ticks and is logged after ToLocalTime, which treats ticks
                    // without a kind as UTC; 0 means snooze until the host is operational again.
                    // The value is saved so that run reloads it on restart.
                    if (csr.command == "SNOOZE")
                    {
                        if (csr.snoozeUntil > 0)
                        {
                            DateTime t = new DateTime(csr.snoozeUntil);
                            t = t.ToLocalTime();
                            Log.Info("By:" + name, "Server " + ssi.address + " Snooze until " + t.ToString("yyyy-MM-dd") + " " + t.ToLongTimeString() + " (Local time)");
                        }
                        else
                        {
                            Log.Info("By:" + name, "Server " + ssi.address + " Snooze until next time operational");
                        }
                        ssi.setSnooze(csr.snoozeUntil);

                        MapManager.Instance.statusChanged(main.GetItemStatus(), csr.itemID.ID);
                        main.getSQLmanager().saveStatus(guid.ToString(), AlarmStatusType.ServerSnooze, ssi.engineName, csr.snoozeUntil);
                    }
                    if (csr.command == "SNOOZEEND")
                    {
                        ssi.setSnooze(0);
                        Log.Info("By:" + name, "Server " + ssi.address + " Snooze end");

                        MapManager.Instance.statusChanged(main.GetItemStatus(), csr.itemID.ID);
                        main.getSQLmanager().deleteStatus(guid.ToString(), AlarmStatusType.ServerSnooze);
                    }
                    // The same tick value here marks the end of the disable-new-alarms period that
                    // createServerAlarm checks.
                    if (csr.command == "DISABLEALARMS")
                    {
                        DateTime t = new DateTime(csr.snoozeUntil);
                        t = t.ToLocalTime();
                        Log.Info("By:" + name, "Server " + ssi.address + " Disable alarms until " + t.ToString("yyyy-MM-dd") + " " + t.ToLongTimeString() + " (Local time)");

                        ssi.setDisableNewAlarms(csr.snoozeUntil);

                        MapManager.Instance.statusChanged(main.GetItemStatus(), csr.itemID.ID);
                        main.getSQLmanager().saveStatus(guid.ToString(), AlarmStatusType.ServerDisable, ssi.engineName, csr.snoozeUntil);
                    }
                    if (csr.command == "DISABLEALARMSEND")
                    {
                        ssi.setDisableNewAlarms(0);
                        Log.Info("By:" + name, "Server " + ssi.address + " Enable for new Alarm");

                        MapManager.Instance.statusChanged(main.GetItemStatus(), csr.itemID.ID);
                        main.getSQLmanager().deleteStatus(guid.ToString(), AlarmStatusType.ServerDisable);
                    }
                    // Disconnects a connected host and parks it in serverDisabled, a state that
                    // run neither connects nor counts against ELK. It then marks the host's items
                    // Unknown, raises "Server Not Responding" and saves -1, the value run checks
                    // when it first loads the host.
                    if (csr.command == "DISABLESERVER")
                    {
                        if (ssi.getState() == ServerSessionInfo.SessionState.connected)
                        {
                            main.getPacketHandler(ssi.Type).getQueue().enq(null, guid, null, Msg.Id.OUT_DISCONNECT, null, null);
                        }
                        if (ssi.setState(ServerSessionInfo.SessionState.serverDisabled))
                        {
                            lastStatusChange = DateTime.Now.ToUniversalTime().Ticks;
                        }

                        ConfigHost host = ServerConfigManager.Instance.getConfigHost(guid);
                        if (host != null)
                        {
                            main.GetItemStatus().SetStateOnAllItems(guid, host.Address, host.EventEnable, "Unknown", "Unknown");
                            createServerAlarm(ssi, "Server Not Responding", host);
                        }
                        Log.Info("By:" + name, "Server connection disabled:" + ssi.address);
                        main.getSQLmanager().saveStatus(guid.ToString(), AlarmStatusType.ServerConnectionDisable, ssi.engineName, -1);
                    }
                    // Only a host that is not connected is reset: its disabled flag is cleared,
                    // its state is set to disconnected and connectNow is called, so the run loop
                    // can queue a connect. A cached client refreshes its config in either case,
                    // and the saved disable marker is removed.
                    if (csr.command == "ENABLESERVER")
                    {
                        if (ssi.getState() != ServerSessionInfo.SessionState.connected)
                        {
                            ssi.disabled = false;
                            if (ssi.setState(ServerSessionInfo.SessionState.disconnected))
                            {
                                lastStatusChange = DateTime.Now.ToUniversalTime().Ticks;
                            }
                            ssi.connectNow();
                            Log.Info("By:" + name, "Server connection enabled:" + ssi.address);
                        }

                        if (imageServerClients[guid] != null)
                        {
                            IImageServerClient iscl = (IImageServerClient)imageServerClients[guid];
                            iscl.RefreshConfig();
                        }

                        main.getSQLmanager().deleteStatus(guid.ToString(), AlarmStatusType.ServerConnectionDisable);
                    }
                    // RECHECKACCESS reruns newHostConfigEvent for the host.
                    if (csr.command == "RECHECKACCESS")
                    {
                        newHostConfigEvent(ssi.serverGuid);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("ServerController", "Exception: " + e.Message);
            }
        }

        /// <summary>
        /// Records an alive packet on the session, which aliveTimeOut in the run loop measures
        /// against; unknown guids are ignored.
        /// </summary>
        internal void setAlive(Guid guid)
        {
            lock (SyncRoot)
            {
                ServerSessionInfo ssi;
                ssi = (ServerSessionInfo)ServerSessionInfos[guid];
                if (ssi != null)
                {
                    ssi.setAlive();
                }
            }
        }

        /// <summary>
        /// Sets the alive interval used by that timeout; unknown guids are ignored.
        /// </summary>
        internal void setAliveInterval(Guid guid, long ai)
        {
            lock (SyncRoot)
            {
                ServerSessionInfo ssi;
                ssi = (ServerSessionInfo)ServerSessionInfos[guid];
                if (ssi != null)
                {
                    ssi.setAliveInterval(ai);
                }
            }
        }

        /// <summary>
        /// Returns a new list, but it holds the same session objects that the run loop keeps
        /// changing.
        /// </summary>
        internal ArrayList getAllServerSessionInfo()
        {
            ArrayList allSsi;
            lock (SyncRoot)
            {
                allSsi = new ArrayList(ServerSessionInfos.Values);
            }

            return allSsi;
        }

        /// <summary>
        /// Keeps only the sessions the role manager allows for this session id, and stamps each one
        /// with the current DemoMode before returning them.
        /// </summary>
        internal ArrayList getAllServerSessionInfo(Guid SessionId)
        {
            ArrayList allSsi;
            ArrayList allSubSsi;
            lock (SyncRoot)
            {
                allSsi = new ArrayList();
                foreach (ServerSessionInfo ssiTmp in ServerSessionInfos.Values)
                {
                    if (RoleManager.Instance.isServerAllowedBySession(SessionId, ssiTmp.serverGuid.ToString()))
                        allSsi.Add(ssiTmp);
                }
                foreach (ServerSessionInfo ssiTmp in allSsi)
                {
                    ssiTmp.DemoMode = DemoMode;
                }
                allSubSsi = allSsi;
            }

            return allSubSsi;
        }

        /// <summary>
        /// Looked up without taking SyncRoot; returns null for an unknown guid.
        /// </summary>
        internal ServerSessionInfo getServerSessionInfo(Guid guid)
        {
            return (ServerSessionInfo)ServerSessionInfos[guid];
        }

        /// <summary>
        /// Called when a host's configuration changes. Any cached client is closed, and a new one
        /// is created at once without waiting for config, unless the host has no session, is
        /// disabled or is no longer configured. The session address is refreshed, the engine name
        /// is cleared if the address moved, and camera access is reconfigured if the host is
        /// connected.
        /// </summary>
        internal void newHostConfigEvent(Guid serverId)
        {
            ConfigHost host = ServerConfigManager.Instance.getConfigHost(serverId);
            lock (SyncRoot)
            {
                if (imageServerClients[serverId] != null) //close connection, will be reconnected on demand
                {
                    IImageServerClient iscl = (IImageServerClient)imageServerClients[serverId];
                    iscl.Close();
                    imageServerClients.Remove(serverId);
                }
                getImageServerClient(serverId, false);
                lastStatusChange = DateTime.Now.ToUniversalTime().Ticks;
                ServerSessionInfo ssi = (ServerSessionInfo)ServerSessionInfos[serverId];
                if (ssi != null && host != null)
                {
                    if (ssi.address != host.Address)
                    {
                        ssi.engineName = ""; //netAddress changed so request a new engine name
                    }
                    ssi.address = host.Address;

                    if (ssi.getState() == ServerSessionInfo.SessionState.connected)
                    {
                        RoleManager.Instance.autoConfigureCameraAccess(serverId);
                    }
                }
            }
        }

        /// <summary>
        /// Updates a session from a connected client, copying the engine name and whether the host
        /// has slaves every time. A non-empty name that differs from engineNames is logged and
        /// stored in engineNames and in the host's configuration, and the map is told. A first name
        /// is logged as changed from an empty string.
        /// </summary>
        internal void checkForEngineName(Guid serverGuid, IImageServerClient isc)
        {
            if (isc.IsConnected && ServerSessionInfos[serverGuid] != null)
            {
                ServerSessionInfo ssi = (ServerSessionInfo)ServerSessionInfos[serverGuid];
                ssi.engineName = isc.EngineName;
                ssi.hasSlaves = !(isc.SlaveAddr.Count == 0);

                string newName = isc.EngineName;

                if ((engineNames[serverGuid] == null || (string)engineNames[serverGuid] != newName) && newName != null && newName != "")
                {
                    if (engineNames[serverGuid] == null)
                        engineNames.Add(serverGuid, "");

                    string s = "EngineName changed from:" + (string)engineNames[serverGuid] + " to " + newName + ", for server address:" + isc.Address;
                    Log.Entry(new SimpleLogEntry(SimpleLogEntry.LogContent.Info, s, DateTime.Now.ToUniversalTime(), "SessionController"));
                    engineNames[serverGuid] = newName;
                    ConfigHost ch = ServerConfigManager.Instance.getConfigHost(serverGuid);
                    ch.EngineName = newName;
                    lastStatusChange = DateTime.Now.ToUniversalTime().Ticks;

                    MapManager.Instance.statusChanged(ItemStatus.getInstance(), serverGuid.ToString());
                }

                bool backConfig = false;
                // Matches the client's camera configs to items by name and always replaces their
                // properties. The hierarchy change stamp is set once if any item got properties
                // for the first time or its count changed, for example 3 stored and 4 received.
                foreach (ImageServerCameraConfig iscc in isc.CameraConfig)
                {
                    BaseItem bi = ItemStatus.getInstance().GetItemFromName(serverGuid, iscc.name);
                    if (bi != null)
                    {
                        // backwards incompatible checking of number of properties instead of check the contents, but should work anyway
                        if (bi.Properties != null && iscc.properties != null)
                        {
                            if (bi.Properties.Count != iscc.properties.Count) //different properties counts, may be new or changed properties
                            {
                                backConfig = true;
                            }
                        }
                        else if (bi.Properties == null && iscc.properties != null)
                        { //first properties for this bi
                            backConfig = true;
                        }
                        bi.Properties = iscc.properties;
                    }
                }
                if (backConfig)
                    setConfigChange();
            }
        }

        /// <summary>
        /// Returns the cached client for a guid, or creates and caches one. With needConfig, an
        /// existing client is told to refresh, and the call blocks until its config arrives. It
        /// returns null, and makes no client, for a guid with no session or a disabled session, for
        /// a host with no configuration, or when the factory returns null.
        /// </summary>
        internal IImageServerClient getImageServerClient(Guid guid, bool needConfig)
        {
            IImageServerClient iscl;
            iscl = (IImageServerClient)imageServerClients[guid];
            if (iscl != null)
            {
                if (needConfig)
                {
                    iscl.RefreshConfig();
                    iscl.WaitForConfig();
                }
            }
            else
            {
                ServerSessionInfo ssi = (ServerSessionInfo)ServerSessionInfos[guid];
                if (ssi == null || ssi.getState() == ServerSessionInfo.SessionState.serverDisabled)
                    return null;
                ConfigHost sc = ServerConfigManager.Instance.getConfigHost(guid);
                if (sc == null)
                    return null;
                iscl = ImageServerClientFactory.Create(guid, sc.Address, sc.ISPortInt, sc.ISUser, sc.ISPassword, sc.Type, false);
                if (iscl == null)
                    return null;
                try
                {
                    // Add throws when another thread cached a client for the same guid first; the
                    // catch then returns that client, and the new one is not stored. If
                    // WaitForConfig throws instead, the entry read back is the client just added.
                    imageServerClients.Add(guid, iscl);
                    if (needConfig)
                        iscl.WaitForConfig();
                }
                catch (Exception) //parallell may have inserted client already, use it
                {
                    iscl = (IImageServerClient)imageServerClients[guid];
                }
            }
            return iscl;
        }

        /// <summary>
        /// Returns image server info from the client of the item's parent server once any role
        /// allows the item. It returns null when the item is unknown, no role allows it or no
        /// client can be had. Each role that allows the item tries getImageServerClient again.
        /// </summary>
        internal ImageServerInfo getImageServerInfo(string cameraId)
        {
            RoleManager roleMgr = RoleManager.Instance;
            ArrayList roles = roleMgr.getAllRoleIds();
            BaseItem bi = main.GetItemStatus().Item(cameraId);
            if (bi == null)
                return null;
            foreach (Guid gRole in roles)
            {
                CentralRole role = roleMgr.getRole(gRole);
                if (role.isItemAllowed(cameraId))
                {
                    IImageServerClient iscl = getImageServerClient(bi.ParentGuid, false);
                    if (iscl != null)
                    {
                        return iscl.GetImageServerInfo();
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Scans the cached clients in table order and returns the item for the first camera config
        /// whose address equals IP exactly. It returns null if nothing matches or the item store
        /// has no item of that name.
        /// </summary>
        internal BaseItem getCamera(string IP)
        {
            foreach (IImageServerClient imageServer in imageServerClients.Values)
            {
                foreach (ImageServerCameraConfig isc in imageServer.CameraConfig)
                {
                    if (isc.address == IP) //found
                    {
                        return ItemStatus.getInstance().GetItemFromName(imageServer.ServerGuid, isc.name);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Lists what each connected non-recorder host offers to the given role. A
        /// separate client is opened with the role's image server credentials, never the cached
        /// one, and is closed after use. The result is a flat list with parent links: the host
        /// first, then its items.
        /// </summary>
        internal ArrayList checkImageServerConfig(CentralRole centralRole)
        {
            ArrayList allBi = new ArrayList();

            ArrayList sessionIds;
            // The ids are copied under SyncRoot, and the hosts are asked after it is released, so
            // the waits for their configuration do not hold off the run loop and the callbacks.
            lock (SyncRoot)
                sessionIds = new ArrayList(ServerSessionInfos.Keys);
            foreach (Guid serverId in sessionIds)
            {
                ServerSessionInfo ssi;
                ssi = (ServerSessionInfo)ServerSessionInfos[serverId];

                ConfigHost host = ServerConfigManager.Instance.getConfigHost(serverId);
                if (ssi != null && ssi.getState() == ServerSessionInfo.SessionState.connected && host.Type != ConfigHost.ServerType.Recorder)
                {
                    IImageServerClient iscl = ImageServerClientFactory.Create(serverId, host.Address, host.ISPortInt, centralRole.imageServerUser, centralRole.imageServerPassword, host.Type, true);
                    iscl.WaitForConfig();
                    if (iscl.IsConnected)
                    {
                        ItemID parentId = host.Type == ConfigHost.ServerType.Recorder ? new ItemID(ItemType.Server, host.GuidParent.ToString()) : null;

                        ItemID guid = new ItemID(ItemType.Server, host.GuidHost.ToString());
                        ItemID subGuid = guid;
                        allBi.Add(new BaseInfo(guid, parentId, iscl.EngineName, "", false, false, 0));
                        // The order of the config list matters, because after an 'S' entry the
                        // later cameras, microphones and speakers go under that sub-server.
                        // For example C1, S1, C2 puts C1 under the host, S1 under the host and
                        // C2 under S1. Letters other than these four are skipped.
                        foreach (ImageServerCameraConfig isc in iscl.CameraConfig)
                        {
                            if (isc.itemType == 'C')
                            {
                                BaseInfo bi = new BaseInfo(new ItemID(ItemType.Camera, isc.guid.ToString()), subGuid, isc.name, "", false, false, 0);
                                allBi.Add(bi);
                            }
                            else if (isc.itemType == 'I')
                            {
                                allBi.Add(new BaseInfo(new ItemID(ItemType.Microphone, isc.guid.ToString()), subGuid, isc.name, "", false, false, 0));
                            }
                            else if (isc.itemType == 'O')
                            {
                                allBi.Add(new BaseInfo(new ItemID(ItemType.Speaker, isc.guid.ToString()), subGuid, isc.name, "", false, false, 0));
                            }
                            else if (isc.itemType == 'S')
                            {
                                subGuid = new ItemID(ItemType.Server, isc.guid.ToString());
                                allBi.Add(new BaseInfo(subGuid, guid, isc.name, "", false, false, 0));
                            }
                        }
                    }
                    iscl.Close();
                }
            }
            return allBi;
        }

        /// <summary>
        /// Lists what one host offers, using a fresh client with the host's own image server
        /// credentials; no session is needed. A recorder's top node is parented to its server, and
        /// any other top node has no parent.
        /// </summary>
        internal ArrayList checkImageServer(ConfigHost ch)
        {
            ArrayList allBi = new ArrayList();
            try
            {
                IImageServerClient iscl = ImageServerClientFactory.Create(ch.GuidHost, ch.Address, ch.ISPortInt, ch.ISUser, ch.ISPassword, ch.Type, true);
                iscl.WaitForConfig();
                if (iscl.IsConnected)
                {
                    ItemID parentId = ch.Type == ConfigHost.ServerType.Recorder ? new ItemID(ItemType.Server, ch.GuidParent.ToString()) : null;

                    ItemID guid = new ItemID(ItemType.Server, ch.GuidHost.ToString());
                    allBi.Add(new BaseInfo(guid, parentId, iscl.EngineName, "", false, false, 0));
                    foreach (ImageServerCameraConfig isc in iscl.CameraConfig)
                    {
                        // Unlike checkImageServerConfig, an 'S' sub-server node gets the top
                        // node's parent rather than the host, and any unknown letter is listed as
                        // a camera. Later items still go under the latest sub-server.
                        switch (isc.itemType)
                        {
                            case 'C':
                                allBi.Add(new BaseInfo(new ItemID(ItemType.Camera, isc.guid.ToString()), guid, isc.name, "", false, false, 0));
                                break;
                            case 'O':
                                allBi.Add(new BaseInfo(new ItemID(ItemType.Speaker, isc.guid.ToString()), guid, isc.name, "", false, false, 0));
                                break;
                            case 'I':
                                allBi.Add(new BaseInfo(new ItemID(ItemType.Microphone, isc.guid.ToString()), guid, isc.name, "", false, false, 0));
                                break;
                            case 'S':
                                guid = new ItemID(ItemType.Server, isc.guid);
                                allBi.Add(new BaseInfo(guid, parentId, isc.name, "", false, false, 0));
                                break;
                            default:
                                allBi.Add(new BaseInfo(new ItemID(ItemType.Camera, isc.guid.ToString()), guid, isc.name, "", false, false, 0));
                                break;
                        }
                    }
                }
                iscl.Close();
            }
            catch (Exception e)
            {
                // On any failure the items collected so far are returned.
                Log.Info("ServerController::checkImageServer", "Exception:" + e.Message);
                return allBi;
            }
            return allBi;
        }

        /// <summary>
        /// Shuts down in steps. First, disconnects are queued for every configured host under the
        /// lock. After one second a shutdown message goes to the image server and master server
        /// packet handlers. The final 1.1 s wait is longer than the run loop's one-second sleep,
        /// which gives the loop a chance to see shutDown and exit.
        /// </summary>
        internal void close()
        {
            lock (SyncRoot)
            {
                ArrayList serverList = ServerConfigManager.Instance.getAllConfigHost(Guid.Empty);
                foreach (ConfigHost ch in serverList)
                {
                    main.getPacketHandler(ch.Type).getQueue().enq(null, ch.GuidHost, "", Msg.Id.OUT_DISCONNECT, null, null);
                }
            }
            Thread.Sleep(1000);
            main.getPacketHandler(ConfigHost.ServerType.ImageServer).getQueue().enq(null, Guid.Empty, "", Msg.Id.OUT_SHUTDOWN, null, null);
            main.getPacketHandler(ConfigHost.ServerType.MasterServer).getQueue().enq(null, Guid.Empty, "", Msg.Id.OUT_SHUTDOWN, null, null);
            Thread.Sleep(500);
            shutDown = true;
            Thread.Sleep(1100);
        }
    }
}
