/*
 * Fetches preview and bookmark images from one image server, and triggers its events, PTZ moves
 * and outputs. The constructor resolves the address, builds the endpoint and starts a background
 * thread. That thread reloads the server's configuration over HTTP while not connected, at most
 * once per 15 seconds counted from createTime. It then drains the synchronized request queue,
 * fetching one JPEG per request over a TCP exchange of XML messages (connect, then goto) and
 * passing it to StoreImage or StoreBookmarkImage. Event and PTZ calls go through a CommandService
 * proxy that Login creates and refreshes, which also sets tokenExpire, loginToken and isConnected.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using VideoOS.Central.Shared.Command;
using VideoOS.Central.Server.Config;
using VideoOS.Central.Shared.Info;
using VideoOS.Common.CommandApi;
using VideoOS.Common.Proxy.Server;
using VideoOS.Shared.ServerAPI;
using VideoOS.Central.Shared.Util;
using System.Xml;


namespace VideoOS.Central.Server
{
	internal class ImageServerClientBasic : ImageServerClientBase, IImageServerClient
	{
		/// <summary>
		/// Static, so every instance shares one counter; it is incremented before each connect,
		/// goto or output message so each carries a new requestid, the first being 11.
		/// </summary>
		static int requestNr = 10;
        CommandService scs;
        /// <summary>
        /// Expiry in DateTime ticks; once DateTime.Now passes it, the next ActivateEvent or
        /// ActivatePTZ call runs Login again before using scs.
        /// </summary>
        long tokenExpire;
        UTF8Encoding encoder = new UTF8Encoding();
        /// <summary>
        /// Timeout waiting for HTTP response
        /// </summary>
        long HTTPresponseTime = 5;
        /// <summary>
        /// Starts as "user:password" and is replaced by the session token after a successful Login;
        /// it is sent as connectiontoken in every TCP connect message.
        /// </summary>
        string loginToken = "";
        /// <summary>
        /// True once the lookup configuration has been pushed to scs in the current session; Login
        /// clears it so each new session pushes it again.
        /// </summary>
        private bool configurationSet;

        #region constructor
        internal ImageServerClientBasic(Guid serverGuid, string addr, int portNumber, string user, string password, ConfigHost.ServerType serverType, bool testMode)
			:base(serverGuid, addr, portNumber, user, password, serverType, testMode)
		{
			// If resolving, building the endpoint or starting the thread throws, the remaining
			// steps are skipped and the object has no running thread.
			try
			{
                loginToken = user + ":" + password;
                queue = Queue.Synchronized(new Queue());
                hostEntry = IPaddressResolve.instance.hostEntry(addr);
                // Only the first resolved address is used; GetImage, ActivateOutput and
                // GetImageServerDocumentBasic all open their sockets to this endpoint.
                endPoint = new IPEndPoint(hostEntry.AddressList[0], portNumber);
				thread = new Thread(new ThreadStart(ThreadFunction));
				thread.Name = "GetImages:" + addr;
				thread.Start();
			}
			catch (Exception)
			{}
            // A createTime of 0 makes the thread's 15-second check pass at once, so the first
            // configuration load happens as soon as the server is running.
            configInProgress = true;
            createTime = 0;
		}
        #endregion


        /// <summary>
        /// Extract ImageServerInfo information from this object
        /// </summary>
        /// <returns></returns>
        public ImageServerInfo GetImageServerInfo()
        {
            // Address and port joined as "addr:port" fill both of the first two fields.
            return
                new ImageServerInfo(Address + ":" + portNumber, Address + ":" + portNumber,
                user, password, engineName, false, null, null, Guid.Empty);
        }

		#region Public methods
        /// <summary>
        ///  To send message to image server to activate event.
        /// </summary>
        /// <param name="eventId"></param>
        public void ActivateEvent(Guid eventId)
        {
            // Event items are triggered through the web service; Output items are switched over
            // TCP using the related item as the owning camera; any other type is ignored.
            BaseItem eventItem = ItemStatus.getInstance().Item(eventId.ToString());
            if (eventItem == null)
                return;
            if (eventItem.Type == ItemType.Event)
            {
                if (scs == null || DateTime.Now.Ticks > tokenExpire)
                    Login();
                // scs stays null only until Login manages to create the proxy, so this check skips
                // the trigger when the proxy could not be built.
                if (scs != null)
                {
                    scs.EventTrigger(eventId);
                }
            }
            else if (eventItem.Type == ItemType.Output)
            {
                if (eventItem.RelatedItemId != null)
                {
                    BaseItem outputOwner = Server.Instance.GetItemStatus().Item(eventItem.RelatedItemId);
                    // The owner's name is sent as the camera name in the connect message, and the
                    // output item's name as the output to switch.
                    ActivateOutput(eventItem.RelatedItemId, outputOwner.Name, eventItem.Name, eventItem.Guid);
                }
            }
        }

        /// <summary>
        /// Logs in if needed, pushes the lookup configuration built from the loaded XML once per
        /// session, then sends the device string from BuildAUXcommand together with fixed focus
        /// arguments.
        /// </summary>
        public void ActivatePTZauxEvent(Guid cameraGuid, int aux, OnOffState state)
        {
            if (scs == null || DateTime.Now.Ticks > tokenExpire)
                Login();
            if (scs != null)
            {
                if (!configurationSet)
                {
                    try
                    {
                        ServerConfiguration sc = new ServerConfiguration(configuration);
                        scs.SetLookupConfiguration(sc.RawProxy);
                    }
                    catch (Exception e)
                    {
                        Log.Error("GetXPEConfiguration", e.Message);
                        // On failure no command is sent and configurationSet stays false, so the
                        // next call tries the push again.
                        return;
                    }
                    configurationSet = true;
                }

                string device;
                VideoOS.Common.Integration.Drivers.PTZArgs args;

                device = BuildAUXcommand(aux, state);

                args = new VideoOS.Common.Integration.Drivers.PTZArgs();
                args.SetMovement("focus", 0);
                args.SetSpeed("focus", 0);
                args.SetAuto("focus", true);
                scs.AsyncPTZSendDriverCommand(cameraGuid, args, device, null);
            }
        }
        /// <summary>
        /// Unlike ActivatePTZauxEvent, the lookup configuration is fetched from the server through
        /// scs.GetConfiguration rather than built from the locally loaded XML.
        /// </summary>
        public void ActivatePTZEvent(Guid cameraGuid, string preset)
        {
            if (scs == null || DateTime.Now.Ticks > tokenExpire)
                Login();
            if (scs != null && !configurationSet)
            {
                ConfigurationInfo ci = scs.GetConfiguration();
                scs.SetLookupConfiguration(ci);
                configurationSet = true;
            }
            if (scs != null)
            {
                scs.PresetMoveTo(cameraGuid, preset);
            }
        }
        #endregion

        #region Thread to download images from this image server
        void ThreadFunction()
		{
			// Waits in 100 ms steps until the server has finished starting, or until closing is
			// set.
			while (Server.Instance.starting && !closing)
				Thread.Sleep (100);
			
			while (Server.Instance.running && !closing)
			{
                if (!isConnected)
                {
                    // 15 * 1000 * 10000 ticks is 15 seconds; loadConfig and Login both reset
                    // createTime, so a disconnected client reloads at most once per 15 seconds.
                    if (createTime + 15 * 1000 * 10000 < DateTime.Now.Ticks)
                    {
                        configInProgress = true;
                        loadConfig();
                        configInProgress = false;
                        try
                        {
                            Server.Instance.getServerController().checkForEngineName(serverGuid, this);
                        }
                        catch (Exception)
                        {
                            configInProgress = false;
                        }
                    }
                }

				// Requests are only taken while connected; otherwise they remain queued until a
				// later pass.
				while (queue.Count > 0 && Server.Instance.running && !closing && isConnected)
				{
					try
					{
						ImageRequest req;

						// The queue is already synchronized; the lock also serialises Dequeue with
						// any other code that locks the queue.
						lock (queue) {
							req = (ImageRequest)(queue.Dequeue());
						}

                        if (req != null)
                        {
                            if (req.BookmarkRequest)
                            {
                                ArrayList head = null;

                                BaseItem camera = Server.Instance.GetItemStatus().Item(req.cameraGuid);
                                byte[] resp = GetImage(req.cameraGuid, camera.Name, req.time.Ticks, out head);
                                if (resp != null)
                                    StoreBookmarkImage(req, resp, head);
                            }
                            else
                            {
                                // Skips the fetch when a preview for this key is already stored.
                                if (!PreviewManager.Instance.exists(req.ai.key))
                                {
                                    try
                                    {
                                        ArrayList head = null;

                                        BaseItem baseItem = Server.Instance.GetItemStatus().Item(req.ai.cameraId);
                                        byte[] resp = null;
                                        if (baseItem != null)
                                        {
                                            // An event item has no picture of its own, so each
                                            // linked source is tried in key order until one
                                            // returns an image.
                                            if (baseItem.Type == ItemType.Event)
                                            {
                                                if (req.ai.linkSources.Count > 0)
                                                {
                                                    IEnumerator sources = req.ai.linkSources.Keys.GetEnumerator();
                                                    while (resp == null && sources.MoveNext())
                                                    {
                                                        string sourceId = (string)sources.Current;
                                                        BaseItem source = Server.Instance.GetItemStatus().Item(sourceId);
                                                        if (source != null)
                                                            resp = GetImage(sourceId, source.Name, req.ai.ticks, out head);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                resp = GetImage(req.ai.cameraId, baseItem.Name, req.ai.ticks, out head);
                                            }
                                        }
                                        else if (req.ai.linkSources.Count > 0)
                                        {
                                            IEnumerator sources = req.ai.linkSources.Keys.GetEnumerator();
                                            while (resp == null && sources.MoveNext())
                                            {
                                                string sourceId = (string)sources.Current;
                                                BaseItem source = Server.Instance.GetItemStatus().Item(sourceId);
                                                if (source != null)
                                                    resp = GetImage(sourceId, source.Name, req.ai.ticks, out head);
                                            }
                                        }
                                        if (resp != null)
                                            StoreImage(req, resp, head);
                                    }
                                    catch (Exception e)
                                    {
                                        // A failed request is logged and dropped; the loop
                                        // continues with the next one.
                                        Log.Info("GetImagesThread2", "Save file exception:" + e.Message);
                                    }
                                }
                            }
                        }
					}
					catch (Exception e)	{
						Log.Info ("GetImagesThread", "Loop exception:" + e.Message);
					}
				}
				Thread.Sleep (50);
			}
			// Cleared once the loop ends so the client no longer holds a thread or queue.
			thread = null;
			queue = null;
		}

        /// <summary>
        /// Opens a new TCP connection per image. It sends a connect message with credentials,
        /// camera name, camera Guid and token, reads the reply up to the first blank line, then
        /// sends goto for the given time and parses an HTTP-style reply. It returns the body only
        /// when its content type contains image/jpeg, and null on any failure, with head holding
        /// the reply headers when a reply was read.
        /// </summary>
        public byte[] GetImage(string cameraId, string cameraName, long ticks, out ArrayList head)
        {
            head = null;

            try
            {
                Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    sock.Connect(endPoint);
                }
                catch (Exception e)
                {
                    Log.Info("GetImage:connect", "Exception:" + e.Message);
                    return null;
                }

                if (!sock.Connected)
                {
                    Log.Info("ImageServerClient::GetImage", "Server could not be contacted, no preview available for " + cameraId);
                    return null;
                }
                requestNr++;
                Guid guid = Server.Instance.GetItemStatus().Item(cameraId).Guid;

                string buf = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                    "<methodcall><requestid>" + requestNr +
                    "</requestid><methodname>connect</methodname>" +
                    "<username>" + this.user + "</username>" +
                    "<password>" + this.password + "</password>" +
                    "<cameraid>" + cameraName + "</cameraid>" +
                    "<connectparam>" +
                    "id=" + guid.ToString() +
                    "&amp;connectiontoken=" + this.loginToken +
                    "</connectparam>" +
                    "</methodcall>\r\n\r\n";
                send(sock, buf);
                string ans = receive(sock);
                // Only an explicit <connected>no</connected> stops the exchange; any other reply
                // goes on to the goto request.
                if (ans.IndexOf("<connected>no</connected>") != -1)
                {
                    Log.Info("ImageServerClient::GetImage", "User/password not accepted by ImageServer - " + addr);
                    sock.Close();
                    return null;
                }

                requestNr++;
                // calc time for request, millisecond since 1-1-1970 (java time)
                long time = ticks / 10000 - epocOffset;
                buf = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                    "<methodcall><requestid>" + requestNr +
                    "</requestid><methodname>goto</methodname>" +
                    "<time>" + time + "</time>" +
                    "</methodcall>\r\n\r\n";

                send(sock, buf);

                head = new ArrayList();
                byte[] cont;
                if (receiveHTTPResponse(sock, out head, out cont))
                {
                    string contentType = headerValue(head, "content-type");
                    // The match ignores case and accepts parameters after the type.
                    if (contentType != null && contentType.ToLower().IndexOf("image/jpeg") != -1)
                    {
                        sock.Close();
                        return cont;
                    }
                }
                // Reached when the reply is incomplete or not a JPEG; the socket is closed and
                // null is returned below.
                sock.Close();
            }
            catch (Exception e)
            {
                Log.Info("ImageServerClient::GetImage", "Exception:" + e.Message + "\r\n" + e.StackTrace);
            }
            return null;
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Uses the same connect handshake as GetImage, then sends an output message naming
        /// outputId; the reply is only checked for being complete, and its content is ignored.
        /// </summary>
        private void ActivateOutput(string cameraId, string cameraName, string outputId, Guid outputGuid)
        {
            if (!isConnected)
            {
                Log.Info("ImageServerClientBasic::ActivateOutput", "Server could not be contacted, Activation not done for " + outputId);
                return;
            }
            try
            {
                Socket sock;
                sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    sock.Connect(endPoint);
                }
                catch (Exception e)
                {
                    Log.Info("ActivateOutput:connect", "Exception:" + e.Message);
                    return;
                }

                if (!sock.Connected)
                {
                    Log.Info("ImageServerClientBasic::ActivateOutput", "Server could not be contacted, Activation not done for " + outputId);
                    return;
                }
                requestNr++;
                Guid guid = Server.Instance.GetItemStatus().Item(cameraId).Guid;

                String buf = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                    "<methodcall><requestid>" + requestNr +
                    "</requestid><methodname>connect</methodname>" +
                    "<username>" + this.user + "</username>" +
                    "<password>" + this.password + "</password>" +
                    "<cameraid>" + cameraName + "</cameraid>" +
                    "<connectparam>" +
                    "id=" + guid.ToString() +
                    "&amp;connectiontoken=" + this.loginToken +
                    "</connectparam>" +
                    "</methodcall>\r\n\r\n";
                send(sock, buf);
                string ans = receive(sock);
                if (ans.IndexOf("<connected>no</connected>") != -1)
                {
                    Log.Info("ImageServerClientBasic::ActivateOutput", "User/password not accepted by ImageServer - " + addr);
                    sock.Close();
                    return;
                }

                requestNr++;
                buf = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                    "<methodcall><requestid>" + requestNr +
                    "</requestid><methodname>output</methodname>" +
                    "<outputname>" + outputId + "</outputname>" +
                    "</methodcall>\r\n\r\n";

                send(sock, buf);

                ArrayList head = new ArrayList();
                byte[] cont = null;
                if (!receiveHTTPResponse(sock, out head, out cont))
                {
                    Log.Error("ImageServerClientBasic::ActivateOutput", "Server response invalid, Activation not done for " + outputId);
                }
                sock.Close();
            }
            catch (Exception x)
            {
                Log.Info("ImageServerClientBasic::ActivateOutput", "Exception:" + x.Message + "\r\n" + x.StackTrace);
            }
        }

        #region WS methods
        void Login()
        {
            try
            {
                // Restarting createTime here also delays the thread's next configuration reload by
                // 15 seconds.
                createTime = DateTime.Now.Ticks;
                if (scs == null)
                {
                    // Create proxy
                    scs = new CommandService();
                    // The proxy is built once and kept; later calls reuse it and only call Login
                    // again.
                    scs.ServerUrl = "http://" + addr + ":" + portNumber + "/servercommandservice/servercommandservice.asmx";
                    // Credentials:
                    CredentialCache wrCache = new CredentialCache();
                    Uri myUriPrefix = new Uri(scs.ServerUrl);
                    wrCache.Add(myUriPrefix, "Basic",
                        new NetworkCredential(user, password));
                    scs.Credentials = wrCache;
                }
                LoginResult lr = scs.Login(serverGuid);
                long ticks = lr.SessionTimeToLive.Ticks;
                // 5L * 60 * 1000 * 10000 ticks is 5 minutes, and the long literal keeps the
                // product from overflowing int. The session is renewed at the later of TTL minus 5
                // minutes and 60% of the TTL: a 60-minute TTL gives 55 minutes (against 36), a
                // 10-minute TTL gives 6 minutes (against 5).
                long lessMargin = ticks - (5L * 60 * 1000) * 10000;
                long share = (long)(ticks * 0.6);
                if (lessMargin > share)
                    tokenExpire = DateTime.Now.Ticks + lessMargin;
                else
                    tokenExpire = DateTime.Now.Ticks + share;
                loginToken = scs.LoginToken;
                isConnected = true;
                configurationSet = false;
            }
            catch (Exception)
            {
                // Marking the client disconnected makes the thread retry loadConfig and stop
                // draining the queue.
                isConnected = false;
            }
        }

        #endregion

        #region helper methods, image server communication
        void loadConfig()
        {
            // Set before the attempt, so a failed load is not retried for another 15 seconds.
            createTime = DateTime.Now.Ticks;
            try
            {
                configuration = GetImageServerDocumentBasic();
                GetConfigFromSystemInfo(configuration);
            }
            catch (Exception)
            {
                configuration = null;
                isConnected = false;
            }
        }

        /// <summary>
        /// Sends a plain HTTP GET for /systeminfo.xml with a Basic header built from base64 of
        /// "user:password", decodes the body as UTF-8 and parses it. Any exception, including a
        /// null body when the reply had no Content-Length, closes the socket and returns null.
        /// </summary>
        private XmlDocument GetImageServerDocumentBasic()
        {
            XmlDocument doc = null;
            Socket sock = null;

            try
            {
                sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                sock.Connect(endPoint);
                if (!sock.Connected)
                {
                    return null;
                }

                string auth = System.Convert.ToBase64String(
                    Encoding.ASCII.GetBytes(user + ":" + password));
                string req =
                    "GET /systeminfo.xml HTTP/1.1\r\n" +
                    "Authorization: Basic " + auth + "\r\n" +
                    "Host: " + addr +
                    "\r\n\r\n";
                send(sock, req);

                ArrayList headers = new ArrayList();
                byte[] content = null;
                bool ret = receiveHTTPResponse(sock, out headers, out content);
                if (ret)
                {
                    string ans = encoder.GetString(content);
                    doc = new XmlDocument();
                    doc.LoadXml(ans);
                }
                sock.Close();
                return doc;
            }
            catch (Exception)
            {
                if (sock != null)
                    sock.Close();
            }
            return null;
        }

        /// <summary>
        /// Send request to ImageServer
        /// </summary>
        /// <param name="request">String to send to ImageServer</param>
        void send(Socket sock, string request)
        {
            // The request is UTF-8 encoded and sent in a single Send call; a short send is only
            // logged, not resent.
            byte[] bytes = new byte[1000];
            int num_chars = encoder.GetBytes(request, 0, request.Length, bytes, 0);
            int num_chars_sent = sock.Send(bytes, num_chars, SocketFlags.None);
            if (num_chars_sent != num_chars)
                Log.Error("ImageServerClient::send", "Development check: half send msg:" + num_chars + " - " + num_chars_sent);
        }

        /// <summary>
        /// receive response from ImageServer
        /// </summary>
        /// <returns>Response from ImageServer</returns>
        string receive(Socket sock)
        {
            bool complete = false;
            byte[] bytes = new byte[1000];
            string ans = "";
            int read;
            // Caps the number of reads; if the peer closes, Receive returns 0 each time and the
            // loop ends only when this reaches zero.
            int todesperate = 100000;		// force end if server don't close connection
            while (!complete)
            {
                read = sock.Receive(bytes, 0, 1000, SocketFlags.Partial);

                char[] myChar = encoder.GetChars(bytes, 0, read);
                ans += new string(myChar);
                // The reply counts as complete at the first blank line (CRLF CRLF), wherever it
                // falls in the accumulated text.
                if (ans.IndexOf("\r\n\r\n") != -1)
                {
                    complete = true;
                    break;
                }
                todesperate--;
                if (todesperate == 0)
                    complete = true;
            }
            return ans;
        }

        /// <summary>
        /// receive HTTP response from ImageServer
        /// </summary>
        /// <returns>true when a complete response was received</returns>
        bool receiveHTTPResponse(Socket sock, out ArrayList headers, out byte[] content)
        {
            bool complete = false;
            byte[] bytes = new byte[1000];
            ArrayList headerLines = new ArrayList();
            int read = 0;
            int lineStart = 0;
            int kept = 0;       // bytes of an unfinished header line, kept at the start of bytes for the next read
            bool readingHeader = true;
            int contentLength = 0;
            int contentPos = 0;
            byte[] contentBytes = null;
            long endTime;

            headers = null;
            content = null;
            // try to read until the timeout before give up
            endTime = DateTime.Now.Ticks + 100000000 * HTTPresponseTime;

            while (!complete && DateTime.Now.Ticks < endTime && sock.Connected)
            {
                // Available is checked so the loop never blocks in Receive and can still notice
                // the deadline; new data is appended after the kept bytes.
                if (sock.Available > 0)
                    read = kept + sock.Receive(bytes, kept, 1000 - kept, SocketFlags.Partial);
                else
                    read = 0;
                int i = 0;
                // In header mode the scan stops three bytes short of read so that bytes[i + 3]
                // stays in range for the CRLF CRLF test; with read = 10 the last i tested is 6,
                // and the unscanned tail is kept for the next read.
                while (i < read - 3 || (!readingHeader && i < read))
                {
                    if (readingHeader)
                    {
                        if (bytes[i] == 13 && bytes[i + 1] == 10)
                        {
                            char[] headerStr = encoder.GetChars(bytes, lineStart, i-lineStart);
                            headerLines.Add(new string(headerStr));
                            lineStart = i + 2;
                            if (bytes[i + 2] == 13 && bytes[i + 3] == 10)
                            {
                                readingHeader = false;
                                // Skips both CRLFs so that i points at the first body byte.
                                i = i + 4;
                                // in header get length of content
                                foreach (string str in headerLines)
                                {
                                    if (str.ToUpper().StartsWith("CONTENT-LENGTH:"))
                                    {
                                        // "CONTENT-LENGTH:" is 15 characters, so Substring(16)
                                        // expects exactly one space: "Content-Length: 2048" gives
                                        // 2048.
                                        contentLength = System.Convert.ToInt32(str.Substring(16));
                                        // The upper bound keeps contentLength + 4 from overflowing
                                        // int.
                                        if (contentLength < 0 || contentLength > int.MaxValue - 4)
                                            return false;
                                        contentBytes = new byte[contentLength+4]; // add 4 to assumed content length for safety
                                    }
                                }
                            }
                            else
                                i = i + 2;
                        }
                        else
                            i++;
                    }
                    else
                    {
                        // reading content
                        if (contentBytes == null)
                            return false;
                        // Copies every remaining byte of this read; more bytes than contentBytes
                        // can hold fails the whole response.
                        while (i < read)
                        {
                            if (contentPos >= contentBytes.Length)
                                return false;
                            contentBytes[contentPos++] = bytes[i++];
                        }
                    }
                    // Without a Content-Length header, contentLength stays 0, so a header with no
                    // body completes here with content left null.
                    complete = !readingHeader && contentPos >= contentLength;
                }
                if (read > 0)
                {
                    // Keeps the unfinished header line for the next read: with read = 1000 and
                    // lineStart = 980, 20 bytes move to the front and the next Receive fills from
                    // index 20.
                    kept = readingHeader ? read - lineStart : 0;
                    Array.Copy(bytes, lineStart, bytes, 0, kept);
                    lineStart = 0;
                }
                // A 1 ms pause between polls keeps the loop from spinning while no data is
                // available.
                Thread.Sleep(1);
            }
            if (!complete)
            {
                Log.Info("receiveHTTPResponse", "transfer error from image server:" + addr);

                contentBytes = null;
                headers = null;
                return false;
            }
            headers = headerLines;
            if (contentBytes != null)
                Array.Resize(ref contentBytes, contentLength);
            content = contentBytes;
            return true;
        }
        #endregion
        #endregion
    }
}
