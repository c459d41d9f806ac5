/*
 * Provides the image-server client for Recorder hosts, doing all remote work through the
 * IStatusSession that the packet handler for this server type holds under serverGuid. The
 * constructor starts a worker thread that waits for server start-up and, while disconnected,
 * refreshes isConnected from that session at most every 15 seconds. The thread also drains queued
 * ImageRequests. Bookmark requests are stored with StoreBookmarkImage, and previews with
 * StoreImage unless PreviewManager already has them. Server-link cameras are fetched through their
 * link sources. PTZ commands and output activation go straight to the session or its command
 * service.
 */
using System;
using VideoOS.Central.Shared;
using VideoOS.Central.Shared.Command;
using VideoOS.Central.Shared.Info;
using VideoOS.Central.Shared.Util;
using VideoOS.Central.Server.Managers;
using System.Collections.Generic;
using System.Collections;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using VideoOS.Common.Integration.Drivers;
using VideoOS.Common.CommandApi;

namespace VideoOS.Central.Server
{
	/// <summary>
	/// Class to handle access to remote server.
	/// </summary>
	internal class ImageServerClientRecorder : ImageServerClientBase, IImageServerClient
	{
		/// <summary>
		/// Constructor for the Server client.
		/// </summary>
		/// <param name="serverGuid">guid identifying server</param>
		/// <param name="addr">Address of server in the format XXX.YYY.ZZZ.EEE or name</param>
		/// <param name="portNumber">Command port number</param>
		/// <param name="user">user name</param>
		/// <param name="password">password</param>
		/// <param name="serverType">server type</param>
		/// <param name="testMode">whether or not to start connecting an test data if server is down</param>
		internal ImageServerClientRecorder(Guid serverGuid, string addr, int portNumber, string user, string password, ConfigHost.ServerType serverType, bool testMode)
			: base(serverGuid, addr, portNumber, user, password, serverType, testMode)
		{
			try
			{
				// The queue is shared with the worker thread started below, so it is wrapped as
				// synchronized.
				queue = Queue.Synchronized( new Queue() );
				thread = new Thread(new ThreadStart(ThreadFunction));
				thread.Name = "GetImages:" + addr;
				thread.Start();
				hostEntry = IPaddressResolve.instance.hostEntry(addr);
				// The endpoint uses the first address the resolver returns.
				endPoint = new IPEndPoint(hostEntry.AddressList[0], portNumber); 
			}
			catch(Exception ex)
			{
				// An unresolvable address is logged; the worker thread, which works through the
				// status session and not the endpoint, has already started.
				Log.Error("ImageServerClientRecorder", addr + ": " + ex.Message);
			}
			EngineName = addr;
			configInProgress = true;
			// createTime 0 makes the retry test in ThreadFunction true on its first pass, so
			// loadConfig runs at once.
			createTime = 0;
		}

        /// <summary>
        /// Get extended informaion about the ISC
        /// </summary>
        /// <returns></returns>
		public ImageServerInfo GetImageServerInfo()
		{
			try
			{
                IStatusSession session = Server.Instance.getPacketHandler(serverType).getStatusSession(serverGuid);

                // Combines address and port with the session's command service URL, domain user
                // and password; a missing session throws inside this try, so the caller gets null.
                return new ImageServerInfo(Address + ":" + portNumber, session.GetSCS().ServerUrl,
                    session.GetDomainUser(), session.GetPassword(), engineName,
                    true, null, null, Guid.Empty);
			}
			catch(Exception ex)
			{
				Log.Error("GetImageServerInfo",ex.Message + ex.StackTrace);
				return null;
			}
		}

        /// <summary>
        /// Sends the driver command built by BuildAUXcommand for the aux number and state
        /// asynchronously and without a callback, with PTZArgs of zero focus movement and speed and
        /// auto focus; nothing is sent without a command service.
        /// </summary>
        public void ActivatePTZauxEvent(Guid cameraGuid, int aux, OnOffState state)
        {
            CommandService scsServer = GetSCS();

            if (scsServer != null)
            {
                string cmd = BuildAUXcommand(aux, state);
                PTZArgs args = new PTZArgs();
                args.SetMovement("focus", 0);
                args.SetSpeed("focus", 0);
                args.SetAuto("focus", true);
                scsServer.AsyncPTZSendDriverCommand(cameraGuid, args, cmd, null);
            }
        }

        /// <summary>
        /// Moves the camera to the named preset through the command service, and does nothing when
        /// none is available.
        /// </summary>
        public void ActivatePTZEvent(Guid cameraGuid, string preset)
        {
            CommandService scsServer = GetSCS();

            if (scsServer != null)
                scsServer.PresetMoveTo(cameraGuid, preset);
        }

