/*
 * Configuration objects that clients read and save through Command and that the server keeps in
 * its configuration file: alarm definitions, event filter entries, tree folders, general
 * settings, video destinations and time profiles. getXML writes the element that the matching
 * manager's loadXML reads back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace VideoOS.Central.Shared.Command
{
	/// <summary>
	/// An alarm definition: which status text (msg) from which sources raises an alarm, and what
	/// then happens.
	/// </summary>
	[Serializable]
	public class ConfigAlarmDetail
	{
		/// <summary>
		/// When the definition raises alarms; saved as its number.
		/// </summary>
		public enum EnableRule
		{
			Always = 0,
			WhenDefinitionIsEnabled = 1,
			WhenDefinitionIsEnabledAndTimeProfileIsActive = 2
		}

		public int id;
		public string name;
		public string descr;
		/// <summary>
		/// Status text that opens an alarm (a status starting with it matches).
		/// </summary>
		public string msg;
		/// <summary>
		/// Keys: item ids, "server guid" for the server itself, "server guid:*" for all its items
		/// and "classification:*" for all items of a kind.
		/// </summary>
		public Hashtable sources;
		/// <summary>
		/// Keys: ids of the cameras whose video belongs to the alarm.
		/// </summary>
		public Hashtable linkSources;
		public int priority;
		public string operators;
		/// <summary>
		/// The alarm is closed by the closing message of its opening status.
		/// </summary>
		public bool autoClose;
		/// <summary>
		/// The video destination that shows the link sources; "" for none.
		/// </summary>
		public string windowId;
		/// <summary>
		/// Seconds of video before the alarm.
		/// </summary>
		public int preBuffer;
		public string color;
		public string group;
		public Guid timeProfileId;
		/// <summary>
		/// Events to trigger with the alarm: event guid to the guid of its server.
		/// </summary>
		public Hashtable eventIds;
		/// <summary>
		/// Ids of the events that switch the definition on, and off.
		/// </summary>
		public List<string> alarmEnableEventId;
		public List<string> alarmDisableEventId;
		public EnableRule enableRule;
		public int imageQuality;
		public int frameRate;

		public ConfigAlarmDetail(int id, string name, string descr, string msg, Hashtable sources, Hashtable linkSources, int priority,
			string operators, bool autoClose, string destination, int preBuffer, string color, string group, Guid timeProfileId,
			Hashtable triggers, List<string> alarmEnableEventId, List<string> alarmDisableEventId, EnableRule enableRule,
			int imageQuality, int frameRate)
		{
			this.id = id;
			this.name = name;
			this.descr = descr;
			this.msg = msg;
			this.sources = sources;
			this.linkSources = linkSources;
			this.priority = priority;
			this.operators = operators;
			this.autoClose = autoClose;
			this.windowId = destination;
			this.preBuffer = preBuffer;
			this.color = color;
			this.group = group;
			this.timeProfileId = timeProfileId;
			this.eventIds = triggers;
			this.alarmEnableEventId = alarmEnableEventId;
			this.alarmDisableEventId = alarmDisableEventId;
			this.enableRule = enableRule;
			this.imageQuality = imageQuality;
			this.frameRate = frameRate;
		}

		public string getXML()
		{
			StringWriter sw = new StringWriter();
			XmlTextWriter w = new XmlTextWriter(sw);
			w.WriteStartElement("alarm");
			w.WriteElementString("id", id.ToString());
			w.WriteElementString("name", name);
			w.WriteElementString("descr", descr);
			w.WriteElementString("msg", msg);
			w.WriteElementString("priority", priority.ToString());
			w.WriteElementString("oper", operators);
			WriteList(w, "sources", "source", sources == null ? null : sources.Keys);
			WriteList(w, "links", "link", linkSources == null ? null : linkSources.Keys);
			w.WriteElementString("autoClose", autoClose.ToString());
			w.WriteElementString("destination", windowId);
			w.WriteElementString("prebuffer", preBuffer.ToString());
			w.WriteElementString("color", color);
			w.WriteElementString("group", group);
			w.WriteElementString("imageQuality", imageQuality.ToString());
			w.WriteElementString("frameRate", frameRate.ToString());
			w.WriteElementString("enableRule", ((int)enableRule).ToString());
			w.WriteElementString("timeprofileid", timeProfileId.ToString());
			WriteList(w, "alarmEnableEvents", "event", alarmEnableEventId);
			WriteList(w, "alarmDisableEvents", "event", alarmDisableEventId);
			w.WriteStartElement("triggers");
			if (eventIds != null)
			{
				foreach (DictionaryEntry e in eventIds)
				{
					w.WriteStartElement("event");
					w.WriteAttributeString("eventid", (string)e.Key);
					w.WriteAttributeString("serverid", (string)e.Value);
					w.WriteEndElement();
				}
			}
			w.WriteEndElement();
			w.WriteEndElement();
			w.Flush();
			return sw.ToString();
		}

		private static void WriteList(XmlTextWriter w, string list, string element, IEnumerable values)
		{
			w.WriteStartElement(list);
			if (values != null)
			{
				foreach (object v in values)
					w.WriteElementString(element, (string)v);
			}
			w.WriteEndElement();
		}
	}

	/// <summary>
	/// An event filter entry: whether status msg is stored as an event, which status closes it,
	/// and the letters of the source kinds it applies to.
	/// </summary>
	[Serializable]
	public class ConfigFilterDetail
	{
		public bool eventEnable;
		public string msg;
		public string msgClose;
		public string sources;

		public ConfigFilterDetail(bool eventEnable, string msg, string msgClose, string sources)
		{
			this.eventEnable = eventEnable;
			this.msg = msg;
			this.msgClose = msgClose;
			this.sources = sources;
		}
	}

	/// <summary>
	/// The folder paths of the client's trees, per tree name, in the order added.
	/// </summary>
	[Serializable]
	public class ConfigFolders
	{
		private Hashtable folders = new Hashtable();

		public void AddFolder(string name, string folder)
		{
			ArrayList list = (ArrayList)folders[name];
			if (list == null)
			{
				list = new ArrayList();
				folders.Add(name, list);
			}
			list.Add(folder);
		}

		public string[] NodeNames()
		{
			string[] names = new string[folders.Count];
			folders.Keys.CopyTo(names, 0);
			return names;
		}

		public ArrayList FolderNodes(string name)
		{
			ArrayList list = (ArrayList)folders[name];
			return list == null ? new ArrayList() : list;
		}
	}

	/// <summary>
	/// Settings of the whole server. The values here are those of a new installation.
	/// </summary>
	[Serializable]
	public class GeneralSettings
	{
		public int daysToKeepLog = 30;
		/// <summary>
		/// Days to keep alarms that are not closed, and closed ones; 0 keeps them.
		/// </summary>
		public int daysToKeepOther = 0;
		public int daysToKeepClosed = 0;
		public string fontName = "Arial";
		public float fontSize = 8.0f;
		public string fontStyle = "";
		public int transperantTextBackground = 0;
		public bool trace = false;
		public bool animatedAlarms = false;
		public bool animatedOperationalErrors = false;
		/// <summary>
		/// Server licence key, and the number of hosts it allows (set by the server's check).
		/// </summary>
		public string ELK = "";
		public int ELKservers = 0;
		/// <summary>
		/// Client licence key as the installer stored it.
		/// </summary>
		public string SLC = "";
		public bool DemoMode = false;
		public long DemoTimeOutDays = 0;
		/// <summary>
		/// Facts about the server machine for the client, e.g. "serverMac".
		/// </summary>
		public Hashtable serverInfo = new Hashtable();
	}

	/// <summary>
	/// A video destination (matrix or video wall) that alarms and clients can send video to.
	/// </summary>
	[Serializable]
	public class VideoDestinationDetail
	{
		public Guid id;
		public string name;
		public string address;
		public string port;
		public string password;
		public string frameRate;
		public string resolution;
		public string hotKey;

		public VideoDestinationDetail(Guid id, string name, string address, string port, string password, string frameRate,
			string resolution, string hotKey)
		{
			this.id = id;
			this.name = name;
			this.address = address;
			this.port = port;
			this.password = password;
			this.frameRate = frameRate;
			this.resolution = resolution;
			this.hotKey = hotKey;
		}
	}

	/// <summary>
	/// A named time profile; Definition is the calendar XML that says when it is active.
	/// </summary>
	[Serializable]
	public class TimeProfile
	{
		public Guid Id;
		public string Name;
		public string Description;
		public string Definition;
		public string Path;

		public TimeProfile(Guid id, string name, string description, string definition, string path)
		{
			Id = id;
			Name = name;
			Description = description;
			Definition = definition;
			Path = path;
		}

		public string getXML()
		{
			StringWriter sw = new StringWriter();
			XmlTextWriter w = new XmlTextWriter(sw);
			w.WriteStartElement("timeprofile");
			w.WriteElementString("id", Id.ToString());
			w.WriteElementString("name", Name);
			w.WriteElementString("description", Description);
			w.WriteElementString("definition", Definition);
			w.WriteElementString("path", Path);
			w.WriteEndElement();
			w.Flush();
			return sw.ToString();
		}
	}
}
