using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace VideoOS.Central.Server
{
    /// <summary>
    /// Storage/Persistable version of Position
    /// </summary>
    public class PositionStorage : IPositionStorage
    {
        /// <summary>
        /// Holds latitude value.
        /// </summary>
        protected double _latitude;
        /// <summary>
        /// Holds longitude value.
        /// </summary>
        protected double _longitude;
        /// <summary>
        /// Holds altitude value.
        /// </summary>
        protected double _altitude;
        /// <summary>
        /// Holds angle value.
        /// </summary>
        protected double _angle;

        /// <summary>
        /// Constructor that loads default values.
        /// </summary>
        public PositionStorage()
        {
        }

        /// <summary>
        /// Constructor that loads values from existing Position object.
        /// </summary>
        /// <param name="position">existing Position object</param>
        public PositionStorage(Position position)
        {
            Latitude = position.Latitude;
            Longitude = position.Longitude;
            Altitude = position.Altitude;
            Angle = position.Angle;
        }

        /// <summary>
        /// WGS 84 decimal latitude value (positive value = Northern hemisphare, negative value = Southern hemisphere).
        /// </summary>
        public virtual double Latitude
        {
            get
            {
                return _latitude;
            }
            set
            {
                _latitude = value;
            }
        }

        /// <summary>
        /// WGS 84 decimal longitude value (positive number = Eastern hemisphere, negative number = Western hemisphere).
        /// </summary>
        public virtual double Longitude
        {
            get
            {
                return _longitude;
            }
            set
            {
                _longitude = value;
            }
        }

        /// <summary>
        /// WGS 84 decimal altitude value (positive value = above sea level, negative value = below sea level).
        /// </summary>
        /// <remarks>
        /// Units are determined by the application.
        /// </remarks>
        public virtual double Altitude
        {
            get
            {
                return _altitude;
            }
            set
            {
                _altitude = value;
            }
        }

        /// <summary>
        /// Azimuth angle from north in decimal degrees.
        /// </summary>
        public virtual double Angle
        {
            get
            {
                return _angle;
            }
            set
            {
                _angle = value;
            }
        }

        /// <summary>
        /// Convert XML to object.
        /// </summary>
        /// <param name="node">xml element</param>
        public virtual void LoadXML(XmlElement node)
        {
            XmlElement n = node["latitude"];
            if (n != null && n.HasChildNodes)
                if (!Double.TryParse(n.InnerText, NumberStyles.Float, CultureInfo.InvariantCulture, out _latitude))
                    Double.TryParse(n.InnerText, out _latitude);

            n = node["longitude"];
            if (n != null && n.HasChildNodes)
                if (!Double.TryParse(n.InnerText, NumberStyles.Float, CultureInfo.InvariantCulture, out _longitude))
                    Double.TryParse(n.InnerText, out _longitude);

            n = node["altitude"];
            if (n != null && n.HasChildNodes)
                if (!Double.TryParse(n.InnerText, NumberStyles.Float, CultureInfo.InvariantCulture, out _altitude))
                    Double.TryParse(n.InnerText, out _altitude);
			
			n = node["angle"];
            if (n != null && n.HasChildNodes)
                if (!Double.TryParse(n.InnerText, NumberStyles.Float, CultureInfo.InvariantCulture, out _angle))
                    Double.TryParse(n.InnerText, out _angle);
        }

        /// <summary>
        /// Convert object to xml.
        /// </summary>
        /// <param name="rootName">root element name</param>
        /// <returns></returns>
        public virtual string GetXML(string rootName)
        {
            MemoryStream stream = new MemoryStream();
            XmlTextWriter writer = new XmlTextWriter(stream, Encoding.UTF8);
            writer.WriteStartElement(rootName);
            writer.WriteElementString("latitude", _latitude.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("longitude", _longitude.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("altitude", _altitude.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("angle", _angle.ToString(CultureInfo.InvariantCulture));
            writer.WriteEndElement();
            writer.Flush();
            stream.Seek(0, SeekOrigin.Begin);
            StreamReader reader = new StreamReader(stream, Encoding.UTF8);
            return reader.ReadToEnd();
        }

        /// <summary>
        /// Copies storage to Position object.
        /// </summary>
        /// <returns>Position object</returns>
        public virtual Position ToPosition()
        {
            Position p = new Position();
            p.Latitude = Latitude;
            p.Longitude = Longitude;
            p.Altitude = Altitude;
            p.Angle = Angle;
            return p;
        }
    }

    /// <summary>
    /// Factory for PositionStorage objects.
    /// </summary>
    public class PositionStorageFactory : IPositionStorageFactory
    {
        /// <summary>
        /// Create a new empty/default object.
        /// </summary>
        /// <returns>new object</returns>
        public IPositionStorage newObject()
        {
            return new PositionStorage();
        }

        /// <summary>
        /// Copy object values from given existing object.
        /// </summary>
        /// <param name="position">existing object</param>
        /// <returns>new object</returns>
        public IPositionStorage copyObject(Position position)
        {
            return new PositionStorage(position);
        }
    }
}
