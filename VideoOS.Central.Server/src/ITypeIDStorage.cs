using System;
using System.Xml;

namespace VideoOS.Central.Server
{
    /// <summary>
    /// Interface for wrapping up TypeIDs, to make it possible to persist them as base classes, and to enable derived classes to be persisted as one
    /// </summary>
    public interface ITypeIDStorage
    {
        /// <summary>
        /// TypeID ID
        /// </summary>
        string ID { get; set; }

        /// <summary>
        /// Type of Item - r.ex. Camera/Microphone etc.
        /// </summary>
        Guid Type { get; set; }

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
        /// Convert the object to a typeID
        /// </summary>
        /// <returns>New TypeID</returns>
        TypeID ToTypeID();
    }
}
