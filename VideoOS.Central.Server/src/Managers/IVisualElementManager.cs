using System;
using System.Collections.Generic;
using System.Xml;

namespace VideoOS.Central.Server.Managers
{
    /// <summary>
    /// Interface-class with functions protocol for an object that can manage VisualElements
    /// </summary>
    public interface IVisualElementManager
    {
        /// <summary>
        /// Maximum amount of displayXML to allow in memory
        /// </summary>
        int MaxCachedDisplayXMLLimit { get; set;  }

        /// <summary>
        /// Returns true if any VisualElement has been updated since last Save was called.
        /// </summary>
        bool ShouldSave { get; }

        /// <summary>
        /// Insert a new VisualElement
        /// </summary>
        /// <param name="visualElement"></param>
        /// <returns>The new VisualElement</returns>
        VisualElement InsertElement(VisualElement visualElement);

        /// <summary>
        /// Update a VisualElement
        /// </summary>
        /// <param name="visualElement">VisualElement to update</param>
        /// <param name="force">By default, this is false - update only if at least on attribute in the visualElement is changed</param>
        /// <returns>Timestamp</returns>
        DateTime UpdateElement(VisualElement visualElement, bool force);

        /// <summary>
        /// Get a VisualElement
        /// </summary>
        /// <param name="ID">ID to get element</param>
        /// <param name="visualOwnerID">Owner ID</param>
        /// <returns>Found VisualElement - null if not found</returns>
        VisualElement GetElement(string ID, string visualOwnerID);

        /// <summary>
        /// Get all elements with certain visualOwnerID
        /// </summary>
        /// <param name="visualOwnerID">Owner ID to look for</param>
        /// <returns>Result</returns>
        VisualElement[] GetAllElements(string visualOwnerID);

        /// <summary>
        /// Get all visualElements with a certain type and relation type, recursed levels of relations down from the visualOwner level
        /// </summary>
        TypeForTree[] GetAllElementsOfType(string visualOwnerID, Guid type, Guid relationType, int maxLevels);

        /// <summary>
        /// Get all VisualElements in a certain area specified by GPS bounds
        /// </summary>
        /// <param name="bounds">Bounds around certain points</param>
        VisualElement[] GetAllElementsWithinGPSArea(Bounds bounds);

        /// <summary>
        /// Remove a VisualElement
        /// </summary>
        /// <param name="visualElement">VisualElement to remove</param>
        /// <param name="force">Ignore protection levels</param>
        /// <returns>List of unlinked buddies</returns>
        VisualElement[] RemoveElement(VisualElement visualElement, bool force);

        /// <summary>
        /// Remove VisualElement and any buddies that would be unlinked. Unlinked buddies will be removed recursively and all other buddies of those will be returned in list of unlinked buddies
        /// </summary>
        /// <param name="visualElements">VisualElement to remove</param>
        /// <returns>List of unlinked buddies, that shold be removed.</returns>
        VisualElement[] RemoveElements(VisualElement[] visualElements);

        /// <summary>
        /// Remove VisualElement along with any child elements (recursively)
        /// </summary>
        /// <param name="ID">Element ID</param>
        /// <param name="visualOwnerID">Owner</param>
        /// <param name="recursive">Goes down / not down the hierarchical tree removing elements</param>
        void RemoveElementAndChildElements(string ID, string visualOwnerID, bool recursive);

        /// <summary>
        /// Load the object from XML
        /// </summary>
        /// <param name="node">XmlNode with data to load the object from</param>
        void LoadXML(XmlElement node);

        /// <summary>
        /// Returns XML with information in this object
        /// </summary>
        /// <returns>Xml string with information in this object</returns>
        string GetXML();
    }
}
