/*
 * Holds video destinations in memory, keyed by Guid, and converts them to and from XML for
 * persistence through a shared Instance. Adding, changing or deleting a destination stamps
 * newDestinations with the current UTC ticks and sets shouldSave, and getXML clears shouldSave
 * once it has written the list, so a caller can tell when a save is due. Writers and
 * getAllDestinations lock SyncRoot, which is the instance itself.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;

using VideoOS.Central.Server.Config;
using VideoOS.Central.Shared.Command;

namespace VideoOS.Central.Server.Managers
{
    internal class DestinationManager
    {
        #region Singleton
        /// <summary>
        /// Created by the static initializer, so Instance normally returns this object.
        /// </summary>
        private static DestinationManager instance = new DestinationManager();
        public DestinationManager() { }
        #endregion

        #region private variables
        /// <summary>
        /// Maps Guid to VideoDestinationDetail.
        /// </summary>
        private Hashtable destinations = new Hashtable();
        #endregion

        /// <summary>
        /// Lock for synchronization
        /// </summary>
        internal object SyncRoot { get { return this; } }

        #region properties
        internal static DestinationManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new DestinationManager();
                }
                return instance;
            }
        }
        #endregion
        #region public methods

        #region XML
        /// <summary>
        /// Writes a destinations element holding one destination element per entry, with every
        /// field as plain text including the password. It returns the UTF-8 text, or an empty
        /// string if writing fails, in which case shouldSave keeps its value.
        /// </summary>
        internal string getXML()
        {
            try
            {
                lock (SyncRoot)
                {
                    MemoryStream ms = new MemoryStream();
                    XmlTextWriter writer = new XmlTextWriter(ms, System.Text.Encoding.UTF8);

                    writer.WriteStartElement("destinations");
                    foreach (VideoDestinationDetail vdd in destinations.Values)
                    {
                        writer.WriteStartElement("destination");
                        {
                            writer.WriteElementString("guid", vdd.id.ToString());
                            writer.WriteElementString("name", vdd.name);
                            writer.WriteElementString("address", vdd.address);
                            writer.WriteElementString("password", vdd.password);
                            writer.WriteElementString("port", vdd.port);
                            writer.WriteElementString("fps", vdd.frameRate);
                            writer.WriteElementString("resolution", vdd.resolution);
                            writer.WriteElementString("hotkey", vdd.hotKey);
                        }
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();

                    writer.Flush();
                    ms.Seek(0, SeekOrigin.Begin);

                    // Cleared inside the lock just before returning, so only a successful write
                    // counts as saved.
                    shouldSave = false;
                    return new StreamReader(ms, System.Text.Encoding.UTF8).ReadToEnd();
                }
            }
            catch (Exception e)
            {
                Log.Error("Config", "Not all destinations saved:" + e.Message);
            }
            return "";
        }

        /// <summary>
        /// Add or modify a destination in list of destinations
        /// </summary>
        /// <param name="vdd"></param>
        internal void saveDestination(VideoDestinationDetail vdd)
        {
            lock (SyncRoot)
            {
                // The Hashtable indexer returns null for a missing key, which picks between
                // replacing and adding.
                if (destinations[vdd.id] != null)
                    destinations[vdd.id] = vdd;
                else
                    destinations.Add(vdd.id, vdd);
                newDestinations = DateTime.Now.ToUniversalTime().Ticks;
            }
            shouldSave = true;
        }

        /// <summary>
        /// Delete destination with given id
        /// </summary>
        /// <param name="id">guid as string</param>
        internal void deleteDestination(string id)
        {
            lock (SyncRoot)
            {
                try
                {
                    // A malformed id throws FormatException, which is caught, so nothing changes
                    // and the flags stay as they were; removing an unknown Guid still marks the
                    // list as changed.
                    destinations.Remove(new Guid(id));
                    newDestinations = DateTime.Now.ToUniversalTime().Ticks;
                    shouldSave = true;
                }
                catch (Exception)
                {
                }
            }
        }

        internal VideoDestinationDetail getDestination(string id)
        {
            // Not locked; an unknown id returns null and a malformed id throws to the caller.
            return (VideoDestinationDetail)destinations[new Guid(id)];
        }

        internal ArrayList getAllDestinations()
        {
            ArrayList storeddestinations;
            lock (SyncRoot)
            {
                //foreach stored destinations
                storeddestinations = new ArrayList(destinations.Values);
            }
            return storeddestinations;
        }

        /// <summary>
        /// Load destinations from an XML node
        /// </summary>
        /// <param name="node"></param>
        internal void loadXML(XmlElement node)
        {
            if (node == null)
                return;
            try
            {
                foreach (XmlNode n in node)
                {
                    if (n.Name.Equals("destination"))
                    {
                        Guid guid;
                        try
                        {
                            guid = new Guid(NodeUtil.InnerText(n, "guid"));
                        }
                        catch (Exception)
                        {
                            guid = Guid.NewGuid();
                        }
                        string name = NodeUtil.InnerText(n, "name");
                        string address = NodeUtil.InnerText(n, "address");
                        string port = NodeUtil.InnerText(n, "port");
                        string password = NodeUtil.InnerText(n, "password");
                        string fps = NodeUtil.InnerText(n, "fps");
                        string resolution = NodeUtil.InnerText(n, "resolution");
                        string hotkey = NodeUtil.InnerText(n, "hotkey");

                        VideoDestinationDetail vdd = new VideoDestinationDetail(guid, name, address, port, password, fps, resolution, hotkey);
                        destinations.Add(vdd.id, vdd);
                    }
                    // Updated for every child node, including those that are not destination
                    // elements.
                    newDestinations = DateTime.Now.ToUniversalTime().Ticks;
                }
            }
            catch (Exception e)
            {
                Log.Error("Config", "Not all destinations loaded:" + e.Message);
            }
        }

        #endregion			

        #endregion
        #region variables
        /// <summary>
        /// From time to time destinations are saved to persistent store
        /// The newDestinations is updated when the destinations are changed.
        /// shouldSave is set when changes are done
        /// </summary>
        internal long newDestinations;
        internal bool shouldSave;

        #endregion

    }
}
