/*
 * Runs a worker thread that drains one message queue and manages one host session per server guid,
 * connecting, forwarding disconnects and tracking session state. Incoming XML packets go through
 * dataReceived, which walks the Surveillance root element's children. Bubble events become camera
 * states or server alarms, and replies advance a sign-in handshake: greeting, sign-in, status
 * request, status list, camera statistics. Each reply carries one of the token constants, and the
 * command that asked for it sent the same value, which routes the reply to the next step. Outgoing
 * commands are wrapped in the session's XMLstart/XMLend and put on the sender's queue with this
 * handler's queue as the return address.
 */
using System;
using System.Xml;
using System.Net.Sockets;
using System.Threading;
using System.Globalization;

using VideoOS.Central.Shared;
using VideoOS.Central.Shared.Command;
using VideoOS.Central.Util;

using VideoOS.Central.Server.Managers;

namespace VideoOS.Central.Server
{
	/// <summary>
	/// Owns the run thread and its queue; the thread starts from the constructor, so messages can
	/// be enqueued as soon as the object exists.
	/// </summary>
	internal class PacketHandler : IPacketHandler
	{
		/// <summary>
		/// Token values that tie each reply to the request that caused it; the command strings
		/// built below embed the same literals.
		/// </summary>
		private const string LOGIN_TOKEN = "197001";
		private const string STATUS_TOKEN = "197002";
		private const string STATUSLIST_TOKEN = "197003";
		internal const string CAMERASTATISTICS_TOKEN = "198001";

		private ThreadStart threadStart;
		private Thread thread;
		private Server main;
		/// <summary>
		/// Shared inbox: other components and host sessions enqueue here, and only the run thread
		/// dequeues.
		/// </summary>
		private XQueue queue = new XQueue();

		/// <summary>
		/// Starts the thread before returning, so run may already be polling the queue when the
		/// caller gets the instance.
		/// </summary>
		internal PacketHandler(Server main)
		{
			this.main = main;
			threadStart = new ThreadStart(run);
			thread = new Thread(threadStart);
			thread.Name = "PacketHandler";
			thread.Start();
		}

		#region IPacketHandler Members

		public IStatusSession getStatusSession(Guid id)
		{
			return null;
		}

        /// <summary>
        /// Hands out the inbox so connect, disconnect, shutdown and data messages can be posted to
        /// the run thread.
        /// </summary>
        public XQueue getQueue()
        {
            return queue;
        }

		#endregion

		/// <summary>
		/// Loops until an OUT_SHUTDOWN message arrives, handling at most one message per pass and
		/// then sleeping one millisecond.
		/// </summary>
		private void run()
		{
			bool shutdown = false;
			// Maps server guid to its HostSession; it is local to this thread, so only run reads
			// or changes it.
			System.Collections.Hashtable hostSessions = new System.Collections.Hashtable();

			try
			{
				while (!shutdown)
				{
					if (queue.count() != 0)
					{
						Msg msg = queue.deq();

						// Per-message try, so a failing message is logged and the loop carries on
						// with the next one.
						try
						{
							HostSession hs;
							switch (msg.messageId)
							{
								case Msg.Id.IN_DATA: // incoming data

									// Yields null when no session exists for the guid;
									// dataReceived gets the null as is.
									hs = (HostSession)hostSessions[msg.guid];
									dataReceived(msg.data, msg.retQueue, msg.addr, msg.guid, hs);

									break;

								case Msg.Id.IN_DISCONNECT:

									// Only marks the session as terminating; the session entry
									// stays until IN_DISCONNECTED arrives.
									main.getServerController().setState(msg.guid, ServerSessionInfo.SessionState.notResponding);
									break;

								case Msg.Id.IN_DISCONNECTED:

									// Dropping the entry here means later OUT_DISCONNECT or
									// IN_DATA messages for this guid find no session.
									hostSessions.Remove(msg.guid);
									main.getServerController().setState(msg.guid, ServerSessionInfo.SessionState.disconnected);

									break;

								case Msg.Id.OUT_CONNECT:

									// Passes this handler's queue to connect; only a successful
									// connect is stored. A second OUT_CONNECT for a guid already
									// present makes Hashtable.Add throw ArgumentException, which
									// the per-message catch logs.
									hs = new HostSession(main.getServerController().getServerSessionInfo(msg.guid), msg.guid);
									if (hs.connect(msg.addr, ((ConfigHost)msg.parm).CentralPort, queue))
										hostSessions.Add(msg.guid, hs);
									else
									{
										Log.Info("PacketHandler", "could not connect to:" + msg.addr);
										main.getServerController().setState(msg.guid, ServerSessionInfo.SessionState.disconnected);
									}
									break;

								case Msg.Id.OUT_DISCONNECT:

									// Forwards the disconnect to the session's own queue with this
									// queue as sender; a guid with no session is ignored.
									hs = (HostSession)hostSessions[msg.guid];
									if (hs != null)
										hs.getQueue().enq(queue, msg.guid, null, msg.messageId, null, null);

									break;

								case Msg.Id.OUT_SHUTDOWN:
									// Ends the loop after this pass; messages still queued are not
									// handled.
									shutdown = true;
									break;

								case Msg.Id.IN_CONNECTED:
									break;
							}
						}
						catch (Exception ex)
						{
							Console.WriteLine("PacketHandler exception: " + ex);
							Log.Error("PacketHandler", "exception: " + ex);
						}
					}

					Thread.Sleep(1);
				}
			}
			catch (Exception ex)
			{
				// Outer catch: anything escaping here ends the thread for good.
				Console.WriteLine("PacketHandler exception: " + ex);
				Log.Error("PacketHandler", "exception: " + ex);
			}
		}

