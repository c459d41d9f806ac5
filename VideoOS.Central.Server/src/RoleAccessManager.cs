/*
 * Runs one background thread that rebuilds each server-based role's item table from what the
 * role's own account can see on a recording server. Callers queue (server, role) pairs through
 * check on the instance returned by getInstance. run drains that queue, moves pairs whose server
 * has no connected client to a slow queue, and moves them back about every fourteen seconds. For
 * each pair it logs in with the role's credentials and rebuilds the table in updateRoleAccess. A
 * changed role is handed to RoleManager to be saved and pushed to clients. Both queues and the
 * shutDown flag are shared between callers and that thread.
 */
using System;
using System.Collections;
using System.Threading;
using System.Collections.Generic;
using VideoOS.Central.Server;
using VideoOS.Central.Server.Managers;
using VideoOS.Central.Shared.Command;

namespace VideoOS.Central.Server
{
	/// <summary>
	/// Represents a manager for updating Server based Role Access.
	/// </summary>
	public class RoleAccessManager
	{
		private ThreadStart threadStart;
		private Thread thread;
		/// <summary>
		/// Holds two-element Guid arrays: index 0 is the server id and index 1 is the role id.
		/// Synchronized, because callers enqueue while run dequeues.
		/// </summary>
		private Queue checkQueue = Queue.Synchronized(new Queue());
		/// <summary>
		/// Holds pairs whose server was unreachable; run copies them back into checkQueue every
		/// retry cycle and never drops them.
		/// </summary>
		private Queue slowQueue = new Queue();
		private bool shutDown = false;
		private ServerController serverController;

		private int retryInterval = 12;		// number of one second steps before unreachable servers are retried

		/// <summary>
		/// Set by the constructor, so getInstance returns the last manager constructed, or null
		/// before any exists.
		/// </summary>
		private static RoleAccessManager roleAccessManager;

		/// <summary>
		/// Represents a manager for updating Server based Role Access.
		/// </summary>
		public RoleAccessManager()
		{
			roleAccessManager = this;
			serverController = Server.Instance.getServerController();

			// The worker thread starts as soon as the object is built, so check can be called
			// right after construction.
			threadStart = new ThreadStart(run);
			thread = new Thread(threadStart);
			thread.Name = "RoleAccessManager";
			thread.Start();
		}

		/// <summary>
		/// Get the RoleAccess manager.
		/// </summary>
		/// <returns>the manager</returns>
		public static RoleAccessManager getInstance()
		{
			return roleAccessManager;
		}

		/// <summary>
		/// Request a check for user/group role access permissions.
		/// </summary>
		/// <param name="serverGuid">the server to check on</param>
		/// <param name="roleId">id of role object containing server based user role</param>
		public void check(Guid serverGuid, Guid roleId)
		{
			// A request is only queued here; the same pair queued twice is checked twice.
			checkQueue.Enqueue(new Guid[] { serverGuid, roleId});
		}

		/// <summary>
		/// Stop the role access checking thread.
		/// </summary>
		public void stop()
		{
			// Only sets the flag; run leaves its loops after the current request or one-second
			// sleep, and requests still queued are not processed.
			shutDown = true;
		}

		private void run()
		{
			int stepCount = 0;
			while (!shutDown)
			{
				try
				{
					while (checkQueue.Count != 0 && !shutDown)
					{
						Guid[] guids = (Guid[])checkQueue.Dequeue();
						Guid serverId = guids[0];
						Guid roleId = guids[1];

						// Check that role is still valid and get role object
						CentralRole role = RoleManager.Instance.getRole(roleId);
						if (role == null)
						{
							Log.Info("RoleAccessManager", "Role Access check missing for Role:" + roleId.ToString());
							// A role that no longer exists is logged and dropped, not retried.
							continue;
						}
						// Roles without server-based access are dropped without a log entry.
						if (!role.serverBasedAccess) continue;

						// Get connection object to server to check on
						IImageServerClient isc = serverController.getImageServerClient(serverId, false);
						if (isc == null || !isc.IsConnected)
						{
							slowQueue.Enqueue(guids);			// do not ignore server right now - retry later in separate queue
							continue;
						}

						// A separate client is opened with the role's own user and password, so
						// the camera list read below is what that user may see rather than what
						// the server connection sees.
						IImageServerClient userISC = ImageServerClientFactory.Create(
							serverId, isc.Address, isc.PortNumber,
							role.imageServerUser, role.imageServerPassword,
							isc.ServerType, true);

						// Waits for the client's configuration before IsConnected and CameraConfig
						// are read; a failed login reaches updateRoleAccess as loginSuccess false.
						userISC.WaitForConfig();
						updateRoleAccess(serverId, role, userISC, userISC.IsConnected);
						userISC.Close();
					}
					// no more requests on first queue, wait before looking again
					Thread.Sleep(1000);
					// Post-increment: the test is false for stepCount 0 through 12 and true on the
					// 14th pass, so parked requests wait about 14 one-second sleeps; the counter
					// also advances on passes that processed requests.
					if (stepCount++ > retryInterval)		// move delayed requests back to the first queue
					{
						while (slowQueue.Count > 0)
							checkQueue.Enqueue(slowQueue.Dequeue());
						stepCount = 0;
					}
				}
				catch (Exception e)
				{
					// An exception ends only the current pass; the loop continues, and a request
					// dequeued before the failure is not queued again.
					Log.Error("RoleAccessManager", "mainloop exception : " + e.ToString());
				}
			}
		}

