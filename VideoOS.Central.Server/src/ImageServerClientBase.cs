/*
 * Holds the connection settings and loaded configuration of one recording server. It parses the
 * server's system-information XML into camera, event, output, audio and speaker entries, device
 * mappings and slave lists, and registers events and outputs as server items unless in test mode.
 * Image requests for alarms and bookmarks are queued under a lock on the queue. FetchImage pulls
 * an image from whichever linked camera's server is connected, and StoreImage or
 * StoreBookmarkImage read its headers and hand it to the preview manager. RefreshConfig,
 * WaitForConfig and Close coordinate through the shared isConnected, configInProgress and closing
 * flags.
 */
using System;
using System.Collections;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using VideoOS.Central.Shared.Alarm;
using VideoOS.Central.Shared.Command;
using VideoOS.Central.Shared.Info;
using System.Xml;
using System.DirectoryServices;


namespace VideoOS.Central.Server
{
    /// <summary>
    /// Base class for image server clients
    /// Common properties and methods
    /// Connection management
    /// </summary>
    public abstract class ImageServerClientBase
    {
        internal string addr = null;
        internal int portNumber;
        /// <summary>
        /// Filled from the part before the first backslash of the login name given to the
        /// constructor; stays empty for a plain user name.
        /// </summary>
        internal string domain = "";
        internal string user = null;
        internal string password = null;

        /// <summary>
        /// Name of the engine
        /// </summary>
        internal string engineName = "";
        /// <summary>
        /// Read from every engine element in turn, so after parsing it holds the last readable
        /// engine's value; names built while the master engine is parsed use the value read from
        /// that engine.
        /// </summary>
        internal string macAddress = "";

        internal ConfigHost.ServerType serverType;

        /// <summary>
        /// When set, parsing still fills the local lists but skips registering outputs, renaming
        /// event items, collecting global event names and updating the item status lists.
        /// </summary>
        internal bool testMode = false;
        internal Guid serverGuid;

        /// <summary>
        /// IP address of this Image/EventServer
        /// </summary>
        public string Address
        {
            get { return addr; }
        }
        /// <summary>
        /// IP TCP port number 
        /// </summary>
        public int PortNumber
        {
            get { return portNumber; }
        }
        /// <summary>
        /// User logging into Image server
        /// </summary>
        public string User
        {
            get { return user; }
            set { user = value; }
        }
        /// <summary>
        /// and his password
        /// </summary>
        public string Password
        {
            get { return password; }
            set { password = value; }
        }
        /// <summary>
        /// The engine name, or the address when no name is known
        /// </summary>
        public string EngineName
        {
            get { return (String.IsNullOrEmpty(engineName) ? addr : engineName); }
            set { engineName = value; }
        }
        /// <summary>
        /// Guid of this server
        /// </summary>
        public Guid ServerGuid
        {
            get { return serverGuid; }
        }
        public ConfigHost.ServerType ServerType
        {
            get { return serverType; }
        }

        internal XmlDocument configuration = null;

        internal Crypto crypto = null;
        internal long createTime = 0;	// Time instance is created
        internal Thread thread = null;
        /// <summary>
        /// Holds ImageRequest objects; requestImage drops requests while it is null, and enqueuing
        /// locks the queue object itself because Queue is not thread-safe, so any reader must lock
        /// the same object.
        /// </summary>
        internal Queue queue = null;
        /// <summary>
        /// Set only by Close; it stops WaitForConfig and makes requestImage ignore new requests.
        /// </summary>
        internal bool closing = false;
        internal bool isConnected = false;
        /// <summary>
        /// Set by RefreshConfig; WaitForConfig polls it until it is false.
        /// </summary>
        internal bool configInProgress = false;
        internal IPHostEntry hostEntry = null;
        internal IPEndPoint endPoint = null;

        /// <summary>
        /// Milliseconds from DateTime's year 1 to 1970-01-01; subtracting it from a tick count
        /// divided by 10000 gives milliseconds since the Unix epoch, the scale the Current header
        /// is compared on.
        /// </summary>
        internal long epocOffset = (new DateTime(1970, 1, 1)).Ticks / 10000;
        /// <summary>
        /// While true, every image with a parsed Current header is stamped, whatever its distance
        /// from the alarm time.
        /// </summary>
        internal bool alwaysStamp = true;