		/// <summary>
		/// Data received
		/// Parse packet start byte and stuff. Look for the right part of the packet with command name and such.
		/// </summary>
		/// <param name="data"></param>
		/// <param name="sender"></param>
		/// <param name="server"></param>
		/// <param name="serverGuid"></param>
		/// <param name="hs"></param>
		internal void dataReceived(string data, XQueue sender, string server, Guid serverGuid, HostSession hs)
		{
			// These locals gather values across all children of one packet and are only acted on
			// after the walk, in the sign-in step below.
			string signinClassification = "";
			string signinID = "";
			string statusListID = "";
			string eventClientID = "";

			// 0 means no sign-in reply was seen in this packet, 1 means sign-in was enabled, 2
			// means it failed; any non-zero value stops the sign-in command from being sent again.
			int doLogin = 0;

			if (data == null)
				return;

			Log.Debug("PacketHandler", "Recv:" + server, data);

			if (data.Length > 0)
			{
				try
				{
					// Set by a base element of XMLSystemInfo and read by later object siblings, so
					// base must come before object within the packet.
					bool inSystemData = false;

					XmlDocument doc = new XmlDocument();
					// With no resolver, external DTDs and entities are not fetched while loading.
					doc.XmlResolver = null;
					doc.LoadXml(data);

					// Only root elements named with the API prefix plus Surveillance are
					// processed; their direct children are handled in document order.
					foreach (XmlNode n in doc.SelectNodes("/" + CentralConstants.CentralAPIPrefix + "Surveillance"))
					{
						if (n.Name == CentralConstants.CentralAPIPrefix + "Surveillance")
						{
							foreach (XmlNode node in n)
							{
								switch (node.Name)
								{
									case "alive":
										main.getServerController().setAlive(serverGuid);
										break;
									case "base":
										if (node.InnerText == "XMLSystemInfo")
											inSystemData = true;

										break;
									// Event message: works out a UTC time and either raises a
									// server alarm or updates one camera.
									case "bubble":
										string spawnTimeString = null;
										XmlNode spawnTime = getNode(node, "spawnTime");
										XmlNode baseNode = getNode(node, "base");
										DateTime dt;

										if (spawnTime != null)
										{
											spawnTimeString = spawnTime.InnerText;
											// Parsed with the current culture; unless the format
											// attribute is exactly UTC the value is treated as
											// local. For example, 10:00 on a host at UTC+1 becomes
											// 09:00. With format UTC the raw text is kept as
											// spawnTimeString.
											dt = DateTime.Parse(spawnTimeString, null, DateTimeStyles.AllowWhiteSpaces);
											string format = getAttribute(spawnTime, "format");
											if (format == null || !format.Equals("UTC"))
											{
												dt = dt.ToUniversalTime();
												spawnTimeString = dt.ToShortDateString() + " " + dt.ToLongTimeString();
											}
										}
										else
										{
											// No spawnTime: the current time in UTC stands in for
											// both the value and its text.
											DateTime localTime = DateTime.Now;
											dt = localTime.ToUniversalTime();
											spawnTimeString = dt.ToShortDateString() + " " + dt.ToLongTimeString();
										}

										// getNode is null-propagating, so a missing source or
										// object level drops the message quietly.
										XmlNode sourceNode = getNode(getNode(node, "source"), "object");
										if (sourceNode == null)
											break;

										// The XmlNode indexer returns null for a missing id child,
										// and the resulting exception aborts the rest of the
										// packet through the outer catch.
										string serverSourceId = sourceNode["id"].InnerText;

											// A missing base or a base of XMLBubble means a
											// server-level event: the source's status text becomes
											// the alarm message.
											if (baseNode == null || baseNode.InnerText == "XMLBubble")
										{
											string message = sourceNode["status"].InnerText;

											ConfigHost host = ServerConfigManager.Instance.getConfigHost(serverGuid);
											ServerSessionInfo ssi = Server.Instance.getServerController().getServerSessionInfo(serverGuid);
											Server.Instance.getServerController().createServerAlarm(ssi, message, host);

											break;
										}

										// Otherwise the nested object describes the camera; each
										// of these four children must be present.
										string classification = sourceNode["object"]["classification"].InnerText;
										string SourceId = sourceNode["object"]["id"].InnerText.ToUpper();
										string SourceName = sourceNode["object"]["name"].InnerText;
										string SourceStatus = sourceNode["object"]["status"].InnerText;
										string sourceGuidStr = "";
										Guid sourceGuid = Guid.Empty;
										// guid is optional; if it is missing or cannot be parsed,
										// sourceGuid stays Guid.Empty.
										try
										{
											sourceGuidStr = sourceNode["object"]["guid"].InnerText.ToUpper();
											sourceGuid = new Guid(sourceGuidStr);
										}
										catch (Exception) { }

										int subType = 0;
										SourceId = IDalign(serverSourceId, SourceId, SourceName, sourceGuidStr, out subType);

										Log.Debug("PacketHandler", "Status:" + SourceName + "  " + SourceStatus);

										// imageId is the text of the element after link, not of
										// link itself.
										XmlNode images = getNode(getNode(node, "images"), "link");
										string imageId = null;
										if (images != null)
										{
											if (images.NextSibling != null)
												imageId = images.NextSibling.InnerText;

											try
											{
												// Skips the 20 characters of a date-time pattern
												// after time= and reads the next three digits as
												// milliseconds. For example, if they are 250, dt
												// moves 250 ms later. A null imageId, short text or
												// non-digits fall to the catch, which adds one
												// second instead.
												int i = imageId.IndexOf("time=");
												string s_time = imageId.Substring(i + "time=".Length);
												long offsetTime = long.Parse(s_time.Substring("yyyy-mm-dd-hh-mm-ss-".Length, 3));
												dt = new DateTime(dt.Ticks + offsetTime * TimeSpan.TicksPerMillisecond);
											}
											catch (Exception)
											{
												// some firmwares/drivers doesn't provide a valid timestamp in the png time=xxx
												dt = new DateTime(dt.Ticks + TimeSpan.TicksPerSecond); // Add a 1 second delta
											}
										}

										ConfigHost configHost = ServerConfigManager.Instance.getConfigHost(serverGuid);
										main.GetItemStatus().initCamera(serverGuid, server, configHost.EventEnable, classification, SourceId, SourceName, SourceStatus,
											spawnTimeString, imageId, serverSourceId, dt, ServerConfigManager.Instance.getConfigHost(serverGuid).EngineName, sourceGuid, subType);
										break;

									case "reply":
										// getAttribute reads the token from the raw element text;
										// a reply without a token attribute hits the null case.
										switch (getAttribute(node, "token"))
										{
											// Greeting reply: records the object to sign in to;
											// the sign-in command itself is sent after the walk.
											case null:
												signinID = n["reply"]["object"]["id"].InnerText;
												signinClassification = n["reply"]["object"]["classification"].InnerText;
												string productName = "";
												string productVersion = "";
												try
												{
													productName = n["reply"]["product"]["name"].InnerText;
													productVersion = n["reply"]["product"]["version"].InnerText;
												}
												catch (Exception) { }

												Log.Info("CentralAPI", "Connecting product:" + productName + ", version=" + productVersion);
												break;
											// Sign-in reply: the returned id becomes the event
											// client id that is used as the destination of the
											// status request.
											case LOGIN_TOKEN:
                                                XmlNode idNode = getNode(getNode(node, "object"), "id");
												if (idNode != null)
													eventClientID = idNode.InnerText;

												XmlNode statusNode = getNode(getNode(node, "object"), "status");
												if (statusNode == null)
													break;

												string status = statusNode.InnerText;
												if (status.Equals("Enabled"))
												{
													// Enabled marks the session connected right after
													// queuing the status request.
													doLogin = 1;
													requestStatus(sender, serverGuid, server, eventClientID, hs);
													main.getServerController().setState(serverGuid, ServerSessionInfo.SessionState.connected);
												}
												if (status.Equals("Error"))
												{
													doLogin = 2;
													XmlNode textNode = getNode(getNode(node, "object"), "error");
													if (textNode != null)
														Log.Info("PacketHandler", "Server Login failed, server text:" + textNode.InnerText);
                                                    // On error the disconnect goes to this handler's own
                                                    // queue with no sender, which reaches its
                                                    // OUT_DISCONNECT branch.
                                                    queue.enq(null, serverGuid, server, Msg.Id.OUT_DISCONNECT, null, null);
												}

												break;
											// Status reply: the returned id names the status list,
											// which is requested only when the status is Enabled.
											case STATUS_TOKEN:
												idNode = getNode(getNode(node, "object"), "id");
												if (idNode == null)
													break;
												statusListID = idNode.InnerText;

												statusNode = getNode(getNode(node, "object"), "status");
												if (statusNode == null)
													break;

												string statusString = statusNode.InnerText;
												if (statusString.Equals("Enabled"))
													requestStatusList(sender, serverGuid, server, statusListID, hs);

												break;
											// Status-list reply: cameras are loaded first, then
											// camera statistics are requested under
											// CAMERASTATISTICS_TOKEN.
											case STATUSLIST_TOKEN:
												statusNode = getNode(getNode(getNode(node, "object"), "statuslist"), "object");
												if (statusNode == null)
													break;

												unpackStatusList(serverGuid, server, statusNode);
												requestCameraStatistics(sender, serverGuid, server, "all", false, CAMERASTATISTICS_TOKEN);

												break;
											// Each object's children become a name-to-text table;
											// a repeated child name makes Hashtable.Add throw,
											// which aborts the rest of the packet.
											case CAMERASTATISTICS_TOKEN:

												XmlNode statListNode = getNode(node, "statisticlist");
												if (statListNode == null)
													break;

												XmlNodeList objectList = statListNode.SelectNodes("object");
												if (objectList == null)
													break;

												foreach (XmlNode objNode in objectList)
												{
													System.Collections.Hashtable statusInfo = new System.Collections.Hashtable();
													foreach (XmlNode objInfo in objNode)
													{
														statusInfo.Add(objInfo.Name, objInfo.InnerText);
													}
													unpackCameraStatus(serverGuid, server, statusInfo);
												}
												break;
											// Replies with an unknown token are only logged, and
											// only when their base says Error.
											default:
												XmlNode errorBaseNode = getNode(node, "base");
												if (errorBaseNode != null)
												{
													if (errorBaseNode.InnerText == "Error")
														Log.Info("PacketHandler", "Server:" + server + " returned XML base with error:" + getNode(node, "error").InnerText);
												}
												break;
										}
										break;
									// Ignored unless an XMLSystemInfo base appeared earlier in the
									// same packet.
									case "object":
										if (!inSystemData)
											break;
										System.Collections.Hashtable systemInfo = new System.Collections.Hashtable();
										foreach (XmlNode objInfo in node)
										{
											systemInfo.Add(objInfo.Name, objInfo.InnerText);
										}
										unpackSystemStatus(serverGuid, server, systemInfo);
										break;
								}
							}
						}
					}
					// Signs in only when a greeting was seen and no sign-in reply came in the same
					// packet.
					if (doLogin == 0 && signinID != "")
					{
						// Put real credentials in Message text
						ConfigHost hosts = ServerConfigManager.Instance.getConfigHost(serverGuid);
						string sendString1 = @"<command token=""197001"">" + "<base>XMLSignIn</base>" + "<action><commandName>Sign In</commandName><destinations><object><classification>" + signinClassification + "</classification><id>" + signinID +
							@"</id></object></destinations></action><parameter><login><user>" + hosts.CentralUser + "</user><pass>";
						string sendString2 = "</pass></login></parameter></command>";

						// The log line shows *** where the password goes; only the queued message
						// contains CentralPassword.
						Log.Debug("PacketHandler", "Send:" + server, hs.XMLstart + sendString1 + "***" + sendString2 + hs.XMLend);
						sender.enq(queue, serverGuid, server, Msg.Id.IN_DATA, hs.XMLstart + sendString1 + hosts.CentralPassword + sendString2 + hs.XMLend, null);
					}
				}
				catch(Exception ex)
				{
					Log.Error("PacketHandler", "PacketHandler::receiveData Exception:" + ex);
				}
			}
		}

