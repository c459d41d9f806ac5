/*
 * What clients send to and get from the server's plug-ins: a context menu command on a plug-in
 * item, and the connection settings of one plug-in server connection.
 */
using System;
using System.Collections;

namespace VideoOS.Central.Shared.Command
{
	[Serializable]
	public class PlugInCommand
	{
		public Guid itemID;
		public string command;

		public PlugInCommand(Guid itemID, string command)
		{
			this.itemID = itemID;
			this.command = command;
		}
	}

	/// <summary>
	/// One named setting of a plug-in connection.
	/// </summary>
	[Serializable]
	public class PlugInParameter
	{
		public string Key;
		public string Value;

		public PlugInParameter(string key, string value)
		{
			Key = key;
			Value = value;
		}
	}

	/// <summary>
	/// The settings (PlugInParameter list) of connection ConnectionId of the plug-in PlugInType.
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
}
