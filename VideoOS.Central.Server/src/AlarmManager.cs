/*
 * Keeps every alarm in memory in two tables, open and closed (management done), moving an alarm
 * between them when its state changes and mirroring each change to the SQL store. Operator
 * sessions poll getLatest, which filters alarms by the session's load filter and camera rights,
 * records which version of each alarm the client holds, and holds back oversized batches for later
 * calls. Alarms a client should drop are queued per session and collected through
 * getRemovedAlarms. Editing goes through read, which reserves an alarm for one session, and
 * newEntry, which releases the reservation and stores the change. After state changes and
 * deletions the combined management state of the affected camera or server is recomputed for the
 * map, and a background thread started by the constructor deletes expired alarms about once a
 * minute until close is called.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using VideoOS.Central.Server.Managers;
using VideoOS.Central.Shared.Alarm;
using VideoOS.Central.Shared.Command;
using VideoOS.Central.Shared.Info;

namespace VideoOS.Central.Server
{
	internal class AlarmManager
	{
		private Server server;

		/// <summary>
		/// Open alarms, keyed by alarm key; add and newEntry place each alarm in exactly one of
		/// this table and closedAlarms.
		/// </summary>
		private Hashtable alarms = new Hashtable();
		/// <summary>
		/// AlarmReservation entries marking alarms opened for editing by a session; read adds them,
		/// alarmUnlock and userLogout remove them, and both deletion paths skip reserved alarms.
		/// Guarded by SyncRoot.
		/// </summary>
		private ArrayList reservedAlarms = new ArrayList();
		/// <summary>
		/// Alarms whose management is done, keyed the same way as the open table.
		/// </summary>
		private Hashtable closedAlarms = new Hashtable();
		/// <summary>
		/// Session id to ArrayList of alarm keys the client must drop; guarded by its own SyncRoot
		/// rather than the manager lock, so getRemovedAlarms can poll without waiting on long alarm
		/// scans.
		/// </summary>
		private Hashtable userRemovedAlarms = new Hashtable();
		/// <summary>
		/// Session id to ArrayList of AlarmInfo that getLatest held back from an oversized batch;
		/// the next getLatest for that session starts from this list.
		/// </summary>
		private Hashtable userDelayedAlarms = new Hashtable();
		/// <summary>
		/// UTC ticks of the last change to any alarm, set by additions, edits and deletions as a
		/// change signal for clients.
		/// </summary>
		internal long lastChange;
		/// <summary>
		/// UTC ticks of the last move into closedAlarms; getLatest scans the closed table when this
		/// is newer than the caller's since value.
		/// </summary>
		private long lastChangeClosedAdded;
		private long lastChangeClosedRemoved;
		private Thread cleanUpThread;
		/// <summary>
		/// Set by the constructor, so Instance returns the most recently created manager, or null
		/// before one exists.
		/// </summary>
		private static AlarmManager instance = null;

		internal AlarmManager(Server server)
		{
			instance = this;
			this.server = server;
			// The cleanup thread starts at once but does no work until server.running becomes
			// true.
			cleanUpThread = new Thread(cleanUpThreadFunction);
			cleanUpThread.Name = "AlarmCleanUp";
			cleanUpThread.Start();
		}

		internal static AlarmManager Instance
		{
			get { return instance; }
		}

		private object SyncRoot
		{
			// The manager instance itself is the lock for both alarm tables and the reservation
			// list.
			get { return this; }
		}

		internal void add(AlarmInfo alarmInfo)
		{
			// The change signal is set before the lock is taken, so it moves even if the add below
			// throws.
			lastChange = DateTime.Now.ToUniversalTime().Ticks;
			lock(SyncRoot)
			{
				// managementDone picks the table; Hashtable.Add throws ArgumentException if the
				// key is already there, and then no images are requested.
				if (alarmInfo.managementDone())
				{
					closedAlarms.Add(alarmInfo.key, alarmInfo);
					lastChangeClosedAdded = lastChange;
				}
				else
					alarms.Add(alarmInfo.key, alarmInfo);
				// Requests the main preview from the alarm's own image server and then one per
				// link source; a null image server client just skips the request.
				IImageServerClient imageServer = Server.Instance.getServerController().getImageServerClient(alarmInfo.serverGuid, false);
				if (imageServer != null)
					imageServer.requestImage(alarmInfo);
				requestLinkSourceImages(alarmInfo, false);
			}
		}

		internal void requestLinkSourceImages(AlarmInfo ai, bool MainPreview)
		{
			if (ai == null || ai.linkSources == null)
				return;
			// Iterates a copy of the link sources so changes to the alarm's table during the loop
			// do not break enumeration.
			Hashtable linkSources = (Hashtable)ai.linkSources.Clone();
			DateTime when = new DateTime(ai.ticks);
			foreach (string id in linkSources.Keys)
			{
				// Each source is resolved to its item, whose parent id is parsed as the image
				// server Guid; unknown items are skipped, and a malformed id or failing request is
				// swallowed so the remaining sources are still tried.
				BaseInfo bi = ItemStatus.getInstance().GetBaseInfo(id);
				if (bi != null)
				{
					try
					{
						Guid serverGuid = new Guid(bi.parentID.ID);
						IImageServerClient imageServer = Server.Instance.getServerController().getImageServerClient(serverGuid, false);
						if (imageServer != null)
							imageServer.requestImage(ai, id, when);
					}
					catch (Exception)
					{ }
				}
			}
		}

		internal void AfterLoad()
		{
			lock (SyncRoot)
			{
				foreach(AlarmInfo ai in alarms.Values)
				{
					// MigrationID returns a replacement camera id or null; null keeps the stored
					// id. Open and closed alarms are both rewritten.
					string newId = ServerConfigManager.MigrationID(ai.cameraId);
					if (newId != null)
						ai.cameraId = newId; 
				}
				foreach (AlarmInfo ai in closedAlarms.Values)
				{
					string newId = ServerConfigManager.MigrationID(ai.cameraId);
					if (newId != null)
						ai.cameraId = newId; 
				}
			}
		}

		internal void PerformAlarmAction(ConfigAlarmDetail filter, string sourceId)
		{
			// A non-empty window id shows the rule's link sources in that window, with sourceId as
			// the origin.
			if (filter.windowId != "")
			{
				VideoActivator.getInstance().show(new ArrayList(filter.linkSources.Keys), sourceId, filter.windowId);
			}
			// eventIds maps an event Guid string to the Guid string of the server that owns the
			// event; each event is triggered there and logged, and any failure is swallowed so the
			// other events still run.
			foreach (string id in filter.eventIds.Keys)
			{
				try
				{
					Guid eventId = new Guid(id);
					Guid serverId = new Guid((string)filter.eventIds[id]);
					
					IImageServerClient imageServer = Server.Instance.getServerController().getImageServerClient(serverId, false);
					if (imageServer != null)
					{
						imageServer.ActivateEvent(eventId);
						BaseItem eventItem = ItemStatus.getInstance().Item(id);
						Log.Info("By:" + filter.name, "Active Event:"+ eventItem.Name);
					}
				}
				catch (Exception)
				{ }
			}
		}
		
		internal AlarmInfo getAlarmInfo(string id)
		{
			// The text is parsed as int and widened to long, so the lookup uses a long key like
			// the stored alarms.
			long alarmId = int.Parse(id);
			return getAlarmInfo(alarmId);
		}

		internal AlarmInfo getAlarmInfo(long alarmId)
		{
			// Open table first, then closed; a Hashtable returns null for a missing key, so an
			// unknown id yields null.
			AlarmInfo ai = (AlarmInfo)alarms[alarmId];
			if (ai != null)
				return ai;
			return (AlarmInfo)closedAlarms[alarmId];
		}

		internal bool anySavedAlarms(Guid SessionId)
		{
			// True while the session has a held-back batch waiting from getLatest.
			return userDelayedAlarms[SessionId] != null;
		}

		internal AlarmManagementInfo getAlarmManagementInfo(string alarmIdStr)
		{
			long alarmId = Convert.ToInt64(alarmIdStr);
			// Bookmarks come straight from SQL, not from the in-memory alarm.
			return server.getSQLmanager().readBookmarks(alarmId);
		}
		internal void saveAlarmManagementInfo(AlarmManagementInfo ami, string userName)
		{
			server.getSQLmanager().saveBookmarks(ami, userName);

			// add/remove if needed
			string[] fileNames = PreviewManager.Instance.getPreviewList(ami.AlarmId);
			if (fileNames == null)
				return;
			string mainfileName = PreviewManager.Instance.ConstructFilename(ami.AlarmId);
			// Every existing preview file starts marked empty except the main alarm image, which
			// is always kept; files still empty after the loop are deleted.
			Hashtable todoHash = new Hashtable();
			foreach(string fileName in fileNames)
			{
				if (fileName == mainfileName)
				{
					todoHash.Add(fileName, "used");
					continue;
				}
				todoHash.Add(fileName, "");
			}

			AlarmInfo ai = getAlarmInfo(ami.AlarmId);
			// The cameras covered are the link sources plus the alarm's own item when it is a
			// camera; each camera and bookmark pair maps to one preview filename, requested from
			// the alarm's server.
			Hashtable cameraIds = (Hashtable)ai.linkSources.Clone();
			BaseItem mainItem = ItemStatus.getInstance().Item(ai.cameraId);
			if (mainItem != null && mainItem.Type == ItemType.Camera)
				cameraIds[ai.cameraId] = "";
			foreach (string cid in cameraIds.Keys)
			{
				IImageServerClient imageServer = Server.Instance.getServerController().getImageServerClient(ai.serverGuid, false);
				if (imageServer != null)
				{
					foreach (Bookmark bookmark in ami.Bookmarks)
					{
						// A filename not among the existing files gets an image request, which
						// creates the file; an existing one is marked used. Example: two bookmarks
						// and three cameras give six filenames to check.
						string filename = PreviewManager.Instance.ConstructFilename(ami.AlarmId, bookmark.Time, cid);
						if (todoHash[filename] == null)
						{
							// request image: generates a file
							imageServer.requestImage(ai, cid, bookmark.Time);
						}else
							// used
							todoHash[filename] = "used";
					}
				}
			}

			// remove obsolete files
			foreach (string filename in todoHash.Keys)
				if ((string)todoHash[filename] == "")
					PreviewManager.Instance.delete(filename);
		}

		internal ArrayList getAlarmStatistics(long alarmDefinitionId)
		{
			var result = new ArrayList();
			// One counter per state, with state value k counted at index k-1, so state 3
			// increments result[2]. Open and closed alarms of the rule are both counted.
			for(int i = 0; i < AlarmInfo.STATEMAX; i++)
				result.Add(0);
			lock(SyncRoot)
			{
				foreach (AlarmInfo ai in alarms.Values)
				{
					if (ai.alarmRule == alarmDefinitionId)
					{
						int status = (int)ai.state;
						result[status - 1] = (int)result[status - 1] + 1;
					}
				}
				foreach (AlarmInfo ai in closedAlarms.Values)
				{
					if (ai.alarmRule == alarmDefinitionId)
					{
						int status = (int)ai.state;
						result[status - 1] = (int)result[status - 1] + 1;
					}
				}
			}
			return result;
		}

		internal long getLatestAlarm(Guid SessionId, string itemId)
		{
			// Result is the highest open alarm key for the item whose state is not finished, or 0
			// when there is none.
			long result = 0;
			RoleManager rolemanager = RoleManager.Instance;
			lock(SyncRoot)
			{
				foreach (AlarmInfo ai in alarms.Values)
				{
					if ( ai.key > result )
						if (ai.cameraId == itemId)
							if (! AlarmInfo.managementDone(ai.state) )
								result = ai.key;
				}
			}
			return result;
		}

		internal object CleanupRequest(Guid SessionId, AlarmCleanupRequest acr)
		{
			if (acr.stateChange)
			{
				// State change path: only open alarms of the rule are collected and handed to
				// MassUpdate with the requesting user's name.
				var keys = new ArrayList();
				lock(SyncRoot)
				{
					foreach(AlarmInfo ai in alarms.Values)
					{
						if (ai.alarmRule == acr.alarmDefinitionId)
							keys.Add(ai.key);
					}
				}
				new MassUpdate(new MassAlarmChangeRequest(keys, (int)acr.newState, UserManager.getInstance().getNameForSessionId(SessionId)), this);

				// Log the alarms
				string s = "Cleanup request by:" + UserManager.getInstance().getNameForSessionId(SessionId) + ", changing " + keys.Count + " alarms to state:" + AlarmInfo.getDisplayNameDefault(acr.newState);
				Log.Entry(new SimpleLogEntry(SimpleLogEntry.LogContent.SessionID, s, DateTime.Now.ToUniversalTime(), "Command"));
			}else if(acr.deleteAll)
			{
				// delete from ram and then from disk
				int deletions = 0;
				ISQLmanager sql = server.getSQLmanager();
				var ToCleanup = new ArrayList();
				// Keys are gathered in two short lock sections with a brief sleep between, letting
				// other threads take the lock; reserved alarms are left alone.
				lock(SyncRoot)
				{
					foreach(AlarmInfo ai in alarms.Values)
					{
						if (isReserved(ai.key))
							continue;
						if (ai.alarmRule == acr.alarmDefinitionId)
						{
							ToCleanup.Add(ai.key);
							deletions++;
						}
					}
				}
				Thread.Sleep(1);
				lock(SyncRoot)
				{
					foreach(AlarmInfo ai in closedAlarms.Values)
					{
						if (isReserved(ai.key))
							continue;
						if (ai.alarmRule == acr.alarmDefinitionId)
						{
							ToCleanup.Add(ai.key);
							deletions++;
						}
					}
				}
				if (deletions > 0)
				{
					// Log the alarms
					string s = "Cleanup request by:" + UserManager.getInstance().getNameForSessionId(SessionId) + ", deleting " + ToCleanup.Count + " from database.";
					Log.Entry(new SimpleLogEntry(SimpleLogEntry.LogContent.SessionID, s, DateTime.Now.ToUniversalTime(), "Command"));

					Hashtable events = new Hashtable();
					Hashtable listOfImageDirs = new Hashtable();
					// Each alarm is deleted from SQL first, then removed under a fresh lock from
					// whichever table holds it; each touched camera is collected once so its
					// management state is recomputed once, and preview directories are gathered
					// for a single deleteDirs call.
					foreach (long alarmId in ToCleanup)
					{
						sql.deleteAlarm(alarmId);
						AlarmInfo ai;
						lock(SyncRoot)
						{
							ai = (AlarmInfo)alarms[alarmId];
							if (ai != null)
							{
								if (events[ai.cameraId] == null)
									events.Add(ai.cameraId, "");
								alarms.Remove(alarmId);
							}else
							{
							  ai = (AlarmInfo)closedAlarms[alarmId];
							  if (ai != null)
							  {
								  if (events[ai.cameraId] == null)
									  events.Add(ai.cameraId, "");
								  closedAlarms.Remove(alarmId);
								  lastChangeClosedRemoved = DateTime.Now.ToUniversalTime().Ticks;
							  }
							}
						}
						if (ai != null)
						{
							string imageDir = PreviewManager.Instance.delete(ai);
							if (listOfImageDirs[imageDir] == null)
								listOfImageDirs.Add(imageDir, "");
						}
					}
					foreach(string id in events.Keys)
						reCheckManagementState(id);
					PreviewManager.Instance.deleteDirs(listOfImageDirs);

					// signal the clients
					lastChange = DateTime.Now.ToUniversalTime().Ticks;
					// remember removed alarms so it can be sent to clients
					saveRemovedAlarmsForUsers(ToCleanup);
				}
				if (deletions > 0) Log.Info("AlarmManager",deletions + " alarms removed in database");
			}
			// Both paths return null.
			return null;
		}

		internal void ReTagImage(BookmarkId bookmarkId)
		{
			// copy preview image to original image.
			string originalFilename = PreviewManager.Instance.ConstructFilename(bookmarkId.AlarmId);
			string previewFilename = PreviewManager.Instance.ConstructFilename(bookmarkId.AlarmId, bookmarkId.Time, bookmarkId.CameraGuid);
			// The copy overwrites the main alarm image with the bookmark's preview; a failed copy
			// is logged and otherwise ignored.
			if (originalFilename != null && previewFilename != null)
			{
				try
				{
					File.Copy(previewFilename, originalFilename, true);
				}catch(Exception exc)
				{
					Log.Error("ReTagImage", "not copied:" + exc.Message);
				}
			}
		}

		internal void CancelAlarmLoad(Guid SessionId)
		{
			// Alarms in a held-back batch were recorded as sent when first collected; clearing
			// that record per alarm lets later getLatest calls send them again.
			lock(userDelayedAlarms.SyncRoot)
			{
				if (userDelayedAlarms[SessionId] != null)
				{
					ArrayList list = (ArrayList)userDelayedAlarms[SessionId];
					userDelayedAlarms.Remove(SessionId);
					UserInfo ui = UserManager.getInstance().get(SessionId);
					foreach (AlarmInfo ai in list)
					{
						ui.AlarmRemoved(ai.key);
					}
				}
			}
		}
		internal ArrayList getLatest(Guid SessionId, long since, out int MaxPriority)
		{
			ArrayList result;
			// MaxPriority reports the lowest priority number among permitted open alarms in state
			// New, or 9999 when there is none; refinement stops once it reaches 1. Example: New
			// alarms with priorities 5 and 2 give 2.
			MaxPriority = 9999;
			bool newDelayedList = true;

			// Any alarms left from a request that we decided to delay?
			lock(userDelayedAlarms.SyncRoot)
			{
				if (userDelayedAlarms[SessionId] != null)
				{
					// New alarms are appended to the taken-over list; newDelayedList false lets up
					// to 100 older entries through at the batch split below.
					result = (ArrayList)userDelayedAlarms[SessionId];
					userDelayedAlarms.Remove(SessionId);
					newDelayedList = false;
				}else
					result = new ArrayList();
			}
			RoleManager rolemanager = RoleManager.Instance;
			UserInfo ui = UserManager.getInstance().get(SessionId);
			LoadFilter lf = ui.loadFilter;
			if (lf.endTimeTick == 0)
			{
				return result; // don't give any until we got a filter
			}
			// lock as short as possible
			long serverTicksUTC;
			lock(SyncRoot)
			{
				// The time is read inside the lock and stored as previewTimeTick at the end, so
				// the next call's closed-alarm window starts where this scan began.
				serverTicksUTC = DateTime.Now.ToUniversalTime().Ticks;
				if (lf.endTimeTick != 0)
					// not initial request, we need to get filter for new ones as well.
				{
					foreach (AlarmInfo ai in alarms.Values)
					{
						// Selected returns 1 or 2 for alarms the filter includes; a client
						// timestamp of 0 (never sent) or one differing from lastUpdate means the
						// client copy is stale. Server-wide alarms have an empty camera id and are
						// checked for rights against the server Guid.
						int select = lf.Selected(ai);
						long timestamp = ui.WhenWasClientUpdated(ai.key);
						string resourceId = (ai.cameraId == "" ? ai.serverGuid.ToString() : ai.cameraId);
						var allowedByRights = rolemanager.isCameraAllowedBySession(SessionId, resourceId);
						if (MaxPriority > 1)
						{
							if (allowedByRights && ai.state == AlarmInfo.stateEnum.New )
								if (ai.priority < MaxPriority)
									MaxPriority = ai.priority;
						}
						if (select == 1)
						{
							// A sent alarm is recorded with its lastUpdate, so unchanged alarms
							// are not sent twice.
							if (timestamp == 0 || timestamp != ai.lastUpdate)
							{
								if (allowedByRights)
									{
										result.Add(ai);
										ui.AlarmToClient(ai.key, ai.lastUpdate);
									}
							}
						}else if (select == 2)
						{
							if (timestamp == 0 || timestamp != ai.lastUpdate)
							{
								if (allowedByRights)
								{
									result.Add(ai);
									ui.AlarmToClient(ai.key, ai.lastUpdate);
								}
							}
						}else if (ui.WhenWasClientUpdated(ai.key) > 0)
						{
							// filtered away or inactive, if client knows about alarm, add to remove list.
							lock(userRemovedAlarms.SyncRoot)
							{
								if (userRemovedAlarms[SessionId] == null)
									userRemovedAlarms[SessionId] = new ArrayList();
								ArrayList ua = (ArrayList)userRemovedAlarms[SessionId];
								ua.Add(ai.key);
							}
							ui.AlarmRemoved(ai.key);
						}
					}
					// The closed table is scanned only when the filter has no state list, includes
					// a finished state, or something was closed after the caller's since ticks.
					bool scanClosed = false;
					if (lf.states == null)
						scanClosed = true;
					else foreach (AlarmInfo.stateEnum aies in lf.states.Keys)
						     if (AlarmInfo.managementDone(aies))
							     scanClosed = true;
					if (scanClosed || lastChangeClosedAdded > since)
						foreach (AlarmInfo ai in closedAlarms.Values)
						{
							int select = lf.Selected(ai);
							long timestamp = ui.WhenWasClientUpdated(ai.key);
							if (select == 1)
							{
								// For select 1, closed alarms must also have been updated between
								// the previous scan time and the filter end time.
								if ((timestamp == 0 || timestamp != ai.lastUpdate) && ai.lastUpdate >= lf.previewTimeTick && ai.lastUpdate <= lf.endTimeTick)
								{
									string resourceId = (ai.cameraId == "" ? ai.serverGuid.ToString() : ai.cameraId);
									if (rolemanager.isCameraAllowedBySession(SessionId, resourceId))
									{
										result.Add(ai);
										ui.AlarmToClient(ai.key, ai.lastUpdate);
									}
								}
							}else if (select == 2)
							{
								if (timestamp == 0 || timestamp != ai.lastUpdate)
								{
									string resourceId = (ai.cameraId == "" ? ai.serverGuid.ToString() : ai.cameraId);
									if (rolemanager.isCameraAllowedBySession(SessionId, resourceId))
									{
										result.Add(ai);
										ui.AlarmToClient(ai.key, ai.lastUpdate);
									}
								}
							}else if (ui.WhenWasClientUpdated(ai.key) > 0)
							{
								// filtered away or inactive, if client knows about alarm, add to remove list.
								lock(userRemovedAlarms.SyncRoot)
								{
									if (userRemovedAlarms[SessionId] == null)
										userRemovedAlarms[SessionId] = new ArrayList();
									ArrayList ua = (ArrayList)userRemovedAlarms[SessionId];
									ua.Add(ai.key);
								}
								ui.AlarmRemoved(ai.key);
							}
						}

				}else
				{
					// initial request, just return the latest 2000
					for (long i = server.getSQLmanager().MaxAlarmId; i > 0 && result.Count < 2000; i--)
					{
						AlarmInfo ai = (AlarmInfo)alarms[i];
						if (ai != null)
						{
							int select = lf.Selected(ai);
							if (select > 0)
							{
								string resourceId = (ai.cameraId == "" ? ai.serverGuid.ToString() : ai.cameraId);
								if (rolemanager.isCameraAllowedBySession(SessionId, resourceId))
								{
									result.Add(ai);
									ui.AlarmToClient(ai.key, ai.lastUpdate);
								}
							}
						}
					}
				}
				lf.previewTimeTick = serverTicksUTC;
			}
			// if above 1000 candidates, take newer than them and put rest in delayed list.
			int maxBeforeDelay = 1000;
			// Example: 1500 candidates with highest key 5000 give wantFromThis 4000; keys above
			// 4000 go out now and the rest are held for the next call. With a taken-over list, up
			// to 100 entries at or below the cutoff also go out; the counter advances only for
			// those entries, because of short-circuit evaluation.
			if (result.Count > maxBeforeDelay)
			{
				long latestAlarmId = 0;
				foreach (AlarmInfo ai in result)
				{
					if (ai.key > latestAlarmId)
						latestAlarmId = ai.key;
				}
				long wantFromThis = latestAlarmId - maxBeforeDelay;
				ArrayList delayedList = new ArrayList();
				ArrayList newResult = new ArrayList();
				int limitForThisTime = 0;
				foreach (AlarmInfo ai in result)
				{
					if (ai.key > wantFromThis || (newDelayedList == false && limitForThisTime++ < 100))
						newResult.Add(ai);
					else
						delayedList.Add(ai);
				}
				result = newResult;
				// Add needs no existing entry for the session; any earlier one was removed at the
				// start.
				lock(userDelayedAlarms.SyncRoot)
					userDelayedAlarms.Add(SessionId, delayedList);
			}
			return result;
		}

		internal int getQueueLength(Guid SessionId)
		{
			// Count of alarms still held back for the session, or 0 when none.
			if (userDelayedAlarms[SessionId] != null)
			{
				ArrayList list = (ArrayList)userDelayedAlarms[SessionId];
				return list.Count;
			}else
				return 0;
		}

		// Are there any removed alarms to send to this client?
		internal ArrayList getRemovedAlarms(Guid sessionId)
		{
			// TryEnter does not wait: when another thread holds the removed-alarms lock the result
			// is null and the client gets its list on a later call. A returned list is removed, so
			// each key is delivered once.
			if (Monitor.TryEnter(userRemovedAlarms.SyncRoot))
			{
				ArrayList removed = (ArrayList)userRemovedAlarms[sessionId];
				if (removed != null)
					userRemovedAlarms.Remove(sessionId);
				Monitor.Exit(userRemovedAlarms.SyncRoot);
				return removed;
			}else return null;
		}

		internal ArrayList getReservations()
		{
			// Returns a copy, so callers can enumerate it while the manager changes the
			// reservation list.
			return new ArrayList(reservedAlarms);
		}

		internal ArrayList read(long id, Guid SessionId)
		{
			System.Data.SqlClient.SqlConnection oConn = null;
			System.Data.SqlClient.SqlDataReader oRead = null;
			ISQLmanager sql;
			lock(SyncRoot)
			{
				// An alarm reserved by another session yields null; a reservation by the same
				// session is reused rather than added again.
				bool preReserved = false;
				foreach(AlarmReservation ar in reservedAlarms)
					if (ar.alarmId == id)
					{
						if (ar.reservedBy != SessionId)
							return null;
						preReserved = true;
					}
				var result = new ArrayList();
				try
				{
					sql = server.getSQLmanager();
					oConn = sql.getOpenConnection();
					// Each row becomes an AlarmDetail history entry, read by ReadAlarmSQLCol
					// column positions; a null reader returns null without reserving.
					oRead = sql.readAlarm(id, oConn);
					if (oRead == null)
						return null;

					while (oRead.Read())
					{
						string text = oRead.GetString(ReadAlarmSQLCol.DESCRIPTION);
						int seq = oRead.GetInt32(ReadAlarmSQLCol.SEQ);
						long ticks = oRead.GetInt64(ReadAlarmSQLCol.TICKS);
						int state = oRead.GetByte(ReadAlarmSQLCol.STATE);
						string owner = oRead.GetString(ReadAlarmSQLCol.AUTHOR);
						int priority = oRead.GetByte(ReadAlarmSQLCol.PRIORITY);
						var stateEnum = (AlarmInfo.stateEnum)state;
						var ai = new AlarmDetail(seq, text, stateEnum, ticks, owner, priority);
						result.Add(ai);
					}
					// The reservation is taken only after all rows are read; on an exception the
					// error is logged and the rows read so far are returned without a reservation.
					if (!preReserved)
						reservedAlarms.Add(new AlarmReservation(SessionId, id));
				}catch (Exception x)
				{
					Log.Error(x.Source,"::read: exception=" + x);
				}finally
				{
					// Closed on every path, a null reader or a failed row included.
					if (oRead != null)
						oRead.Close();
					if (oConn != null)
						oConn.Close();
				}
				return result;
			}
		}

		/// <summary>
		/// Remove the lock on Element 
		/// </summary>
		/// <param name="id">Alarm key</param>
		internal void alarmUnlock(long id)
		{
			lock(SyncRoot)
			{
				// The first matching reservation is removed; returning right after Remove keeps
				// the ArrayList enumerator from throwing on the changed list.
				foreach(AlarmReservation ar in reservedAlarms)
					if (ar.alarmId == id)
					{
						reservedAlarms.Remove(ar);
						return;
					}
			}
		}

		/// <summary>
		/// Remove the lock from any elements locked by this session (i.e. the user logs out)
		/// </summary>
		/// <param name="SessionId"></param>
		internal void userLogout(Guid SessionId)
		{
			lock(SyncRoot)
			{
				// Removes every reservation held by the session; the loop runs over a copy, so
				// Remove does not change the list being enumerated.
				foreach(AlarmReservation ar in new ArrayList(reservedAlarms))
					if (ar.reservedBy == SessionId)
					{
						reservedAlarms.Remove(ar);
					}
			}
			// Throw away any "removed alarms" from last session
			getRemovedAlarms(SessionId);
		}

		internal void newEntry(long id, string description, AlarmInfo.stateEnum newState, string owner, string author, int priority, bool reCheckNow)
		{
			// The editor's reservation is released before the change is stored.
			alarmUnlock(id);
			long now = DateTime.Now.ToUniversalTime().Ticks;
			lastChange = now;
			// The SQL row is updated first; an id in neither table returns after that update
			// without changing memory.
			server.getSQLmanager().updateAlarm(id, description, newState, owner, author, priority, now);
			var ai = (AlarmInfo)alarms[id];
			AlarmInfo.stateEnum oldstate;
			lock(SyncRoot)
			{
				if (ai != null)
				{
					// open alarm
					oldstate = ai.state;
					ai.state = newState;
					ai.priority = priority;
					ai.owner = owner;
					ai.lastUpdate = DateTime.Now.ToUniversalTime().Ticks;
					lastChange = ai.lastUpdate;
					// An open alarm set to a finished state moves to closedAlarms and sets
					// lastChangeClosedAdded, which makes getLatest scan the closed table.
					if (ai.managementDone())
					{
						try
						{
							alarms.Remove(ai.key);
							closedAlarms.Add(ai.key, ai);
							lastChangeClosedAdded = lastChange;
						}catch(Exception){}
					}
				}else
				{
					// target alarm is closed, reopening
					ai = (AlarmInfo)closedAlarms[id];
					if (ai != null)
					{
						// re-open alarm
						oldstate = ai.state;
						ai.state = newState;
						ai.priority = priority;
						ai.owner = owner;
						ai.lastUpdate = DateTime.Now.ToUniversalTime().Ticks;
						lastChange = ai.lastUpdate;
						// A closed alarm set to an unfinished state moves back to the open table;
						// a change between finished states leaves it in place.
						if (! ai.managementDone())
						{
							closedAlarms.Remove(ai.key);
							lastChangeClosedRemoved = lastChange;
							alarms.Add(ai.key, ai);
						}
					}else
						return;
				}
			}
			// Management state is recomputed only on a real state change and only when the caller
			// asks for it.
			if (oldstate != newState)
			{
				if (reCheckNow)
					reCheck(ai.cameraId, ai.serverGuid.ToString());
			}
		}
		internal void reCheck(string id, string serverGuidStr)
		{
			// An empty camera id, or one equal to the server Guid, marks a server-level alarm
			// whose state is kept on the server session rather than on an item.
			if (id == "" || id == serverGuidStr)
			{
				reCheckManagementStateServer(new Guid(serverGuidStr));
				return;
			}
			reCheckManagementState(id);
		}

		internal void setAlarmStates(MassAlarmChangeRequest macr)
		{
			new MassUpdate(macr, this);
		}
		
		internal void reCheckManagementState(string id)
		{
			// An id naming a known server session is handled as a host; anything else, including
			// text that is not a Guid, is handled as a camera item.
			string type = "camera";
			ItemStatus itemStatus = server.GetItemStatus();
			if (itemStatus == null)
				return;
			// Combines the camera's open alarms: any New gives 0, else any unfinished gives 1,
			// else 2. Example: two open alarms, neither New and one unfinished, give 1; no open
			// alarms give 2.
			int status = 2; // 0 == NEW, 1==INPROGRESS, 2 == CLOSED
			try
			{
				if (server.getServerController().getServerSessionInfo(new Guid(id)) != null)
					type = "host";
			}catch(Exception){ type = "camera"; }

			if (type == "camera")
			{
				BaseItem place = itemStatus.Item(id);
				if (place == null)
				{
					Log.Info("AlarmManager::reCheckManagementState","BaseItem class gone:"+id);
					return;
				}
				
				lock(SyncRoot)
				{
					foreach(AlarmInfo ai in alarms.Values)
					{
						if (ai.cameraId.Equals(id))
						{
							if (ai.state == AlarmInfo.stateEnum.New)
							{
								status = 0;
								break;
							}
							if (status == 2 && ! ai.managementDone())
								status = 1;
						}
					}
				}
				ManagementStates ms = place.ManagementAction;
				if (status == 0)
					place.ManagementAction = ManagementStates.New;
				if (status == 1)
					place.ManagementAction = ManagementStates.Inprogress;
				if (status == 2)
					place.ManagementAction = ManagementStates.Closed;
				// The map is notified only when the item's management state actually changed.
				if (ms != place.ManagementAction)
					MapManager.Instance.statusChanged(itemStatus, id);
			}else
			{
				Guid serverGuid = new Guid(id);
				reCheckManagementStateServer(serverGuid);
			}
		}

		internal void reCheckManagementStateServer(Guid guid)
		{
			ServerSessionInfo ssi = server.getServerController().getServerSessionInfo(guid);
			// Same combination as for cameras, over open alarms of the server whose camera id is
			// the server Guid string or empty (server-wide); setUserManagement reports whether the
			// value changed, which gates the map notification.
			int status = 2; // 0 == NEW, 1==INPROGRESS, 2 == CLOSED
			if (ssi == null)
			{
				Log.Error("AlarmManager::reCheckManagementStateServer","ServerSessionInfo class gone");
				return;
			}
			string id = guid.ToString();
			lock(SyncRoot)
			{
				foreach(AlarmInfo ai in alarms.Values)
				{
					if ((ai.cameraId == id || ai.cameraId == "") && ai.serverGuid == guid)
					{
						if (ai.state == AlarmInfo.stateEnum.New)
						{
							status = 0;
							break;
						}
						if (status == 2 && ! ai.managementDone())
							status = 1;
					}
				}
			}

			bool changed = false;
			if (status == 0)
				changed = ssi.setUserManagement("NEW");
			if (status == 1)
				changed = ssi.setUserManagement("INPROGRESS");
			if (status == 2)
				changed = ssi.setUserManagement("CLOSED");
			if (changed)
				MapManager.Instance.statusChanged(server.GetItemStatus(), guid.ToString());
		}
		/// <summary>
		/// Find latest alarm with the specified camera id, server and alarm name that is still in state New.
		/// </summary>
		/// <param name="id"></param>
		/// <param name="serverGuid"></param>
		/// <param name="alarmName"></param>
		/// <returns></returns>
		internal AlarmInfo findLatestAlarm(string id, Guid serverGuid, string alarmName)
		{
			AlarmInfo result = null;
			long latest = 0;
			lock(SyncRoot)
			{
				foreach(AlarmInfo ai in alarms.Values)
				{
					if (ai.cameraId == id && ai.serverGuid == serverGuid)
					{
						// A match needs a colon after the first character of alarmId, and then
						// either the text before the first colon equal to alarmName or alarmId
						// starting with alarmName. Among matches in state New the highest key
						// wins.
						int i = ai.alarmId.IndexOf(":");
						if (i > 0)
						{
							string alarmType = ai.alarmId.Substring(0, i);
							bool primitiveMatch = ai.alarmId.StartsWith(alarmName);
							if (alarmType == alarmName || primitiveMatch)
							{
								if ( ai.key > latest && ai.state == AlarmInfo.stateEnum.New )
								{
									latest = ai.key;
									result = ai;
								}
							}
						}
					}
				}
			}
			return result;
		}

		internal void checkClosingMsg(string id, Guid serverGuid, string openingMsg, string closingMsg, long tick)
		{
			// reCheck if there is a closing message for an event
			AlarmInfo alarm = findLatestAlarm(id, serverGuid, openingMsg);
			if (alarm == null)
				return;
			// When the alarm's rule has autoClose, the alarm is closed with author System and its
			// map state rechecked.
			ConfigAlarmDetail cad = ConfigAlarmManager.Instance.getConfigAlarmDetail(alarm.alarmRule);
			if (cad != null && cad.autoClose)
				newEntry(alarm.key, "Auto closed by system as a result of rule.", AlarmInfo.stateEnum.AutoClosed, alarm.owner, "System", alarm.priority, true);
			// A Motion End message later than the stored clip end extends the clip in memory and
			// in SQL, whether or not the alarm was auto closed.
			if (closingMsg == "Motion End" && alarm.videoClipEnd < tick)
			{
				alarm.videoClipEnd = tick;
				alarm.lastUpdate = DateTime.Now.ToUniversalTime().Ticks;
				server.getSQLmanager().updateAlarmVideoClip(alarm.key, alarm.videoClipStart, tick);
			}
		}

		internal void close()
		{
			// Waits for the thread to finish; it checks exit about once a second, and a cleanup
			// pass under way completes first.
			if (cleanUpThread != null)
				if (cleanUpThread.IsAlive)
				{
					exit = true;
					cleanUpThread.Join();
				}
		}
		/// <summary>
		/// Set by close to end both loops of the cleanup thread.
		/// </summary>
		bool exit = false;

		private void cleanUpThreadFunction()
		{
			// Each round sleeps one second, so a cleanup pass runs about every 60 seconds.
			int countTo = 60; // seconds
			// 10,000 ticks per millisecond times 86,400,000 milliseconds gives 864,000,000,000
			// ticks per day.
			long day = 10L * 1000L * 1000L * 60L * 60 * 24; // in ticks

			try
			{
				while (! server.running && ! exit)
				{
					Thread.Sleep(1000);
				}
				int countdown = countTo;
				while (! exit)
				{
					if ((--countdown) <= 0)
					{
						countdown = countTo;
						long daysToKeepOther = server.getConfig().getGeneralSettings().daysToKeepOther;
						long daysToKeepClosed = server.getConfig().getGeneralSettings().daysToKeepClosed;
						long olderThanOther = 0;
						// A setting of 0 or less leaves the threshold at 0, so no lastUpdate falls
						// below it and those alarms are kept. Example: 30 days subtracts
						// 25,920,000,000,000 ticks from now.
						if (daysToKeepOther > 0)
							olderThanOther = DateTime.Now.ToUniversalTime().Ticks - (day * daysToKeepOther);
						long olderThanClosed = 0;
						if (daysToKeepClosed > 0)
							olderThanClosed = DateTime.Now.ToUniversalTime().Ticks - (day * daysToKeepClosed);

						// delete from ram and then from disk
						ISQLmanager sql = server.getSQLmanager();
						int deletions = 0;
						// soLong gives each pass a one second budget (10,000,000 ticks); when it
						// runs out the scans stop and the remaining alarms wait for the next pass.
						long soLong = DateTime.Now.Ticks + TimeSpan.TicksPerSecond;
						lock(SyncRoot)
						{
							var ToCleanup = new ArrayList();
							foreach(AlarmInfo ai in alarms.Values)
							{
								if (DateTime.Now.Ticks > soLong)
									break;
								// Reserved alarms are skipped; open alarms expire by the
								// other-days setting.
								if (isReserved(ai.key))
									continue;
								if (ai.lastUpdate < olderThanOther)
								{
									ToCleanup.Add(ai.key);
									sql.deleteAlarm(ai.key);
									deletions++;
								}
							}
							foreach(AlarmInfo ai in closedAlarms.Values)
							{
								if (DateTime.Now.Ticks > soLong)
									break;
								if (isReserved(ai.key))
									continue;
								// Closed alarms in AutoClosed or ManualClosed expire by the
								// closed-days setting; other finished states use the other-days
								// setting.
								if (ai.state == AlarmInfo.stateEnum.AutoClosed || ai.state == AlarmInfo.stateEnum.ManualClosed)
								{
									if (ai.lastUpdate < olderThanClosed)
									{
										ToCleanup.Add(ai.key);
										sql.deleteAlarm(ai.key);
										deletions++;
									}
								}else
								{
									if (ai.lastUpdate < olderThanOther)
									{
										ToCleanup.Add(ai.key);
										sql.deleteAlarm(ai.key);
										deletions++;
									}
								}
							}
							if (deletions > 0)
							{
								Hashtable events = new Hashtable();
								Hashtable listOfImageDirs = new Hashtable();
								// Same in-memory removal as the deleteAll request, done under the
								// pass lock after the SQL deletes above.
								foreach (long alarmId in ToCleanup)
								{
									AlarmInfo ai = (AlarmInfo)alarms[alarmId];
									if (ai != null)
									{
										if (events[ai.cameraId] == null)
											events.Add(ai.cameraId, "");
										alarms.Remove(alarmId);
									}else
									{
										ai = (AlarmInfo)closedAlarms[alarmId];
										if (ai != null)
										{
											if (events[ai.cameraId] == null)
												events.Add(ai.cameraId, "");
											closedAlarms.Remove(alarmId);
											lastChangeClosedRemoved = DateTime.Now.ToUniversalTime().Ticks;
										}
									}
									string imageDir = PreviewManager.Instance.delete(ai);
									if (listOfImageDirs[imageDir] == null)
										listOfImageDirs.Add(imageDir, "");
								}
								foreach(string id in events.Keys)
									reCheckManagementState(id);
								PreviewManager.Instance.deleteDirs(listOfImageDirs);

								// signal removed - clients will check when reconnect.
								lastChange = DateTime.Now.ToUniversalTime().Ticks;
								// remember removed alarms so it can be sent to offline clients.
								saveRemovedAlarmsForUsers(ToCleanup);
							}
						}
						if (deletions > 0) Log.Info("AlarmManager",deletions + " alarms removed in database");
					}
					Thread.Sleep(1000);
				}
			}catch(ThreadAbortException)
			{
			}catch(Exception exc)
			{
				Log.Error("AlarmManager","Exception in cleanUp:"+exc);
			}
			finally
			{
				// Whether the thread ends normally, by abort or by a logged exception, the field
				// is cleared so close skips the join.
				cleanUpThread = null;
			}
		}

		private void saveRemovedAlarmsForUsers(ArrayList removedAlarms)
		{
			// Every current session gets the keys appended to its pending list, or a new list, so
			// each client learns of the removals on its next getRemovedAlarms call.
			ArrayList users = UserManager.getInstance().getAllSessions();
			lock(userRemovedAlarms.SyncRoot)
			{
				foreach(Guid sid in users)
				{
					if (userRemovedAlarms[sid] != null)
						((ArrayList)userRemovedAlarms[sid]).AddRange(removedAlarms);
					else
						userRemovedAlarms[sid] = new ArrayList(removedAlarms);
				}
			}
		}

		/// <summary>
		/// Linear scan of the reservations; callers already hold SyncRoot.
		/// </summary>
		private bool isReserved(long id)
		{
			foreach(AlarmReservation ar in reservedAlarms)
				if (ar.alarmId == id)
					return true;
			return false;
		}
	}
}