		/// <summary>
		/// Decode the ststus list
		/// </summary>
		/// <param name="serverGuid">The associated server</param>
		/// <param name="server">The server ID</param>
		/// <param name="statusNode"></param>
		private void unpackStatusList(Guid serverGuid, string server, XmlNode statusNode)
		{
			// Collects the aligned ids of all objects in the list. The id child must come before
			// the object children, because each object is unpacked with the statusListID known at
			// that point.
			System.Collections.ArrayList items = new System.Collections.ArrayList();
			string classification = "";
			string statusListID = "";
			string statusListName = "";

			try
			{
				foreach (XmlNode n in statusNode)
				{
					switch (n.Name)
					{
						case "classification":
							classification = n.InnerText;
							break;
						case "id":
							statusListID = n.InnerText.ToUpper();
							break;
						case "name":
							statusListName = n.InnerText;
							break;
						case "aliveinterval":
							string sValue = n.InnerText;
							// 60 is used when the interval text is not a base-10 integer.
							int intValue = 60;
							try
							{
								intValue = Convert.ToInt32(sValue, 10);
							}
							catch (Exception) { }
							main.getServerController().setAliveInterval(serverGuid, intValue);
							break;
						case "object":
							items.Add(unpackStatusObject(serverGuid, server, statusListID, n));
							break;
					}
				}
			}
			catch(Exception ex)
			{
				Log.Error("PacketHandler", "UnpackStatusList:" + ex.Message);
			}

			// Runs even after an exception, so a list that failed partway still replaces the
			// server's available items with the objects read so far.
			ItemStatus.getInstance().UpdateItemAvailableList(serverGuid, items);
			main.getServerController().setStatusChange();
		}

