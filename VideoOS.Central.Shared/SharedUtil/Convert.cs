/*
 * Item types to and from their classification: the text that names a kind of item in the event
 * server protocol, in the configuration file and in the ALARMS table.
 */
using System;
using VideoOS.Central.Shared.Info;

namespace VideoOS.Central.Shared.Util
{
	public static class Convert
	{
		/// <summary>
		/// The type's name; "" for PlugInItem, whose classification is the plug-in's own type name.
		/// </summary>
		public static string ToClassification(this ItemType type)
		{
			return type == ItemType.PlugInItem ? "" : type.ToString();
		}

		/// <summary>
		/// The type of that name, in any letter case; an item whose classification names no type
		/// is a Camera (the items an event server lists).
		/// </summary>
		public static ItemType ToItemType(string classification)
		{
			foreach (ItemType type in Enum.GetValues(typeof(ItemType)))
				if (String.Equals(type.ToString(), classification, StringComparison.OrdinalIgnoreCase))
					return type;
			return ItemType.Camera;
		}
	}
}
