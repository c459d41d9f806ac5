/*
 * What a client sends the server about plug-in items: the settings of one plug-in connection,
 * and a context-menu command for one item.
 */
using System;
using System.Collections;

namespace VideoOS.Central.Shared
{
	/// <summary>
	/// The settings (PlugInParameter) of the connection ConnectionId of the plug-in PlugInType.
	/// </summary>
	[Serializable]
	public class PlugInServerConfiguration
	{
		public Guid PlugInType;
		public Guid ConnectionId;
		public ArrayList Parameters;

		public PlugInServerConfiguration(Guid plugInType, Guid connectionId, ArrayList parameters)
		{
			PlugInType = plugInType;
			ConnectionId = connectionId;
			Parameters = parameters;
		}
	}

	[Serializable]
	public class PlugInCommand
	{
		public Guid itemID;
		public string command;
	}
}

namespace VideoOS.Central.PlugIn
{
	/// <summary>
	/// One setting of a plug-in connection.
	/// </summary>
	[Serializable]
	public class PlugInParameter
	{
		public string Key;
		public object Value;
	}
}
