/*
 * Runs a polling thread that takes status messages from its XQueue and turns them into server
 * state changes and status sessions. Incoming IN_ messages update the ServerController.
 * OUT_CONNECT creates a StatusSessionServer or, for Recorder hosts, a StatusSessionRecorder
 * that needs the connected session of its parent server. Live sessions are kept in activeServers
 * by server guid, and getStatusSession reads that table from other threads. OUT_DISCONNECT and
 * OUT_RELOADCONFIG are forwarded to the matching session's own queue, and OUT_SHUTDOWN ends the
 * thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using VideoOS.Central.Shared.Command;

namespace VideoOS.Central.Server
{
	/// <summary>
	/// Represents a handler of status information from VMS products.
	/// </summary>
	internal class StatusAPIHandler : IPacketHandler
	{
		private ThreadStart threadStart;
		private Thread thread;
		private Server main;
		XQueue queue = new XQueue();
		/// <summary>
		/// Maps a server guid to its connected IStatusSession; an entry is added only after a
		/// successful Connect and removed on IN_DISCONNECTED.
		/// </summary>
		private Hashtable activeServers = new Hashtable();

		/// <summary>
		/// Initializing.
		/// </summary>
		/// <param name="main">the main class</param>
		internal StatusAPIHandler(Server main)
		{
			this.main = main;
			threadStart = new ThreadStart(run);
			thread = new Thread(threadStart);
            thread.Name = "PacketHandler";
            thread.Start();
		}

		private void run()
		{
			bool exit = false;
			try
			{
				while (!exit)
				{
					try
					{
						if (queue.count() != 0)
						{
							// The message is dequeued before the controller check, so messages
							// that arrive while getServerController returns null are discarded.
							Msg msg = queue.deq();

							if (main.getServerController() != null)
							{
								switch (msg.messageId)
								{
									case Msg.Id.IN_DATA:
										// Data messages are accepted and ignored.
										break;

									case Msg.Id.IN_ALIVE:
										main.getServerController().setAlive(msg.guid);
										break;

									case Msg.Id.IN_CONNECTED:
										main.getServerController().setState(msg.guid, ServerSessionInfo.SessionState.connected);
										break;

									case Msg.Id.IN_DISCONNECT:
										main.getServerController().setState(msg.guid, ServerSessionInfo.SessionState.notResponding);
										break;

									case Msg.Id.IN_DISCONNECTED:
										// The session is removed first, so getStatusSession
										// already returns null by the time the controller sees the
										// disconnected state.
										activeServers.Remove(msg.guid);
										main.getServerController().setState(msg.guid, ServerSessionInfo.SessionState.disconnected);
										break;

									case Msg.Id.OUT_CONNECT:
										ServerSessionInfo ssi = main.getServerController().getServerSessionInfo(msg.guid);
										bool res = false;
										ConfigHost host = (ConfigHost)msg.parm;
										IStatusSession session = null;
										// A recorder connects only through its parent server:
										// host.GuidParent must name a connected session in
										// activeServers that has a command service, otherwise res
										// stays false and the recorder is marked disconnected.
										if (ssi.Type == ConfigHost.ServerType.Recorder)
										{
											// The server-pointer is required for the recorder, in order to be able to fetch images.
											session = new StatusSessionRecorder(ssi, msg.guid);
											StatusSessionServer server = (StatusSessionServer)activeServers[host.GuidParent];
											if (server != null)
											{
												VideoOS.Common.CommandApi.CommandService scsServer = server.GetSCS();

												if (scsServer != null && server.Connected)
												{
													// The handler's own queue is passed so the session
													// can post its status messages back here.
													res = session.Connect(host, queue, scsServer, server);
												}
											}
										}
										else
										{
											session = new StatusSessionServer(ssi, msg.guid);
											res = session.Connect(host, queue, null, null);
										}
										if (res)
										{
											// An existing entry is overwritten rather than added,
											// since Hashtable.Add throws on a duplicate key.
											if (activeServers[msg.guid] != null)
												activeServers[msg.guid] = session;
											else
												activeServers.Add(msg.guid, session);
										}
										else
										{
											Log.Info("PacketHandler", "could not connect to:" + msg.addr);
											main.getServerController().setState(msg.guid, ServerSessionInfo.SessionState.disconnected);
										}
										break;

									case Msg.Id.OUT_DISCONNECT:
										{
											IStatusSession os = activeServers[msg.guid] as IStatusSession;
											if (os == null)
												break;
											// The request goes on the session's own queue with
											// this queue as the reply target; an unknown guid is
											// ignored.
											os.Queue().enq(queue, msg.guid, null, Msg.Id.OUT_DISCONNECT, null, null);
										}
										break;

									case Msg.Id.OUT_RELOADCONFIG:
										{
											IStatusSession os = activeServers[msg.guid] as IStatusSession;
											if (os == null)
												break;
											os.Queue().enq(queue, msg.guid, null, Msg.Id.OUT_RELOADCONFIG, null, null);
										}
										break;

									case Msg.Id.OUT_SHUTDOWN:
										{
											// Ends the loop after this message; messages still
											// queued are not handled.
											exit = true;
										}
										break;
								} // switch
							}
						}
					}
					catch (Exception e)
					{
						// A failing message is printed and skipped, and the loop keeps running.
						Console.WriteLine("PacketHandler exception2: " + e);
					}

					// Sleeps on every pass whether or not a message was handled, so each pass
					// handles at most one message.
					Thread.Sleep(1);
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("PacketHandler exception: " + e);
				Log.Error("PacketHandler", "exception: " + e);
			}
		}

		/// <summary>
		/// Get the queue to use for sending messages to the handler.
		/// </summary>
		/// <returns>the queue</returns>
		public XQueue getQueue()
		{
			return queue;
		}

		/// <summary>
		/// Get the connected status session.
		/// </summary>
		/// <param name="id">the guid id of the server</param>
		/// <returns>the status session or null</returns>
		public IStatusSession getStatusSession(Guid id)
		{
			// Returns null for an unknown guid, since the Hashtable indexer returns null for a
			// missing key.
			return (IStatusSession)activeServers[id];
		}

		/// <summary>
		/// Not running any more.
		/// </summary>
		public void close()
		{
		}

		// See IPacketHandler Interface
		/// <summary>
		/// Request statistics for a given camera.
		/// </summary>
		/// <param name="to">the queue to send response to</param>
		/// <param name="serverGuid">guid on server</param>
		/// <param name="server">the server</param>
		/// <param name="guid">the camera guid</param>
		/// <param name="reset">reset the counters</param>
		/// <param name="token">session token that must be send back with response</param>
		public void requestCameraStatistics(XQueue to, Guid serverGuid, string server, string guid, bool reset, string token)
		{
		}
	}
}