		/// <summary>
		/// Decode the base items
		/// </summary>
		/// <param name="serverGuid">the owning server</param>
		/// <param name="server"></param>
		/// <param name="serverId">the central base product existing on the SS</param>
		/// <param name="node"></param>
		/// <returns></returns>
		private string unpackStatusObject(Guid serverGuid, string server, string serverId, XmlNode node)
		{
			// Reads one status object's children, aligns its id, records it as a camera and
			// returns the aligned id for the caller's list.
			string name = "";
			string SourceId = "";
			string classification = "";
			string SourceStatus = "";
			string sourceGuidStr = "";
			Guid sourceGuid = Guid.Empty;

			foreach (XmlNode n in node)
			{
				switch (n.Name)
				{
					case "classification":
						classification = n.InnerText;
						break;
					case "id":
						SourceId = n.InnerText.ToUpper();
						break;
					case "name":
						name = n.InnerText;
						break;
					case "status":
						SourceStatus = n.InnerText;
						break;
					case "guid":
						// Seeing a guid child marks the session's AMWrapVersion as 2. new Guid
						// throws FormatException on bad text, which stops the whole list in
						// unpackStatusList.
						ServerSessionInfo ssInfo = main.getServerController().getServerSessionInfo(serverGuid);
						if (ssInfo != null)
						{
							ssInfo.AMWrapVersion = 2;
						}

						sourceGuidStr = n.InnerText.ToUpper();
						sourceGuid = new Guid(sourceGuidStr);
						break;
				}
			}

			ConfigHost host = ServerConfigManager.Instance.getConfigHost(serverGuid);

			int subType;
			SourceId = IDalign(serverId, SourceId, name, sourceGuidStr, out subType);

            string engineName = "";
            if (ServerConfigManager.Instance.getConfigHost(serverGuid) != null)
                engineName = ServerConfigManager.Instance.getConfigHost(serverGuid).EngineName;

			DateTime dt = DateTime.Now.ToUniversalTime();

			// Failed gives two updates: first Enabled, then Not Responding in the final call
			// below.
			if (SourceStatus == "Failed")
			{
				SourceStatus = "Enabled"; // Flashing icons but not yet Disabled
				main.GetItemStatus().initCamera(serverGuid, server, host.EventEnable, classification, SourceId, name, SourceStatus, "", null, SourceStatus, dt, engineName,
					sourceGuid, subType);

				SourceStatus = "Not Responding"; // Flashing icons but not yet Disabled
			}

			main.GetItemStatus().initCamera(serverGuid, server, host.EventEnable, classification, SourceId, name, SourceStatus, "", null, SourceStatus, dt, engineName,
					sourceGuid, subType);

			return SourceId;
		}

