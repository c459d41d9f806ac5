/*
 * Maps as clients see them: a map's settings and status, an object placed on a map, and the
 * drawing of one map with everything a client needs to paint its objects.
 */
using System;
using System.Collections;
using System.Drawing;
using VideoOS.Central.Shared.Info;

namespace VideoOS.Central.Shared.Command
{
	[Serializable]
	public class MapInfo
	{
		public string id;
		public string name;
		/// <summary>
		/// Id of the parent map; "" for the root.
		/// </summary>
		public string parent;
		public Color color;
		public string backgroundFile;
		public long backgroundFileDate;
		/// <summary>
		/// The map's status for the asking session, as Map computes it.
		/// </summary>
		public string status;
		/// <summary>
		/// Child map id to MapInfo, filled when a map tree is built.
		/// </summary>
		public Hashtable children;
		public string fontName;
		public float fontSize;
		public string fontStyle;

		public MapInfo(string name, string parent, string id, Color color, string backgroundFile, string status, long backgroundFileDate)
		{
			this.name = name;
			this.parent = parent;
			this.id = id;
			this.color = color;
			this.backgroundFile = backgroundFile;
			this.status = status;
			this.backgroundFileDate = backgroundFileDate;
		}
	}

	/// <summary>
	/// An item, or another map, placed at x, y on the map with id map.
	/// </summary>
	[Serializable]
	public class MapObjectPosition
	{
		public string map;
		public ItemID itemID;
		public int x;
		public int y;
		public string attr;

		public MapObjectPosition(string map, ItemID itemID, int x, int y, string attr)
		{
			this.map = map;
			this.itemID = itemID;
			this.x = x;
			this.y = y;
			this.attr = attr;
		}
	}

	/// <summary>
	/// One map to draw: positions, BaseInfos of the placed items and MapInfos of placed maps, each
	/// keyed by the object's id.
	/// </summary>
	[Serializable]
	public class MapDrawResponse
	{
		public MapInfo mapInfo;
		public Hashtable mapObjectPositions;
		public Hashtable baseInfos;
		public Hashtable mapInfos;
	}
}
