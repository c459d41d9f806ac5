/*
 * Talks to one recording server for the central server. The constructor starts a worker thread and
 * resolves the address. That thread waits while the server is starting and loops while it is
 * running. Until connected, it retries loading the server configuration at most once every 15
 * seconds; the configuration is fetched through the command web service and flattened into the
 * cameraConfig list. Once connected, it drains the shared request queue: it fetches bookmark and
 * preview images from the status session or through FetchImage, then stores them. Other callers
 * reach the status session directly through GetImage and ActivateEvent.
 */
using System;
using System.Net;
using VideoOS.Central.Shared.Util;
using VideoOS.Central.Shared.Command;
using System.Collections;
using System.Threading;
using System.ServiceModel;
using VideoOS.Central.Shared.Info;
using System.Xml;

namespace VideoOS.Central.Server
{
	internal class ImageServerClientServer :ImageServerClientBase, IImageServerClient
	{
		internal ImageServerClientServer(Guid serverGuid, string addr, int portNumber, string user, string password, ConfigHost.ServerType serverType, bool testMode)
			: base(serverGuid, addr, portNumber, user, password, serverType, testMode)
		{
			// The thread is started before the address is resolved, so an address that does not
			// resolve yet is logged and the worker still retries the configuration. The fields
			// below are set either way.
			try
			{
				queue = Queue.Synchronized(new Queue());
				thread = new Thread(new ThreadStart(ThreadFunction));
				thread.Name = "GetImages:" + addr;
				thread.Start();
				hostEntry = IPaddressResolve.instance.hostEntry(addr);
				// Only the first address returned by the resolver is used for the endpoint.
				endPoint = new IPEndPoint(hostEntry.AddressList[0], portNumber);
			}
			catch (Exception e)
			{
				Log.Error("ImageServerClientServer", addr + ": " + e.Message);
			}
				
			EngineName = addr;
			// createTime 0 makes the 15-second check pass at once, so the first configuration load
			// happens on the first connected-check pass.
			configInProgress = true;
			createTime = 0;
		}

		public ImageServerInfo GetImageServerInfo()
		{
            return null;
		}

		private void ThreadFunction()
		{
			while (Server.Instance.starting && !closing)
				Thread.Sleep(100);

			while (Server.Instance.running && !closing)
			{
				if (!isConnected)
				{
					// 15 * 1000 * 10000 ticks is 150,000,000 ticks, which is 15 seconds. The check
					// measures from the start of the last attempt, because loadConfig stamps
					// createTime before it tries.
					if (createTime + 15 * 1000 * 10000L < DateTime.Now.Ticks)
					{
						configInProgress = true;
						loadConfig();
						configInProgress = false;
						try
						{
							if (isConnected)
								Server.Instance.getServerController().checkForEngineName(serverGuid, this);
						}
						catch (Exception) 
                        { configInProgress = false; }
					}
				}
				else
				{
					// Stops draining as soon as the connection drops or shutdown begins. Requests
					// left in the queue wait for a later pass.
					while (queue.Count > 0 && Server.Instance.running && !closing && isConnected)
					{
						try
						{
							// get next
							ImageRequest ir;
							lock (queue)
								ir = (ImageRequest)queue.Dequeue();
							// Null items are skipped, and draining goes on.
							if (ir == null)
								continue;

							if (ir.BookmarkRequest)
							{
								ArrayList head = null;
								BaseItem camItem = Server.Instance.GetItemStatus().Item(ir.cameraGuid);
								// Bookmark requests bypass the preview check below. Any exception
								// they raise, including a missing camera item, is caught by the
								// outer handler and logged as a loop exception.
								byte[] imageData = GetImage(ir.cameraGuid, camItem.Name, ir.time.Ticks, out head);
								if (imageData != null)
									StoreBookmarkImage(ir, imageData, head);
								continue;
							}

							// Skips a request whose preview key already exists, so each key is
							// fetched once.
							if (PreviewManager.Instance.exists(ir.ai.key))
								continue;

							try
							{
                                ArrayList head = null;
                                BaseItem camItem = Server.Instance.GetItemStatus().Item(ir.ai.cameraId);
                                byte[] imageData = null;
                                if (camItem != null)
                                {
                                    // Cluster items, and requests for camera ids unknown to the
                                    // item status, can only be served through link sources. With
                                    // no link sources, no image is fetched.
                                    if (camItem.Type == ItemType.Cluster)
                                    {
                                        if (ir.ai.linkSources.Count > 0)
                                            imageData = FetchImage(ir, out head);
                                    }
                                    else
                                        imageData = GetImage(ir.ai.cameraId, camItem.Name, ir.ai.ticks, out head);
                                }
                                else
                                {
                                    if (ir.ai.linkSources.Count > 0)
                                        imageData = FetchImage(ir, out head);
                                }

                                // Stores only when an image came back, and GetImage returns null
                                // on any failure.
                                if (imageData != null)
                                    StoreImage(ir, imageData, head);
							}
                            catch (Exception ex) 
                            {
                                Log.Info("GetImagesThread2", "Save file exception:" + ex.Message);
                            }
						}
						catch (Exception ex)
						{
							Log.Info("GetImagesThread", "Loop exception:" + ex.Message);
						}
					}
				}
				Thread.Sleep(50);
			}
			thread = null;
			queue = null;
		}

