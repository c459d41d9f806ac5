/*
 * Alarm data that crosses to clients: one history line of an alarm, its bookmarks, and the
 * reservation that lets one session at a time edit an alarm.
 */
using System;
using System.Collections;

namespace VideoOS.Central.Shared.Alarm
{
	/// <summary>
	/// One line of an alarm's history (one ALARMS row).
	/// </summary>
	[Serializable]
	public class AlarmDetail
	{
		public int seq;
		public string text;
		public AlarmInfo.stateEnum state;
		public long ticks;
		public string owner;
		public int priority;

		public AlarmDetail(int seq, string text, AlarmInfo.stateEnum state, long ticks, string owner, int priority)
		{
			this.seq = seq;
			this.text = text;
			this.state = state;
			this.ticks = ticks;
			this.owner = owner;
			this.priority = priority;
		}
	}

	/// <summary>
	/// The alarm a session has opened for editing.
	/// </summary>
	[Serializable]
	public class AlarmReservation
	{
		public Guid reservedBy;
		public long alarmId;

		public AlarmReservation(Guid reservedBy, long alarmId)
		{
			this.reservedBy = reservedBy;
			this.alarmId = alarmId;
		}
	}

	/// <summary>
	/// The bookmarks of one alarm (a list of Bookmark).
	/// </summary>
	[Serializable]
	public class AlarmManagementInfo
	{
		public long AlarmId;
		public ArrayList Bookmarks = new ArrayList();
	}

	[Serializable]
	public class Bookmark
	{
		public DateTime Time;
		public string CreatedBy;

		public Bookmark(DateTime time)
		{
			Time = time;
		}
	}

	/// <summary>
	/// Names the preview image of one camera at one bookmark of an alarm.
	/// </summary>
	[Serializable]
	public class BookmarkId
	{
		public long AlarmId;
		public DateTime Time;
		public string CameraGuid;
	}
}