		/// <summary>
		/// General System Information, contains Alarm sound and such
		/// </summary>
		/// <param name="serverGuid"></param>
		/// <param name="server"></param>
		/// <param name="info"></param>
		private void unpackSystemStatus(Guid serverGuid, string server, System.Collections.Hashtable info)
		{
		}

		/// <summary>
		/// Apply status to camera
		/// </summary>
		/// <param name="serverGuid"></param>
		/// <param name="server"></param>
		/// <param name="info"></param>
		private void unpackCameraStatus(Guid serverGuid, string server, System.Collections.Hashtable info)
		{
			// Only CameraElement entries with an id are applied. A running value other than Yes,
			// including a missing one, marks an existing item not operative and notifies the map;
			// nothing here sets it back.
			string currentCameraID = (string)info["id"];
			string classification = (string)info["classification"];
			if (classification == "CameraElement" && currentCameraID != null)
			{
				currentCameraID = currentCameraID.ToUpper();
				bool active = ((string)info["active"]) == "Yes";
				bool connecting = ((string)info["connecting"]) == "Yes";
				bool running = ((string)info["running"]) == "Yes";

				if (!running)
				{
					BaseItem item = main.GetItemStatus().Item(currentCameraID);
					if (item == null)
						return;

					item.Operativ = false;
					MapManager.Instance.statusChanged(main.GetItemStatus(), currentCameraID);
				}
			}
		}

