/*
 * The alarm definitions that are disabled now, sent to clients when it changes.
 */
using System;
using System.Collections;

namespace VideoOS.Central.Shared.Util
{
	[Serializable]
	public class ConfigAlarmDisabled
	{
		/// <summary>
		/// Alarm definition ids (int) as keys.
		/// </summary>
		public Hashtable ids;

		public ConfigAlarmDisabled(Hashtable ids)
		{
			this.ids = ids;
		}
	}
}
