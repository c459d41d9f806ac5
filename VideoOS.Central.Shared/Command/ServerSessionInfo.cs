/*
 * The session record the server keeps per configured host, also sent to clients for display. It
 * holds the connection state and its timers: when a lost host may be connected again, when a
 * connected host has been silent too long, and when a snooze or a pause of new alarms ends. All
 * times are UTC ticks. The server controller calls it under its own lock.
 */
using System;

namespace VideoOS.Central.Shared.Command
{
	[Serializable]
	public class ServerSessionInfo
	{
		public enum SessionState
		{
			/// <summary>
			/// A connect has been queued and no outcome has come back yet.
			/// </summary>
			toBeConnected = 1,
			/// <summary>
			/// The host's session is logged in and reporting.
			/// </summary>
			connected = 2,
			/// <summary>
			/// The host's link is going down; its session still exists.
			/// </summary>
			notResponding = 3,
			/// <summary>
			/// No session; the host is connected again once readyToConnect allows it.
			/// </summary>
			disconnected = 4,
			/// <summary>
			/// No alive report came in time; the session is being closed.
			/// </summary>
			timedOut = 5,
			/// <summary>
			/// Over the licensed number of connections: kept without a connection.
			/// </summary>
			local = 6,
			/// <summary>
			/// Switched off by a user; left only through ENABLESERVER, which clears disabled first.
			/// </summary>
			serverDisabled = 7
		}

		/// <summary>
		/// Alive interval in seconds until the host's session tells its own.
		/// </summary>
		public const long DefaultAliveInterval = 60;
		/// <summary>
		/// A session is timed out after this many alive intervals without an alive report.
		/// </summary>
		public const long AliveIntervalsToTimeOut = 2;
		/// <summary>
		/// Wait before a lost host is connected again, unless connectNow is called.
		/// </summary>
		public const long ReconnectDelay = 10 * TimeSpan.TicksPerSecond;

		public Guid serverGuid;
		public string address;
		public string engineName;
		public ConfigHost.ServerType Type;
		public bool DemoMode;
		/// <summary>
		/// Protocol version of the host's event server: 2 once it sends item guids.
		/// </summary>
		public int AMWrapVersion = 1;
		public bool hasSlaves;
		/// <summary>
		/// Set with the serverDisabled state; while set, setState keeps the session disabled.
		/// </summary>
		public bool disabled;
		/// <summary>
		/// New alarms of the host are raised only when this lies before the alarm's time.
		/// </summary>
		public long disableNewAlarmsUntil;
		public int iconIndex;
		public long bytesRcv;
		public long bytesSent;
		public long pckRcv;
		public long pckSent;
		public DateTime connectTime;
		public DateTime trafficTime;

		private SessionState state = SessionState.disconnected;
		/// <summary>
		/// 0 is no snooze, -1 a snooze until the host is connected again.
		/// </summary>
		private long snoozeUntil;
		private long lastStateChange;
		private long lastAlive;
		private long aliveInterval = DefaultAliveInterval;
		private ManagementStates userManagement = ManagementStates.Closed;

		public ServerSessionInfo(Guid serverGuid)
		{
			this.serverGuid = serverGuid;
			lastStateChange = DateTime.UtcNow.Ticks;
			lastAlive = lastStateChange;
		}

		public SessionState getState()
		{
			return state;
		}

		/// <summary>
		/// Returns true when the state changed. Entering toBeConnected or connected starts the
		/// alive timer afresh. A disabled session stays serverDisabled.
		/// </summary>
		public bool setState(SessionState newState)
		{
			if (disabled && newState != SessionState.serverDisabled)
				return false;
			if (newState == SessionState.serverDisabled)
				disabled = true;
			long now = DateTime.UtcNow.Ticks;
			if (newState == SessionState.toBeConnected || newState == SessionState.connected)
				lastAlive = now;
			if (newState == state)
				return false;
			state = newState;
			lastStateChange = now;
			return true;
		}

		/// <summary>
		/// A disconnected host may be connected again ReconnectDelay after it got there.
		/// </summary>
		public bool readyToConnect()
		{
			return DateTime.UtcNow.Ticks - lastStateChange >= ReconnectDelay;
		}

		/// <summary>
		/// Lets the next readyToConnect pass at once, e.g. after the host's settings changed.
		/// </summary>
		public void connectNow()
		{
			lastStateChange = 0;
		}

		public void setAlive()
		{
			lastAlive = DateTime.UtcNow.Ticks;
		}

		/// <summary>
		/// The interval, in seconds, at which the host's session reports alive.
		/// </summary>
		public void setAliveInterval(long interval)
		{
			aliveInterval = interval;
		}

		/// <summary>
		/// True when no alive report came for AliveIntervalsToTimeOut intervals.
		/// </summary>
		public bool aliveTimeOut()
		{
			return DateTime.UtcNow.Ticks - lastAlive > AliveIntervalsToTimeOut * aliveInterval * TimeSpan.TicksPerSecond;
		}

		/// <summary>
		/// until is UTC ticks, -1 (or below 0) for "until connected again", 0 to end the snooze.
		/// </summary>
		public void setSnooze(long until)
		{
			snoozeUntil = until;
		}

		public void setDisableNewAlarms(long until)
		{
			disableNewAlarmsUntil = until;
		}

		/// <summary>
		/// Ends a snooze whose time lies before nowTicks, or one until connected once the host is
		/// connected; true only on the call that ends it.
		/// </summary>
		public bool snoozeCheck(long nowTicks)
		{
			return periodEnded(ref snoozeUntil, nowTicks);
		}

		/// <summary>
		/// The same for the pause of new alarms.
		/// </summary>
		public bool disableNewAlarmCheck(long nowTicks)
		{
			return periodEnded(ref disableNewAlarmsUntil, nowTicks);
		}

		private bool periodEnded(ref long until, long nowTicks)
		{
			if ((until > 0 && until < nowTicks) || (until < 0 && state == SessionState.connected))
			{
				until = 0;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Records how far the host's own open alarms are handled: "NEW", "INPROGRESS" or "CLOSED".
		/// Returns true when that changed.
		/// </summary>
		public bool setUserManagement(string managementState)
		{
			ManagementStates ms = ManagementStates.Closed;
			if (managementState == "NEW")
				ms = ManagementStates.New;
			else if (managementState == "INPROGRESS")
				ms = ManagementStates.Inprogress;
			if (ms == userManagement)
				return false;
			userManagement = ms;
			return true;
		}

		/// <summary>
		/// The host's status view, in the form of BaseItem.StatusView: [0] '1' connected, '2' not
		/// yet known (connecting, or kept local), '3' snoozed, '4' lost, '5' disabled; [1] the
		/// handling of its alarms.
		/// </summary>
		public string getViewState()
		{
			char c;
			if (state == SessionState.serverDisabled)
				c = '5';
			else if (snoozeUntil < 0 || snoozeUntil > DateTime.UtcNow.Ticks)
				c = '3';
			else if (state == SessionState.connected)
				c = '1';
			else if (state == SessionState.toBeConnected || state == SessionState.local)
				c = '2';
			else
				c = '4';
			return "" + c + BaseItem.ManagementView(userManagement);
		}
	}
}
