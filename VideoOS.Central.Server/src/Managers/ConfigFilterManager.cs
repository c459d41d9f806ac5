/*
 * Keeps the table of event message filters, keyed by message text, and loads and saves it as XML.
 * Each entry records whether the event is enabled, which message closes it and a sources string.
 * loadXML either seeds a default set or reads saved entries, then removes, rewrites or adds
 * specific entries so the table always holds a known set. checkEventFilter answers whether an
 * event is enabled, and findOpeningMsg maps a closing message back to the message it closes. Any
 * change raises shouldSave, which getXML clears, and the manager object itself serves as the lock.
 */
using System;
using System.IO;
using System.Collections;
using System.Xml;
using VideoOS.Central.Server;
using VideoOS.Central.Server.Config;
using VideoOS.Central.Shared.Command;
using VideoOS.Central.Util;
using VideoOS.Shared.ActiveDirectory;

namespace VideoOS.Central.Server.Managers
{
	internal class ConfigFilterManager {
        /// <summary>
        /// Maps message text to its ConfigFilterDetail. Keys are unique, so each message has
        /// exactly one entry.
        /// </summary>
        Hashtable messages;
	    internal bool shouldSave = false; 

	    static ConfigFilterManager instance;
	    internal ConfigFilterManager() {
            messages = new Hashtable();
	    }

	    internal object SyncRoot {
	        get {
	            // Locking on the instance means any outside code that locks this manager shares
	            // the same lock.
	            return this;
	        }
	    }

		static internal ConfigFilterManager Instance 
		{
			get 
			{
				if (instance == null)
				{
					instance = new ConfigFilterManager();
				}
				return instance;
			}
		}

		/// <summary>
		/// A new message stores all four values, but for an existing one only eventEnable changes
		/// while msgClose and sources stay as they were. For example, adding "Disabled" again with
		/// check false keeps its closing message "Enabled" and only disables it.
		/// </summary>
		internal void addSetMsgFilter(string msg, string msgClose, bool check, string sources) 
		{
		    lock (SyncRoot) {
		        ConfigFilterDetail cfd = (ConfigFilterDetail) messages[msg];
		        if (cfd == null)
		            messages.Add(msg, new ConfigFilterDetail(check, msg, msgClose, sources));
		        else
		            cfd.eventEnable = check;
		        shouldSave = true;
		    }
		}

		internal void removeMsgFilter(string msg) 
		{
		    lock (SyncRoot) {
                ConfigFilterDetail cfd = (ConfigFilterDetail) messages[msg];
                if (cfd != null) {
                    messages.Remove(msg);
                    shouldSave = true;
                }
		    }
		}

		/// <summary>
		/// Copies the current values into a new list. The detail objects themselves are shared, so
		/// editing one changes the table.
		/// </summary>
		internal ArrayList getFilterAll() 
		{
		    return new ArrayList(messages.Values);
		}

		internal ConfigFilterDetail getMsgDetail(string msg) 
		{
		    return (ConfigFilterDetail) messages[msg];
		}

	    internal bool checkEventFilter(string msg) {
	        lock (SyncRoot) {
                ConfigFilterDetail cfd = (ConfigFilterDetail) messages[msg];
                if (cfd == null) {
					// "Unknown" is never added and always reports disabled. Any other unseen
					// message is added as disabled with sources "SCIO" and raises shouldSave, so
					// it appears in the next save.
					if(msg == "Unknown")
						return false;

                    // should not be... new message
                    messages.Add(msg, new ConfigFilterDetail(false, msg, "", "SCIO"));
                    shouldSave = true;
                    return false;
                }
                return cfd.eventEnable;
	        }
	    }

		/// <summary>
		/// Scans every entry and returns the first whose msgClose matches, in Hashtable order, or
		/// null if none matches. Passing "" matches any entry that has no closing message.
		/// </summary>
		internal string findOpeningMsg(string closingMsg) 
		{
		    lock (SyncRoot) {
	            foreach (ConfigFilterDetail detail in messages.Values) {
	                if (detail.msgClose == closingMsg) {
	                    return detail.msg;
	                }
	            }
	            return null;
	        }
		}