		/// <summary>
		/// Beautifier for the central identification.
		/// Makes the name nicer and prepend server ID if neccessary.
		/// </summary>
		/// <param name="serverId"></param>
		/// <param name="id"></param>
		/// <param name="name"></param>
		/// <param name="guidStr"></param>
		/// <param name="subType"></param>
		/// <returns></returns>
		private string IDalign(string serverId, string id, string name, string guidStr, out int subType)
		{
			// Builds the id used centrally. For example, server S1 with id CAM and name Front
			// gives S1_CAM_Front; _X gives S1_X; ids already starting with S1 or equal to the guid
			// text come back unchanged; BUTTON sets subType 1. Results over 128 characters are cut
			// to 125.
			subType = 0;

			if (id.StartsWith(serverId))
				return id;

			if (id == guidStr)
				return id;

			if (id.StartsWith("_"))
				return serverId + id;

			if (id == "BUTTON")
				subType = 1;

			string ret = serverId + "_" + id + "_" + name;
			if (ret.Length > 128)
			{
				Log.Info("PacketHandler", "Id was too long:" + ret);
				return ret.Substring(0, 125);
			}
			return ret;
		}

		/// <summary>
		/// Returns the first direct child with that name, or null; a null input gives null, so
		/// calls can be nested and any missing level yields null.
		/// </summary>
		private XmlNode getNode(XmlNode currNode, string name)
		{
			if (currNode == null)
				return null;

			XmlNode currChild = currNode.FirstChild;

			while (currChild != null && currChild.Name != name)
				currChild = currChild.NextSibling;

			return currChild;
		}

