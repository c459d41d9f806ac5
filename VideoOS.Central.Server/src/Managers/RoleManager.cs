/*
 * Keeps the server's role table and its priority color and name settings, each in a singleton that
 * is created on first use and locks on itself. Role changes go through addRole, updateRole or
 * removeRole, which stamp lastModify and raise shouldSave. getXML writes the table out and clears
 * shouldSave, and loadXML rebuilds it through addRole. When no roles are loaded, only a flag is
 * set, and the default admin role is built when checkForDefaultCreate runs afterwards. Access
 * checks match a session's user SID and its group SIDs against each role's members and allowed
 * items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

using VideoOS.Central.Server.Config;
using VideoOS.Central.Shared.Command;
using VideoOS.Central.Server.Managers;

namespace VideoOS.Central.Server.Managers
{
    /// <summary>
    /// The RoleManager holds a list of roles that are configured in the server.
    /// Each role contains a list of users, and functions and item that the role
    /// can use/access.
    /// </summary>
    internal class RoleManager
    {
        /// <summary>
        /// Raised by every change to the role table and cleared by getXML, so a caller can tell
        /// whether the table still has to be written out.
        /// </summary>
        internal bool shouldSave = false;

        /// <summary>
        /// Maps a role's Guid to its CentralRole. The indexer returns null for an unknown Guid
        /// instead of throwing, and updateRole and getRole rely on that.
        /// </summary>
        Hashtable roles = new Hashtable();
        /// <summary>
        /// UTC ticks of the last change to the role table. It starts at construction time.
        /// </summary>
        internal long lastModify = DateTime.Now.ToUniversalTime().Ticks;
        /// <summary>
        /// Taken from Server.Instance at construction. The security manager, server controller and
        /// item status are all reached through it.
        /// </summary>
        Server server;

        #region Singleton

        private static RoleManager instance = null;

        internal RoleManager()
        {
            server = Server.Instance;
        }

        /// <summary>
        /// Created on first access. The constructor reads Server.Instance, so that must be
        /// available by then.
        /// </summary>
        internal static RoleManager Instance
        {
            get 
            {
                if (instance == null)
                {
                    instance = new RoleManager();
                }
                return instance;
            }
        }

        #endregion
      
        #region Sync code

        /// <summary>
        /// The manager itself is the lock object, so every locked method here and any caller that
        /// locks SyncRoot exclude one another.
        /// </summary>
        internal object SyncRoot
        {
            get { return this; }
        }

        #endregion
        #region Roles

        /// <summary>
        /// The id must be new, because Hashtable.Add throws ArgumentException on a duplicate key.
        /// Camera access is configured for the new role straight away, after SyncRoot is released
        /// (it asks the server controller, which takes this lock under its own), and does nothing
        /// unless its serverBasedAccess is already set. Passing false for log lets loadXML rebuild roles
        /// without writing a creation entry for each one.
        /// </summary>
        internal CentralRole addRole(Guid id, string name, bool log, string userName)
        {
            CentralRole role = new CentralRole(id, name);
            lock (SyncRoot)
            {
                roles.Add(id, role);

                lastModify = DateTime.Now.ToUniversalTime().Ticks;
                shouldSave = true;

                string s = string.Format("Role {0} created", name);
                if (log)
                    Log.Entry(new SimpleLogEntry(SimpleLogEntry.LogContent.Configuration, s, DateTime.Now.ToUniversalTime(), "By:" + userName));
            }
            autoConfigureCameraAccessForRole(role);
            return role;
        }

        /// <summary>
        /// The id must be present, because the role's name is read for the log entry before the
        /// role is removed. A missing id makes the cast yield null.
        /// </summary>
        internal void removeRole(Guid id, string userName)
        {
            lock (SyncRoot)
            {
                string s = string.Format("Role {0} removed", ((CentralRole)roles[id]).getRoleName());
                Log.Entry(new SimpleLogEntry(SimpleLogEntry.LogContent.Configuration, s, DateTime.Now.ToUniversalTime(), "By:" + userName));
                roles.Remove(id);

                lastModify = DateTime.Now.ToUniversalTime().Ticks;
                shouldSave = true;
            }
        }
        /// <summary>
        /// Stores the given object under its guid, inserting it when absent and replacing it
        /// otherwise, so the caller's instance becomes the live role. A server-based role then has
        /// camera access checked against every live server, after SyncRoot is released. Any other role instead marks the
        /// sessions of its members in the server hierarchy.
        /// </summary>
        internal void updateRole(CentralRole centralRole, string userName)
        {
            lock (SyncRoot)
            {
                // first update, then create it
                CentralRole role = (CentralRole)roles[centralRole.guid];
                if (role == null)
                {
                    roles.Add(centralRole.guid, centralRole);
                }
                else
                {
                    roles[centralRole.guid] = centralRole;
                }

                if (!centralRole.serverBasedAccess)
                    UserHiarchyUpdate(centralRole);
                
                lastModify = DateTime.Now.ToUniversalTime().Ticks;
                shouldSave = true;

                string s = string.Format("Role {0} updated", centralRole.getRoleName());
                Log.Entry(new SimpleLogEntry(SimpleLogEntry.LogContent.Configuration, s, DateTime.Now.ToUniversalTime(), "By:" + userName));
            }
            autoConfigureCameraAccessForRole(centralRole);
        }
        internal CentralRole getRole(Guid id)
        {
            lock (SyncRoot)
            {
                return (CentralRole)roles[id];
            }
        }
        #endregion

        /// <summary>
        /// Calls removeUserTemp with the SID on every role. CentralRole decides what that removes.
        /// </summary>
        internal void RemoveUserFromTemp(string SID)
        {
            lock (SyncRoot)
            {
                foreach (CentralRole role in roles.Values)
                {
                    role.removeUserTemp(SID);
                }
            }
        }

        /// <summary>
        /// Each entry is a string array: element 3 is matched against role member keys and element
        /// 0 is kept as its value, and the first entry wins for a repeated key. Every role keeps
        /// only the members found in the list, plus users for whom IsUserLocalAdmin is true when
        /// the role is the admin role. For example, a role with members A and B, given a list that
        /// holds only A, keeps A and logs B as removed. Only a removal stamps lastModify and raises
        /// shouldSave.
        /// </summary>
        internal void reCheckAvailableUsers(ArrayList users)
        {
            lock (SyncRoot)
            {
                bool changeMade = false;
                Hashtable hUsers = new Hashtable();
                foreach (string[] u in users)
                {
                    if (hUsers[u[3]] == null)
                        hUsers.Add(u[3], u[0]);
                }
                foreach (CentralRole role in roles.Values)
                {
                    Hashtable hUsersInRole = new Hashtable();
                    foreach (string key in role.users.Keys)
                    {
                        if ((UserManager.getInstance().IsUserLocalAdmin(key) && role.guid == CentralRole.ADMINGUID))
                        {
                            if (hUsersInRole[key] == null)
                                hUsersInRole.Add(key, role.users[key]);
                        }
                        else if (hUsers[key] != null)
                        {
                            if (hUsersInRole[key] == null)
                                hUsersInRole.Add(key, role.users[key]);
                        }
                        else
                        {
                            changeMade = true;
                            Log.Info("RoleManagement", "User removed from role - " + role.users[key]);
                        }
                    }
                    // The member table is replaced even when nothing was dropped.
                    role.setUsers(hUsersInRole);
                }

                if (changeMade)
                {
                    lastModify = DateTime.Now.ToUniversalTime().Ticks;
                    shouldSave = true;
                }
            }
        }

        #region Health checke
        /// <summary>
        /// IDs that begin with map always pass, and a session without a user never does. Otherwise
        /// access is granted as soon as one role allows the item and lists the user's own SID or
        /// one of its group SIDs. Roles are not combined, so the item and the membership must meet
        /// in the same role.
        /// </summary>
        internal bool isCameraAllowedBySession(Guid SessionId, string ID)
        {
            if (ID.StartsWith("map"))
                return true;
            UserInfo user = UserManager.getInstance().get(SessionId);
            if (user == null)
                return false; // badguy, no user no access right

            // for user
            string SID = user.SID;
            // Group SIDs are fetched once, before the role loop, and reused for every role.
            ArrayList groups = server.getSecurityManager().GroupsForUser(SID);

            lock (SyncRoot)
            {
                foreach (CentralRole role in roles.Values)
                {
                    if (role.isItemAllowed(ID))
                    {
                        // user rights
                        if (role.isUserMember(SID))
                        {
                            return true;
                        }

                        foreach (string sid in groups)
                        {
                            if (role.isUserMember(sid))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// An empty session Guid always passes. Otherwise the rule is the same as in
        /// isCameraAllowedBySession: one role must both allow serverId and contain the session's
        /// SID or one of its groups.
        /// </summary>
        internal bool isServerAllowedBySession(Guid SessionId, string serverId)
        {
            if (SessionId == Guid.Empty)
                return true;

            string SID = UserManager.getInstance().getSIDForSession(SessionId);
            ArrayList groups = server.getSecurityManager().GroupsForUser(SID);

            lock (SyncRoot)
            {
                foreach (CentralRole role in roles.Values)
                {
                    if (role.isItemAllowed(serverId))
                    {
                        // user rights
                        if (role.isUserMember(SID))
                        {
                            return true;
                        }

                        foreach (string sid in groups)
                        {
                            if (role.isUserMember(sid))
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        #endregion


        /// <summary>
        /// Builds a new list, so callers can keep it after the lock is released.
        /// </summary>
        internal ArrayList getAllRoleIds()
        {
            lock (SyncRoot)
            {
                ArrayList res = new ArrayList();
                foreach (CentralRole role in roles.Values)
                {
                    res.Add(role.guid);
                }
                return res;
            }
        }

        /// <summary>
        /// If the user's own SID has the superuser function in any role, every role is returned at
        /// once, including roles already checked. Otherwise a role is added once for each SID (the
        /// user's or one in groupSIDs) that has client, so the same role can appear more than once.
        /// groupSIDs are not checked for superuser.
        /// </summary>
        internal ArrayList getAllRolesForUser(string SID, ArrayList groupSIDs)
        {
            lock (SyncRoot)
            {
                ArrayList userRoles = new ArrayList();
                foreach (CentralRole role in roles.Values)
                {
                    if (role.isAllowedBySID(SID, "superuser"))
                    {
                        return new ArrayList(this.roles.Values);
                    }
                    if (role.isAllowedBySID(SID, "client"))
                    {
                        userRoles.Add(role);
                    }
                    foreach (string sid in groupSIDs)
                    {
                        if (role.isAllowedBySID(sid, "client"))
                        {
                            userRoles.Add(role);
                        }
                    }
                }
                return userRoles;
            }
        }


        /// <summary>
        /// Returns display names, not SIDs, of everyone who may use the item. A trailing ":*" is
        /// dropped first, then the id is cut to the part after its first colon, so "a:b:*" becomes
        /// "a:b" and then "b". A bare "*" takes every role. Direct user members give their own
        /// name. Group members give each of the group's users, and also the group's name when
        /// groupsToo is set. Members that are neither are logged and skipped.
        /// </summary>
        internal ArrayList getAllowedUserList(string someId, bool groupsToo)
        {
            lock (SyncRoot)
            {
                VideoOS.Shared.ActiveDirectory.SecurityManager securityManager = server.getSecurityManager();

                Hashtable hUserList = new Hashtable();
                if (someId.EndsWith(":*"))
                    someId = someId.Substring(0, someId.Length - 2);

                int idx = someId.IndexOf(":");
                if (idx > 0)
                    someId = someId.Substring(idx + 1);

                foreach (CentralRole role in roles.Values)
                {
                    if (someId == "*" ||
                        role.isItemAllowed(someId))
                    {
                        string[] members = role.getMembers();
                        foreach (string member in members)
                        {
                            // A SID already collected is resolved only once across all roles.
                            if (hUserList[member] == null)
                            {
                                VideoOS.Shared.ActiveDirectory.User user = securityManager.Users[member];
                                string name = member; // default to SID string
                                if (user != null)
                                {
                                    name = user.Name;
                                    hUserList.Add(member, name);
                                }
                                else
                                {
                                    VideoOS.Shared.ActiveDirectory.Group group = securityManager.Groups[member];
                                    if (group != null)
                                    {
                                        if (groupsToo)
                                            hUserList.Add(member, group.Name);

                                        // Group users are keyed by their own SID, so a user listed
                                        // directly and through a group appears once.
                                        foreach (VideoOS.Shared.ActiveDirectory.User u in group.Users.Values)
                                        {
                                            if (hUserList[u.SID] == null)
                                                hUserList.Add(u.SID, u.Name);
                                        }
                                    }
                                    else
                                        Log.Info("RoleManager", "User SID not found, SID ignored:" + someId);
                                }
                            }
                        }
                    }
                }

                return new ArrayList(hUserList.Values);
            }
        }
        /// <summary>
        /// Intersects the allowed names of every source key, so only users allowed on all sources
        /// remain; sources allowing [Ann, Bob] and [Bob] give [Bob]. A key ending in ":*" is read
        /// as a parent Guid, and each item below it is intersected in turn. Returns null when no
        /// source produced a list, for example for an empty table. Each key's list is read under
        /// SyncRoot by the overload above; SyncRoot is not held while the item status lists a
        /// parent's items, because the item status takes it under its own lock.
        /// </summary>
        internal ArrayList getAllowedUserList(Hashtable sources, bool groupsToo)
        {
            ArrayList sum = null;
            foreach (string someId in sources.Keys)
            {
                    if (someId.EndsWith(":*"))
                    {
                        string parentId = someId.Substring(0, someId.Length - 2);
                        // If the prefix is not a Guid, or listing its children fails, that
                        // source is skipped and the intersection built so far is kept.
                        try
                        {
                            ArrayList itemIds = server.GetItemStatus().GetAllItemsForParent(new Guid(parentId), Guid.Empty, null);
                            foreach (string singleId in itemIds)
                            {
                                ArrayList singleList = getAllowedUserList(singleId, groupsToo);
                                if (singleList != null)
                                {
                                    if (sum == null)
                                    {
                                        sum = singleList;
                                    }
                                    else
                                    {
                                        // make the intersection
                                        ArrayList newSum = new ArrayList();
                                        foreach (string s in sum)
                                        {
                                            if (singleList.Contains(s))
                                                newSum.Add(s);
                                        }
                                        sum = newSum;
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                        // The parent key itself is never looked up as an item.
                        continue;
                    }

                    ArrayList userList = getAllowedUserList(someId, groupsToo);
                    if (userList != null)
                    {
                        if (sum == null)
                        {
                            sum = userList;
                        }
                        else
                        {
                            // make the intersection
                            ArrayList newSum = new ArrayList();
                            foreach (string s in sum)
                            {
                                if (userList.Contains(s))
                                    newSum.Add(s);
                            }
                            sum = newSum;
                        }
                    }
            }
            return sum;
        }

        /// <summary>
        /// Runs the access check for one server against every role that has serverBasedAccess.
        /// RoleAccessManager decides what is granted.
        /// </summary>
        internal void autoConfigureCameraAccess(Guid serverId)
        {
            RoleAccessManager accessManager = RoleAccessManager.getInstance();
            foreach (Guid roleid in roles.Keys)
            {
                if (((CentralRole)roles[roleid]).serverBasedAccess)
                    accessManager.check(serverId, roleid);
            }
        }

        /// <summary>
        /// Checks the role against every server whose session is connected. Servers in any other state
        /// are skipped.
        /// </summary>
        internal void autoConfigureCameraAccessForRole(CentralRole centralRole)
        {
            if (!centralRole.serverBasedAccess)
                return;
            RoleAccessManager accessManager = RoleAccessManager.getInstance();
            ArrayList list = server.getServerController().getAllServerSessionInfo();
            foreach (ServerSessionInfo sessionInfo in list)
            {
                if (sessionInfo.getState() == ServerSessionInfo.SessionState.connected)
                {
                    accessManager.check(sessionInfo.serverGuid, centralRole.guid);
                }
            }
        }

        /// <summary>
        /// For every open session whose user SID, or one of whose group SIDs, is a member of the
        /// role, sets the SERVERHIARCHY indicator to True. Sessions that do not match keep the
        /// value they already had, because nothing here sets it back.
        /// </summary>
        internal void UserHiarchyUpdate(CentralRole centralRole)
        {
            ArrayList idList = UserManager.getInstance().getAllSessions();
            foreach (Guid id in idList)
            {
                string SID = UserManager.getInstance().getSIDForSession(id);
                ArrayList groups = server.getSecurityManager().GroupsForUser(SID);
                if (centralRole.isUserMember(SID))
                    UserManager.getInstance().get(id).indicators["SERVERHIARCHY"] = "True";
                else
                {
                    foreach (string sid in groups)
                    {
                        if (centralRole.isUserMember(sid))
                            UserManager.getInstance().get(id).indicators["SERVERHIARCHY"] = "True";
                    }
                }
                
            }
        }

        /// <summary>
        /// Unlike getAllRolesForUser, a superuser match returns only that one role, and the group
        /// SIDs are looked up here. The superuser check covers the user's SID alone. The client
        /// pass adds a role once for each matching SID, so duplicates are possible.
        /// </summary>
        internal List<CentralRole> GetActiveRolesForUser(string SID)
        {
            List<CentralRole> userRoles = new List<CentralRole>();

            lock (SyncRoot)
            {
                foreach (CentralRole role in roles.Values)
                {
                    if (role.isAllowedBySID(SID, "superuser"))
                    {
                        userRoles.Add(role);
                        return userRoles;
                    }
                }
                ArrayList groupSIDs = server.getSecurityManager().GroupsForUser(SID);
                foreach (CentralRole role in roles.Values)
                {
                    if (role.isAllowedBySID(SID, "client"))
                    {
                        userRoles.Add(role);
                    }
                    foreach (string sid in groupSIDs)
                    {
                        if (role.isAllowedBySID(sid, "client"))
                        {
                            userRoles.Add(role);
                        }
                    }
                }
                return userRoles;
            }
        }

        /// <summary>
        /// Finds a SID by account name. The name is compared with its backslashes turned into
        /// slashes and upper-cased, so DOM\joe matches a DomainUserName of dom/Joe. Returns "" when
        /// no user matches. When there is no security manager yet, it returns the name itself,
        /// which checkForDefaultCreate then adds as a member key.
        /// </summary>
        private string getSIDforUser(string name)
        {
            VideoOS.Shared.ActiveDirectory.SecurityManager securityManager = server.getSecurityManager();
            if (securityManager == null)
            {
                Log.Error("RoleManager::getSIDforUser", "Security Manager is NULL, unable to find SID for user " + name);
                // if not yet securityManager is null, just return name
                return name;
            }

            string sid = "";
            string domainUserName = name.Replace('\\', '/').ToUpper();
            foreach (VideoOS.Shared.ActiveDirectory.User user in securityManager.Users.Values)
            {
                if (user.DomainUserName.ToUpper().Equals(domainUserName))
                {
                    sid = user.SID;
                    break;
                }
            }

            if (sid == "")
            {
                Log.Error("RoleManager::getSIDforUSer", "User " + name + " not found in domain active directory.");
            }
            return sid;
        }

        #region Load XML
        /// <summary>
        /// A null node only flags the default admin role, which checkForDefaultCreate must create
        /// later. A node not named roles loads nothing and sets no flag. Each role element is added
        /// without logging, and then its children are read. usersid is resolved to a name through
        /// LDAP, cameraid goes through MigrationID, serverid is stored as it is, and imageserver
        /// sets the credentials. Any other element except name and id becomes a function that is on
        /// only when its text is True.
        /// </summary>
        internal void loadXML(XmlElement node)
        {
            if (node == null)
            {
                createDefaultAdminRole();
                return;
            }

            if (node.Name.Equals("roles"))
            {
                foreach (XmlNode role in node)
                {
                    if (role.Name.Equals("role"))
                    {
                        string rolename = NodeUtil.InnerText(role, "name");
                        string roleid = NodeUtil.InnerText(role, "id");

                        CentralRole r = addRole(new Guid(roleid), rolename, false, "");

                        r.serverBasedAccess = NodeUtil.InnerText(role, "serveraccess") == "True";

                        foreach (XmlElement child in role)
                        {
                            if (child.Name.Equals("usersid"))
                            {
                                try
                                {
                                    // Binds to the directory object by SID. If that fails for any
                                    // reason, the SID is still kept as a member, named N/A.
                                    System.DirectoryServices.DirectoryEntry de = new System.DirectoryServices.DirectoryEntry("LDAP://<SID=" + child.InnerText + ">");
                                    string name = (string)de.Properties["name"].Value;
                                    r.addUser(child.InnerText, name);
                                }
                                catch (Exception)
                                {
                                    r.addUser(child.InnerText, "N/A");
                                }
                            }
                            else if (child.Name.Equals("cameraid"))
                            {
                                r.addItem(ServerConfigManager.MigrationID(child.InnerText), "camera");
                            }
                            else if (child.Name.Equals("serverid"))
                            {
                                r.addItem(child.InnerText, "server");
                            }
                            else if (child.Name.Equals("imageserver"))
                            {
                                // Reads the user and password children in the layout that getXML
                                // writes.
                                r.setImageServer(child["user"].InnerText, child["password"].InnerText);
                            }
                            else if (!child.Name.Equals("name") && !child.Name.Equals("id"))
                            {
                                r.setFunction(child.Name, child.InnerText.Equals("True"));
                            }
                        }
                    }
                }
                // A roles element with no role children also falls back to the default admin role.
                if (roles.Count == 0)
                    createDefaultAdminRole();
            }
        }

        #endregion

        #region default roles
        /// <summary>
        /// Set by createDefaultAdminRole and cleared once checkForDefaultCreate has built the role,
        /// so each setting of the flag creates the role at most once.
        /// </summary>
        private bool createDefault = false;

        private void createDefaultAdminRole()
        {
            createDefault = true;
        }

        /// <summary>
        /// Does nothing unless the flag is set. The admin role gets the config, client and
        /// superuser functions and the Administrators SID from CentralRole. If the registry value
        /// admin resolves to a non-empty SID, that account is added as well. Creation is logged by
        /// addRole and again here with the outcome.
        /// </summary>
        internal void checkForDefaultCreate()
        {
            if (createDefault)
            {
                createDefault = false;
                // A fixed id, so the default admin role always gets the same Guid.
                CentralRole r = addRole(new Guid("5d268d83-3d96-47db-9657-7f090e910448"), "admin", true, "System");
                r.setFunction("config", true);
                r.setFunction("client", true);
                r.setFunction("superuser", true);
                r.addUser(CentralRole.SID_Administrators, "Administrators");

                // check registry....
                string user = VideoOS.Central.Util.Util.ReadRegistryValue("admin");
                string SID = getSIDforUser(user); // check domain and load the SID
                string s;
                if (SID != null && SID != "")
                {
                    r.addUser(SID, user);
                    s = string.Format("Default role=admin created, administrator={0}", user);
                }
                else
                {
                    s = string.Format("Default role=admin created");
                }
                Log.Entry(new SimpleLogEntry(SimpleLogEntry.LogContent.Configuration, s, DateTime.Now.ToUniversalTime(), "Command"));
            }
        }
        #endregion

        #region Write XML
        /// <summary>
        /// Writes one role element per role. It holds id, name and serveraccess, one element named
        /// after each function key with the text True, a usersid for each member, a serverid or
        /// cameraid for each item, and an imageserver block. This is the layout loadXML reads back.
        /// Clears shouldSave, so the caller must store the returned text.
        /// </summary>
        internal string getXML()
        {
            lock (SyncRoot)
            {
                shouldSave = false;
                MemoryStream ms = new MemoryStream();
                XmlTextWriter xw = new XmlTextWriter(ms, System.Text.Encoding.UTF8);
                xw.WriteStartElement("roles");
                foreach (CentralRole role in roles.Values)
                {
                    xw.WriteStartElement("role");
                    xw.WriteElementString("id", role.guid.ToString());
                    xw.WriteElementString("name", role.getRoleName());
                    xw.WriteElementString("serveraccess", role.serverBasedAccess.ToString());

                    // loadXML turns each of these elements back into a function through
                    // setFunction.
                    foreach (string key in role.functions.Keys)
                    {
                        xw.WriteElementString(key, "True");
                    }
                    foreach (string key in role.users.Keys)
                    {
                        // Member keys that start with N- are not written out.
                        if (!key.StartsWith("N-"))
                            xw.WriteElementString("usersid", key);
                    }
                    foreach (string key in role.itemInfoTable.Keys)
                    {
                        // Items tagged server become serverid, and every other tag is written as
                        // cameraid.
                        if (((string)role.itemInfoTable[key]) == "server")
                            xw.WriteElementString("serverid", key);
                        else
                            xw.WriteElementString("cameraid", key);
                    }
                    xw.WriteStartElement("imageserver");
                    xw.WriteElementString("user", role.imageServerUser);
                    xw.WriteElementString("password", role.imageServerPassword);
                    xw.WriteEndElement();

                    xw.WriteEndElement();
                }
                xw.WriteEndElement();
                xw.Flush();
                // Rewinds the stream; without this, ReadToEnd would start at the end and read
                // nothing.
                ms.Seek(0, SeekOrigin.Begin);

                shouldSave = false;
                return new StreamReader(ms, Encoding.UTF8).ReadToEnd();
            }
        }
    }
    #endregion

    /// <summary>
    /// The PriorityDefinitionManager holds the configuration for priority definitions.
    /// </summary>
    internal class PriorityDefinitionManager
    {
        /// <summary>
        /// UTC ticks of the last setPriorityDefinition call, or 0 until the first one.
        /// </summary>
        internal long priorityDefinitionChanged = 0;
        /// <summary>
        /// Raised by setPriorityDefinition and cleared by getXmlPriorityDefinition.
        /// </summary>
        internal bool shouldSave = false;

        /// <summary>
        /// Starts as a new PriorityDefinition, whose colors and names are the defaults that loadXML
        /// keeps when an element is missing.
        /// </summary>
        VideoOS.Central.Shared.Config.PriorityDefinition priorityDefinition = new VideoOS.Central.Shared.Config.PriorityDefinition();

        #region Singleton

        private static PriorityDefinitionManager instance = null;

        internal PriorityDefinitionManager()
        {
        }

        internal static PriorityDefinitionManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new PriorityDefinitionManager();
                }
                return instance;
            }
        }

        #endregion

        #region Sync code

        internal object SyncRoot
        {
            get { return this; }
        }

        #endregion
        #region Priority Definition

        /// <summary>
        /// Replaces the whole definition with the caller's instance, logs the change and stamps
        /// priorityDefinitionChanged.
        /// </summary>
        internal void setPriorityDefinition(VideoOS.Central.Shared.Config.PriorityDefinition priorityDefinition, string userName)
        {
            this.priorityDefinition = priorityDefinition;
            string s = "Priority definitions updated";
            Log.Entry(new SimpleLogEntry(SimpleLogEntry.LogContent.Configuration, s, DateTime.Now.ToUniversalTime(), "By:" + userName));
            shouldSave = true;
            priorityDefinitionChanged = System.DateTime.Now.ToUniversalTime().Ticks;
        }
        internal VideoOS.Central.Shared.Config.PriorityDefinition getPriorityDefinition()
        {
            return priorityDefinition;
        }
        #endregion

        /// <summary>
        /// For every N from 1 to PRIORITYMAX, writes colorN as the color's ARGB integer and nameN
        /// as its text; for N = 1 that is color1 and name1. Clears shouldSave.
        /// </summary>
        internal string getXmlPriorityDefinition()
        {
            MemoryStream ms = new MemoryStream();
            XmlTextWriter xw = new XmlTextWriter(ms, System.Text.Encoding.UTF8);
            xw.WriteStartElement("priorityDefinition");

            lock (SyncRoot)
            {
                for (int i = 1; i <= priorityDefinition.PRIORITYMAX; i++)
                {
                    xw.WriteElementString("color" + i, priorityDefinition.PriorityColor(i).ToArgb().ToString());
                    xw.WriteElementString("name" + i, priorityDefinition.PriorityText(i));
                }
            }
            xw.WriteEndElement();
            xw.Flush();
            ms.Seek(0, SeekOrigin.Begin);


            shouldSave = false;
            return new StreamReader(ms, Encoding.UTF8).ReadToEnd();
        }
        #region Load XML
        /// <summary>
        /// Reads nameN and colorN into slot N - 1 of the arrays, passing each slot's current value
        /// as the default. A null node changes nothing. An exception is logged and ends the loop,
        /// and the slots already read keep their new values.
        /// </summary>
        internal void loadXML(XmlElement node)
        {
            try
            {
                if (node != null)
                {
                    for (int i = 1; i <= priorityDefinition.PRIORITYMAX; i++)
                    {
                        System.Drawing.Color defColor = priorityDefinition.priorityColor[i - 1];
                        string defName = priorityDefinition.priorityText[i - 1];

                        priorityDefinition.priorityText[i - 1] = NodeUtil.InnerText(node, "name" + i, defName);
                        priorityDefinition.priorityColor[i - 1] = NodeUtil.InnerColor(node, "color" + i, defColor);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Config::loadXMLPriorityDefinition", "exception:" + e.Message);
            }
        }

        #endregion

    }
}