		/// <summary>
		/// Main thread function. This will handle the communication with the camera server.
		/// </summary>
		private void ThreadFunction()
		{
			// wait until the server has started
			while (Server.Instance.starting)
			{
				// Closing ends the start-up wait early, and the main loop below then does not run.
				if (closing)
					break;			// if closing do not wait any more for start to end
				Thread.Sleep(100);
			}
			while (Server.Instance.running && !closing)
			{
				// DateTime ticks are 100 ns, so 1500*1000*100 = 150,000,000 ticks, or 15 s since
				// the last loadConfig attempt; no reload is done while connected.
				if (!isConnected && createTime + 1500*1000*100 < DateTime.Now.Ticks ) 
				{	// 15 second delay till retry
					configInProgress = true;
					loadConfig();
					configInProgress = false;
				}

                // Requests are served only while connected; otherwise they stay queued until a
                // later loadConfig reports the session connected.
                while (queue.Count > 0 && Server.Instance.running && !closing && isConnected)
				{
                    try
                    {
                        ImageRequest ir = null;
                        lock (queue)
                        {
                            // Queue entries that are not ImageRequest become null and are
                            // discarded.
                            ir = queue.Dequeue() as ImageRequest;
                        }
                        if (ir != null)
                        {
                            // Bookmark requests are fetched at ir.time and stored even when a
                            // preview of the camera exists; an unknown camera makes the request a
                            // no-op.
                            if (ir.BookmarkRequest)
                            {
                                ArrayList headerVal = null;

                                // check the item availabe: whether BaseItem.itemRepository is available
                                BaseItem item = Server.Instance.GetItemStatus().Item(ir.cameraGuid);

                                if (item != null)
                                {
                                    byte[] image = GetImage(ir.cameraGuid, item.Name, ir.time.Ticks, out headerVal);
                                    if (image != null)
                                    {
                                        StoreBookmarkImage(ir, image, headerVal);
                                    }
                                }
                            }
                            else if (!PreviewManager.Instance.exists(ir.ai.key))
                            {
                                // Reached only when PreviewManager holds no preview under
                                // ir.ai.key, so a repeated preview request does not fetch again.
                                try
                                {
                                    ArrayList headerVal = null;
                                    // check the item availabe: whether BaseItem.itemRepository is available
                                    BaseItem item = Server.Instance.GetItemStatus().Item(ir.ai.cameraId);
                                    byte[] image = null;

                                    // Unknown items can still be served when the request lists
                                    // link sources; otherwise they give no image.
                                    if (item != null)
                                    {
                                        // Server-link items are served only from their link
                                        // sources; without any, no image is produced.
                                        if (item.Type == ItemType.ServerLink)
                                        {
                                            if (ir.ai.linkSources.Count > 0)
                                            {
                                                // use linked cameras
                                                image = ImageServerClientBase.FetchImage(ir, out headerVal);
                                            }
                                        }
                                        else
                                        {
                                            image = GetImage(ir.ai.cameraId, item.Name, ir.ai.ticks, out headerVal);
                                        }
                                    }
                                    else if( ir.ai.linkSources.Count > 0 )
                                    {
                                        // unknown item, use linked cameras
                                        image = ImageServerClientBase.FetchImage(ir, out headerVal);
                                    }

                                    // A null image, from a missing session or a failed fetch,
                                    // stores nothing and is not retried.
                                    if(image != null)
                                    {
                                        StoreImage(ir, image, headerVal);
                                    }
                                }
                                catch(Exception ex)
                                {
                                    Log.Info("GetImagesThread2", "Save file exception:" + ex.Message);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing request is logged and dropped, and the loop goes on with the
                        // next one.
                        Log.Info("GetImagesThread", "Loop exception:" + ex.Message);
                    }
				}

				// Polls every 50 ms for new requests and for the reconnect timing.
				Thread.Sleep(50);
			}

			// Clearing the fields marks the worker as ended; requests still queued are discarded
			// with the queue.
			thread = null;
			queue = null;
		}

        /// <summary>
        /// Fetches the recorded image at the given ticks through the status session; cameraName is
        /// not used.
        /// </summary>
        public byte[] GetImage(string cameraId, string cameraName, long ticks, out ArrayList head)
        {
            head = null;
            try
            {
                // cameraId must be a Guid string; otherwise the constructor throws, the error is
                // logged and null is returned.
                Guid cameraGuid = new Guid(cameraId);
                IStatusSession session = Server.Instance.getPacketHandler(serverType).getStatusSession(serverGuid);

                // With no status session for this server, the result is null and head stays null.
                if (session == null)
                {
                    return null;
                }

                return session.GetImage(cameraGuid,ticks, out head);
            }
            catch (Exception ex)
            {
                Log.Error("GetImage", ex.Message + ex.StackTrace);
                return null;
            }
        }

		/// <summary>
		/// Activate the event with matching ID
		/// </summary>
		/// <param name="eventId"></param>
		public void ActivateEvent(Guid eventId)
		{
			BaseItem item = ItemStatus.getInstance().Item(eventId.ToString());
            // The item is looked up by the event guid; unknown items and server links are ignored,
            // only Output items are activated through the session, when there is one, and other
            // types do nothing.
            if (item == null || item.Type == ItemType.ServerLink)
				return;

            if (item.Type == ItemType.Output)
            {
                IStatusSession session = Server.Instance.getPacketHandler(serverType).getStatusSession(serverGuid);
                if (session != null)
                    session.ActivateOutput(eventId);
            }
		}

        /// <summary>
        /// Returns the session's command service, or null when there is no session or the lookup
        /// throws, so callers need only a null check.
        /// </summary>
        CommandService GetSCS()
        {
            try
            {
                IStatusSession session = Server.Instance.getPacketHandler(serverType).getStatusSession(serverGuid);
                if (session != null)
                {
                    return session.GetSCS();
                }
            }
            catch (Exception)
            {
            }
            return null;
        }      

		/// <summary>
		/// Load the configuration from the remote server
		/// </summary>
		private void loadConfig()
		{
			// The timestamp is set before the attempt, so the 15-second retry window counts from
			// its start even when it fails.
			createTime = DateTime.Now.Ticks;
			try
			{
				IStatusSession session = Server.Instance.getPacketHandler(serverType).getStatusSession(serverGuid);

				if( session != null )
				{
					// isConnected mirrors the session's Connected flag; without a session it keeps
					// its previous value.
					isConnected = session.Connected;
				}
			}
			catch (Exception)
			{
				// On failure the configuration is cleared and the client counts as disconnected
				// until the next retry.
				configuration = null;
				isConnected = false;
			}
		}
	}
}
