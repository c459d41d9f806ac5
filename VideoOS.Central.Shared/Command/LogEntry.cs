/*
 * A line of the server log, made by the server or sent by a client. The log prints the kind by
 * its name.
 */
using System;

namespace VideoOS.Central.Shared.Command
{
	[Serializable]
	public class LogEntry
	{
		public enum LogContent
		{
			Info,
			Error,
			Debug,
			Config,
			Configuration,
			Data,
			System,
			SystemOperatorAction,
			UserAction,
			UserData,
			SessionID,
			NonGuiClient
		}

		public LogContent logType;
		public string tx;
		/// <summary>
		/// UTC time of the entry.
		/// </summary>
		public DateTime dt;
		public string origin;

		protected LogEntry(LogContent logType, string tx, DateTime dt, string origin)
		{
			this.logType = logType;
			this.tx = tx;
			this.dt = dt;
			this.origin = origin;
		}
	}

	[Serializable]
	public class SimpleLogEntry : LogEntry
	{
		public SimpleLogEntry(LogContent logType, string tx, DateTime dt, string origin)
			: base(logType, tx, dt, origin)
		{
		}
	}
}
