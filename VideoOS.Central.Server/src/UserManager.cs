/*
 * Holds one UserInfo per session in a Hashtable keyed by session Guid, shared through a single
 * static instance, with every read and write of the table taken under one lock object. Sessions
 * are added once per id and removed by id. Lookups return a session's name, SID or admin flag, or
 * a fallback value when the id is unknown. Indicators are per-session flags that a check consumes,
 * so each one reports true once after it is set.
 */
using System;
using System.Collections;
using VideoOS.Shared.ActiveDirectory;
using System.DirectoryServices;

namespace VideoOS.Central.Server
{
    class UserManager
    {
        /// <summary>
        /// An instance of this class.  This is a static object
        /// 
        /// </summary>
        private static readonly UserManager instance = new UserManager();

        internal static UserManager getInstance()
        {
            return instance;
        }

        //hashtable of sessions by SessionID
        Hashtable sessions = new Hashtable();

        //syncronization object for multithreaded access
        private object SyncRoot = new object();

        internal UserManager()
        {

        }


        /// <summary>
        /// Add a user session
        /// </summary>
        ///
        internal void add(string SID, bool localadmin, Guid SessionId, string username)
        {
            lock (SyncRoot)
            {
                // A repeated session id keeps the first entry and silently ignores the new user
                // data; the check also stops Hashtable.Add from throwing on a duplicate key.
                if (sessions[SessionId] == null)
                {
                    sessions.Add(SessionId, new UserInfo(SID, localadmin, SessionId, username));
                }
                return;
            }
        }

        /// <summary>
        /// Find the username for a SID of a user
        /// </summary>
        /// <param name="SID">SID string of user</param>
        /// <returns>user name from the security manager or active directory; otherwise the name from an open session or the user selection manager</returns>
        internal string getNameForSID(string SID)
        {
            SecurityManager sm = null;

            // Only an exception reaches the session and selection fallbacks. A null security
            // manager goes straight to the LDAP bind, and an LDAP entry with no name value returns
            // null instead of falling back.
            try
            {
                sm = Server.Instance.getSecurityManager();

                if (sm != null)
                {
                    foreach (User user in sm.Users.Values)
                    {
                        if (user.SID == SID)
                        {
                            return user.Name;
                        }
                    }
                    // A group's own SID is tested before its members, so a group SID resolves to
                    // the group name.
                    foreach (Group g in sm.Groups.Values)
                    {
                        if (g.SID == SID)
                        {
                            return g.Name;
                        }
                        foreach (User user in g.Users.Values)
                        {
                            if (user.SID == SID)
                            {
                                return user.Name;
                            }
                        }
                    }
                }

                //talk to AD to get name
                DirectoryEntry myDE = new DirectoryEntry(
                    "LDAP://<SID=" + SID + ">");

                return (string)myDE.Properties["name"].Value;
            }
            catch (Exception)
            {
                //search on SID in sessions list and return username
                ArrayList usersBySID = getSessionsForSID(SID);
                // When several sessions share the SID, the first one in Hashtable enumeration
                // order supplies the name, and that order is unspecified.
                if ((usersBySID != null) && (usersBySID.Count > 0))
                {
                    UserInfo userInfo = (UserInfo)usersBySID[0];
                    return userInfo.username;
                }
                else
                {
                    return Managers.UserSelectionManager.Instance.getNameForSid(SID);
                }
            }
        }

        internal string getNameForSessionId(Guid SessionId)
        {
            string username;

            lock (SyncRoot)
            {
                UserInfo userInfo = (UserInfo)sessions[SessionId];
                // An unknown session id yields the text "N/A" rather than null, unlike get, which
                // returns null.
                if (userInfo != null)
                {
                    username = userInfo.username;
                }
                else
                    username = "N/A";
                return username;
            }
        }

        internal UserInfo get(Guid SessionId)
        {
            lock (SyncRoot)
            {
                return (UserInfo)sessions[SessionId];
            }

        }

        internal string getSIDForSession(Guid SessionId)
        {
            lock (SyncRoot)
            {
                UserInfo userInfo = (UserInfo)sessions[SessionId];
                // An unknown session id yields an empty string, so callers compare against ""
                // rather than null.
                if (userInfo != null)
                {
                    return userInfo.SID;
                }
                else
                    return "";
            }
        }

        internal ArrayList getSessionsForSID(string SID)
        {
            lock (SyncRoot)
            {
                // A fresh list is returned so callers can iterate it outside the lock, but it
                // holds the same UserInfo objects that are stored in the table.
                ArrayList usersBySID = new ArrayList();

                foreach (UserInfo userInfo in sessions.Values)
                {
                    if (userInfo.SID == SID)
                    {
                        usersBySID.Add(userInfo);
                    }
                }
                return usersBySID;
            }
        }

        internal bool IsUserLocalAdmin(string SID)
        {
            lock (SyncRoot)
            {
                // The first session found for the SID decides the result, so sessions of one SID
                // with different admin flags give an order-dependent answer; no session gives
                // false.
                foreach (UserInfo userInfo in sessions.Values)
                {
                    if (userInfo.SID == SID)
                    {
                        return userInfo.LocalAdmin;
                    }
                }
                return false;
            }
        }

        internal void remove(Guid SessionId)
        {
            lock (SyncRoot)
            {
                try
                {
                    // Removing an id that is not present leaves the table unchanged.
                    sessions.Remove(SessionId);
                }
                catch (Exception) { }
                return;
            }
        }

        internal ArrayList getAllSessions()
        {
            lock (SyncRoot)
            {
                // The keys are copied into a snapshot so the caller can enumerate them while
                // sessions are added or removed.
                return new ArrayList(sessions.Keys);
            }
        }

        internal bool Indicator(Guid SessionId, string key)
        {
            lock (SyncRoot)
            {
                // get takes the same lock again, which is allowed because C# locks are reentrant
                // for the holding thread.
                UserInfo userInfo = get(SessionId);
                // An unknown session reports true. For a known session, setIndicator(s, "x")
                // followed by Indicator(s, "x") gives true and clears the flag, so a second call
                // gives false.
                if (userInfo == null)
                    return true;
                if (userInfo.indicators[key] != null)
                {
                    userInfo.indicators.Remove(key);
                    return true;
                }
                return false;
            }
        }

        internal void setIndicator(Guid SessionId, string key)
        {
            lock (SyncRoot)
            {
                UserInfo userInfo = get(SessionId);
                // Only the key's presence is tested by Indicator, so the stored value does not
                // matter, and setting the flag twice still yields a single true.
                if (userInfo != null)
                    userInfo.indicators[key] = "True";
            }
        }
    }
}
