/*
 * A small server plug-in for ConfigurationTests (no plug-in ships with the product). The test project
 * builds it on its own into plugin/ beside the test assembly, the folder PluginManager loads from.
 * Each server connection a client saves becomes a top-level item of the plug-in's one item type, named
 * by the connection's "name" parameter; the connections are the plug-in's configuration. A command on
 * an item comes back to the server as the item's new state, and the text of the last general event the
 * server told about an item is kept as the "last event" parameter of its connection.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Xml;
using VideoOS.Central.PlugIn;

namespace Central.Tests.PlugIn
{
	public class TestPlugIn : IPlugInServer
	{
		public static readonly Guid Id = new Guid("6a1f0c52-8d1e-4f0b-9a47-3c2e5b7d9e01");
		public static readonly Guid DoorType = new Guid("6a1f0c52-8d1e-4f0b-9a47-3c2e5b7d9e02");

		IPlugInEvents events;
		/// <summary>Connection id → its PlugInParameters by key.</summary>
		readonly Hashtable connections = new Hashtable();

		public void Init(IPlugInEvents events)
		{
			this.events = events;
		}

		public Guid guid()
		{
			return Id;
		}

		public void AfterLoad()
		{
			foreach (Guid id in connections.Keys)
				events.DefineNewItem(DoorType, Value(id, "name"), id, Guid.Empty);
		}

		public void Close()
		{
		}

		public void ConfigurationLoad(string xml)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<connections>" + xml + "</connections>");
			connections.Clear();
			foreach (XmlElement c in doc.DocumentElement.SelectNodes("connection"))
			{
				Hashtable parameters = new Hashtable();
				foreach (XmlElement p in c.SelectNodes("parameter"))
					Set(parameters, p.GetAttribute("key"), p.InnerText);
				connections[new Guid(c.GetAttribute("id"))] = parameters;
			}
		}

		public string ConfigurationSave()
		{
			StringWriter sw = new StringWriter();
			XmlWriter w = XmlWriter.Create(sw, new XmlWriterSettings { ConformanceLevel = ConformanceLevel.Fragment });
			foreach (DictionaryEntry c in connections)
			{
				w.WriteStartElement("connection");
				w.WriteAttributeString("id", c.Key.ToString());
				foreach (PlugInParameter p in ((Hashtable)c.Value).Values)
				{
					w.WriteStartElement("parameter");
					w.WriteAttributeString("key", p.Key);
					w.WriteString(p.Value.ToString());
					w.WriteEndElement();
				}
				w.WriteEndElement();
			}
			w.Flush();
			return sw.ToString();
		}

		public Hashtable ServerConnectionConfig(Guid connectionId)
		{
			return (Hashtable)connections[connectionId];
		}

		public void SaveServerConnection(Guid connectionId, Hashtable parameters)
		{
			connections[connectionId] = parameters;
			events.DefineNewItem(DoorType, Value(connectionId, "name"), connectionId, Guid.Empty);
			events.ConfigurationChangedEvent();
		}

		public void DeleteServerConfiguration(Guid connectionId)
		{
			connections.Remove(connectionId);
			events.ConfigurationChangedEvent();
		}

		public void OpenServerConnection(Guid connectionId)
		{
		}

		public void CloseServerConnection(Guid connectionId)
		{
		}

		public Hashtable ServerConfigurationLayout()
		{
			Hashtable layout = new Hashtable();
			layout["name"] = "text";
			return layout;
		}

		public ArrayList Types()
		{
			return new ArrayList { DoorType };
		}

		public PlugInItemTypeDefinition TypeDefinition(Guid type)
		{
			PlugInItemTypeDefinition definition = new PlugInItemTypeDefinition();
			definition.PlugInGuid = Id;
			definition.Name = "Test door";
			definition.MaxIconIndex = 1;
			definition.Icon16x16 = new Image[] { new Bitmap(16, 16) };
			definition.Icon24x24 = new Image[] { new Bitmap(24, 24) };
			definition.Icon32x32 = new Image[] { new Bitmap(32, 32) };
			return definition;
		}

		public void UserContextMenuAction(Guid parent, Guid item, string command)
		{
			PlugInStateEvent e = new PlugInStateEvent();
			e.Server = parent == Guid.Empty ? item : parent;
			e.Item = item;
			e.NewState = command;
			e.Time = DateTime.Now.ToUniversalTime();
			events.PlugInEvent(e);
		}

		public void GeneralEventNotification(Guid server, string serverName, string item, string itemName, string eventText, DateTime dateTime)
		{
			Guid id;
			if (Guid.TryParse(item, out id) && connections[id] != null)
				Set((Hashtable)connections[id], "last event", eventText);
		}

		string Value(Guid connectionId, string key)
		{
			PlugInParameter p = (PlugInParameter)ServerConnectionConfig(connectionId)[key];
			return p == null ? "" : p.Value.ToString();
		}

		static void Set(Hashtable parameters, string key, string value)
		{
			PlugInParameter p = new PlugInParameter();
			p.Key = key;
			p.Value = value;
			parameters[key] = p;
		}
	}
}
