using VideoOS.Central.Shared.Alarm;
using VideoOS.Central.Shared.Command;

using VideoOS.Central.ServerAPI;
using System.Net.Sockets;

namespace VideoOS.Central.Server
{
    /// <summary>
	/// Possible causes for disabled or snoozed alarms.
	/// </summary>
	public enum AlarmStatusType
	{
		/// <summary>
		/// Camera is snoozed, i.e. alarms are stopped for a certain amount of time.
		/// </summary>
		CameraSnooze = 1,
		/// <summary>
		/// Recording Server is snoozed, i.e. alarms are stopped for certain amount of time.
		/// </summary>
		ServerSnooze,
		/// <summary>
		/// Camera is disabled, i.e. alarms are stopped until users enable alarms again.
		/// </summary>
		CameraDisable,
		/// <summary>
		/// Recordings Server is disabled, i.e. alarms are stopped until user enable alarms again.
		/// </summary>
		ServerDisable,
		/// <summary>
		/// Recording Server is disabled.
		/// </summary>
		ServerConnectionDisable,
		/// <summary>
		/// User has manually enabled alarms
		/// </summary>
		AlarmEnable
	}
}
