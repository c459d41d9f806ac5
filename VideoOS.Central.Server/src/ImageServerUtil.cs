/*
 * Data holders and XML storage used by the server. ImageServerCameraConfig is one parsed
 * configuration entry and GuidPair one device mapping. TypeIDStorage keeps an id string and a type
 * guid and reads and writes them as a small XML element; TypeIDStorageFactory hands out empty or
 * copied instances through its interface.
 */
using System;
using System.Collections;
using System.Text;
using VideoOS.Central.Shared.Command;

namespace VideoOS.Central.Server
{
    /// <summary>
    /// Data structure for Image Server camera configuration
    /// </summary>
    internal class ImageServerCameraConfig
    {
        internal string guid;
        internal string name;
        internal string address;
        internal string user;
        internal string pass;
        /// <summary>
        /// For global events this holds the event type, which decides the naming in
        /// AddManualGuidToConfig; other entries leave it empty.
        /// </summary>
        internal string driverType;
        internal string DVRport;
        internal char itemType;
        /// <summary>
        /// Null unless the second constructor was used, which the parser does only for cameras with
        /// PTZ, ipix or preset data.
        /// </summary>
        internal Hashtable properties;

        internal ImageServerCameraConfig(string guid, string name, string IP, string user, string pass, string type, string DVRport, char itemType)
        {
            this.guid = guid;
            this.name = name;
            this.address = IP;
            this.user = user;
            this.pass = pass;
            this.driverType = type;
            this.DVRport = DVRport;
            this.itemType = itemType;
        }
        internal ImageServerCameraConfig(string guid, string name, string IP, string user, string pass, string type, string DVRport, char itemType, Hashtable properties)
        {
            this.guid = guid;
            this.name = name;
            this.address = IP;
            this.user = user;
            this.pass = pass;
            this.driverType = type;
            this.DVRport = DVRport;
            this.itemType = itemType;
            this.properties = properties;
        }

    }

    internal class GuidPair
    {
        /// <summary>
        /// Holds a device mapping's guids in the order device1guid, device2guid.
        /// </summary>
        internal Guid guid1;
        internal Guid guid2;
        internal GuidPair(Guid g1, Guid g2)
        {
            this.guid1 = g1;
            this.guid2 = g2;
        }
    }

    public class TypeIDStorage : ITypeIDStorage
    {
        protected string _ID = null;
        /// <summary>
        /// Guid.Empty means no type, and GetXML then omits the type element.
        /// </summary>
        protected Guid _type = Guid.Empty;

        public TypeIDStorage()
        {
        }
        
        public TypeIDStorage(string ID, Guid Type)
        {
            this.ID = ID;
            this.Type = Type;
        }

        public TypeIDStorage(TypeID typeID)
        {
            ID = typeID.ID;
            Type = typeID.Type;
        }

        public virtual string ID
        {
            get{return _ID; }
            set{ _ID = value; }
        }

        public virtual Guid Type
        {
            get{return _type; }
            set{ _type = value; }
        }

        /// <summary>
        /// Each field is overwritten only when its element exists and has content, so a missing
        /// element keeps the current value; a type that is not a valid guid is ignored.
        /// </summary>
        public virtual void LoadXML(System.Xml.XmlElement node)
        {
            System.Xml.XmlElement element = node["id"];
             if (element != null && element.HasChildNodes)
                _ID = element.InnerText;

            element = node["type"];

            if (element != null && element.HasChildNodes)
            {
                try
                {
                    _type = new Guid(node["type"].InnerText);
                }
                catch (FormatException)
                {
                }
            }
        }

        /// <summary>
        /// Writes an element named rootName with id and type children into a memory stream,
        /// omitting a null id or empty type and writing no XML declaration, then rewinds and reads
        /// it back as a UTF-8 string.
        /// </summary>
        public virtual string GetXML(string rootName)
        {
            System.IO.Stream strm = new System.IO.MemoryStream();
            System.Xml.XmlTextWriter writer = new System.Xml.XmlTextWriter(strm, System.Text.Encoding.UTF8);

            writer.WriteStartElement(rootName);
            
            if (_ID != null)
                writer.WriteElementString("id", _ID);
         
            if (_type != Guid.Empty)
                writer.WriteElementString("type", _type.ToString());
            
            writer.WriteEndElement();
            writer.Flush();
         
            strm.Seek(0, System.IO.SeekOrigin.Begin);   // rewind to beginning of stream

            System.IO.StreamReader sr = new System.IO.StreamReader(strm, System.Text.Encoding.UTF8);

            return sr.ReadToEnd();          
        }

        public virtual TypeID ToTypeID()
        {
            return new TypeID(ID, Type);
        }
    }

    public class TypeIDStorageFactory : ITypeIDStorageFactory
    {
        public ITypeIDStorage newObject()
        {
            return new TypeIDStorage();
        }

        /// <summary>
        /// Copies the id and type of the given TypeID into a new storage object.
        /// </summary>
        public ITypeIDStorage copyObject(TypeID typeID)
        {
            return new TypeIDStorage(typeID);
        }
    }
}
