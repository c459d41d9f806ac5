/*
 * Holds one client session's alarm view: its identity, its alarm LoadFilter, and the last-modified
 * time of each alarm already sent to that client. Assigning LoadFilter compares the new filter
 * with the old one. A different item or server set, a different time range, or a newly selected
 * state restarts loading and cancels the session's pending load through AlarmManager. A deselected
 * state instead prunes sent alarms that no longer match. AlarmToClient, AlarmRemoved and
 * WhenWasClientUpdated keep up the sent-alarm table that this pruning walks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using VideoOS.Central.Shared.Alarm;

namespace VideoOS.Central.Server
{
    class UserInfo
    {
        internal Hashtable indicators = new Hashtable();
        internal bool LocalAdmin = false;
        internal Guid SessionId;
        internal string username;
        internal string SID;
        internal LoadFilter loadFilter;
        /// <summary>
        /// UTC ticks of the last LoadFilter assignment.
        /// </summary>
        internal long lastLoadFilter;
        internal Hashtable AlarmsSentToClient = new Hashtable(); //Key:AlarmId Value:Last modified time

        /// <summary>
        /// Starts with no states selected and loadAll off; previewTimeTick begins at the current
        /// UTC time, and the setter carries it into every later filter.
        /// </summary>
        internal UserInfo(string SID,bool localAdmin, Guid SessionId, string username)
        {
            this.SID = SID;
            this.LocalAdmin = localAdmin;
            this.SessionId = SessionId;
            
            this.username = username;
            loadFilter = new LoadFilter();
            loadFilter.states = new Hashtable();
            loadFilter.loadAll = false;
            loadFilter.previewTimeTick = DateTime.Now.ToUniversalTime().Ticks;
        }
        internal LoadFilter LoadFilter
        {
            get
            {
                return loadFilter;
            }
            // Expects value and value.states to be non-null. The new object is stored and then
            // reset in place, so the caller's own filter instance sees the zeroed fields.
            set
            {
                //check - if loadfilter are changed so much that change flags are needed!
                bool changed = false;
                // Set when a state selected in the old filter is missing from the new one, meaning
                // a state was deselected.
                bool changedState = false;
                foreach (AlarmInfo.stateEnum state in loadFilter.states.Keys)
                {
                    if (value.states[state] == null)
                        changedState = true;
                }
                value.previewTimeTick = loadFilter.previewTimeTick;
                // When the old filter has neither an item nor a server set, every new filter
                // counts as changed.
                if (loadFilter.itemId == null && loadFilter.serverGuids == null)
                    changed = true;
                else if ((loadFilter.itemId != null) != (value.itemId != null))
                    changed = true;
                else if (loadFilter.itemId != null && value.itemId != null && loadFilter.itemId.ID != value.itemId.ID)
                    changed = true;
                else
                {
                    // Reached when the item is unchanged (the same one, or none in either
                    // filter); a state added to the selection counts as a change.
                    foreach (AlarmInfo.stateEnum state in value.states.Keys)
                    {
                        if (loadFilter.states[state] == null)
                            changed = true;
                    }
                    // A zero start tick on the new filter means the time range is not compared.
                    if (value.startTimeTick != 0)
                    {
                        if (loadFilter.startTimeTick != value.startTimeTick ||
                            loadFilter.endTimeTick != value.endTimeTick)
                            changed = true;
                    }
                    // Set equality checked in both directions: going from {A} to {A,B} is caught
                    // by the first loop, and from {A,B} to {A} by the second.
                    if (value.serverGuids != null && loadFilter.serverGuids != null)
                    {
                        foreach (Guid guid in value.serverGuids.Keys)
                        {
                            if (!loadFilter.serverGuids.Contains(guid))
                            {
                                changed = true;
                                break;
                            }
                        }
                        foreach (Guid guid in loadFilter.serverGuids.Keys)
                        {
                            if (!value.serverGuids.Contains(guid))
                            {
                                changed = true;
                                break;
                            }
                        }
                    }
                    else if ((value.serverGuids == null && loadFilter.serverGuids != null) ||
                             (value.serverGuids != null && loadFilter.serverGuids == null))
                        changed = true;
                }
                loadFilter = value;
                lastLoadFilter = DateTime.Now.ToUniversalTime().Ticks;
                // A loadAll request forces the same restart as a change and is cleared here, so it
                // acts only once.
                if (loadFilter.loadAll || changed)
                {
                    loadFilter.previewTimeTick = 0;
                    loadFilter.startTimeTick = 0;
                    loadFilter.loadAll = false;
                    AlarmManager.Instance.CancelAlarmLoad(SessionId);
                }
                // Pruning runs against the filter just stored.
                if (changedState)
                {
                    CheckAndRemoveClientAlarms();
                }
            }
        }

        private void CheckAndRemoveClientAlarms()
        {
            // The keys are copied first because AlarmRemoved deletes entries, and a Hashtable
            // cannot change while its keys are being enumerated.
            ArrayList alarmKeys = new ArrayList(AlarmsSentToClient.Keys);
            foreach (long alarmId in alarmKeys)
            {
                AlarmInfo ai = AlarmManager.Instance.getAlarmInfo(alarmId);
                // Alarms that AlarmManager no longer knows stay in the table.
                if (ai != null && !loadFilter.Selected(ai.ticks, ai.state))
                    AlarmRemoved(alarmId);
            }
        }

        internal void AlarmToClient(long alarmId, long lastUpdate)
        {
            // Overwrites any earlier time for the same alarm.
            AlarmsSentToClient[alarmId] = lastUpdate;
        }
        internal void AlarmRemoved(long alarmId)
        {
            object o = AlarmsSentToClient[alarmId];
            if (o != null)
            {
                AlarmsSentToClient.Remove(alarmId);
            }
        }
        internal long WhenWasClientUpdated(long alarmId)
        {
            object o = AlarmsSentToClient[alarmId];
            // Returns 0 for an alarm never sent to this client.
            return (o == null) ? 0 : (long)o;
        }
        
    }
}
