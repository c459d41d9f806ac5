using System.Xml;

namespace VideoOS.Central.Server
{
    /// <summary>
    /// Interface for wrapping up Positions, to make it possible to persist them as base classes
    /// </summary>
    public interface IPositionStorage
    {
        /// <summary>
        /// Latitude
        /// </summary>
        double Latitude { get; set; }

        /// <summary>
        /// Longitude
        /// </summary>
        double Longitude { get; set; }

        /// <summary>
        /// Altitude
        /// </summary>
        double Altitude { get; set; }

        /// <summary>
        /// Angle
        /// </summary>
        double Angle { get; set; }

        /// <summary>
        /// Load the values from XML
        /// </summary>
        /// <param name="node">XML node to read from</param>
        void LoadXML(XmlElement node);

        /// <summary>
        /// Get XML with information in this storage class
        /// </summary>
        /// <param name="rootName">Name of root node</param>
        /// <returns>Xml string with node named rootName, with information in this storage class</returns>
        string GetXML(string rootName);

        /// <summary>
        /// Convert the object to a position
        /// </summary>
        /// <returns>New position</returns>
        Position ToPosition();
    }
}
