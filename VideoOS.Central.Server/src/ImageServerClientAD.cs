/*
 * Talks to one image server over two channels: a SOAP command service for login, event triggers
 * and PTZ moves, and a raw TCP XML protocol for fetching JPEG frames and activating outputs. A
 * worker thread started by the constructor waits for server start-up, logs in, loads the
 * SystemInfo.xml configuration, renews the login before the token expires, and drains a
 * synchronized queue of ImageRequest objects into stored previews or bookmark images. Login sets
 * isConnected, tokenExpire and loginToken and clears configurationSet, and GetImage and
 * ActivateOutput do nothing until isConnected is true. XQueue is a separate synchronized message
 * queue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using VideoOS.Central.Server;

using VideoOS.Central.Shared.Info;
using VideoOS.Central.Shared.Util;


namespace VideoOS.Central.Server
{
	/// <summary>
	/// Thread safe queue of messages
	/// </summary>
	internal class XQueue
	{
		/// <summary>
		/// queue is the underlying store; all access goes through syncQueue, the synchronized
		/// wrapper, so enq and deq can run on different threads.
		/// </summary>
		private System.Collections.Queue queue;
		private System.Collections.Queue syncQueue;
		internal XQueue()
		{
			queue = new System.Collections.Queue();
			syncQueue = System.Collections.Queue.Synchronized(queue);
		}
		internal void enq(XQueue sender, Guid guid, string server, Msg.Id messageId, string data, object parm)
		{
			syncQueue.Enqueue(new Msg(sender, guid, server, messageId, data, parm));
		}
		/// <summary>
		/// Dequeue on an empty Queue throws InvalidOperationException, so callers check count
		/// first.
		/// </summary>
		internal Msg deq()
		{
			return (Msg)syncQueue.Dequeue();
		}
		internal int count()
		{
			return syncQueue.Count;
		}
	}


	/// <summary>
	/// ImageServer client software for communicating with any ImageServer. The class uses the
	/// Central Proxy Library to communicate with an ImageServer.
	/// The ImageServerClient is a key component in Smart Client connectivity to Central
	/// </summary>
	internal class ImageServerClientAD : ImageServerClientBase, IImageServerClient
	{
		/// <summary>
		/// Static, so request ids keep rising across every instance; each socket request increments
		/// it before use.
		/// </summary>
		private static int requestNr = 10;
		private VideoOS.Common.CommandApi.CommandService scs;
		private VideoOS.Common.Proxy.Recorder.RecorderCommandService recorderService;
		/// <summary>
		/// DateTime ticks after which the worker and the PTZ methods call Login again; zero makes
		/// any expiry check log in.
		/// </summary>
		private long tokenExpire = 0;
		/// <summary>
		/// Whether lookup configuration has been given to the command service since the last Login,
		/// which resets it to false.
		/// </summary>
		private bool configurationSet = false;
		/// <summary>
		/// ISO-8859-1 maps each character to one byte, so for Latin-1 text the byte count equals
		/// the character count.
		/// </summary>
		private System.Text.Encoding encoder = System.Text.Encoding.GetEncoding("ISO-8859-1");
		/// <summary>
		/// Response timeout for receiveHTTPResponse in units of ten seconds: 5 gives a 50-second
		/// deadline.
		/// </summary>
		private long HTTPresponseTime = 5;
		/// <summary>
		/// Session token from the command service, sent in the connectparam of every TCP connect
		/// request.
		/// </summary>
		private string loginToken = "";

		internal ImageServerClientAD(Guid serverGuid, string addr, int portNumber, string user, string password, VideoOS.Central.Shared.Command.ConfigHost.ServerType serverType, bool testMode) :
			base(serverGuid, addr, portNumber, user, password, serverType, testMode)
		{
			// Synchronized wrapper; ThreadFunction also locks it while dequeuing.
			queue = System.Collections.Queue.Synchronized(new System.Collections.Queue());
			// Only the first resolved address is used. If resolution or thread start throws, the
			// error is dropped and no worker thread runs for this instance.
			try
			{
				hostEntry = VideoOS.Central.Shared.Util.IPaddressResolve.instance.hostEntry(addr);
				endPoint = new IPEndPoint(hostEntry.AddressList[0], portNumber);
				thread = new Thread(new ThreadStart(ThreadFunction));
				thread.Name = "GetImages:" + addr;
				thread.Start();
			}
			catch (Exception)
			{
			}
			// Marks configuration as pending until the worker's first login attempt has finished.
			configInProgress = true;
			// Zero makes the worker's 15-second retry window pass at once, so it logs in on its
			// first pass.
			createTime = 0L;
		}

		/// <summary>
		/// Called by the event broker to activate an output or event
		/// </summary>
		/// <param name="eventId">the event or output to activate</param>
		public void ActivateEvent(System.Guid eventId)
		{
			// Events go straight to the command service, while outputs are activated through the
			// TCP protocol on their related parent item. No login is attempted here, so an event
			// is not sent while scs is still null.
			VideoOS.Central.Shared.Command.BaseItem item = ItemStatus.getInstance().Item(eventId.ToString());
			if (item.Type == ItemType.Event)
			{
				if (scs != null)
					scs.EventTrigger(eventId);
			}
			else if (item.Type == ItemType.Output)
			{
				// The parent item's id and name pick the device to connect to, and the output's
				// own name is what the output request carries.
				if (item.RelatedItemId != null)
				{
					VideoOS.Central.Shared.Command.BaseItem parent = Server.Instance.GetItemStatus().Item(item.RelatedItemId);
					ActivateOutput(parent.Id, parent.Name, item.Name);
				}
			}
		}

		/// <summary>
		/// Called by the event broker to activate an PTZ event
		/// </summary>
		/// <param name="cameraGuid">Source guid</param>
		/// <param name="aux">the pan tilt zoom aux to activate</param>
		/// <param name="state">the aux state to set</param>
		public void ActivatePTZauxEvent(System.Guid cameraGuid, int aux, OnOffState state)
		{
			// Renews an absent or expired session first. Login creates scs before calling the
			// service, so scs stays non-null even when the login itself fails.
			if (scs == null || DateTime.Now.Ticks > tokenExpire)
			{
				Login();
			}
			if (scs != null)
			{
				// Lookup configuration is applied once per login, built from the SystemInfo
				// document loaded by loadConfig; if that throws, the command is not sent and the
				// next call tries again.
				if (!configurationSet)
				{
					try
					{
						VideoOS.Shared.ServerAPI.ServerConfiguration sc = new VideoOS.Shared.ServerAPI.ServerConfiguration(configuration);
						scs.SetLookupConfiguration(sc.RawProxy);
					}
					catch (Exception e)
					{
						Log.Error("GetXPEConfiguration", e.Message);
						return;
					}
					configurationSet = true;
				}
				// The aux command text comes from the base class; focus is set to automatic with
				// zero movement and speed, and the send is asynchronous with no callback.
				string command = BuildAUXcommand(aux, state);
				VideoOS.Common.Integration.Drivers.PTZArgs args = new VideoOS.Common.Integration.Drivers.PTZArgs();
				args.SetMovement("focus", 0.0);
				args.SetSpeed("focus", 0.0);
				args.SetAuto("focus", true);
				scs.AsyncPTZSendDriverCommand(cameraGuid, args, command, null);
			}
		}

		/// <summary>
		/// Called by the event broker to activate an PTZ event
		/// </summary>
		/// <param name="cameraGuid">Source guid</param>
		/// <param name="preset">Preset name</param>
		public void ActivatePTZEvent(System.Guid cameraGuid, string preset)
		{
			if (scs == null || DateTime.Now.Ticks > tokenExpire)
			{
				Login();
			}
			// Here the lookup configuration is fetched from the command service itself rather than
			// built from the stored SystemInfo document.
			if (scs != null && !configurationSet)
			{
                VideoOS.Common.Proxy.Server.ConfigurationInfo info = scs.GetConfiguration();
				scs.SetLookupConfiguration(info);
				configurationSet = true;
			}
			if (scs != null)
			{
				scs.PresetMoveTo(cameraGuid, preset);
			}
		}

		/// <summary>
		/// Get information about the image server
		/// </summary>
		/// <returns>image server information</returns>
		public VideoOS.Central.Shared.Command.ImageServerInfo GetImageServerInfo()
		{
            string description = Address+":"+ portNumber;
            return new VideoOS.Central.Shared.Command.ImageServerInfo(description, "http://" + Address + ":" + portNumber + "/servercommandservice/servercommandservice.asmx", domain + "\\" + user, password, engineName, true, null, null, Guid.Empty);
		}

		private void ThreadFunction()
		{
			// Polls every 100 ms until server start-up completes, leaving early once closing is
			// set.
			while (Server.Instance.starting)
			{
				if(closing)
					break;
				Thread.Sleep(100);
			}
				
			while (Server.Instance.running && !closing)
			{
				// A connected client renews its login once tokenExpire has passed.
				if (isConnected)
				{
					DateTime now = DateTime.Now;
					if (now.Ticks > tokenExpire)
						Login();
				}
				if (!isConnected)
				{
					// 15000000*10 ticks is 15 seconds; Login and loadConfig both reset createTime,
					// so after a failed attempt the next one waits 15 seconds.
					if (createTime + 15000000*10 < DateTime.Now.Ticks)
					{
                        if (!isConnected)
                        {
                            Login();
                        }
                        if (isConnected)
						{
                            // After a successful login the configuration is reloaded and the
                            // engine name checked; configInProgress is cleared on every path,
                            // including when the check throws.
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
                        configInProgress = false;
					}
				}
				else
				{
					// Drains requests while the server runs and the connection holds; errors in
					// one request are logged and the loop goes on with the next.
					while (queue.Count > 0 && Server.Instance.running && !closing && isConnected)
					{
						try
						{
							ImageRequest req;
							lock (queue)
							{
								req = (ImageRequest)queue.Dequeue();
							}
							if (req != null)
							{
								// Bookmark requests fetch the frame at the requested time from the
								// named camera, with no check for an existing preview.
								if (req.BookmarkRequest)
								{
									ArrayList head = null;
									VideoOS.Central.Shared.Command.BaseItem item = Server.Instance.GetItemStatus().Item(req.cameraGuid);
									byte[] img = GetImage(req.cameraGuid, item.Name, req.time.Ticks, out head);
									if (img != null)
									{
										StoreBookmarkImage(req, img, head);
									}
								}
								else
								{
									// Alarms whose preview is already stored under the alarm key
									// are skipped. Event items use only linked sources, outputs
									// get no image, other known items are read from this server,
									// and items unknown to ItemStatus fall back to linked sources.
									if (!PreviewManager.Instance.exists(req.ai.key))
									{
										try
										{
											ArrayList head = null;
											VideoOS.Central.Shared.Command.BaseItem item = Server.Instance.GetItemStatus().Item(req.ai.cameraId);
											byte[] img = null;
											if (item != null)
											{
												if (item.Type == ItemType.Event)
												{
													if (req.ai.linkSources.Count > 0)
													{
														img = ImageServerClientBase.FetchImage(req, out head);
													}
												}
												else if (item.Type != ItemType.Output)
												{
													img = GetImage(req.ai.cameraId, item.Name, req.ai.ticks, out head);
												}
											}
											else
											{
												if (req.ai.linkSources.Count > 0)
												{
													img = ImageServerClientBase.FetchImage(req, out head);
												}											
											}

											if (img != null)
											{
												StoreImage(req, img, head);
											}
										}
										catch (System.Exception e)
										{
											Log.Info("GetImagesThread2", "Save file exception:" + e.Message);
										}
									}				
								}
							}
						}
						catch (System.Exception e)
						{
							Log.Info("GetImagesThread", "Loop exception:" + e.Message);
						}
					}
				}
				Thread.Sleep(50);
			}
			// The loop ends when the server stops running or closing is set.
			thread = null;
			queue = null;
		}

		/// <summary>
		/// Fetch a image from the ImageServer
		/// </summary>
		/// <param name="cameraId">Camera Id to fetch image from</param>
		/// <param name="cameraName">Name parameter for ImageServer/template, used for logging</param>
		/// <param name="ticks">DateTime</param>
		/// <param name="head">HTTP headers of respons</param>
		/// <returns>byte[] containing image</returns>
		public byte[] GetImage(string cameraId, string cameraName, long ticks, out ArrayList head)
		{
            // head stays null on every failure path and is set only when a complete response
            // arrives.
            head = null;
			if (!isConnected)
				return null;
			Socket sock = null;
			try
			{
				sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				try
				{
					sock.Connect(endPoint);
				} 
				catch (System.Exception e)
				{
                    Log.Info("GetImage:connect", "Exception:" + e.Message);
					return null;
				}				
				if (!sock.Connected)
				{
					Log.Info("ImageServerClient::GetImage","Server could not be contacted, no preview available for "+cameraId);
					return null;
				}
				requestNr++;
				Guid cameraGuid = Server.Instance.GetItemStatus().Item(cameraId).Guid;
				// The connect call carries the user, the camera name, the item's GUID and the
				// login token; the password element is sent empty.
				string req = @"<?xml version=""1.0"" encoding=""utf-8""?>"
					+ @"<methodcall><requestid>" + requestNr + @"</requestid>"
					+ @"<methodname>connect</methodname><username>" + user + @"</username>"
					+ @"<password></password><cameraid>" + cameraName + @"</cameraid><connectparam>id=" + cameraGuid.ToString()
					+ @"&amp;connectiontoken=" + loginToken + @"</connectparam></methodcall>" + "\r\n\r\n";
				send(sock, req);

				// The connect reply is read up to its first blank line; only an explicit
				// <connected>no</connected> counts as a refusal.
				string resp = receive(sock);
				if (resp.IndexOf("<connected>no</connected>") != -1)
				{
					Log.Info("ImageServerClient::GetImage","User/password not accepted by ImageServer - "+addr);
					sock.Close();
					return null;
				}
				requestNr++;
				// Ticks become milliseconds and are then shifted by the base class's epocOffset;
				// for example 10,000,000 ticks gives 1000 ms before the shift.
				long time = (ticks/10000)-epocOffset;
				req = @"<?xml version=""1.0"" encoding=""utf-8""?>"
					+ @"<methodcall><requestid>" + requestNr + @"</requestid>"
					+ @"<methodname>goto</methodname><time>" + time + @"</time></methodcall>" + "\r\n\r\n";
				send(sock, req);

				ArrayList headers = new ArrayList();
				byte[] rawresp;
				// Only a complete response whose content-type contains image/jpeg returns bytes;
				// any other content type returns null with head still set.
				if (receiveHTTPResponse(sock, out headers, out rawresp))
				{
					head = headers;
					string content_type = headerValue(headers, "content-type");
					if (content_type != null && content_type.ToLower().IndexOf("image/jpeg") != -1)
					{
						sock.Close();
						return rawresp;
					}
				}
				sock.Close();
			}
			catch (System.Exception e)
			{
				Log.Info("ImageServerClient::GetImage", "Exception:" + e.Message+"\r\n"+e.StackTrace);
			}
			finally
			{
				// The close in finally also covers the early returns after the socket was created.
				if (sock != null)
					sock.Close();
			}
			return null;
		}
		/// <summary>
		/// Activates an output
		/// </summary>
        /// <param name="cameraId">camera id</param>
        /// <param name="cameraName">camera name</param>
        /// <param name="outputId">the output</param>
		public void ActivateOutput(string cameraId, string cameraName, string outputId)
		{
			// Nothing is sent until a login has succeeded.
			if (!isConnected)
			{
				Log.Info("ImageServerClientAD::ActivateOutput", "Server could not be contacted, Activation not done for " + outputId);
				return;
			}
			try
			{
				Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				try
				{
					sock.Connect(endPoint);
				}
				catch (System.Exception e)
				{
					Log.Info("ActivateOutput:connect", "Exception:" + e.Message);
					return;
				}
				if (!sock.Connected)
				{
					Log.Info("ImageServerClientAD::ActivateOutput", "Server could not be contacted, Activation not done for " + outputId);
					return;
				}
				requestNr++;
				Guid cameraGuid = Server.Instance.GetItemStatus().Item(cameraId).Guid;
				string req = @"<?xml version=""1.0"" encoding=""utf-8""?>"
					+ @"<methodcall><requestid>" + requestNr + @"</requestid>"
					+ @"<methodname>connect</methodname><username>" + user + @"</username>"
					+ @"<password></password><cameraid>" + cameraName + @"</cameraid><connectparam>id=" + cameraGuid.ToString()
					+ @"&amp;connectiontoken=" + loginToken + @"</connectparam></methodcall>" + "\r\n\r\n";
				send(sock, req);
				string resp = receive(sock);
				if (resp.IndexOf("<connected>no</connected>") != -1)
				{
					Log.Info("ImageServerClientAD::ActivateOutput","User/password not accepted by ImageServer - "+addr);
					sock.Close();
					return;
				}
				// After the same connect handshake as GetImage, an output request names the
				// output; the reply is only checked for being a complete response, and failures
				// are logged, not thrown.
				requestNr++;
				req = @"<?xml version=""1.0"" encoding=""utf-8""?>"
					+ @"<methodcall><requestid>" + requestNr + @"</requestid>"
					+ @"<methodname>output</methodname><outputname>" + outputId + @"</outputname></methodcall>" + "\r\n\r\n";
				send(sock, req);
				ArrayList headers = new ArrayList();
				byte[] rawresp = null;
				if (!receiveHTTPResponse(sock, out headers, out rawresp))
				{
					Log.Error("ImageServerClientAD::ActivateOutput", "Server response invalid, Activation not done for " + outputId);
				}
				sock.Close();
			}
			catch (System.Exception e)
			{
				Log.Info("ImageServerClientAD::ActivateOutput", "Exception:" + e.Message + "\r\n" + e.StackTrace);
			}
		}

		private void send(Socket sock, string request)
		{
            // Encodes the whole request and sends it in one call; a short send is only logged,
            // never retried.
            var outb = new byte[encoder.GetByteCount(request)];
            var length = encoder.GetBytes(request, 0, request.Length, outb, 0);
            var sent = sock.Send(outb, length, SocketFlags.None);
			if (sent != length)
			{
				Log.Error("ImageServerClient::send","Development check: half send msg:" + length + " - " + sent);
			}
		}

		/// <summary>
		/// Reads 1000-byte chunks until the text so far contains a blank line or 100000 reads have
		/// been made; everything received, including bytes past the blank line, is returned.
		/// </summary>
		private string receive(Socket sock)
		{
			bool done = false;
            var inb = new byte[1000];
			string resp = "";
			int bytesrec = 0;
			int cnt = 100000;
			while (!done)
			{
				bytesrec = sock.Receive(inb, 0, 1000, SocketFlags.Partial);
				char[] chars = encoder.GetChars(inb, 0, bytesrec);
				resp += new string(chars);
				if (resp.IndexOf("\r\n\r\n") != -1)
					done = true;
				cnt--;
				if (cnt == 0)
					done = true;
			}
			return resp;
		}

		/// <summary>
		/// Reads header lines up to the blank line, then exactly Content-Length body bytes, within
		/// a deadline; returns false on timeout, a lost connection, a negative length or a missing
		/// Content-Length header.
		/// </summary>
		private bool receiveHTTPResponse(Socket sock, out ArrayList headers, out byte[] content)
		{
			bool done = false;
            var inb = new byte[1000];
            var lines = new ArrayList();
			int bytesrec = 0;
			int pos = 0;
			int lastpos = 0;
			bool readheaders = true;
			int totalContentLen = 0;
			byte[] imgarr = null;
			MemoryStream body = null;
			headers = null;
			content = null;
			int contentlen = 0;
			DateTime now = DateTime.Now;
			// 1000000*100 ticks is 10 seconds, so HTTPresponseTime 5 gives 50 seconds.
			long deadline = now.Ticks + (((long)1000000 * (long)100) * HTTPresponseTime);
			while (!done && DateTime.Now.Ticks < deadline && sock.Connected)
			{
				// An unfinished header line moves to the front, and the next bytes are read after it.
				int kept = readheaders ? bytesrec - lastpos : 0;
				Array.Copy(inb, lastpos, inb, 0, kept);
				// Reads only when data is waiting; otherwise the loop sleeps 1 ms and tries again,
				// so the deadline is checked between reads.
				if (sock.Available > 0)
					bytesrec = kept + sock.Receive(inb, kept, 1000 - kept, SocketFlags.Partial);
				else
					bytesrec = kept;

				pos = 0;
				lastpos = 0;
				// While headers are parsed the last three bytes are held back, because the
				// line-end check looks up to pos+3; they are parsed after the next read.
				while (pos < (readheaders ? bytesrec - 3 : bytesrec))
				{
					if (readheaders)
					{
						if (inb[pos] == (byte)13 && inb[pos + 1] == (byte)10)
						{
							char[] chars = encoder.GetChars(inb, lastpos, pos - lastpos);
							lines.Add(new string(chars));
							lastpos = pos + 2;
							if (inb[pos + 2] == (byte)13 && inb[pos + 3] == (byte)10)
							{
								readheaders = false;
								pos += 4;
								foreach (string s in lines)
								{
									if (s.ToUpper().StartsWith("CONTENT-LENGTH:"))
									{
										// Takes the text after the 15-character name and one more
										// character, so "Content-Length: 5120" gives 5120.
										contentlen = System.Convert.ToInt32(s.Substring(16));
										if (contentlen < 0)
											return false;
										body = new MemoryStream();
									}
								}
							}
							else
								pos += 2;
						}
						else
						{
							pos++;
						}
					}
					else
					{
						if (body == null)
							return false;

						// Copies no more than the bytes still owed: with 800 bytes buffered and
						// 300 owed, 300 are written and the rest dropped.
						int count = Math.Min(bytesrec - pos, contentlen - totalContentLen);
						if (count > 0)
						{
							body.Write(inb, pos, count);
							totalContentLen += count;
						}
						pos = bytesrec;
					}
					done = !readheaders && totalContentLen >= contentlen;
				}
				Thread.Sleep(1);
			}
			if (!done)
			{
				Log.Info("receiveHTTPResponse", "transfer error from image server:" + addr);
				imgarr = null;
				headers = null;
				return false;
			}
			else
			{
				if (body != null)
				{
					// The result is four bytes longer than the content, with the extra bytes left
					// zero.
					imgarr = new byte[contentlen + 4];
					Array.Copy(body.GetBuffer(), imgarr, (int)body.Length);
				}
				headers = lines;
				content = imgarr;
				return true;
			}
		}

		/// <summary>
		/// Read configuration
		/// </summary>
		private void loadConfig()
		{
			// Setting createTime restarts the worker's 15-second retry window; a failure clears
			// the configuration and marks the client disconnected, so the worker logs in and
			// reloads later.
			createTime = System.DateTime.Now.Ticks;
			try
			{
                configuration = GetImageServerDocumentAD();
                GetConfigFromSystemInfo(configuration);
			}
			catch (System.Exception)
			{
				configuration = null;
				isConnected = false;
			}
		}

		/// <summary>
		/// Login follows a standard pattern in the protocol. This patterns
		/// is followed in the communication between this ImageServerClient and the ImageServer
		/// </summary>
		private void Login()
		{
			try
			{
				// Set before the attempt, so a failed login also waits out the 15-second retry
				// window.
				createTime = DateTime.Now.Ticks;
				// The command service is built once with Negotiate credentials for user, password
				// and domain, and later logins reuse it.
				if (scs == null)
				{
					scs = new VideoOS.Common.CommandApi.CommandService();
					scs.ServerUrl = "http://" + addr + ":" + portNumber + "/servercommandservice/servercommandservice.asmx";
					CredentialCache cc = new CredentialCache();
					Uri page = new Uri(scs.ServerUrl);
					cc.Add(page, "Negotiate", new NetworkCredential(user, password, domain));
					scs.Credentials = cc;
				}
			    VideoOS.Common.CommandApi.LoginResult res;
					res = scs.Login(serverGuid);

                long sessionTimeToLive = res.SessionTimeToLive.Ticks;
				// Expiry is the lifetime less 300 seconds (3e9 ticks) or 60% of the lifetime,
				// whichever is later: a one-hour session is renewed after 55 minutes, a ten-minute
				// one after 6 minutes.
				long lessMargin = (sessionTimeToLive) - (3L * 1000000000L);
				long share = (long)(sessionTimeToLive * 0.6);
				if (lessMargin > share)
					tokenExpire = System.DateTime.Now.Ticks + lessMargin;
				else
					tokenExpire = DateTime.Now.Ticks + share;
				loginToken = scs.LoginToken;
                
                isConnected = true;
                // A new session needs its lookup configuration applied again by the PTZ methods.
                configurationSet = false;
			}
			catch (System.Exception)
			{
				isConnected = false;
			}
		}

        /// <summary>
        /// Get system information document
        /// </summary>
        /// <returns>as xml document</returns>
        private System.Xml.XmlDocument GetImageServerDocumentAD()
        {
            System.Xml.XmlDocument doc = null;
            System.Net.HttpWebRequest myHttpWebRequest = null;
            System.Net.HttpWebResponse myHttpWebResponse;
            System.IO.StreamReader streamReader;
            string content;
            try
            {
                // Fetches SystemInfo.xml from the server root with user, password and domain; the
                // text is echoed to the console, then parsed, and any failure in request, read or
                // parse returns null.
                myHttpWebRequest =
                  (System.Net.HttpWebRequest)System.Net.WebRequest.Create("http://" + addr + ":" + portNumber + "/SystemInfo.xml");
                myHttpWebRequest.Credentials = new System.Net.NetworkCredential(user, password, domain);

                myHttpWebResponse = (System.Net.HttpWebResponse)myHttpWebRequest.GetResponse();

                streamReader = new System.IO.StreamReader(myHttpWebResponse.GetResponseStream());

                content = streamReader.ReadToEnd();
                streamReader.Close();
                System.Console.WriteLine(content);

                doc = new System.Xml.XmlDocument();
                doc.LoadXml(content);
            }
            catch (System.Exception)
            {
                doc = null;
            }
            return doc;
        }
	}
}