        /// <summary>
        /// Are we connected, has we been able to load the system configuration
        /// </summary>
        public bool IsConnected
        {
            get { return isConnected; }
        }

        internal ArrayList cameraConfig = new ArrayList();
        /// <summary>
        /// Camera configuration loaded from the ImageServer system’s SystemInfo.xml
        /// </summary>
        public ArrayList CameraConfig
        {
            get { return cameraConfig; }
        }

        internal ArrayList cameraNames = new ArrayList();
        /// <summary>
        /// List of Cameras in the Image server
        /// </summary>
        public ArrayList CameraNames
        {
            get { return cameraNames; }
        }

        internal ArrayList cameraNamesOnSlaves = new ArrayList();
        /// <summary>
        /// List of all Cameras on the Slave servers
        /// </summary>
        public ArrayList CameraNamesOnSlaves
        {
            get { return cameraNamesOnSlaves; }
        }

        internal ArrayList slaveAddr = new ArrayList();
        /// <summary>
        /// List of Slave server in in the Image server [hierarchy]
        /// </summary>
        public ArrayList SlaveAddr
        {
            get { return slaveAddr; }
        }

        internal ArrayList deviceMappings = new ArrayList();
        /// <summary>
        /// Mappings between pairs of device guids in the Image server [hierarchy]
        /// </summary>
        public ArrayList DeviceMappings
        {
            get { return deviceMappings; }
        }

        /// <summary>
        /// True if we are closing the connection
        /// </summary>
        public bool Closing
        {
            get { return closing; }
        }

        /// <summary>
        /// Are we waiting for configuration change
        /// </summary>
        public bool ConfigInProgress
        {
            get { return configInProgress; }
        }




        #region Con/Destructor and connection management
        /// <summary>
        /// Constructor 
        /// Initializes everything
        /// </summary>
        internal ImageServerClientBase(Guid serverGuid, string addr, int portNumber, string user, string password, ConfigHost.ServerType serverType, bool testMode)
        {
            this.serverGuid = serverGuid;
            this.addr = addr;
            this.portNumber = portNumber;

            // Splits the login on backslashes: DOM\bob gives domain DOM and user bob; with three
            // or more parts, as in a\b\c, the domain is the first and the user the third part, the
            // rest ignored; without a backslash the whole string is the user.
            string[] parts = user.Split('\\');
            if (parts.Length < 2)
                this.user = user;
            else
                if (parts.Length < 3)
                {
                    domain = parts[0];
                    this.user = parts[1];
                }
                else
                {
                    domain = parts[0];
                    this.user = parts[2];
                }


            this.password = password;
            this.serverType = serverType;
            this.testMode = testMode;
        }
        /// <summary>
        /// Re-read the configuration from the Image Server
        /// May be required if the image Server configuration changes
        /// </summary>
        public void RefreshConfig()
        {
            // Marks the client as not connected and waiting; WaitForConfig then blocks until
            // configInProgress becomes false, and isConnected becomes true again only when
            // GetConfigFromSystemInfo accepts a reply.
            isConnected = false;
            configInProgress = true;
            createTime = 0;
        }

        /// <summary>
        /// Asynchronous request to load images of an alarm
        /// </summary>
        /// <param name="ai">Alarm description</param>
        public void requestImage(AlarmInfo ai)
        {
            // Requests are silently dropped after Close or before the queue exists; an alarm
            // request leaves the time unset so FetchImage uses the alarm's own ticks.
            if (closing || queue == null) return;
            lock (queue)
            {
                queue.Enqueue(new ImageRequest(ai));
            }
        }
        public void requestImage(AlarmInfo ai, string cameraGuid, DateTime time)
        {
            // Bookmark request: the camera guid and time travel with the request and reach the
            // preview store through StoreBookmarkImage.
            if (closing || queue == null) return;
            lock (queue)
            {
                queue.Enqueue(new ImageRequest(ai, cameraGuid, time));
            }
        }
        /// <summary>
        /// Wait until the configuration has been loaded, or time out
        /// </summary>
        public void WaitForConfig()
        {
            long t;
            // A DateTime tick is 100 ns, so 600000000 ticks gives a 60-second deadline.
            t = DateTime.Now.Ticks + 600000000;
            // Polls every 10 ms; returns at once when configInProgress is already false, on server
            // shutdown or Close, and on timeout also clears isConnected so callers see the load as
            // failed.
            while (configInProgress && !Server.ShuttingDown)
            {
                if (closing)
                    return;
                Thread.Sleep(10);
                if (t < DateTime.Now.Ticks)
                {
                    isConnected = false;
                    return;
                }
            }

        }