		// Perform check for real
		// this method gets a role on server and checks if items are accessible
		private void updateRoleAccess(Guid serverId, CentralRole centralRole, IImageServerClient userISC, bool loginSuccess)
		{
			// Rebuilds the role's table of item guid strings to type names, keeping entries of
			// other servers and replacing the entries of serverId with what the user's login sees.
			// If the login failed, serverId and all its items leave the role.
			if (userISC.ServerType == ConfigHost.ServerType.Recorder)
			{
				return;												// ignore recorders
			}
			try
			{
				Hashtable newInfoTable = new Hashtable();			// table to hold user allowed items
				ItemStatus itemStatusRepository = ItemStatus.getInstance();
				foreach (string guid in centralRole.itemInfoTable.Keys)
				{
					String itemType = (String)centralRole.itemInfoTable[guid];
					if (itemType == "server")
					{
						// keep other servers, unless already registered
						if (guid != serverId.ToString() && newInfoTable[guid] == null)
						{
							// Server entries other than serverId are carried over; serverId's own
							// entry is skipped here so the Add after a successful login cannot
							// meet a duplicate key.
							newInfoTable.Add(guid, itemType);
						}
					}
					else
					{
						// not a server
						BaseItem item = itemStatusRepository.Item(guid);
						// Items unknown to ItemStatus are dropped from the role.
						if (item != null)
						{
							Guid guidParent = item.ParentGuid;								// use this id to check if item has server as parent

							ConfigHost host = ServerConfigManager.Instance.getConfigHost(item.ParentGuid);
							// An item whose parent config host has a GuidParent is attributed to
							// that parent server, so items under the recorders of serverId are
							// removed as well.
							if (host != null && host.GuidParent != Guid.Empty)
							{
								// add the server the not the recorder as the checked item
								guidParent = host.GuidParent;
							}

							// if item does not belong to this server and not already registered, then include it
							if (guidParent != serverId && newInfoTable[guid] == null)
							{
								newInfoTable.Add(guid, centralRole.itemInfoTable[guid]);
							}
						}
					}
				}

				// add the items available on the server for this user
				if (loginSuccess)
				{
					newInfoTable.Add(serverId.ToString(), "server");			// include the actual server

					foreach (ImageServerCameraConfig config in userISC.CameraConfig)
					{
						// When ItemStatus knows an item of that name on this server, its item id
						// replaces the config guid, so the key matches the ids used elsewhere.
						BaseItem item = itemStatusRepository.GetItemFromName(serverId, config.name);
						string id = config.guid;
						if (item != null)
						{
							//  Use the item id in this implementation of the CentralRole
							id = item.Id;
						}
						if (newInfoTable[id] == null)
						{
							// Only type codes C, I, O and S are recorded, any other code is
							// skipped, and the first entry for an id wins.
							if (config.itemType == 'C')
								newInfoTable.Add(id, "camera");
							else if (config.itemType == 'I')
								newInfoTable.Add(id, "input");
							else if (config.itemType == 'O')
								newInfoTable.Add(id, "output");
							else if (config.itemType == 'S')
								newInfoTable.Add(id, "server");
						}
					}
				}

				// check if role is changed an therefore needs updating
				bool roleChanged = newInfoTable.Count != centralRole.itemInfoTable.Count;
				// With equal counts, every new key is compared by value against the old table; a
				// key missing there reads as null, so tables with different keys are also caught.
				if (!roleChanged)
					foreach (object key in newInfoTable.Keys)
					{
						if (!Equals(newInfoTable[key], centralRole.itemInfoTable[key]))
							roleChanged = true;
					}
				if (roleChanged)
				{
					// OK role has changed and new one information has been established
					centralRole.itemInfoTable = newInfoTable;
					// The new table is already in place before RoleManager is told, and lastModify
					// records the change as UTC ticks.
					RoleManager.Instance.lastModify = DateTime.Now.ToUniversalTime().Ticks;
					RoleManager.Instance.shouldSave = true;					// store locally
					RoleManager.Instance.UserHiarchyUpdate(centralRole);	// and push it to clients now
				}
			}
			catch (Exception e)
			{
				// On an exception the role keeps its previous table, unless the replacement had
				// already run.
				Log.Error("RoleAccessManager", "mainloop::UpdateRoleAccess exception : " + e.ToString());
			}
		}
	}
}