		/// <summary>
		/// Scans the raw OuterXml between the element name and the first &gt; for attr=" and
		/// returns the text up to the next quote. For example, &lt;reply token="197001"&gt; yields
		/// 197001; a missing attribute or single quotes yield null.
		/// </summary>
		private string getAttribute(XmlNode currNode, string attr)
		{
			int attributeStart = currNode.OuterXml.IndexOf(currNode.Name);
			if (attributeStart == -1)
				return null;

			attributeStart = attributeStart + currNode.Name.Length;
			int attributeEnd = currNode.OuterXml.IndexOf(">", attributeStart);
			if (attributeEnd == -1)
				return null;

			string attributes = currNode.OuterXml.Substring(attributeStart, attributeEnd - attributeStart);
			int valueStart = attributes.IndexOf(attr + "=\"");
			if (valueStart == -1)
				return null;

			valueStart = valueStart + attr.Length + 2;
			int valueEnd = attributes.IndexOf("\"", valueStart);
			if (valueEnd == -1)
				return null;

			return attributes.Substring(valueStart, valueEnd - valueStart);
		}

		/// <summary>
		/// Request the server status light
		/// </summary>
		/// <param name="to"></param>
		/// <param name="serverGuid"></param>
		/// <param name="server"></param>
		/// <param name="signinID"></param>
		/// <param name="hs"></param>
		private void requestStatus(XQueue to, Guid serverGuid, string server, string signinID, HostSession hs)
		{
			// Sent with STATUS_TOKEN, so its reply lands in the STATUS_TOKEN case; signinID here
			// carries the event client id from the sign-in reply.
			string sendString = @"<command token=""197002"">" +
				@"<base>XMLSimpleCommand</base>" +
				@"<action><commandName>Request Status Condenser</commandName><destinations><object><classification>User</classification><id>" + signinID + @"</id></object></destinations></action>" +
				@"</command>";

			Log.Debug("PacketHandler", "Send:" + server, hs.XMLstart + sendString + hs.XMLend);
			to.enq(queue, serverGuid, server, Msg.Id.IN_DATA, hs.XMLstart + sendString + hs.XMLend, null);
		}

		/// <summary>
		/// Request statuslist
		/// </summary>
		/// <param name="to"></param>
		/// <param name="serverGuid"></param>
		/// <param name="server"></param>
		/// <param name="statusListID"></param>
		/// <param name="hs"></param>
		private void requestStatusList(XQueue to, Guid serverGuid, string server, string statusListID, HostSession hs)
		{
			// Sent with STATUSLIST_TOKEN; its reply is decoded by unpackStatusList.
			string sendString = @"<command token=""197003"">" +
				@"<base>XMLSimpleCommand</base>" +
				@"<action><commandName>Request Status</commandName><destinations><object><classification>StatusList</classification><id>" + statusListID + @"</id></object></destinations></action>" +
				@"</command>";

			Log.Debug("PacketHandler", "Send:" + server, hs.XMLstart + sendString + hs.XMLend);
			to.enq(queue, serverGuid, server, Msg.Id.IN_DATA, hs.XMLstart + sendString + hs.XMLend, null);
		}

		public void requestCameraStatistics(XQueue to, Guid serverGuid, string server, string guid, bool reset, string token)
		{
			ServerSessionInfo ssi = main.getServerController().getServerSessionInfo(serverGuid);
			if (ssi != null)
			{
				int amWrapVersion = ssi.AMWrapVersion;
			}

			return;
		}

		public void close()
		{
		}
	}
}