        /// <summary>
        /// Tries each link source of the alarm in key order and stops at the first non-null image;
        /// a source is skipped when it is not a known item, its parent server's session is not
        /// Connected, or no client exists. Returns null when none succeeds, with headers as set by
        /// the last GetImage call, or null if none was made.
        /// </summary>
        internal static byte[] FetchImage(ImageRequest ir, out ArrayList headers)
        {

            byte[] image = null;
            headers = null;

            foreach (String s in ir.ai.linkSources.Keys)
            {
                if (image != null)
                    break;
                BaseItem cam = Server.Instance.GetItemStatus().Item(s);
                if (cam != null)
                {
                    ServerSessionInfo ssi = Server.Instance.getServerController().getServerSessionInfo(cam.ParentGuid);
                    if (ssi.getState() == ServerSessionInfo.SessionState.connected)
                    {
                        IImageServerClient client = (IImageServerClient)Server.Instance.getServerController().getImageServerClient(cam.ParentGuid, false);
                        if (client != null)
                        {
                            // Alarm requests leave time as default(DateTime), whose Ticks is 0, so
                            // the alarm's tick time is used; bookmark requests use their own time.
                            long ticks = ir.time.Ticks;
                            if (ticks == 0)
                                ticks = ir.ai.ticks;
                            image = client.GetImage(s, cam.Name, ticks, out headers);
                        }
                    }
                }
            }
            return image;
        }
        /// <summary>
        /// Nothing is stored unless the Current and Content-length headers both parse and the
        /// length is positive; Content-length is parsed after Current, so a missing or bad Current
        /// leaves bytes at 0 and skips the store.
        /// </summary>
        internal void StoreImage(ImageRequest ir, byte[] image, ArrayList headers)
        {
            bool stamp = false;
            long imageTime = 0;
            int bytes = 0;
            String cur = headerValue(headers, "Current");
            String cl = headerValue(headers, "Content-length");
            if (cur != null)
            {
                try
                {
                    imageTime = System.Convert.ToInt64(cur);
                    bytes = System.Convert.ToInt32(cl);
                }
                catch (Exception e)
                {
                }

                // Alarm time in Unix milliseconds. With t = 1000000, a Current of 1001500 lies
                // inside the 2000 ms window and 1003000 outside; being outside, or alwaysStamp,
                // sets stamp.
                long t = ir.ai.ticks / 10000 - epocOffset;
                if (imageTime < t - 2000 || imageTime > t + 2000 || alwaysStamp)
                    stamp = true;
            }

            if (bytes > 0)
            {
                PreviewManager.Instance.store(ir.ai, image, bytes, stamp, imageTime);
            }
        }
        /// <summary>
        /// Same header and stamping rules as StoreImage, but the request's time and camera guid are
        /// passed to the preview store as well.
        /// </summary>
        internal void StoreBookmarkImage(ImageRequest ir, byte[] image, ArrayList headers)
        {
            bool stamp = false;
            long imageTime = 0;
            int bytes = 0;
            String cur = headerValue(headers, "Current");
            String cl = headerValue(headers, "Content-length");
            if (cur != null)
            {
                try
                {
                    imageTime = System.Convert.ToInt64(cur);
                    bytes = System.Convert.ToInt32(cl);
                }
                catch (Exception e)
                {
                }

                long t = ir.ai.ticks / 10000 - epocOffset;
                if (imageTime < t - 2000 || imageTime > t + 2000 || alwaysStamp)
                    stamp = true;
            }

            if (bytes > 0)
            {
                PreviewManager.Instance.store(ir.ai, image, bytes, stamp, imageTime, ir.time, ir.cameraGuid);
            }
        }
        #endregion


