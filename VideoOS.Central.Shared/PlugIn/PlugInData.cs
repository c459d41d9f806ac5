/*
 * Data a plug-in hands to the server: a state change of one of its items, and the definition of
 * an item type (its name and icons, which clients show).
 */
using System;
using System.Drawing;

namespace VideoOS.Central.PlugIn
{
	/// <summary>
	/// Item (a child, or the top-level item itself) of the top-level item Server changed to
	/// NewState at Time.
	/// </summary>
	[Serializable]
	public class PlugInStateEvent
	{
		public Guid Server;
		public Guid Item;
		public string NewState;
		public string Parm;
		public DateTime Time;
	}

	/// <summary>
	/// An item type of the plug-in PlugInGuid. Each icon array holds at least MaxIconIndex icons;
	/// an item's icon index selects one.
	/// </summary>
	[Serializable]
	public class PlugInItemTypeDefinition
	{
		public Guid PlugInGuid;
		public string Name;
		public int MaxIconIndex;
		public Image[] Icon16x16;
		public Image[] Icon24x24;
		public Image[] Icon32x32;
	}
}
