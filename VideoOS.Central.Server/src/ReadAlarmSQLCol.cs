/*
 * Column positions for reading an alarm query result: sequence, description, ticks, state, author
 * and priority.
 */
using System.Data.SqlClient;
using VideoOS.Central.Util;
using VideoOS.Central.Shared;

namespace VideoOS.Central.Server
{
	public struct ReadAlarmSQLCol
	{
		public static int SEQ = 0;
		public static int DESCRIPTION = 1;
		public static int TICKS = 2;
		public static int STATE = 3;
		public static int AUTHOR = 4;
		public static int PRIORITY = 5;
	}
}
