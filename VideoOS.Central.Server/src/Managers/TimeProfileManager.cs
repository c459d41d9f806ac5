using System;
using System.Text;
using System.Collections;
using VideoOS.Central.Shared;
using VideoOS.Central.Shared.Command;
using System.Xml;
using VideoOS.Central.Server.Config;

namespace VideoOS.Central.Server.Managers
{
    internal class TimeProfileManager
    {
        /// <summary>
        /// The singleton object.
        /// </summary>
        static TimeProfileManager instance = new TimeProfileManager();
        /// <summary>
        /// Ticks value from when was last modified.
        /// </summary>
        internal long lastModify;
        /// <summary>
        /// Is the time profile list dirty, and must be saved?
        /// </summary>
        internal bool shouldSave;

        /// <summary>
        /// Get the singleton of TimeProfileManager.
        /// </summary>
        internal static TimeProfileManager Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Holds the list of Time Profiles.
        /// </summary>
        Hashtable timeProfiles = new Hashtable();
        /// <summary>
        /// Holds the xml definition of the content of the time profile.
        /// Mostly used as information and to create dates on when sparks are active.
        /// </summary>
        Hashtable timeProfileContentHolders = new Hashtable();

        /// <summary>
        /// Default constructor.
        /// </summary>
        internal TimeProfileManager()
        {
        }

        /// <summary>
        /// SyncRoot.
        /// </summary>
        internal object SyncRoot
        {
            get { return this; }
        }

        /// <summary>
        /// Creates a time profile.
        /// </summary>
        /// <param name="name">Name of the profile.</param>
        /// <param name="description">Description of the profile.</param>
        /// <param name="definition">The xml definition of the sparks of the profile.</param>
        /// <param name="path">The path the profile belongs to.</param>
        /// <param name="log">Should something be logged, there might be times when we do not want to. (Server start).</param>
        /// <param name="userName">The name of the user.</param>
        /// <returns>The time profile created.</returns>
        internal TimeProfile add(Guid id, string name, string description, string definition, string path, bool log, string userName)
        {
            lock (SyncRoot)
            {
                TimeProfile timeProfile = new TimeProfile(id, name, description, definition, path);
                this.timeProfiles.Add(id, timeProfile);

                lastModify = DateTime.Now.ToUniversalTime().Ticks;
                shouldSave = true;
                string entry = String.Format("Time Profile {0} created", name);

                if (log)
                    Log.Entry(new SimpleLogEntry(SimpleLogEntry.LogContent.Config, entry, DateTime.Now.ToUniversalTime(), "By:" + userName));

                try
                {
                    timeProfileContentHolders.Add(id, new TimeProfileContentHolder(name, definition));
                }
                catch (Exception ex)
                {
                    Log.Error("TimeProfile", "UltraWin load:" + ex.Message);
                }

                return timeProfile;
            }
        }

        /// <summary>
        /// Remove a time profile.
        /// </summary>
        /// <param name="id">The id of the time profile to remove.</param>
        /// <param name="userName">The user requesting the removal.</param>
        internal void remove(Guid id, string userName)
        {
            lock (SyncRoot)
            {
                string entry = String.Format("Time profile {0} removed", ((TimeProfile)this.timeProfiles[id]).Name);
                Log.Entry(new SimpleLogEntry(SimpleLogEntry.LogContent.Config, entry, DateTime.Now.ToUniversalTime(), "By:" + userName));

                try
                {
                    this.timeProfiles.Remove(id);
                    timeProfileContentHolders.Remove(id);
                    this.lastModify = DateTime.Now.ToUniversalTime().Ticks;
                }
                catch (Exception) { }

                shouldSave = true;
            }
        }

        /// <summary>
        /// Update a time profile.
        /// </summary>
        /// <param name="timeProfile">The new time profile.</param>
        /// <param name="userName">The user that modified it.</param>
        internal void update(TimeProfile timeProfile, string userName)
        {
            lock (SyncRoot)
            {
                TimeProfile existing = (TimeProfile)this.timeProfiles[timeProfile.Id];
                if (existing == null)
                    this.timeProfiles.Add(timeProfile.Id, timeProfile);
                else
                    this.timeProfiles[timeProfile.Id] = timeProfile;

                TimeProfileContentHolder newHolder = new TimeProfileContentHolder(timeProfile.Name, timeProfile.Definition);
                timeProfileContentHolders[timeProfile.Id] = newHolder;

                lastModify = DateTime.Now.ToUniversalTime().Ticks;
                shouldSave = true;
                string entry = String.Format("Time Profile {0} updated", timeProfile.Name);
                Log.Entry(new SimpleLogEntry(SimpleLogEntry.LogContent.Config, entry, DateTime.Now.ToUniversalTime(), "By:" + userName));
            }
        }

        /// <summary>
        /// Evaluates a time profile and returns if it's active now.
        /// </summary>
        /// <param name="id">The id of the time profile.</param>
        /// <returns>If not found, true is returned.</returns>
        internal bool activeNow(Guid id)
        {
            TimeProfileContentHolder timeProfileContentHolder = (TimeProfileContentHolder)timeProfileContentHolders[id];
            if (timeProfileContentHolder == null)
                return true;

            return timeProfileContentHolder.EvaluateTime(DateTime.Now);
        }

        /// <summary>
        /// Returns the time profile.
        /// More interesting might be the definition within the time profile.
        /// </summary>
        /// <param name="id">The id of the time profile.</param>
        /// <returns>Null if not found.</returns>
        internal TimeProfile timeProfile(Guid id)
        {
            lock (SyncRoot)
            {
                return (TimeProfile)timeProfiles[id];
            }
        }

        /// <summary>
        /// Return an ArrayList of all time profiles.
        /// </summary>
        /// <returns>ArrayList of Time Profiles.</returns>
        internal ArrayList timeProfileList()
        {
            ArrayList list;
            lock (SyncRoot)
            {
                list = new ArrayList(timeProfiles.Values);
            }
            return list;
        }

        /// <summary>
        /// Load the time profiles from an xml element.
        /// </summary>
        /// <param name="node">The xml element.</param>
        internal void loadXML(XmlElement node)
        {
            if (node == null) return;
            if (node.Name.Equals("timeprofiles"))
            {
                foreach (XmlNode n in node)
                {
                    if (n.Name.Equals("timeprofile"))
                    {
                        string name = NodeUtil.InnerText(n, "name");
                        string idString = NodeUtil.InnerText(n, "id");
                        string description = NodeUtil.InnerText(n, "description");
                        string definition = NodeUtil.InnerText(n, "definition");
                        string path = NodeUtil.InnerText(n, "path");

                        add(new Guid(idString), name, description, definition, path, false, "");
                    }
                }
            }
        }

        /// <summary>
        /// Return an xml document of all time profiles in the system.
        /// </summary>
        /// <returns>String of xml document.</returns>
        internal string getXML()
        {
            lock (SyncRoot)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("<timeprofiles>");
                foreach (TimeProfile timeProfile in this.timeProfiles.Values)
                {
                    sb.Append(timeProfile.getXML());
                }
                sb.Append("</timeprofiles>");
                shouldSave = false;

                return sb.ToString();
            }
        }
    }
}