		public byte[] GetImage(string cameraId, string cameraName, long ticks, out ArrayList head)
		{
			head = null;
			try
			{
				// A cameraId that is not a GUID string throws FormatException. The catch logs it
				// and returns null, with head still null.
				Guid guid = new Guid(cameraId);
				return Server.Instance.getPacketHandler(serverType).getStatusSession(serverGuid).GetImage(guid, ticks, out head);
			}
			catch (Exception e)
			{
				Log.Error("GetImage", e.Message + e.StackTrace);
				return null;
			}
		}

        public void ActivateEvent(Guid eventId)
		{
			// Nothing is done without a status session; other failures from the packet handler or
			// session reach the caller.
			IStatusSession session = Server.Instance.getPacketHandler(serverType).getStatusSession(serverGuid);
			if (session != null)
				session.ActivateEvent(eventId);
		}
	
		public void ActivatePTZauxEvent(Guid cameraId, int aux, OnOffState state)
		{
			Log.Error("ImageServerClientServer", "ActivatePTZauxEvent is not valid to execute on this class");
		}

		public void ActivatePTZEvent(Guid cameraId, string preset)
		{
			Log.Error("ImageServerClientServer", "ActivatePTZEvent is not valid to execute on this class");
		}

		void loadConfig()
		{
			// Stamped before the attempt, so the 15-second retry interval counts from its start.
			createTime = DateTime.Now.Ticks;
			try
			{
				GetConfigFromServer();
			}
			catch (Exception)
			{
				// On failure the configuration is cleared and isConnected is set to false, so the
				// worker keeps retrying.
				configuration = null;
				isConnected = false;
				createTime = DateTime.Now.Ticks;
				return;
			}
		}

		bool GetConfigFromServer()
		{
			VideoOS.Common.CommandApi.CommandService service = new VideoOS.Common.CommandApi.CommandService();
			service.ServerUrl = "http://" + addr + ":" + portNumber + "/serverAPI/servercommandservice.asmx";
			CredentialCache credentials = new CredentialCache();
			Uri serviceUri = new Uri(service.ServerUrl);
			// The credential is registered for the exact service URL, with the Negotiate
			// authentication scheme.
			credentials.Add(serviceUri, "Negotiate", new NetworkCredential(user, password, domain));
			service.Credentials = credentials;

			service.Login(serverGuid);
			VideoOS.Shared.ServerAPI.ServerConfiguration serverConfig = new VideoOS.Shared.ServerAPI.ServerConfiguration(service.GetConfiguration());

			// Prepare to get info
			cameraNames = new ArrayList();
            cameraConfig = new ArrayList();
			cameraNamesOnSlaves = new ArrayList();
			slaveAddr = new ArrayList();

			//Event
			foreach (VideoOS.Common.Proxy.Server.EventTypeInfo et in serverConfig.RawProxy.EventTypes)
			{
				// Event types come first, tagged 'I'. Their names also go into cameraNames.
				cameraConfig.Add(new ImageServerCameraConfig(et.EventTypeId.ToString(), et.Name, "", "", "", "", "", 'I'));
				cameraNames.Add(et.Name);
			}

            foreach (VideoOS.Shared.ServerAPI.Recorder rec in serverConfig.Recorders)
            {
                // Recorders without both Description and TimeZoneName are skipped entirely, along
                // with their devices. Each kept recorder adds an 'S' entry, followed by its
                // cameras ('C'), inputs ('I') and outputs ('O'). Recorder names are not added to
                // cameraNames.
                if (rec.Description != null && rec.TimeZoneName != null)
                {
                    cameraConfig.Add(new ImageServerCameraConfig(rec.RecorderId.ToString(), rec.Name, "", "", "", "", "", 'S'));
                    // get tilt/pan/zoom information
                    foreach (VideoOS.Shared.ServerAPI.Camera cam in rec.Cameras)
                    {
                        Hashtable ht = BuildProperties(cam);
                        cameraConfig.Add(new ImageServerCameraConfig(cam.DeviceId.ToString(), cam.Name, "1.1.1.1", "root", "pass", "1", "1", 'C', ht));
                        cameraNames.Add(cam.Name);
                    }

                    foreach (VideoOS.Shared.ServerAPI.Input input in rec.Inputs)
                    {
                        cameraConfig.Add(new ImageServerCameraConfig(input.DeviceId.ToString(), input.Name, "", "", "", "", "", 'I'));
                        cameraNames.Add(input.Name);
                    }

                    foreach (VideoOS.Shared.ServerAPI.Output output in rec.Outputs)
                    {
                        cameraConfig.Add(new ImageServerCameraConfig(output.DeviceId.ToString(), output.Name, "", "", "", "", "", 'O'));
                        cameraNames.Add(output.Name);
                    }
                }
            }

			// Reached only when every call above succeeded. Any exception leaves isConnected
			// unchanged here, and loadConfig handles it.
			isConnected = true;
			return true;
		}

