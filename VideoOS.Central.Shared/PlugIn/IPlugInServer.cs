/*
 * The contract between the server and its plug-ins. A plug-in DLL in the server's "plugin" folder
 * holds a public class with a default constructor that implements IPlugInServer; the server hands
 * it an IPlugInEvents to call back. Items and types are named by Guids; connection settings
 * travel as Hashtables of PlugInParameter keyed by the parameter's Key.
 */
using System;
using System.Collections;

namespace VideoOS.Central.PlugIn
{
	public interface IPlugInServer
	{
		void Init(IPlugInEvents events);
		/// <summary>
		/// The plug-in's own id.
		/// </summary>
		Guid guid();
		void AfterLoad();
		void Close();
		/// <summary>
		/// The plug-in's configuration, as it gave it in ConfigurationSave.
		/// </summary>
		void ConfigurationLoad(string xml);
		string ConfigurationSave();
		Hashtable ServerConnectionConfig(Guid connectionId);
		void SaveServerConnection(Guid connectionId, Hashtable parameters);
		void DeleteServerConfiguration(Guid connectionId);
		void OpenServerConnection(Guid connectionId);
		void CloseServerConnection(Guid connectionId);
		/// <summary>
		/// How a client lays out the settings of a connection.
		/// </summary>
		Hashtable ServerConfigurationLayout();
		/// <summary>
		/// The Guids of the item types the plug-in defines.
		/// </summary>
		ArrayList Types();
		PlugInItemTypeDefinition TypeDefinition(Guid type);
		void UserContextMenuAction(Guid parent, Guid item, string command);
		void GeneralEventNotification(Guid server, string serverName, string item, string itemName, string eventText, DateTime dateTime);
	}

	/// <summary>
	/// What a plug-in tells the server.
	/// </summary>
	public interface IPlugInEvents
	{
		void PlugInEvent(PlugInStateEvent p);
		void ConfigurationChangedEvent();
		void DefineNewItem(Guid type, string name, Guid id, Guid parent);
		void UpdateItem(Guid parent, Guid id, string name);
		void DeleteItem(Guid parent, Guid id);
		void SetIconIndex(Guid parent, Guid id, int iconIndex);
		/// <summary>
		/// type "ERROR" (any letter case) is an error; anything else is information.
		/// </summary>
		void Log(string type, string source, string message);
	}
}
