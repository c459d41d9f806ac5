/*
 * Stand-in for the maker's VideoOS.Common.Integration library: the ids of the recording server's
 * built-in event types (read by StatusSessionServer.BuildEventIds) and the PTZ argument set that
 * CommandService.AsyncPTZSendDriverCommand takes (filled by the image server clients).
 * The event ids are this stand-in's own values (the maker's are not known here): a recording server
 * (e.g. the stand-in server's "recorder" mode, from its data file and its status lines) reports
 * these built-in events with the same ids. The pattern is 0000000b-0000-0000-0000-00000000000N, N = 1..8
 * in the order listed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace VideoOS.Common.Integration.Definition
{
	public class BuiltInEventTypes
	{
		public static class EventIDs
		{
			public static readonly Guid DatabaseDiskFull = new Guid("0000000b-0000-0000-0000-000000000001");
			public static readonly Guid DatabaseRepair = new Guid("0000000b-0000-0000-0000-000000000002");
			public static readonly Guid DeviceSettingsChanged = new Guid("0000000b-0000-0000-0000-000000000003");
			public static readonly Guid DeviceSettingsChangedError = new Guid("0000000b-0000-0000-0000-000000000004");
			public static readonly Guid ArchiveDiskUnavailable = new Guid("0000000b-0000-0000-0000-000000000005");
			public static readonly Guid ArchiveDiskAvailable = new Guid("0000000b-0000-0000-0000-000000000006");
			public static readonly Guid MotionStarted = new Guid("0000000b-0000-0000-0000-000000000007");
			public static readonly Guid MotionStopped = new Guid("0000000b-0000-0000-0000-000000000008");
		}
	}
}

namespace VideoOS.Common.Integration.Drivers
{
	/// <summary>
	/// Movement, speed and auto flag per axis ("pan", "tilt", "zoom", "focus", ...); sent with a
	/// driver command as &lt;axis name=".." movement=".." speed=".." auto="true|false"/&gt; per axis set.
	/// </summary>
	public class PTZArgs
	{
		class Axis
		{
			internal double movement, speed;
			internal bool auto;
		}

		readonly Dictionary<string, Axis> axes = new Dictionary<string, Axis>();

		Axis Get(string axis)
		{
			Axis a;
			if (!axes.TryGetValue(axis, out a))
				axes[axis] = a = new Axis();
			return a;
		}

		public void SetMovement(string axis, double value) { Get(axis).movement = value; }
		public void SetSpeed(string axis, double value) { Get(axis).speed = value; }
		public void SetAuto(string axis, bool value) { Get(axis).auto = value; }

		internal string ToXml()
		{
			StringBuilder sb = new StringBuilder();
			foreach (KeyValuePair<string, Axis> a in axes)
				sb.AppendFormat(CultureInfo.InvariantCulture, "<axis name=\"{0}\" movement=\"{1}\" speed=\"{2}\" auto=\"{3}\"/>",
					System.Security.SecurityElement.Escape(a.Key), a.Value.movement, a.Value.speed, a.Value.auto ? "true" : "false");
			return sb.ToString();
		}
	}
}
