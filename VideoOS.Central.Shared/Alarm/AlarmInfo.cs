/*
 * One alarm as the server keeps it in memory and sends it to clients. The state is stored in the
 * ALARMS table as a tinyint, so the numbers of stateEnum stay as they are; states count from 1 to
 * STATEMAX (the alarm statistics keep state k at index k-1).
 */
using System;
using System.Collections;

namespace VideoOS.Central.Shared.Alarm
{
	[Serializable]
	public class AlarmInfo
	{
		public enum stateEnum
		{
			New = 1,
			InProgress = 2,
			ManualClosed = 3,
			AutoClosed = 4
		}
		public const int STATEMAX = 4;

		public int alarmRule;
		public long key;
		public Guid serverGuid;
		public string engineName;
		public string cameraId;
		/// <summary>
		/// The alarm's name and status text as "name:status".
		/// </summary>
		public string alarmId;
		public string text;
		public int priority;
		/// <summary>
		/// UTC ticks of the event, and of the last change.
		/// </summary>
		public long ticks;
		public long lastUpdate;
		public stateEnum state;
		public string owner;
		/// <summary>
		/// Camera ids whose video belongs to the alarm (the keys).
		/// </summary>
		public Hashtable linkSources;
		public long videoClipStart;
		public long videoClipEnd;

		public AlarmInfo(int alarmRule, long key, Guid serverGuid, string engineName, string cameraId, string alarmId, string text, int priority,
			long ticks, long lastUpdate, stateEnum state, string owner, Hashtable linkSources, long videoClipStart, long videoClipEnd)
		{
			this.alarmRule = alarmRule;
			this.key = key;
			this.serverGuid = serverGuid;
			this.engineName = engineName;
			this.cameraId = cameraId;
			this.alarmId = alarmId;
			this.text = text;
			this.priority = priority;
			this.ticks = ticks;
			this.lastUpdate = lastUpdate;
			this.state = state;
			this.owner = owner;
			this.linkSources = linkSources;
			this.videoClipStart = videoClipStart;
			this.videoClipEnd = videoClipEnd;
		}

		/// <summary>
		/// True when the alarm needs no more handling: it was closed by an operator or by the system.
		/// </summary>
		public bool managementDone()
		{
			return managementDone(state);
		}

		public static bool managementDone(stateEnum state)
		{
			return state == stateEnum.ManualClosed || state == stateEnum.AutoClosed;
		}

		/// <summary>
		/// The English name of a state, for logs and for clients that have no text of their own.
		/// </summary>
		public static string getDisplayNameDefault(stateEnum state)
		{
			switch (state)
			{
				case stateEnum.New: return "New";
				case stateEnum.InProgress: return "In progress";
				case stateEnum.ManualClosed: return "Closed";
				case stateEnum.AutoClosed: return "Auto closed";
			}
			return state.ToString();
		}
	}
}
