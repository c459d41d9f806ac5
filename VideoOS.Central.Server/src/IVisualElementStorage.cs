using System;
using System.Xml;

namespace VideoOS.Central.Server
{
    /// <summary>
    /// Callback when displayXML is accessed
    /// </summary>
    /// <param name="source">Storage holding displayXML</param>
    public delegate void VisualElementEventHandler(IVisualElementStorage source);

    /// <summary>
    /// Interface for handling storage of VisualElements
    /// </summary>
    public interface IVisualElementStorage
    {
        /// <summary>
        /// Callback when displayXML is accessed - the handler should touch the file with DisplayXMLFileName
        /// </summary>
        event VisualElementEventHandler DisplayXMLAccessedEvent;

        /// <summary>
        /// Update all attributes but ID from a VisualElement
        /// </summary>
        /// <param name="visualElement">VisualElement to update from</param>
        void Update(VisualElement visualElement);

        /// <summary>
        /// Path to root directory containing a structure of subdirectories, with VisualElementStorage objects
        /// </summary>
        string RootPath { get; }
        
        /// <summary>
        /// VisualStorage ID
        /// </summary>
        ITypeIDStorage ID { get; set; }

        /// <summary>
        /// VisualStorage RelationID
        /// </summary>
        ITypeIDStorage RelationID { get; set; }
        
        /// <summary>
        /// VisualStorage visualOwnerID
        /// </summary>
        ITypeIDStorage VisualOwnerID { get; set; }

        /// <summary>
        /// VisualStorage displayXML
        /// </summary>
        string DisplayXML { get; set; }

        /// <summary>
        /// VisualStorage Name
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// VisualStorage bounds
        /// </summary>
        IBoundsStorage Bounds { get; set; }

        /// <summary>
        /// Name of file containing displayXML
        /// </summary>
        string DisplayXMLFileName { get; }

        /// <summary>
        /// Ticks of last access to displayXML on disk
        /// </summary>
        long DisplayXMLLastAccess { get; }

        /// <summary>
        /// Timestamp
        /// </summary>
        DateTime Timestamp { get; set; }

        /// <summary>
        /// Delete displayXML on disk
        /// </summary>
        void DeleteDisplayXML();

        /// <summary>
        /// Unload the displayXML from memory
        /// </summary>
        void UnloadDisplayXML();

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
        /// Convert the object to a VisualElement
        /// </summary>
        /// <returns>New VisualElement</returns>
        VisualElement ToVisualElement();
    }

}
