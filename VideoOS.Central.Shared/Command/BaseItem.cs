/*
 * One monitored item (camera, input, output, event, plug-in item, ...) as the server keeps it and
 * sends it to clients. setStatus turns a reported status text into the item's flags, and
 * StatusView sums the flags up in the short text that maps and trees draw from:
 *   [0] state: '1' operational, '2' unknown, '3' snoozed, '4' not responding, '5' disabled,
 *       '6' no longer on its server. A map rolls up the highest character of its objects and
 *       leaves '3', '5' and '6' out.
 *   [1] alarm handling (ManagementAction): 'A' no open alarm, 'C' alarms in progress, 'E' new
 *       alarms.
 */
using System;
using System.Collections;
using VideoOS.Central.Shared.Info;

namespace VideoOS.Central.Shared.Command
{
	/// <summary>
	/// How far the open alarms of an item or a server have been handled; the numbers are those
	/// the alarm manager counts with (0 new, 1 in progress, 2 closed).
	/// </summary>
	public enum ManagementStates
	{
		New = 0,
		Inprogress = 1,
		Closed = 2
	}

	/// <summary>
	/// Sub types given to items the server creates by itself rather than from a server's report.
	/// </summary>
	public static class OBJECT_ConfigCreationFlag
	{
		public const int AutoCreate = 1;
	}

	[Serializable]
	public class BaseItem
	{
		public string Id;
		public string Name;
		public Guid Guid;
		/// <summary>
		/// The host (or parent plug-in item) the item belongs to.
		/// </summary>
		public Guid ParentGuid;
		/// <summary>
		/// The server as the item's report named it.
		/// </summary>
		public string Server;
		public ItemType Type;
		public int SubType;
		public bool Enabled;
		public bool Operativ = true;
		/// <summary>
		/// Set while the item's server does not answer; any report of the item clears it.
		/// </summary>
		public bool Unknown;
		public bool AvailableOnServer;
		/// <summary>
		/// UTC ticks; 0 is no snooze and -1 is a snooze until the item is operational again.
		/// </summary>
		public long SnoozeUntil;
		/// <summary>
		/// UTC ticks before which no new alarms are raised for the item; 0 is none.
		/// </summary>
		public long DisableNewAlarmsUntil;
		public int IconIndex;
		/// <summary>
		/// Id of another item this one acts on, e.g. the camera of an auto-created output.
		/// </summary>
		public string RelatedItemId;
		public Hashtable Properties;
		public ManagementStates ManagementAction = ManagementStates.Closed;

		protected BaseItem(Guid parentGuid, string server, ItemType type, string id, string name, Guid guid)
		{
			ParentGuid = parentGuid;
			Server = server;
			Type = type;
			Id = id;
			Name = name;
			Guid = guid;
		}

		/// <summary>
		/// Applies a status the item's server reported. "Enabled" and "Disabled" set Enabled
		/// ("Enabled" also means working again), "Responding" and "Not Responding" set Operativ,
		/// "Unknown" marks the item unknown and every other report clears that mark. An item that
		/// becomes operational ends a snooze until operational. Events such as "Motion Detected"
		/// change no flag. parm and link belong to the event and are stored by the caller.
		/// </summary>
		public void setStatus(string status, string parm, string link)
		{
			bool wasOperational = Enabled && Operativ && !Unknown;
			Unknown = status == "Unknown";
			switch (status)
			{
				case "Enabled":
					Enabled = true;
					Operativ = true;
					break;
				case "Disabled":
					Enabled = false;
					break;
				case "Responding":
					Operativ = true;
					break;
				case "Not Responding":
					Operativ = false;
					break;
			}
			if (SnoozeUntil < 0 && !wasOperational && Enabled && Operativ && !Unknown)
				SnoozeUntil = 0;
		}

		public string StatusView
		{
			get
			{
				char state;
				if (!AvailableOnServer)
					state = '6';
				else if (SnoozeUntil < 0 || SnoozeUntil > DateTime.UtcNow.Ticks)
					state = '3';
				else if (Unknown)
					state = '2';
				else if (!Enabled)
					state = '5';
				else if (!Operativ)
					state = '4';
				else
					state = '1';
				return "" + state + ManagementView(ManagementAction);
			}
		}

		/// <summary>
		/// The second character of a status view for a management state.
		/// </summary>
		public static char ManagementView(ManagementStates ms)
		{
			if (ms == ManagementStates.New)
				return 'E';
			if (ms == ManagementStates.Inprogress)
				return 'C';
			return 'A';
		}
	}

	[Serializable]
	public class Camera : BaseItem
	{
		public Camera(Guid parentGuid, string server, ItemType type, string id, string name, Guid guid)
			: base(parentGuid, server, type, id, name, guid)
		{
		}
	}

	/// <summary>
	/// An item a plug-in defined; top-level items hold their children (id Guid to PlugInItem).
	/// </summary>
	[Serializable]
	public class PlugInItem : BaseItem
	{
		public Guid PlugInType;
		public Hashtable Children = new Hashtable();

		public PlugInItem(Guid parentGuid, string server, Guid plugInType, string id, string name, Guid guid)
			: base(parentGuid, server, ItemType.PlugInItem, id, name, guid)
		{
			PlugInType = plugInType;
		}
	}
}
