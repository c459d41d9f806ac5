/*
 * How the server names an item to a client, and what a client sends to act on one.
 */
using System;

namespace VideoOS.Central.Shared.Info
{
	[Serializable]
	public class ItemID
	{
		public ItemType TypeOfID;
		public string ID;
		public int SubType;
		public Guid Guid;

		public ItemID(ItemType type, string id)
		{
			TypeOfID = type;
			ID = id;
		}

		public ItemID(ItemType type, string id, int subType, Guid guid) : this(type, id)
		{
			SubType = subType;
			Guid = guid;
		}

		/// <summary>
		/// The id of an item named by a number (an alarm definition).
		/// </summary>
		public int IDint
		{
			get { return int.Parse(ID); }
		}
	}

	/// <summary>
	/// An item as a client shows it in its trees and maps.
	/// </summary>
	[Serializable]
	public class BaseInfo
	{
		public ItemID itemID;
		public ItemID parentID;
		public string name;
		public string statusView;
		/// <summary>
		/// The item is no longer on its server.
		/// </summary>
		public bool toDelete;
		/// <summary>
		/// Set on the items of a session's own tree, which holds only what the session may see.
		/// </summary>
		public bool allowed;
		public int iconIndex;
		/// <summary>
		/// Folder path of a server in the tree.
		/// </summary>
		public string path;

		public BaseInfo(ItemID itemID, ItemID parentID, string name, string statusView, bool toDelete, bool allowed, int iconIndex)
			: this(itemID, parentID, name, statusView, toDelete, allowed, iconIndex, "")
		{
		}

		public BaseInfo(ItemID itemID, ItemID parentID, string name, string statusView, bool toDelete, bool allowed, int iconIndex, string path)
		{
			this.itemID = itemID;
			this.parentID = parentID;
			this.name = name;
			this.statusView = statusView;
			this.toDelete = toDelete;
			this.allowed = allowed;
			this.iconIndex = iconIndex;
			this.path = path;
		}
	}

	/// <summary>
	/// A user's command to an item or a server (snooze, disable alarms, ...); snoozeUntil is in
	/// UTC ticks.
	/// </summary>
	[Serializable]
	public class ItemStatusRequest
	{
		public string command;
		public ItemID itemID;
		public string parm;
		public long snoozeUntil;

		public ItemStatusRequest(string command, ItemID itemID, string parm, long snoozeUntil)
		{
			this.command = command;
			this.itemID = itemID;
			this.parm = parm;
			this.snoozeUntil = snoozeUntil;
		}
	}
}
