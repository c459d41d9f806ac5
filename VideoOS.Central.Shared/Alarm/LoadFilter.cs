/*
 * The alarms a client session wants: by item, by servers, by states and by time. A client sends it
 * (execute 101); the server keeps it per session and tests every alarm with Selected. Null
 * itemId, serverGuids or states select everything on that count. Times are UTC ticks.
 */
using System;
using System.Collections;
using VideoOS.Central.Shared.Info;

namespace VideoOS.Central.Shared.Alarm
{
	[Serializable]
	public class LoadFilter
	{
		/// <summary>
		/// Asks the server to send the whole selection again.
		/// </summary>
		public bool loadAll;
		/// <summary>
		/// Kept by the server: when it last looked for changes for this session.
		/// </summary>
		public long previewTimeTick;
		/// <summary>
		/// The period asked for: alarms raised from startTimeTick (0: from the beginning) up to
		/// endTimeTick. Until endTimeTick is set, the server sends nothing.
		/// </summary>
		public long startTimeTick;
		public long endTimeTick;
		/// <summary>
		/// A camera (its id) or a server (its Guid as text).
		/// </summary>
		public ItemID itemId;
		/// <summary>
		/// Server Guids as keys.
		/// </summary>
		public Hashtable serverGuids;
		/// <summary>
		/// AlarmInfo.stateEnum values as keys.
		/// </summary>
		public Hashtable states;

		/// <summary>
		/// 0: not selected (other item, server or state, or raised after endTimeTick);
		/// 2: raised within the period asked for;
		/// 1: raised before that period: still shown while open, and when it changes.
		/// </summary>
		public int Selected(AlarmInfo ai)
		{
			if (itemId != null && itemId.ID != ai.cameraId && itemId.ID != ai.serverGuid.ToString())
				return 0;
			if (serverGuids != null && !serverGuids.Contains(ai.serverGuid))
				return 0;
			if (!Selected(ai.ticks, ai.state))
				return 0;
			return ai.ticks >= startTimeTick ? 2 : 1;
		}

		public bool Selected(long ticks, AlarmInfo.stateEnum state)
		{
			return (states == null || states.Contains(state)) && ticks <= endTimeTick;
		}
	}
}
