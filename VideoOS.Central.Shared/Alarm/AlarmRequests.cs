/*
 * Requests a client sends to change many alarms at once.
 */
using System;
using System.Collections;

namespace VideoOS.Central.Shared.Alarm
{
	/// <summary>
	/// Sets the alarms of idList (alarm keys) to newState (an AlarmInfo.stateEnum value).
	/// </summary>
	[Serializable]
	public class MassAlarmChangeRequest
	{
		public ArrayList idList;
		public int newState;
		public string newAuthor;

		public MassAlarmChangeRequest(ArrayList idList, int newState, string newAuthor)
		{
			this.idList = idList;
			this.newState = newState;
			this.newAuthor = newAuthor;
		}
	}

	/// <summary>
	/// Cleans up the alarms of one alarm definition: either sets the open ones to newState
	/// (stateChange) or deletes them all (deleteAll).
	/// </summary>
	[Serializable]
	public class AlarmCleanupRequest
	{
		public int alarmDefinitionId;
		public bool stateChange;
		public AlarmInfo.stateEnum newState;
		public bool deleteAll;
	}
}
