/*
 * Holds the process-wide list of chosen users and groups, each a four-string array of path, name,
 * group flag and SID, and moves it to and from XML. loadXML fills the list at startup, or seeds a
 * local administrator user and the Administrators group when no saved node exists.
 * updateUserSelection replaces the list and raises shouldSave, and getXml writes it back out and
 * clears that flag. Access to the list goes through SyncRoot, and getNameForSid maps a SID back to
 * its display name.
 */
using System;
using System.IO;
using System.Collections;
using System.DirectoryServices;
using System.Xml;
using VideoOS.Central.Server;
using VideoOS.Central.Server.Config;
using VideoOS.Central.Shared.Command;
using VideoOS.Central.Util;
using VideoOS.Shared.ActiveDirectory;

namespace VideoOS.Central.Server.Managers
{
	internal class UserSelectionManager {
	    ArrayList userChoices = new ArrayList(); // string[4], path, name, group, sid
	    object SyncRoot = new object();
	    internal bool changed = false; 
	    internal bool shouldSave = false; 

	    static UserSelectionManager instance;
	    internal UserSelectionManager() {
	    }

		static internal UserSelectionManager Instance 
		{
			get 
			{
				if (instance == null)
				{
					instance = new UserSelectionManager();
				}
				return instance;
			}
		}

		internal void updateUserSelection(ArrayList userChoices) 
		{
		    lock (SyncRoot) {
	            // The caller's list object itself is stored, not a copy, so later changes the
	            // caller makes to it show through here.
	            this.userChoices = userChoices;
	        }
	        shouldSave = true;
	    }

	    internal ArrayList getUserSelection() {
	        lock (SyncRoot) {
	            // The copy is shallow: the outer list is new, but the string arrays are shared
	            // with the stored list.
	            return new ArrayList(userChoices); // copy 
	        }
	    }

		internal string getNameForSid(string SID) 
		{
		    lock (SyncRoot) {
	            foreach(string[] user in userChoices) {
	                // The length check skips entries with fewer than four strings. When nothing
	                // matches, the SID passed in is returned unchanged.
	                if (user.Length > 3 && user[3] == SID)
	                    return user[1];
	            }
	        }
		    return SID;
		}

		internal void loadXML(XmlNode node) 
		{
		    if (node == null) {
		        // M2 default only user is [Administrator] and Group [Administrators]
		        string userid = Util.Util.ReadRegistryValue("admin");
                string machineLocalAdminId = userid.Replace('\\','/');
				string pathAdmin = "WinNT://" + machineLocalAdminId ;
		        string group = "False";
		        // The SID slot holds "N-" plus the registry value, and getXml uses that prefix to
		        // leave this entry out when saving.
		        string[] choice = {pathAdmin, userid, group, "N-" + userid};
                userChoices.Add(choice);

		        choice = new string[4] 
					{"WinNT://" + Server.Instance._machineName + "/Administrators",
		             "Administrators", 
		             "True", 
					 CentralRole.SID_Administrators
		            };
		        userChoices.Add(choice);
		        return;
		    }
		    lock (SyncRoot) {
	            foreach (XmlNode userNode in node) {
	                string path = NodeUtil.InnerText(userNode, "path");
	                string name = NodeUtil.InnerText(userNode, "name");
	                string group = NodeUtil.InnerText(userNode, "group");
	                string sid = NodeUtil.InnerText(userNode, "sid");
	                // An empty sid triggers a directory lookup of objectSID by path. If the lookup
	                // throws, the entry is still added with an empty SID.
	                if (sid == "") {
	                    try {
	                        // old format without sid, so look it up
	                        DirectoryEntry deChild = new DirectoryEntry(path);
                            byte[] sidb = (byte[])deChild.Properties["objectSID"].Value;
                            sid = ActiveDirectory.GetSID(sidb);
	                    } catch (Exception) {
	                    }
	                }

	                string[] choice = new string[4] {path, name, group, sid};

	                userChoices.Add(choice);
	            }
	        }
            // changed is raised only when entries come from XML, not when the defaults above are
            // seeded.
            changed = true;
		}

		internal string getXml() 
		{
		    MemoryStream mem = new MemoryStream();
		    XmlTextWriter xml = new XmlTextWriter(mem, System.Text.Encoding.UTF8);
		    xml.WriteStartElement("userSelect");
		    lock (SyncRoot) {
	            foreach (string[] user in userChoices) {
	                // Entries whose SID starts with "N-", such as the seeded local administrator,
	                // are not written. They reappear only when loadXML runs without a saved node.
	                if(!user[3].StartsWith("N-")) { // no saving custom stuff..
	                    xml.WriteStartElement("user");
	                    xml.WriteElementString("path", user[0]);
	                    xml.WriteElementString("name", user[1]);
	                    xml.WriteElementString("group", user[2]);
	                    xml.WriteElementString("sid", user[3]);
	                    xml.WriteEndElement();
	                }
	            }
	        }
		    xml.WriteEndElement();
		    xml.Flush();
		    // Rewinds the stream so the reader starts at the first byte written rather than at the
		    // end.
		    mem.Seek(0, System.IO.SeekOrigin.Begin);
		    shouldSave = false;
            StreamReader rd = new StreamReader(mem, System.Text.Encoding.UTF8);
	        return rd.ReadToEnd();
	    }
	}
}
