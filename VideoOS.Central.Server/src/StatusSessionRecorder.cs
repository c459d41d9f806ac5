/*
 * Keeps one status session open to a recorder through a command service and turns what the
 * recorder reports into item events, alarms and queue messages. Connect stores the host and login
 * details and, for recorders only, starts a background thread that runs runRecorder. That thread
 * opens the session, subscribes to configuration, event and device status, and then polls
 * GetStatus in a loop, handing each batch to ShowStatus. It reports progress to the shared
 * packetQueue as connected, alive and disconnected messages. The loop ends when OUT_DISCONNECT
 * arrives on inQueue, when the server shuts down, or when any call throws. The same command
 * service also serves snapshot requests and event and output triggers, which act only while the
 * session is connected.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Management;
using System.Diagnostics;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using System.ServiceModel.Security;
using System.ServiceModel.Description;
using System.ServiceModel;
using DecodeManaged;


namespace VideoOS.Central.Server
{
    /// <summary>
    /// One instance per recorder host. guid identifies the recorder both when its configuration is
    /// looked up and when event sources are matched; guidParent is used as the address of reload
    /// requests.
    /// </summary>
    internal class StatusSessionRecorder : IStatusSession
    {
        /// <summary>
        /// Holds messages addressed to this session. Connect creates it, and only the session
        /// thread reads it: that thread acts on OUT_DISCONNECT and drops anything else.
        /// </summary>
        private XQueue inQueue;
        /// <summary>
        /// Shared outgoing queue supplied by Connect. Every message put on it carries this
        /// session's inQueue, guid and host address.
        /// </summary>
        private XQueue packetQueue;
        private VideoOS.Central.Shared.Command.ServerSessionInfo ssi;
        private Guid guid;
        private Guid guidParent;
        string hostIP;
        int port;
        private ThreadStart threadStart;
        private Thread thread;
        private bool shutDown = false;
        private Guid sessionId = Guid.Empty;
        /// <summary>
        /// True only between a successful StartStatusSession and the end of runRecorder.
        /// ActivateEvent and ActivateOutput do nothing while it is false.
        /// </summary>
        private bool connected = false;
        private VideoOS.Common.CommandApi.CommandService scs;

        private VideoOS.Shared.ServerAPI.ServerConfiguration config;
        private string userName = "";
        private string password = "";
        private string domainName = "";

        bool firstTime = true;
        /// <summary>
        /// Maps each subscribed event id to the event text that is passed to alarms and item
        /// events. It is replaced wholesale by a clone of the server's table whenever the server
        /// reports a newer update.
        /// </summary>
        Hashtable XPCOeventIdsHash = new Hashtable();
        /// <summary>
        /// The last sequence numbers of this session, keyed by event id; only the session thread
        /// uses them, and a new session starts with none.
        /// </summary>
        Hashtable XPCOeventSeq = new Hashtable();
        private StatusSessionServer statusSessionServer;
        /// <summary>
        /// Tick count of the last subscription pass. Because it starts at 0, the first poll
        /// subscribes as soon as the server's update value is positive.
        /// </summary>
        private long lastXPCOeventIdsHashSubscribed = 0;
        /// <summary>
        /// Milliseconds from the start of DateTime to 1970-01-01, so ticks / 10000 - epocOffset
        /// gives milliseconds since the Unix epoch.
        /// </summary>
        long epocOffset = new DateTime(1970, 1, 1).Ticks / 10000;

        private VideoOS.Common.Proxy.Recorder.RecorderCommandService recorderService;


        internal StatusSessionRecorder(VideoOS.Central.Shared.Command.ServerSessionInfo ssi, Guid guid)
        {
            this.ssi = ssi;
            this.guid = guid;
        }
        public bool Connect(VideoOS.Central.Shared.Command.ConfigHost ch, XQueue packetQueue, VideoOS.Common.CommandApi.CommandService scs, StatusSessionServer statusSessionServer)
        {
            hostIP = ch.Address;
            port = ch.CentralPortInt;
            this.packetQueue = packetQueue;
            this.inQueue = new XQueue();
            this.guidParent = ch.GuidParent;
            this.statusSessionServer = statusSessionServer;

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
                userName = split[0];
            password = ch.CentralPassword;


            try
            {
                if (ch.Type == VideoOS.Central.Shared.Command.ConfigHost.ServerType.ImageServer)
                {   // eventserver do not have status
                }
                else if (ch.Type == VideoOS.Central.Shared.Command.ConfigHost.ServerType.Recorder)
                {
                    // scs is stored only for recorders. For an event server GetSCS therefore
                    // returns null, and GetImage ends in its catch block and returns null.
                    this.scs = scs;

                    // all RecorderStatus related actions through SCS 
                    threadStart = new ThreadStart(runRecorder);
                    thread = new Thread(threadStart);
                    thread.Name = "RecorderSession:" + ch.Address;
                    thread.Start();
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Info("HostSession", "connect:" + ch.Address + " Exception :" + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Body of the session thread. Whatever path it takes, including a recorder that reports no
        /// connection or a StartStatusSession that throws, it always ends by enqueueing
        /// IN_DISCONNECTED and clearing connected.
        /// </summary>
        private void runRecorder()
        {
            try
            {
                RecorderStatusServiceCentral rssc = new RecorderStatusServiceCentral(scs, guid, guidParent);

                // If the service object reports no connection, the whole session block is skipped
                // and only the final disconnect message is sent.
                if (rssc.Connected)
                {
                    try
                    {
                        // Start the status session using SCS
                        sessionId = rssc.StartStatusSession();
                        connected = true;
                    }
                    catch (Exception)
                    {
                        connected = false;
                    }
                    if (connected)
                    {
                        ssi.connectTime = DateTime.Now.ToUniversalTime();
                        Log.Debug("StatusSession", "Server connection established to:" + hostIP);

                        // IN_CONNECTED goes out before any subscription, so consumers learn of the
                        // connection even if a subscription call then throws and closes the
                        // session.
                        packetQueue.enq(inQueue, guid, hostIP, Msg.Id.IN_CONNECTED, null, null);

                        // Subscribe configuration status
                        rssc.SubscribeConfigurationStatus(sessionId, true);

                        ServerController sc;
                        if ((sc = Server.Instance.getServerController()) != null) // the status session started before the serverController was started - OK
                            sc.setAliveInterval(this.guid, 120);

                        // Every exception in the inner loop also sets shutDown, so the outer loop
                        // exits right after its Sleep(1) and leads straight to StopStatusSession.
                        while ((shutDown == false) && (Server.ShuttingDown == false))
                        {
                            try
                            {
                                while ((shutDown == false) && (Server.ShuttingDown == false))
                                {
                                    // Only one queued message is taken per poll. Messages other
                                    // than OUT_DISCONNECT are dequeued and discarded.
                                    if (inQueue.count() != 0)
                                    {
                                        Msg m = inQueue.deq();
                                        if (m.messageId == Msg.Id.OUT_DISCONNECT)
                                            shutDown = true;
                                    }
                                    if (shutDown)
                                        break;


                                    // The traffic counters in ssi are estimates. Each request and
                                    // each reply adds a fixed 250 bytes, and a non-empty batch
                                    // adds 512 plus 100 per item; for example, 3 items add 812
                                    // bytes on top of the reply's 250.
                                    ssi.bytesSent += 250;
                                    ssi.pckSent++;


                                    // Get status using SCS
                                    VideoOS.Common.Proxy.Recorder.Status.StatusBase[] statusList;
                                    // The inner loop has no sleep of its own, so its pace is set
                                    // by how long GetStatus takes to return.
                                    statusList = rssc.GetStatus(sessionId, 4000);



                                    ssi.bytesRcv += 250;
                                    ssi.pckRcv++;
                                    ssi.trafficTime = DateTime.Now.ToUniversalTime();

                                    if ((statusList != null) && (statusList.Length > 0))
                                    {
                                        ssi.bytesRcv += (512 + statusList.Length * 100);
                                        ShowStatus(statusList);
                                    }


                                    // loop to here when status has been received message - Alive
                                    packetQueue.enq(inQueue, guid, hostIP, Msg.Id.IN_ALIVE, null, null);



                                    // Subscriptions are refreshed whenever the server's update
                                    // stamp is greater than the tick count stored at the last
                                    // refresh.
                                    if (statusSessionServer.LastXPCOeventIdsHashUpdate > lastXPCOeventIdsHashSubscribed)
                                    {
                                        lock (statusSessionServer.SyncRoot)
                                        {       // get a clone in order to live
                                            // Cloning under the server's SyncRoot gives this
                                            // thread its own table. ShowStatus can then read it
                                            // without locking while the server keeps changing the
                                            // original.
                                            XPCOeventIdsHash = (Hashtable)statusSessionServer.XPCOeventIdsHash.Clone();
                                        }

                                        // The keys of the cloned table become the event
                                        // subscription, so each subscribed id has a text entry for
                                        // ShowStatus to use.
                                        Guid[] eventIds = new Guid[XPCOeventIdsHash.Keys.Count];
                                        int i = 0;
                                        foreach (Guid g in XPCOeventIdsHash.Keys)
                                            eventIds[i++] = g;

                                        rssc.SubscribeEventStatus(sessionId, eventIds);

                                        // Device subscriptions are renewed on the same trigger. If
                                        // the recorder is missing from the configuration,
                                        // findConfig throws and the catch below closes the
                                        // session.
                                        SubscribeDevices(rssc);

                                        lastXPCOeventIdsHashSubscribed = DateTime.Now.Ticks;
                                    }
                                }
                            }

                            catch (Exception ex)
                            {
                                // Any failure while polling or subscribing ends the session
                                // instead of retrying; StopStatusSession is still called
                                // afterwards.
                                Log.Error("StatusSession", "Closing: " + ex.Message);
                                shutDown = true;
                            }
                            Thread.Sleep(1);
                        }
                        // If StopStatusSession itself throws, the outer catch logs it and the
                        // disconnect message is still sent.
                        rssc.StopStatusSession(sessionId);
                        Log.Debug("StatusSession", "connection closed to:" + hostIP);
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Error("StatusSession", "mainloop: (" + hostIP + ") exception : " + ex.Message);
                shutDown = true;
            }
            // disconnected
            packetQueue.enq(inQueue, guid, hostIP, Msg.Id.IN_DISCONNECTED, null, null);
            connected = false;
        }
        /// <summary>
        /// Builds one array of device ids: cameras first, then inputs, then outputs. For a recorder
        /// with 2 cameras, 1 input and no outputs, it holds 3 ids in that order. An empty array
        /// skips the call.
        /// </summary>
        private void SubscribeDevices(RecorderStatusServiceCentral rssc)
        {
            VideoOS.Common.Proxy.Server.RecorderInfo ri = findConfig(guid);
            Guid[] deviceIds = new Guid[ri.Cameras.Length + ri.Inputs.Length + ri.Outputs.Length];
            int i = 0;
            foreach (VideoOS.Common.Proxy.Server.CameraInfo camera in ri.Cameras)
                deviceIds[i++] = camera.DeviceId;
            foreach (VideoOS.Common.Proxy.Server.InputInfo input in ri.Inputs)
                deviceIds[i++] = input.DeviceId;
            foreach (VideoOS.Common.Proxy.Server.OutputInfo output in ri.Outputs)
                deviceIds[i++] = output.DeviceId;
            if (deviceIds.Length > 0)
                rssc.SubscribeDeviceStatus(sessionId, deviceIds);
        }

        /// <summary>
        /// Searches the shared configuration's recorders by id while holding a lock on the
        /// configuration object, the same object other users of that data lock on. It throws when
        /// no recorder matches rather than returning null.
        /// </summary>
        private VideoOS.Common.Proxy.Server.RecorderInfo findConfig(Guid id)
        {
            lock (statusSessionServer.ConfigurationInfo)
            {
                foreach (VideoOS.Common.Proxy.Server.RecorderInfo ri in statusSessionServer.ConfigurationInfo.Recorders)
                {
                    if (ri.RecorderId == id)
                    {
                        return ri;
                    }
                }
            }
            throw new Exception("Recorder ID not found");
        }

        /// <summary>
        /// Handles each status by its type. Event statuses are acted on only if their event id is
        /// in the subscribed table, and device statuses only if their device id is a known item. A
        /// configuration change asks for a reload. Items are looked up in the ItemStatus singleton
        /// by the string form of the id.
        /// </summary>
        private void ShowStatus(VideoOS.Common.Proxy.Recorder.Status.StatusBase[] statusList)
        {
            ItemStatus itemStatus = ItemStatus.getInstance();
            foreach (VideoOS.Common.Proxy.Recorder.Status.StatusBase sb in statusList)
            {
                if (sb is VideoOS.Common.Proxy.Recorder.Status.EventStatus)
                {
                    VideoOS.Common.Proxy.Recorder.Status.EventStatus es = sb as VideoOS.Common.Proxy.Recorder.Status.EventStatus;
                    Guid eventId = es.EventId;
                    Guid sourceId = es.SourceId;

                    // The source id is tried first, then the event id. An event whose source is
                    // not a known item can therefore still map to an item registered under the
                    // event's own id.
                    VideoOS.Central.Shared.Command.BaseItem bi = itemStatus.Item(sourceId.ToString());
                    if (bi == null)
                        bi = itemStatus.Item(eventId.ToString());

                    // An event whose source is this recorder becomes a server alarm against this
                    // recorder's config host, even when no item matches.
                    if (XPCOeventIdsHash[eventId] != null && es.SourceId == this.guid)
                    {   // this SERVER!
                        VideoOS.Central.Shared.Command.ConfigHost ch = Managers.ServerConfigManager.Instance.getConfigHost(this.guid);
                        if (ch != null)
                            Server.Instance.getServerController().createServerAlarm(ssi, (string)XPCOeventIdsHash[eventId], ch);
                    }
                    else if (XPCOeventIdsHash[eventId] != null && bi != null)
                    {
                        // Server items raise a server alarm against the config host of the source.
                        // Cameras and outputs raise an item event with the event text and the
                        // recorder's timestamp.
                        if (bi.Type == VideoOS.Central.Shared.Info.ItemType.Server)
                        {   // SERVER status
                            VideoOS.Central.Shared.Command.ConfigHost ch = Managers.ServerConfigManager.Instance.getConfigHost(sourceId);
                            if (ch != null)
                                Server.Instance.getServerController().createServerAlarm(ssi, (string)XPCOeventIdsHash[eventId], ch);
                        }
                        else if (bi.Type == VideoOS.Central.Shared.Info.ItemType.Camera || bi.Type == VideoOS.Central.Shared.Info.ItemType.Output)
                        {
                            VideoOS.Central.Shared.Command.ConfigHost ch = Managers.ServerConfigManager.Instance.getConfigHost(bi.ParentGuid);
                            DateTime time = es.Time;
                            string status = (string)XPCOeventIdsHash[eventId];
                            itemStatus.EventFromItem(bi, status, null, bi.ParentGuid, ch.EngineName, ch.EventEnable, time);
                        }
                        else if (bi.Type == VideoOS.Central.Shared.Info.ItemType.Input)
                        {
                            bool skip = false;
                            // Input events are checked against the last sequence number stored for
                            // that event id. A number not greater than the stored one, for example
                            // 7 after 7, is skipped as already handled; the first one is stored.
                            if (XPCOeventSeq[eventId] != null)
                            {
                                long oldseq = (long)XPCOeventSeq[eventId];
                                if (es.SequenceNo <= oldseq)
                                    skip = true;
                                else
                                    XPCOeventSeq[eventId] = es.SequenceNo;
                            }
                            else
                                XPCOeventSeq[eventId] = es.SequenceNo;
                            if (!skip)
                            {
                                VideoOS.Central.Shared.Command.ConfigHost ch = Managers.ServerConfigManager.Instance.getConfigHost(bi.ParentGuid);
                                DateTime time = es.Time;
                                string status = (string)XPCOeventIdsHash[eventId];
                                itemStatus.EventFromItem(bi, status, null, bi.ParentGuid, ch.EngineName, ch.EventEnable, time);
                            }
                        }
                    }
                }
                else if (sb is VideoOS.Common.Proxy.Recorder.Status.DeviceStatusBase)
                {
                    VideoOS.Common.Proxy.Recorder.Status.DeviceStatusBase ds = sb as VideoOS.Common.Proxy.Recorder.Status.DeviceStatusBase;
                    string id = ds.DeviceId.ToString();
                    VideoOS.Central.Shared.Command.BaseItem bi = itemStatus.Item(id);
                    if (bi != null)
                    {
                        VideoOS.Central.Shared.Command.ConfigHost ch = Managers.ServerConfigManager.Instance.getConfigHost(bi.ParentGuid);

                        // The event time is the recorder's status time, not the local clock.
                        DateTime time = sb.Time;
                        string status = null;

                        // Any device status for an item marked Unknown first clears the mark and
                        // notifies MapManager. The item's map state is refreshed before the status
                        // itself is applied.
                        if (bi.Unknown)
                        {   // Is the RS available after it was set Unknown?
                            bi.Unknown = false;
                            Managers.MapManager.Instance.statusChanged(itemStatus, bi.Id);
                        }

                        if (ds is VideoOS.Common.Proxy.Recorder.Status.CameraDeviceStatus)
                        {
                            // A camera reporting an error raises events only while the item is
                            // still Operativ; nothing is raised for a camera already treated as
                            // not operative.
                            if (ds.Error)
                            {
                                if (bi.Operativ)
                                {
                                    // Unknown was cleared just above, so this test comes down to
                                    // Enabled. The Enabled event goes out before Not Responding,
                                    // with the same timestamp.
                                    if (bi.Unknown || bi.Enabled == false)    // Not enabled simulate enabled
                                    {
                                        status = "Enabled";
                                        itemStatus.EventFromItem(bi, status, null, bi.ParentGuid, ch.EngineName, ch.EventEnable, time);
                                    }
                                    status = "Not Responding";
                                    itemStatus.EventFromItem(bi, status, null, bi.ParentGuid, ch.EngineName, ch.EventEnable, time);
                                }


                            }
                            else
                            {
                                // Without an error, the enabled flag and the started flag are
                                // compared with the item separately. One status can therefore
                                // raise both an Enabled or Disabled event and a Responding event.
                                if (ds.Enabled != bi.Enabled)
                                {
                                    if (ds.Enabled)
                                        status = "Enabled";
                                    else
                                        status = "Disabled";
                                    itemStatus.EventFromItem(bi, status, null, bi.ParentGuid, ch.EngineName, ch.EventEnable, time);
                                }
                                // A change in started state raises an event only for an enabled
                                // camera: started gives Responding, and not started gives Not
                                // Responding. For example, Started false with Enabled false raises
                                // nothing here.
                                if (ds.Started != bi.Operativ)
                                {
                                    if (ds.Started)
                                    {
                                        if (ds.Enabled)
                                            status = "Responding";
                                        else
                                            status = null;
                                    }
                                    else
                                    {
                                        if (ds.Enabled)
                                            status = "Not Responding";
                                        else
                                            status = null;
                                    }
                                    if (status != null)
                                    {
                                        itemStatus.EventFromItem(bi, status, null, bi.ParentGuid, ch.EngineName, ch.EventEnable, time);
                                    }
                                }

                            }
                        }
                        else if (ds is VideoOS.Common.Proxy.Recorder.Status.InputDeviceStatus)
                        {
                            VideoOS.Common.Proxy.Recorder.Status.InputDeviceStatus ids = ds as VideoOS.Common.Proxy.Recorder.Status.InputDeviceStatus;

                            // Only the Active state of an input raises an event; an inactive input
                            // is ignored.
                            if (ids.State == VideoOS.Common.Proxy.Recorder.Status.IOState.Active)
                            {
                                status = "External Event";
                                itemStatus.EventFromItem(bi, status, null, bi.ParentGuid, ch.EngineName, ch.EventEnable, time);
                            }

                        }
                        else if (ds is VideoOS.Common.Proxy.Recorder.Status.OutputDeviceStatus)
                        {
                            VideoOS.Common.Proxy.Recorder.Status.OutputDeviceStatus ods = ds as VideoOS.Common.Proxy.Recorder.Status.OutputDeviceStatus;
                            // Outputs report both edges: Active raises Output Activated and
                            // Inactive raises Output Deactivated. Any other state raises nothing.
                            if (ods.State == VideoOS.Common.Proxy.Recorder.Status.IOState.Active)
                            {
                                status = "Output Activated";
                                itemStatus.EventFromItem(bi, status, null, bi.ParentGuid, ch.EngineName, ch.EventEnable, time);
                            }

                            if (ods.State == VideoOS.Common.Proxy.Recorder.Status.IOState.Inactive)
                            {
                                status = "Output Deactivated";
                                itemStatus.EventFromItem(bi, status, null, bi.ParentGuid, ch.EngineName, ch.EventEnable, time);
                            }
                        }


                    }
                }
                else if (sb is VideoOS.Common.Proxy.Recorder.Status.ConfigurationChangedStatus)
                {
                    // A configuration change on the recorder asks for a configuration reload,
                    // addressed with guidParent rather than this recorder's guid.
                    packetQueue.enq(inQueue, guidParent, "rec22", Msg.Id.OUT_RELOADCONFIG, null, null);
                }
                firstTime = false;
            }
        }
        /// <summary>
        /// Fetches a JPEG from this recorder at or after the given DateTime ticks and fills headers
        /// with its length and time. It returns null, with headers left empty, when no image is
        /// found or any call throws.
        /// </summary>
        public byte[] GetImage(Guid cameraGuid, long ticks, out ArrayList headers)
        {
            headers = new ArrayList();
            try
            {
                DateTime dt = new DateTime(ticks);
                // 5 retries with one second time out - to increase chances the next camera is running in same thread.
                int retry = 5;
                VideoOS.Common.Proxy.Recorder.JPEGData data = null;
                // Makes up to five calls, and each empty result is followed by a one-second sleep,
                // including the fifth. A camera with no image therefore delays the caller about
                // five seconds before the single JPEGGetAt fallback.
                while (retry-- > 0 && (data == null || data.Data.Length == 0))
                {
                    data = scs.JPEGGetAtOrAfter(cameraGuid, dt);

                    if (data == null || data.Data.Length == 0)
                        Thread.Sleep(1000);
                }
                if (data == null || data.Data.Length == 0)
                    data = scs.JPEGGetAt(cameraGuid, dt);

                if (data == null || data.Data.Length == 0)
                    return null;
                headers.Add("Content-length :" + data.Data.Length);
                // The value is in milliseconds since 1970; for example, the ticks of 1970-01-01
                // 00:00:01 give 1000. When the image carries its own positive time, that time
                // replaces the requested one.
                long unixTime = ticks / 10000 - epocOffset;
                if (data.Time.Ticks > 0)
                    unixTime = data.Time.Ticks / 10000 - epocOffset;

                headers.Add("Current :" + unixTime);
                return data.Data;
            }
            catch (Exception) // Normal as many cameras requests always unsuccessful.
            {
                return null;
            }
        }


        /// <summary>
        /// Triggers the event through the command service only while connected; otherwise the call
        /// is ignored without any error.
        /// </summary>
        public void ActivateEvent(Guid eventId)
        {
            if (connected)
                scs.EventTrigger(eventId);
        }

        /// <summary>
        /// Uses the same connected guard as ActivateEvent and passes a one-second TimeSpan with the
        /// output trigger.
        /// </summary>
        public void ActivateOutput(Guid eventId)
        {
            if (connected)
                scs.OutputTrigger(eventId,new TimeSpan(0,0,1));
        }

        public bool Connected
        {
            get { return connected; }
        }

        /// <summary>
        /// Returns null until Connect has run.
        /// </summary>
        public XQueue Queue()
        {
            return this.inQueue;
        }
        public VideoOS.Common.CommandApi.CommandService GetSCS()
        {
            return scs;
        }
        public string GetDomainUser()
        {
            if (domainName != null && domainName != "")
                return domainName + "\\" + userName;
            return userName;
        }
        public string GetPassword()
        {
            return password;
        }
    }
}