	    /// <summary>
	    /// Called only from loadXML, for saved entries whose sources element is empty. Messages not
	    /// listed here get "SCI".
	    /// </summary>
	    string makeSource(string msg) // for upgrade from configurations without sources
	    {
	        switch (msg) {
	            case "Disabled":
	                return "CI";
	            case "Enabled":
	                return "CI";
	            case "Not Responding":
	                return "C";
	            case "Responding":
	                return "C";
	            case "Motion Detected":
	                return "C";
	            case "Motion End":
	                return "C";
	            case "External Event":
	                return "I";
	            case "Running Out of Disk Space":
	                return "S";
	            case "Archive Failure":
	                return "CS";
	            case "Archive Move Failure":
	                return "CS";
	            case "Server Not Responding":
	                return "S";
	            case "Server Responding":
	                return "S";
	            default:
	                return "SCI";
	        }
	    }

		internal void loadXML(XmlElement node) 
		{
		    // M1.3 NOTE: order important for proper substitution in camera event identification

		    if (node == null) { // set default messages...
		        // In the default table each opening message names its closing one, and closers
		        // have an empty msgClose. Motion Detected is the only entry that starts disabled.
		        addSetMsgFilter("Disabled", "Enabled", true, "CIO");
		        addSetMsgFilter("Enabled", "", true, "CIO");
		        addSetMsgFilter("Not Responding", "Responding", true, "C");
		        addSetMsgFilter("Responding", "", true, "C");
		        addSetMsgFilter("Motion Detected", "Motion End", false, "C");
		        addSetMsgFilter("Motion End", "", true, "C");
		        addSetMsgFilter("External Event", "", true, "I");
		        addSetMsgFilter("Output Activated", "Output Deactivated", true, "O");
		        addSetMsgFilter("Output Deactivated", "", true, "O");
		        addSetMsgFilter("Running Out of Disk Space", "", true, "S");
		        addSetMsgFilter("Archive Failure", "", true, "C");
		        addSetMsgFilter("Archive Move Failure", "", true, "C");
		        addSetMsgFilter("Server Not Responding", "Server Responding", true, "S");
		        addSetMsgFilter("Server Responding", "", true, "S");
                addSetMsgFilter("Database being repaired", "", true, "S");
		        addSetMsgFilter("Archive Failure: Disk Unavailable", "Archive Disk Available", true, "S");
		        addSetMsgFilter("Archive Disk Available", "", true, "S");
		        addSetMsgFilter("Settings Changed", "", true, "S");
		        addSetMsgFilter("Settings Changed Error", "", true, "S");
		        return;
		    }

		    // Only child elements named msg are read, and "Unknown" is skipped, so it never enters
		    // the table from saved XML.
		    foreach (XmlNode msgNode in node) {
		        if (msgNode.Name.Equals("msg")) {
		            string msg = NodeUtil.InnerText(msgNode, "id");
		            string msgClose = NodeUtil.InnerText(msgNode, "idClose");
		            // Any enable text other than exactly "True" loads as disabled. "True" matches
		            // the bool.ToString form that getXML writes.
		            bool enable = "True".Equals(NodeUtil.InnerText(msgNode, "enable"));
                    string sources = NodeUtil.InnerText(msgNode, "sources");
                    if (sources == "")
                        sources = makeSource(msg); // upgrade
					if(msg != "Unknown")
						addSetMsgFilter(msg, msgClose, enable, sources);
		        }
		    }

		    if (getMsgDetail("Motion End") == null) { // M1.3
		        // used in migration from 1.1 or 1.2 to 1.3 unless bad config file
				addSetMsgFilter("Motion End", "", true, "C");
		    }
            // The entry is removed first because addSetMsgFilter on an existing key changes only
            // eventEnable. This way Motion Detected always ends up closed by Motion End, with
            // sources "C", keeping the saved enable flag (disabled when it was not saved).
            ConfigFilterDetail motion = getMsgDetail("Motion Detected");
            removeMsgFilter("Motion Detected");
			addSetMsgFilter("Motion Detected", 
				"Motion End", motion != null && motion.eventEnable, "C");

		    // Camera Deleted, Added, Deleted, Stopped and Started are dropped on every load, and
		    // Stopped and Started are replaced by Disabled and Enabled. If Disabled or Enabled
		    // already exist, only their enable flag is set to true.
		    if (getMsgDetail("Camera Deleted") != null) // M1.3
		        removeMsgFilter("Camera Deleted");
            if (getMsgDetail("Added") != null) // M1.3
                removeMsgFilter("Added");
            if (getMsgDetail("Deleted") != null) // M1.3
                removeMsgFilter("Deleted");
		    if (getMsgDetail("Stopped") != null) { // M1.3
                removeMsgFilter("Stopped");
		        addSetMsgFilter("Disabled", "Enabled", true, "CIO");
		    }
            if (getMsgDetail("Started") != null) { // M1.3
                removeMsgFilter("Started");
		        addSetMsgFilter("Enabled", "", true, "CIO");
            }

            { // M1.3.2
                // The sources of the two archive failure entries are set to "CS" on every load,
                // whatever value was read.
                ConfigFilterDetail cfd = getMsgDetail("Archive Failure");
                if (cfd != null)
                    cfd.sources = "CS";
                cfd = getMsgDetail("Archive Move Failure");
                if (cfd != null)
                    cfd.sources = "CS";
                
                if (getMsgDetail("Database being repaired") == null) { // For postgre v2
                    addSetMsgFilter("Database being repaired", "", true, "S");
                }

                if (getMsgDetail("Archive Failure: Disk Unavailable") == null) {
                    addSetMsgFilter("Archive Failure: Disk Unavailable", "Archive Disk Available", true, "S");
                }
                if (getMsgDetail("Archive Disk Available") == null) {
                    addSetMsgFilter("Archive Disk Available", "", true, "S");
                }
                // msgClose is set directly because addSetMsgFilter does not change the closing
                // message of an entry that already exists.
                cfd = getMsgDetail("Archive Failure: Disk Unavailable");
                if (cfd != null)
                    cfd.msgClose = "Archive Disk Available";

                // Missing output entries are added here, and entries that already exist keep their
                // loaded settings.
                if (getMsgDetail("Output Activated") == null) {
                    addSetMsgFilter("Output Activated", "Output Deactivated", true, "O");
                }
                if (getMsgDetail("Output Deactivated") == null) {
                    addSetMsgFilter("Output Deactivated", "", true, "O");
                }
            }
        }

		internal string getXML() 
		{
		    lock (SyncRoot) {
	            MemoryStream mem = new MemoryStream();
	            XmlTextWriter xml = new XmlTextWriter(mem, System.Text.Encoding.UTF8);
	            xml.WriteStartElement("filter");

	            // Runs inside the lock, so writers using SyncRoot cannot change the table while
	            // the copy is taken.
	            ArrayList msgs = getFilterAll();
	            foreach (ConfigFilterDetail detail in msgs) {
	                xml.WriteStartElement("msg");
	                xml.WriteElementString("id", detail.msg);
	                xml.WriteElementString("idClose", detail.msgClose);
	                xml.WriteElementString("enable", detail.eventEnable.ToString());
                    xml.WriteElementString("sources", detail.sources);
	                xml.WriteEndElement();
	            }
	            xml.WriteEndElement();
	            xml.Flush();
	            mem.Seek(0, SeekOrigin.Begin);
	            // shouldSave is cleared as soon as the text is produced, before the caller has
	            // written it anywhere.
	            shouldSave = false;
                StreamReader rd = new StreamReader(mem, System.Text.Encoding.UTF8);
                return rd.ReadToEnd();
	        }
	    }
	}
}
