/*
 * Queues requests to show cameras on a video destination and handles them on a thread started by
 * the constructor. show builds the camera list and adds it to the queue. Every 10 ms the thread
 * takes one request, finds the destination by window id, opens a MatrixManager connection and asks
 * it to connect each camera, logging every failure. The constructor stores itself in a static
 * field that getInstance returns, so getInstance gives the most recently built instance. stop
 * drops pending requests and waits for the thread to end.
 */
using VideoOS.Central.Server.Config;
using VideoOS.Central.Server.Managers;
using VideoOS.Central.Shared.Command;
using VideoOS.Central.Shared.Util;

using System;
using System.Collections;
using System.Threading;

namespace VideoOS.Central.Server
{
	class VideoActivator
	{	
		Thread thread = null;
		Config.Config config = null;
		Queue requests = Queue.Synchronized(new Queue());
		static VideoActivator videoActivator = null;
		internal bool exit = false;



		static internal VideoActivator getInstance()
		{
			return videoActivator;
		}
		internal VideoActivator(Config.Config config)
		{
			this.config = config;
			videoActivator = this;
			thread = new Thread(new ThreadStart(task));
			thread.Name = "VideoActivator";
			thread.Start();
		}

		/// <summary>
		/// Nothing is queued when the list is empty and cameraId is empty. Otherwise cameraId is
		/// added to the caller's own list: with cameras null and cameraId "c1", the request holds
		/// ["c1"].
		/// </summary>
		internal void show(ArrayList cameras, string cameraId, string windowId)
		{
			if(cameras==null || cameras.Count==0)
			{
				if(cameraId==null || cameraId=="") return;
				cameras = new ArrayList();
			}
			if(cameraId!=null && cameraId!="") cameras.Add(cameraId);
			requests.Enqueue(new VideoRequest(cameras, windowId));
		}

		private void task()
		{
			while(!exit)
			{
				// Only one request is handled per 10 ms pass, so a backlog of requests is worked
				// through one by one.
				if(requests.Count>0)
				{
					VideoRequest request = (VideoRequest)requests.Dequeue();
					VideoDestinationDetail destination = DestinationManager.Instance.getDestination(request.windowId);
					if(destination!=null)
					{
						MatrixManager matrix = new MatrixManager(destination.address, destination.port, destination.password);
						if(matrix.connected)
						{
							foreach(string cameraId in request.cameras)
							{
								ConfigCameraDetail camDet = ServerConfigManager.Instance.getCameraDetail(cameraId);
								// A camera with a config entry and an address is connected with
								// its own details. Without one, a SmartMatrix destination gets the
								// item's Guid and name with empty credentials, and any other
								// destination only logs an error.
								if(camDet!=null && camDet.address!="")
								{
									if(!matrix.connect(camDet.guid, camDet.devType, camDet.address, camDet.password, camDet.DVRport, destination.frameRate, destination.resolution, camDet.name))
									{
										Log.Error("VideoActivator","Camera adding failed for :" + camDet.address + ":" + cameraId);
									}
								}
								else if (matrix.SmartMatrix)
								{
									BaseItem item = ItemStatus.getInstance().Item(cameraId);
									if (! matrix.connect(item.Guid, "", "", "", "", destination.frameRate, destination.resolution, item.Name))
									{
										Log.Error("VideoActivator","Camera adding failed for :" + item.Name);
									}
								}
								else
								{
									Log.Error("VideoActivator","Cannot activate MatrixMonitor application via XPCO");
								}
							}
						}
						else
						{
							Log.Error("VideoActivator","Could not connect to matrix:" + destination.address);
						}
					}
					else
					{
						Log.Error("VideoActivator","Video Destination not found:" + request.windowId);
					}
				}
				Thread.Sleep(10);
			}
		}
		
		/// <summary>
		/// The queue is cleared before exit is set, so requests not yet started are dropped. Join
		/// waits for the request already in progress to finish.
		/// </summary>
		internal void stop()
		{
			requests.Clear();
			if (thread != null && thread.IsAlive)
			{
				exit = true;
				thread.Join();
			}
		}
	}
	class VideoRequest
	{
		internal ArrayList cameras = null;
		internal string windowId = null;

		internal VideoRequest(ArrayList cameras, string windowId)
		{
			this.cameras = cameras;
			this.windowId = windowId;
		}
	}	
}