		internal static Hashtable BuildProperties(VideoOS.Shared.ServerAPI.Camera device)
		{
			// Returns an empty table when PTZ is disabled. Each key is added at most once, so
			// Hashtable.Add never sees a duplicate key.
			Hashtable ht = new Hashtable();
			if (device.PtzSettings.PtzEnabled)
			{	// Ptz commmands

				if (device.IpixSettings.IpixEnabled)
				{	// this is an ipix camera, so it can pan tilt and zoom relative
					ht.Add("pan", "ipix");
					ht.Add("tilt", "ipix");
					ht.Add("zoom", "ipix");
				}
				else
				{	// this is an regular PTZ camera
					// Query each of the PTZ capabilities
					VideoOS.Shared.ServerAPI.Capability cap = device.PtzSettings.GetCapability("pan");
					if (cap != null)
					{	// pan is supported
						// An absolute capability is recorded in preference to a relative one. When
						// a capability is neither, its key is left out.
						if (cap.Absolute)
							ht.Add("pan", "absolute");
						else
							if (cap.Relative)
								ht.Add("pan", "relative");
					}
					cap = device.PtzSettings.GetCapability("tilt");
					if (cap != null)
					{	// tilt is supported
						if (cap.Absolute)
							ht.Add("tilt", "absolute");
						else
							if (cap.Relative)
								ht.Add("tilt", "relative");
					}
					cap = device.PtzSettings.GetCapability("zoom");
					if (cap != null)
					{	// zoom is supported
						if (cap.Absolute)
							ht.Add("zoom", "absolute");
						else
							if (cap.Relative)
								ht.Add("zoom", "relative");
					}

					String ptzCenter = device.PtzSettings.IsCenterOnPositionInViewSupported ? "yes" : "no";
					ht.Add("ptzcenter", ptzCenter);

					// ptzscalezoom is present only when center-on-position is supported. Its value
					// is "yes" only when zoom is absolute.
					if (device.PtzSettings.IsCenterOnPositionInViewSupported)
					{
						cap = device.PtzSettings.GetCapability("zoom");
						String ptzZoomFromRectangle = (cap != null && cap.Absolute) ? "yes" : "no";
						ht.Add("ptzscalezoom", ptzZoomFromRectangle);
					}

					String ptzRectangle = device.PtzSettings.IsPtzCenterAndZoomToRectangleSupported ? "yes" : "no";
					ht.Add("ptzrectangle", ptzRectangle);

				}
				// Presets are serialized for both ipix and regular PTZ cameras. Two presets named
				// A and B give "<presets><preset>A</preset><preset>B</preset></presets>".
				if (device.PtzSettings.Presets != null)
				{
					System.IO.MemoryStream ms = new System.IO.MemoryStream();
					XmlTextWriter twr = new XmlTextWriter(ms, System.Text.Encoding.UTF8);
					twr.WriteStartElement("presets");
					foreach (VideoOS.Shared.ServerAPI.Preset p in device.PtzSettings.Presets)
					{
						twr.WriteStartElement("preset");
						twr.WriteString(p.Name);
						twr.WriteEndElement();
					}
					twr.WriteEndElement();
					twr.Flush();
					// The stream must be rewound before XmlDocument.Load, or it would read from
					// the end and fail.
					ms.Position = 0;
					XmlDocument xmlPresets = new XmlDocument();
					xmlPresets.Load(ms);
					ht.Add("presets", xmlPresets.OuterXml);
				}
			}
			return ht;
		}
	}
}
