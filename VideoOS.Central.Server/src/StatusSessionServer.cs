/*
 * Runs one session with a management server on a dedicated thread. Connect stores the host, port
 * and parsed credentials and, for the MasterServer server type, starts runServer. runServer logs in, loads
 * the configuration, and registers the server's event types and each recorder's cameras, inputs
 * and outputs with the server controller and ItemStatus. It then loops about once a second,
 * reading control messages from inQueue and posting IN_CONNECTED, IN_ALIVE and IN_DISCONNECTED on
 * the shared packetQueue. The other public methods use the CommandService that thread creates, so
 * ActivateEvent and ActivateOutput do nothing until login has succeeded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using VideoOS.Common.CommandApi;
using System.Net;
using System.Threading;

namespace VideoOS.Central.Server
{
    class StatusSessionServer : IStatusSession
    {
        /// <summary>
        /// Control messages for this session, created in Connect; runServer takes at most one per
        /// loop pass and acts only on OUT_DISCONNECT and OUT_RELOADCONFIG, so any other id is
        /// dequeued and ignored.
        /// </summary>
        XQueue inQueue;
        /// <summary>
        /// Shared outbound queue handed in by Connect; every state message runServer posts here
        /// carries inQueue, guid and hostIP alongside its id.
        /// </summary>
        XQueue packetQueue;
        VideoOS.Central.Shared.Command.ServerSessionInfo ssi;
        /// <summary>
        /// Identifies this session: it is the login id, the owner of the registered event items,
        /// and the recorder id whose inputs BuildEventIds adds.
        /// </summary>
        Guid guid;
        Guid guidParent;
        string hostIP;
        int port;
        ThreadStart threadStart;
        Thread thread;

        /// <summary>
        /// Set by an OUT_DISCONNECT message, a failed keep-alive or any exception; the loop checks
        /// it only at the top of each pass, so the current pass always finishes.
        /// </summary>
        bool shutDown;
        bool connected = false;
        /// <summary>
        /// Starts true so the first pass loads the configuration; it is cleared only when a load
        /// actually begins, so a reload requested during the 10-minute wait is deferred rather than
        /// lost.
        /// </summary>
        bool checkConfig = true;

        CommandService scs;

        /// <summary>
        /// Rebuilt from configurationInfo on every load and null until the first load completes;
        /// BuildEventIds reads it.
        /// </summary>
        VideoOS.Shared.ServerAPI.ServerConfiguration config;
        VideoOS.Common.Proxy.Server.ConfigurationInfo configurationInfo;
        
        string userName = "";
        string password = "";
        string domainName = "";

        /// <summary>
        /// Static, so one table is shared by every session in the process; each configuration load
        /// resets the entry of every event type it reports to 0, under the table's SyncRoot.
        /// </summary>
        static Hashtable XPCOeventSeq= new Hashtable();
        /// <summary>
        /// Maps event-type and input ids to display text; BuildEventIds swaps in a new table and
        /// fills it while holding SyncRoot, so readers that take SyncRoot never see a half-filled
        /// table.
        /// </summary>
        public Hashtable XPCOeventIdsHash = new Hashtable();
        public object SyncRoot = new object();

        /// <summary>
        /// Milliseconds from DateTime.MinValue to the Unix epoch, so ticks / TicksPerMillisecond -
        /// epocOffset gives Unix milliseconds; one second after the epoch yields 1000.
        /// </summary>
        long epocOffset = new DateTime(1970, 1, 1).Ticks / TimeSpan.TicksPerMillisecond;
      
        internal StatusSessionServer(VideoOS.Central.Shared.Command.ServerSessionInfo ssi, Guid guid)
        {
            this.ssi = ssi;
            this.guid = guid;
        }

        /// <summary>
        /// Local-time ticks of the last completed BuildEventIds.
        /// </summary>
        long lastXPCOeventIdsHashUpdate;
        /// <summary>
        /// Earliest local tick at which the next configuration load may start; 0 lets the next load
        /// run at once.
        /// </summary>
        long lastConfigReloadPlusDelay;
        internal long LastXPCOeventIdsHashUpdate
        {
            get
            {
                return lastXPCOeventIdsHashUpdate;
            }
        }
        internal VideoOS.Shared.ServerAPI.ServerConfiguration ServerConfiguration
        {
            get { return config; }
        }

        internal VideoOS.Common.Proxy.Server.ConfigurationInfo ConfigurationInfo
        {
            get { return configurationInfo; }
        }
#region Private methods

        /// <summary>
        /// Rebuilds the id-to-text table from scratch. Fixed built-in event ids come first, then
        /// every configured event type, then the inputs of the recorder matching guid. Later
        /// entries are added only when the id is still absent, so a built-in label is never
        /// overwritten by "External Event".
        /// </summary>
        void BuildEventIds()
        {
            lock (SyncRoot)
            {
                XPCOeventIdsHash = new Hashtable();
                XPCOeventIdsHash.Add(VideoOS.Common.Integration.Definition.BuiltInEventTypes.EventIDs.DatabaseDiskFull, "Running Out of Disk Space");
                XPCOeventIdsHash.Add(VideoOS.Common.Integration.Definition.BuiltInEventTypes.EventIDs.DatabaseRepair, "Database being repaired");
                XPCOeventIdsHash.Add(VideoOS.Common.Integration.Definition.BuiltInEventTypes.EventIDs.DeviceSettingsChanged, "Settings Changed");
                XPCOeventIdsHash.Add(VideoOS.Common.Integration.Definition.BuiltInEventTypes.EventIDs.DeviceSettingsChangedError, "Settings Changed Error");
                XPCOeventIdsHash.Add(VideoOS.Common.Integration.Definition.BuiltInEventTypes.EventIDs.ArchiveDiskUnavailable, "Archive Failure: Disk Unavailable");
                XPCOeventIdsHash.Add(VideoOS.Common.Integration.Definition.BuiltInEventTypes.EventIDs.ArchiveDiskAvailable, "Archive Disk Available");
                XPCOeventIdsHash.Add(VideoOS.Common.Integration.Definition.BuiltInEventTypes.EventIDs.MotionStarted, "Motion Detected");
                XPCOeventIdsHash.Add(VideoOS.Common.Integration.Definition.BuiltInEventTypes.EventIDs.MotionStopped, "Motion End");

                foreach (VideoOS.Common.Proxy.Server.EventTypeInfo ei in config.RawProxy.EventTypes)
                {
                    // The null test keeps Hashtable.Add from throwing on an id that is already
                    // present.
                    if (XPCOeventIdsHash[ei.EventTypeId] == null)
                    {
                        XPCOeventIdsHash.Add(ei.EventTypeId, "External Event");
                    }
                }
                // External events (configured as input events
                foreach (VideoOS.Shared.ServerAPI.Recorder recorder in config.Recorders)
                {
                    // Only the recorder whose id equals this session's guid contributes its
                    // inputs.
                    if (recorder.RecorderId == guid)
                    {
                        foreach (VideoOS.Shared.ServerAPI.Input input in recorder.Inputs)
                        {
                            if (XPCOeventIdsHash[input.DeviceId] == null)
                            {
                                XPCOeventIdsHash.Add(input.DeviceId, "External Event");
                            }
                        }
                    }
                }
            }
            // Stamped after the lock is released, so the time marks a completed table.
            lastXPCOeventIdsHashUpdate = DateTime.Now.Ticks;
        }




        /// <summary>
        /// Thread body of the session. A failure during login or the first load lands in the outer
        /// catch, and so does any later exception. Every exit path ends by posting IN_DISCONNECTED.
        /// </summary>
        void runServer()
        {
            try
            {
                scs = new CommandService(hostIP.Trim(), port + "", new NetworkCredential(userName, password, domainName));
                scs.Login(guid);
                ssi.connectTime= DateTime.Now.ToUniversalTime();
                Log.Debug("StatusSession", "Server connection established to:" + hostIP);
                // Set before IN_CONNECTED is posted, so a listener reacting to that message
                // already sees Connected as true.
                connected = true;
                packetQueue.enq(inQueue, guid, hostIP, Msg.Id.IN_CONNECTED, null, null);
                checkConfig = true;
                lastConfigReloadPlusDelay = 0;
                ServerController sc = Server.Instance.getServerController();
                sc.setAliveInterval(guid, 60);
                // Counts passes of about one second each; with the post-increment test below, the
                // keep-alive fires when the count reaches 21, that is on every 22nd pass.
                int aliveCount = 0;
                while (!shutDown)
                {
                    if (checkConfig)
                    {
                        // With the 10-minute delay set below, a reload requested 3 minutes after a
                        // load runs about 7 minutes later.
                        if (DateTime.Now.Ticks > lastConfigReloadPlusDelay)
                        {
                            checkConfig = false;
                            lastConfigReloadPlusDelay = DateTime.Now.Ticks + 10 * TimeSpan.TicksPerMinute;
                            // Traffic statistics are fixed per-request and per-item estimates, not
                            // measured sizes.
                            ssi.bytesSent += 250;ssi.pckSent++;
                            configurationInfo = scs.GetConfiguration();
                            scs.SetLookupConfiguration(configurationInfo);
                            config = new VideoOS.Shared.ServerAPI.ServerConfiguration(configurationInfo);
                            ssi.trafficTime = DateTime.Now.ToUniversalTime(); ssi.bytesRcv += 250;ssi.pckRcv++;
                            ArrayList availItemList = new ArrayList();
                            // Each event type becomes an item owned by the session guid, is listed
                            // as available, and has its sequence counter restarted at 0.
                            foreach (VideoOS.Common.Proxy.Server.EventTypeInfo ei in config.RawProxy.EventTypes)
                            {
                                ssi.bytesRcv += 512;
                                sc.addItem(guid, ei.EventTypeId, Shared.Info.ItemType.Event, 0x1, ei.Name);
                                availItemList.Add(ei.EventTypeId.ToString());
                                lock (XPCOeventSeq.SyncRoot)
                                    XPCOeventSeq[ei.EventTypeId] = 0L;
                            }
                            ItemStatus.getInstance().UpdateItemAvailableList(guid, availItemList);

                            // Getting information about all recorders

                            Hashtable recorders = new Hashtable();
                            foreach (VideoOS.Shared.ServerAPI.Recorder recorder in config.Recorders)
                            {
                                // Recorders without a description or time zone name are skipped
                                // entirely: no items are registered for them, and they are left
                                // out of the table passed to checkRecorderList.
                                if (recorder.Description != null && (recorder.TimeZoneName != null))
                                {
                                    recorders.Add(recorder.RecorderId, "");
                                    ssi.bytesRcv += 512;
                                    availItemList = new ArrayList();
                                    ArrayList outputList = new ArrayList();
                                    string host = recorder.WebServerUri.Host;
                                    int port = recorder.WebServerUri.Port;
                                    // The controller stores each recorder under this session with
                                    // its web server host and port.
                                    sc.addRecorder(guid, recorder.RecorderId, host, port, recorder.Name);

                                    // Cameras and inputs make up the recorder's available item
                                    // list, while outputs go to a separate output list.
                                    foreach (VideoOS.Shared.ServerAPI.Camera camera in recorder.Cameras)
                                    {
                                        ssi.bytesRcv += 512;
                                        sc.addItem(recorder.RecorderId, camera.DeviceId, Shared.Info.ItemType.Camera, 0x0, camera.Name);
                                        availItemList.Add(camera.DeviceId.ToString());
                                        Shared.Command.BaseItem item = ItemStatus.getInstance().Item(camera.DeviceId.ToString());
                                        // The camera's item is looked up by its id string and
                                        // given properties built from the camera configuration.
                                        item.Properties = ImageServerClientServer.BuildProperties(camera);
                                    }
                                    foreach (VideoOS.Shared.ServerAPI.Input input in recorder.Inputs)
                                    {
                                        ssi.bytesRcv += 512;
                                        sc.addItem(recorder.RecorderId, input.DeviceId, Shared.Info.ItemType.Input, 0x0, input.Name);
                                        availItemList.Add(input.DeviceId.ToString());
                                    }
                                    foreach (VideoOS.Shared.ServerAPI.Output output in recorder.Outputs)
                                    {
                                        ssi.bytesRcv += 512;
                                        sc.addItem(recorder.RecorderId, output.DeviceId, Shared.Info.ItemType.Output, 0x0, output.Name);
                                        outputList.Add(output.DeviceId.ToString());
                                    }
                                    ReadOnlyCollection<VideoOS.Shared.ServerAPI.Speaker> speakers = config.GetSpeakers(recorder.RecorderId);
                                    foreach (VideoOS.Shared.ServerAPI.Speaker speaker in speakers)
                                    {
                                    }
                                    ReadOnlyCollection<VideoOS.Shared.ServerAPI.Microphone> microphones = config.GetMicrophones(recorder.RecorderId);
                                    foreach (VideoOS.Shared.ServerAPI.Microphone microphone in microphones)
                                    {
                                    }

                                    ItemStatus.getInstance().UpdateItemAvailableList(recorder.RecorderId, availItemList);
                                    ItemStatus.getInstance().UpdateItemAvailableOutputList(recorder.RecorderId, outputList);
                                }
                            }
                            // Receives only the ids of recorders accepted above.
                            sc.checkRecorderList(guid, recorders);

                            // External events (configured as general events)
                            BuildEventIds();
                        }
                    }
                    // Handling one message per pass means a backlog drains at about one message
                    // per second.
                    if (inQueue.count() != 0)
                    {
                        Msg msg = inQueue.deq();
                        if (msg.messageId == Msg.Id.OUT_DISCONNECT)
                        {
                            shutDown = true;
                        }
                        else if (msg.messageId == Msg.Id.OUT_RELOADCONFIG)
                        {
                            checkConfig = true;
                        }
                    }
                    Thread.Sleep(1 * 1000);
                    // The keep-alive request gives the link regular traffic; any failure marks the
                    // connection as lost.
                    if (aliveCount++ > 20)
                    {
                        try
                        {
                            scs.GetSmartClientVersion(); // Just a way to send some data that can be used to make connection alive
                            ssi.trafficTime = DateTime.Now.ToUniversalTime(); ssi.bytesSent += 100; ssi.bytesRcv += 100; ssi.pckSent++; ssi.pckRcv++;
                        }
                        catch (Exception) // Connection was lost !
                        {
                            // The pass still finishes and posts one more IN_ALIVE before the loop
                            // exits.
                            shutDown = true;
                        }
                        aliveCount = 0;
                    }
                    // Posted on every pass, roughly once a second, whether or not a keep-alive was
                    // sent.
                    packetQueue.enq(inQueue, guid, hostIP, Msg.Id.IN_ALIVE, null, null);
                }
                Log.Debug("StatusSession", "connection closed to:" + hostIP);
            }
            catch (Exception e)
            {
                // Only failures after a successful login are logged, preferring the inner
                // exception's message; a failed login ends without a log entry.
                if (connected)
                {
                    if (e.InnerException != null)
                    {
                        Log.Info("StatusSession", "mainloop: (" + hostIP + ") session closed : " + e.InnerException.Message);
                    }
                    else
                    {
                        Log.Info("StatusSession", "mainloop: (" + hostIP + ") session closed : " + e.Message);
                    }
                }
                shutDown = true;
            }
            // Reached on every exit path, so listeners always get IN_DISCONNECTED; connected is
            // cleared only after that message is posted.
            packetQueue.enq(inQueue, guid, hostIP, Msg.Id.IN_DISCONNECTED, null, null);
            connected = false;
        }

        #endregion

        #region Public methods
        public bool Connect(VideoOS.Central.Shared.Command.ConfigHost ch, XQueue packetQueue, CommandService scs, StatusSessionServer sss)
        {
            hostIP = ch.Address;
            port = ch.CentralPortInt;
            this.packetQueue = packetQueue;
            inQueue = new XQueue();
            guidParent = ch.GuidParent;
            string[] split = ch.CentralUser.Split(new char[] { '\\' });
            if (split.Length > 2)
            {
                userName = split[2];
                domainName = split[0];
            }
            else if (split.Length > 1)
            {
                userName = split[1];
                domainName = split[0];
            }
            else
            {
                userName = split[0];
            }
            password = ch.CentralPassword;

            try
            {
                if (ch.Type == VideoOS.Central.Shared.Command.ConfigHost.ServerType.MasterServer)
                {
                    this.scs = null;
                    threadStart = new ThreadStart(this.runServer);
                    thread = new Thread(threadStart);
                    // Naming the thread after the host address tells sessions apart in thread
                    // lists.
                    thread.Name = "ServerSession:" + ch.Address;
                    thread.Start();
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Info("HostSession", "connect:" + ch.Address + " Exception :" + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Fetches a JPEG at or after the given local ticks, trying up to 5 times with a one-second
        /// sleep after each empty result, so the wait can reach about 5 seconds. It then falls back
        /// to JPEGGetAt. It returns null when nothing is found or on any exception, including a
        /// call made before the CommandService exists.
        /// </summary>
        public byte[] GetImage(Guid cameraGuid, long ticks, out ArrayList headers)
        {
            headers = new ArrayList();
            #region AlternativeMethod
            try
            {
                DateTime t = new DateTime(ticks);
                int tries = 5;
                VideoOS.Common.Proxy.Recorder.JPEGData jd = null;
                while (tries-- > 0 && (jd == null || jd.Data.Length == 0))
                {
                    jd = scs.JPEGGetAtOrAfter(cameraGuid, t);
                    if (jd == null || jd.Data.Length == 0)
                        Thread.Sleep(1000);
                }

                if (jd == null || jd.Data.Length == 0)
                {
                    jd = scs.JPEGGetAt(cameraGuid, t);
                }

                if (jd == null || jd.Data.Length == 0)
                {
                    return null;
                }
                headers.Add("Content-length :" + jd.Data.Length);

                // Falls back to the requested time when the image carries no timestamp; otherwise
                // the image's own time is reported as Unix milliseconds.
                long unixTime = ticks / TimeSpan.TicksPerMillisecond - epocOffset;
                if (jd.Time.Ticks > 0)
                    unixTime = jd.Time.Ticks / TimeSpan.TicksPerMillisecond - epocOffset;

                headers.Add("Current :" + unixTime);

                return jd.Data;
            }
            catch (Exception)
            {
                return null;
            }
            #endregion
        }

        public void ActivateEvent(Guid eventId)
        {
            // Ignored silently while no session is logged in.
            if (!connected) return;
            scs.EventTrigger(eventId);
        }

        public void ActivateOutput(Guid eventId)
        {
            if (!connected) return;
            // Pulses the output for one second.
            scs.OutputTrigger(eventId, new TimeSpan(0, 0, 1));
        }

        public bool Connected
        {
            get
            {
                return connected;
            }
        }

        public XQueue Queue()
        {
            return inQueue;
        }

        public CommandService GetSCS()
        {
            // Null until runServer has created the service.
            return scs;
        }

        /// <summary>
        /// Rejoins the parsed parts; for a three-part login the middle part is not included, so
        /// "a\b\c" comes back as "a\c".
        /// </summary>
        public string GetDomainUser()
        {
            if (!String.IsNullOrEmpty(domainName))
                return domainName + "\\" + userName;
            else
                return userName;
        }

        public string GetPassword()
        {
            return password;
        }
        #endregion
    }
}