        #region SystemInfo

        /// <summary>
        /// Obtain the configuration of cameras and servers from the master imageServer xml document
        /// and store important info in instance variables
        /// doc contains decryptet strings
        /// </summary>
        internal void GetConfigFromSystemInfo(XmlDocument doc)
        {
            // A null document changes nothing, keeping the previous lists and connection state.
            if (doc == null)
                return;
            // Each parse replaces these lists with new ArrayList instances, so a reference taken
            // from a property earlier keeps the old contents.
            cameraNames = new ArrayList();
            cameraConfig = new ArrayList();
            cameraNamesOnSlaves = new ArrayList();
            slaveAddr = new ArrayList();

            // outputList is both the de-duplication set for output guids across cameras and the
            // list sent to ItemStatus; autoEventList collects the item names built for input
            // events.
            ArrayList outputList = new ArrayList();
            ArrayList autoEventList = new ArrayList();
            deviceMappings = new ArrayList();


            // A missing userok element or any value other than YES in any case rejects the login:
            // isConnected is cleared and the lists stay empty.
            XmlNode userOk = doc.SelectSingleNode("/methodresponse/userok");
            if (userOk == null || userOk.InnerText.ToUpper() != "YES")  // invalid user at image server	
            {
                isConnected = false;
                configuration = null;
                return;
            }

            // The first engine counts as master when its master attribute cannot be read, since
            // master starts true and is reset to false after every engine; later engines with an
            // unreadable attribute are treated as slaves.
            bool master = true;
            foreach (XmlNode engine in doc.SelectNodes("/methodresponse/engines/engine"))
            {
                try
                {
                    master = engine.Attributes["master"].Value.ToString().Equals("yes");
                    macAddress = engine["macaddress"].InnerText.ToUpper();
                }
                catch (Exception e)
                {
                }

                if (master)
                {
                    // Every engine marked master overwrites engineName, and all of them add to the
                    // same lists.
                    engineName = engine.Attributes["name"].Value.ToString();
                    foreach (XmlNode camera in engine.SelectNodes("cameras/camera"))
                    {
                        string guid = "";
                        try
                        {
                            // A camera without a guid element keeps an empty guid string.
                            guid = camera["guid"].InnerText.ToLower();
                        }
                        catch (Exception e)
                        {
                        }

                        // Defaults kept when mparam is absent, cannot be read, or splits into
                        // fewer than five parts.
                        string ptzAddr = "1.1.1.1";
                        string ptzUser = "";
                        string ptzPass = "pass";
                        string ptzPort = "5";
                        string ptzVayusPort = "1";
                        string cameraId = camera.Attributes["cameraid"].Value;
                        XmlNode mparam;
                        try
                        {
                            mparam = camera["mparam"];
                            if (mparam != null)
                            {
                                string s;
                                try
                                {
                                    // mparam is decrypted with the login password; if that throws,
                                    // the plain mparam2 element is used, and if that is missing
                                    // too the outer catch logs it and the defaults stay.
                                    s = decrypt(mparam.InnerText);
                                }
                                catch (Exception e)
                                {
                                    s = camera["mparam2"].InnerText;
                                    Log.Error("ImageServerClient", "mparam2 unpack:" + e.Message + ", for device=" + cameraId + "  (Matrix commands will not work)");
                                }

                                // Colon-separated fields in the order port, address, second port,
                                // user, password: a:b:c:d:e gives ptzPort a, ptzAddr b,
                                // ptzVayusPort c, ptzUser d and ptzPass e; parts after the fifth
                                // are ignored.
                                string[] mparts = s.Split(':');
                                if (mparts.Length > 4)
                                {
                                    ptzPort = mparts[0];
                                    ptzAddr = mparts[1];

                                    ptzVayusPort = mparts[2];
                                    ptzUser = mparts[3];
                                    ptzPass = mparts[4];
                                }
                            }
                            else
                            {
                                Log.Error("ImageServerClient", "SystemInfo.xml missing mparam -- Matrix commands will not work for " + cameraId);
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Error("ImageServerClient", "mparam unpack:" + e.Message);
                        }

                        try
                        {
                            XmlNode ev;
                            ev = camera["events"];
                            // A camera without an events element, or an event missing its guid or
                            // type attribute, throws and is logged, ending event parsing for that
                            // camera but not the camera entry itself.
                            foreach (XmlNode eventNode in ev.SelectNodes("event"))
                            {
                                string eventGuid = eventNode.Attributes["guid"].InnerText.ToLower();
                                string eventType = eventNode.Attributes["type"].InnerText;
                                string eventName = eventNode.InnerText;
                                // Type OUTPUT in any case marks an output event, which is dropped
                                // here because outputs come from the outputs section; every other
                                // type is an input event registered under the name
                                // AddManualGuidToConfig builds.
                                char c = (eventType.ToUpper() == "OUTPUT" ? 'O' : 'I');
                                ImageServerCameraConfig iscc = new ImageServerCameraConfig(eventGuid, eventName, "", "", "", "", "", c);
                                if (c == 'I')
                                {
                                    cameraConfig.Add(iscc);
                                    cameraNames.Add(eventName);
                                    autoEventList.Add(AddManualGuidToConfig(serverGuid, iscc));
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Info("ImageServerClientBase", "systeminfo.xml event unpack error:" + e.Message);
                        }

                        try
                        {
                            XmlNode outp;
                            outp = camera["outputs"];
                            foreach (XmlNode outputNode in outp.SelectNodes("output"))
                            {
                                string outputGuid = outputNode.Attributes["guid"].InnerText.ToLower();
                                string outputName = outputNode.InnerText;
                                // An output guid is added once per parse even when several cameras
                                // list it, and is related to the first camera that lists it.
                                if (!outputList.Contains(outputGuid))
                                {
                                    cameraConfig.Add(new ImageServerCameraConfig(outputGuid, outputName, "", "", "", "", "", 'O'));
                                    cameraNames.Add(outputName);
                                    if (!testMode)
                                    {
                                        // guid is the camera's guid, so the output item is related
                                        // to its camera.
                                        AddOutputToConfig(serverGuid, guid, outputGuid, outputName);
                                    }
                                    outputList.Add(outputGuid);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Info("ImageServerClientBase", "systeminfo.xml output unpack error:" + e.Message);
                        }

                        // Collects optional PTZ, ipix and preset data; the camera entry gets a
                        // property table only when at least one is found.
                        Hashtable ht = new Hashtable();

                        try
                        {
                            XmlNode capabilities = camera["ptz"];
                            if (capabilities != null)
                            {
                                foreach (XmlNode capability in capabilities.ChildNodes)
                                {
                                    // PTZ capability elements are stored by element name with
                                    // their text, skipping values no and none; a repeated element
                                    // name makes Hashtable.Add throw, and the catch then drops the
                                    // remaining ptz and ipix data.
                                    if (capability.InnerText != "no" && capability.InnerText != "none")
                                        ht.Add(capability.Name, capability.InnerText);

                                }
                            }

                            capabilities = camera["ipix"];
                            if (capabilities != null)
                            {
                                // ipix data is kept as raw inner XML, only when its enabled
                                // element reads yes.
                                if ((capabilities["enabled"] != null) && (capabilities["enabled"].InnerText == "yes")) ht.Add("ipix", capabilities.InnerXml);
                            }

                        }
                        catch (Exception e)
                        {
                        }

                        XmlNode presets = camera["presets"];
                        if (presets != null)
                        {
                            String str = presets.InnerXml;
                            // Presets are kept as the whole presets element, only when it has
                            // content.
                            if (str != null && str != "")
                            {
                                ht.Add("presets", presets.OuterXml);
                            }
                        }

                        // The camera itself is the C entry, named by its cameraid attribute.
                        if (ht.Count > 0)
                            cameraConfig.Add(new ImageServerCameraConfig(guid, cameraId, ptzAddr, ptzUser, ptzPass, ptzVayusPort, ptzPort, 'C', ht));
                        else
                            cameraConfig.Add(new ImageServerCameraConfig(guid, cameraId, ptzAddr, ptzUser, ptzPass, ptzVayusPort, ptzPort, 'C'));
                        cameraNames.Add(cameraId);
                    }
                    try
                    {
                        // Global events keep their type in the driverType slot, so a type of
                        // Generic makes AddManualGuidToConfig use GENERICEVENT instead of BUTTON;
                        // in test mode they are listed but no item name is collected.
                        foreach (XmlNode globalEvent in engine.SelectNodes("globalevents/event"))
                        {
                            string eventGuid = globalEvent.Attributes["guid"].InnerText.ToLower();
                            string eventType = globalEvent.Attributes["type"].InnerText;
                            string eventName = globalEvent.InnerText;
                            ImageServerCameraConfig iscc = new ImageServerCameraConfig(eventGuid, eventName, "", "", "", eventType, "", 'I');
                            cameraConfig.Add(iscc);
                            cameraNames.Add(eventName);
                            if (!testMode)
                            {
                                autoEventList.Add(AddManualGuidToConfig(serverGuid, iscc));
                            }
                        }
                    }
                    catch (Exception e)
                    {
                    }

                    if (!testMode)
                    {
                        // Pushes the output guids and collected event names to the item status for
                        // this server.
                        ItemStatus.getInstance().UpdateItemAvailableOutputList(serverGuid, outputList);
                        ItemStatus.getInstance().UpdateItemAvailableEventList(serverGuid, autoEventList);
                    }

                    // add audio, speakers and device mappings
                    try
                    {
                        // Audio (A) and speaker (L) devices and device mappings share one try
                        // block, so a failure in one, such as an unparsable mapping guid, skips
                        // everything after it.
                        foreach (XmlNode audioDevice in engine.SelectNodes("audiodevices/audiodevice"))
                        {
                            string deviceGuid = audioDevice["guid"].InnerText.ToLower();
                            string deviceName = audioDevice["displayname"].InnerText;
                            ImageServerCameraConfig iscc = new ImageServerCameraConfig(deviceGuid, deviceName, "", "", "", "", "", 'A');
                            cameraConfig.Add(iscc);
                            cameraNames.Add(deviceName);
                        }

                        foreach (XmlNode speakerDevice in engine.SelectNodes("speakerdevices/speakerdevice"))
                        {
                            string deviceGuid = speakerDevice["guid"].InnerText.ToLower();
                            string deviceName = speakerDevice["displayname"].InnerText;
                            ImageServerCameraConfig iscc = new ImageServerCameraConfig(deviceGuid, deviceName, "", "", "", "", "", 'L');
                            cameraConfig.Add(iscc);
                            cameraNames.Add(deviceName);
                        }

                        foreach (XmlNode mapping in engine.SelectNodes("devicemappings/devicemapping"))
                        {
                            Guid g1 = new Guid(mapping["device1guid"].InnerText.ToLower());
                            Guid g2 = new Guid(mapping["device2guid"].InnerText.ToLower());
                            deviceMappings.Add(new GuidPair(g1, g2));
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Info("ImageServerClientBase", "Systeminfo.xml unpack error" + e.Message);
                    }
                }
                else   // slave
                {

                    // Slaves contribute only their host:port string and camera ids; their events,
                    // outputs and devices are not read.
                    slaveAddr.Add(engine["hostname"].InnerText + ":" + engine["port"].InnerText);
                    foreach (XmlNode camera in engine.SelectNodes("cameras/camera"))
                    {
                        string cameraId = camera.Attributes["cameraid"].Value.ToString();
                        cameraNamesOnSlaves.Add(cameraId);
                    }
                }
                master = false;
            }

            // Reached whenever userok was YES, even if individual sections failed to parse.
            isConnected = true;
        }
        /// <summary>
        /// Registers an output of a camera as an item on the server
        /// and relates it to the camera
        /// </summary>
        private void AddOutputToConfig(Guid serverGuid, string cameraId, string outputId, string name)
        {
            // Adds the output as an auto-created device item under the server, then looks it up by
            // the output guid string and sets its related item to the camera guid; the lookup
            // relies on the item just added being found.
            if (!testMode)
            {
                Server.Instance.getServerController().addItem(serverGuid, new Guid(outputId), ItemType.Output, OBJECT_ConfigCreationFlag.AutoCreate, name);
                BaseItem bi = ItemStatus.getInstance().Item(outputId);
                bi.RelatedItemId = cameraId;
            }
        }
        /// <summary>
        /// Builds the name of an event or button from the mac address, the driver and its name.
        /// If an item with that name exists with another guid, its guid is updated
        /// to the one from "systeminfo.xml"
        /// </summary>
        private string AddManualGuidToConfig(Guid serverGuid, ImageServerCameraConfig iscc)
        {
            // Builds macAddress_DRIVER_name, so a button named Door on an engine whose MAC text is
            // AA gives AA_BUTTON_Door.
            string driver = "BUTTON";
            if (iscc.driverType == "Generic")
                driver = "GENERICEVENT";

            string name = macAddress + "_" + driver + "_" + iscc.name;
            // Names longer than 128 characters are cut to their first 125, so a 130-character name
            // becomes 125 characters long.
            if (name.Length > 128)
            {
                name = name.Substring(0, 125);
            }
            if (!testMode)
            {
                BaseItem item = ItemStatus.getInstance().Item(name);
                if (item != null)
                {
                    // The XML guid was lowercased to match the lowercase text Guid.ToString
                    // produces, so letter case alone never triggers an update; on a mismatch the
                    // existing item takes the XML guid and a configuration change is flagged,
                    // while an unparsable guid leaves the item unchanged.
                    if (item.Guid.ToString() != iscc.guid)
                    {
                        try
                        {
                            item.Guid = new Guid(iscc.guid);
                            Server.Instance.getServerController().setConfigChange();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            // The name is returned in test mode too.
            return name;
        }

        private string decrypt(string source)
        {
            // Created on first use and reused; the login password is the key, and failures are
            // logged and rethrown so the caller falls back to mparam2.
            if (crypto == null)
                crypto = new Crypto();

            try
            {
                return crypto.Decrypt(source, password);
            }
            catch (Exception e)
            {
                Log.Error("ImageServerClient::Decrypt", "Exception:" + e.Message + e.StackTrace);
                throw;
            }
        }
        #endregion


        #region PTZ and matrix utility functions


        /// <summary>
        /// For AUX 3 and ON this gives PTZ_AUX_3_ON; any state other than ON gives the OFF suffix.
        /// </summary>
        internal string BuildAUXcommand(int AUX, OnOffState state)
        {
            string str = "PTZ_AUX_" + AUX + "_";
            if (state == OnOffState.On)
                str += "ON";
            else
                str += "OFF";

            return str;
        }
        #endregion



        #region Utility
        /// <summary>
        /// Returns the trimmed text after the first colon of the first header that starts with id,
        /// compared case-insensitively: Content-length: 1234 gives 1234. Prefix matching means
        /// CurrentTime would also match Current. Returns null when nothing matches, the header has
        /// no colon, or the list is null, since that exception is caught.
        /// </summary>
        internal string headerValue(ArrayList headers, string id)
        {
            id = id.ToUpper();
            try
            {
                foreach (string s in headers)
                {
                    if (s.ToUpper().StartsWith(id))
                    {
                        int colon = s.IndexOf(':');
                        if (colon == -1)
                            return null;
                        return s.Substring(colon + 1).Trim();
                    }
                }
            }
            catch (Exception e)
            { }


            return null;
        }

        #endregion

        /// <summary>
        /// We are closing so do not wait
        /// </summary>
        public void Close()
        {
            // After this, WaitForConfig returns at its next poll and requestImage ignores new
            // requests.
            closing = true;
        }
    }

    /// <summary>
    /// One queued image request; BookmarkRequest tells the two kinds apart, and only the bookmark
    /// constructor sets time and cameraGuid.
    /// </summary>
    internal class ImageRequest
    {
        internal ImageRequest(AlarmInfo ai)
        {
            this.ai = ai;
            cameraGuid = null;
            BookmarkRequest = false;
        }
        internal ImageRequest(AlarmInfo ai, string cameraGuid, DateTime time)
        {
            this.ai = ai;
            this.cameraGuid = cameraGuid;
            this.time = time;
            BookmarkRequest = true;
        }
        internal AlarmInfo ai;
        internal string cameraGuid = null;
        internal DateTime time;
        internal bool BookmarkRequest = false;
    }
}
