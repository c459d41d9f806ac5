/*
 * Stand-in for the maker's VideoOS.Common.Util namespace (imported by VisualElementManager; nothing
 * of it is called there). Holds the time conversion that the proxies of this stand-in library and
 * the stand-in recorder put on the wire: a time is sent as Unix milliseconds, UTC.
 */
using System;

namespace VideoOS.Common.Util
{
	internal static class UnixTime
	{
		static readonly DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		/// <summary>A local time is converted to UTC first; an unspecified one is taken as UTC.</summary>
		internal static long ToMs(DateTime t)
		{
			if (t.Kind == DateTimeKind.Local)
				t = t.ToUniversalTime();
			return (t.Ticks - epoch.Ticks) / TimeSpan.TicksPerMillisecond;
		}

		internal static DateTime FromMs(long ms)
		{
			return new DateTime(epoch.Ticks + ms * TimeSpan.TicksPerMillisecond, DateTimeKind.Utc);
		}
	}
}
