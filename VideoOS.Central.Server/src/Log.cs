/*
 * Collects log entries from any thread into a synchronized queue and writes them out on one
 * background thread. The static Info, Error, Debug and Entry methods only enqueue entries; Error
 * also writes to the Windows event log. LogInit must run first: it sets the root path and starts
 * run(). That loop drains the queue every 50 ms into a daily file, and also into a trace file
 * while tracing is on. Debug entries go only to the trace file. At each change of day, run()
 * reopens the files, writes header lines and deletes old logs. close() stops the loop and waits
 * for the thread to end.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Collections;
using VideoOS.Central.Shared.Command;
using System.Management;

namespace VideoOS.Central.Server
{
	public class Log
	{
		/// <summary>
		/// Created on the log thread inside run(). Before that it is null, so Error's WriteEntry
		/// throws, and the empty catch swallows the exception.
		/// </summary>
		private static EventLog eventLog;
		public static bool traceFlag = false;
		[NonSerialized]
		private static StreamWriter traceFile = null;
		/// <summary>
		/// Both values are set by LogInit. ROOT is joined directly to "logs", so it must end with a
		/// path separator.
		/// </summary>
		static string systemName = "";
		static string ROOT = "";

		static Queue baseEntries = new Queue();
		/// <summary>
		/// Producers enqueue through this synchronized wrapper. run() is the reader that dequeues
		/// and writes the entries.
		/// </summary>
		static Queue entries = Queue.Synchronized(baseEntries);
		private static readonly Log log = new Log();
		private ThreadStart threadStart;
		private Thread thread;

		public bool _ShutDown;
		public static Log getInstance()
		{
			return log;
		}

		public static void Entry(SimpleLogEntry sle)
		{
			entries.Enqueue(sle);
		}

		public static void Info(string origin, string tx)
		{
			entries.Enqueue(new SimpleLogEntry(SimpleLogEntry.LogContent.Info, tx, DateTime.Now.ToUniversalTime(), origin));
		}
		public static void Error(string origin, string tx)
		{
			try
			{
				eventLog.WriteEntry(tx, EventLogEntryType.Error);
			}
			catch (Exception) { }
			entries.Enqueue(new SimpleLogEntry(SimpleLogEntry.LogContent.Error, tx, DateTime.Now.ToUniversalTime(), origin));
		}

		public static void Debug(string origin, string tx)
		{
			if (traceFlag)
				entries.Enqueue(new SimpleLogEntry(SimpleLogEntry.LogContent.Debug, tx, DateTime.Now.ToUniversalTime(), origin));
		}

		public static void Debug(string origin, string tx, byte[] dump)
		{
			if (traceFlag)
			{
				string t = tx;
				// Enqueues tx first, then builds one line per 16 bytes, each enqueued on the next
				// pass. A 20-byte dump gives tx, a line for offset 0000 and a line for 0010. The
				// second line has 4 characters, 12 spaces and 4 hex pairs. With an empty dump only
				// tx is enqueued. With a null tx nothing is enqueued.
				for (int a = 0; t != null && a < dump.Length; a += 16)
				{
					entries.Enqueue(new SimpleLogEntry(SimpleLogEntry.LogContent.Debug, t, DateTime.Now.ToUniversalTime(), origin));
					t = "   " + String.Format("{0:x4}: ", a);
					int b;
					for (b = 0; b < 16; b++)
						if (b + a < dump.Length)
						{
							// Bytes below 32 print as '.', so control characters cannot break the
							// text column.
							if (dump[a + b] < 32)
								t = t + ".";
							else
								t = t + Convert.ToChar(dump[a + b]);
						}
						else
							t = t + ' ';
					t = t + "    ";
					for (b = 0; b < 16; b++)
						if (b + a < dump.Length)
							t = t + String.Format("{0:x2} ", dump[a + b]);
				}
				if (t != null)
					entries.Enqueue(new SimpleLogEntry(SimpleLogEntry.LogContent.Debug, t, DateTime.Now.ToUniversalTime(), origin));
			}
		}

		public static void Debug(string origin, string tx, string dump)
		{
			if (traceFlag)
			{
				// This entry carries its own local date and time prefix, in addition to the time
				// stamp that run() adds when it formats the entry.
				String t = DateTime.Now.ToString("yyyy-MM-dd") + " " + DateTime.Now.ToLongTimeString() + "  " + tx;
				entries.Enqueue(new SimpleLogEntry(SimpleLogEntry.LogContent.Debug, t + dump, DateTime.Now.ToUniversalTime(), origin));

				byte[] bytes = new byte[dump.Length];
				for (int a = 0; a < dump.Length; a++)
				{
					char c = dump[a];
					try
					{
						// Convert.ToByte throws OverflowException for characters above 255. The
						// catch stores a fixed byte in that position and logs an error, so the
						// dump keeps its length.
						bytes[a] = Convert.ToByte(c);
					}
					catch (Exception)
					{
						bytes[a] = (byte)'7';
						Error("Log::Debug", "Byte too big:" + Convert.ToInt32(c));
					}
				}
				// Also hex-dumps the converted bytes through the byte-array overload, so the
				// string is logged twice in different forms.
				Debug(origin, tx, bytes);
			}
		}

		internal void LogInit(string me, string ROOTParm)
		{
			systemName = me;
			ROOT = ROOTParm;
			_ShutDown = false;
			threadStart = new ThreadStart(run);
			thread = new Thread(threadStart);
			thread.Name = "LogThread";
			thread.Start();
		}

		internal void setTraceFlag(bool newTrace)
		{
			// The trace file is opened, closed and written under the lock on the log instance,
			// so the log thread never writes to a file that is being closed.
			lock (log)
			{
				traceFlag = newTrace;
				if (traceFlag)
				{
					if (traceFile == null)
					{
						// Opens a new trace file only if none is open. The file name carries the
						// date and time it was opened, so each reopen starts a separate file.
						traceFile = new StreamWriter(ROOT + @"logs\trace" + getDateStr(DateTime.Now) + "-" + getTimeStr(DateTime.Now) + ".log");
					}
				}
				else
				{
					if (traceFile != null)
					{
						traceFile.Flush();
						traceFile.Close();
						traceFile = null;
					}
				}
			}
		}

		private void run()
		{
			eventLog = new EventLog();
			try
			{
				if (!EventLog.SourceExists(systemName))
				{
					EventLog.CreateEventSource(systemName, "CentralLog");
				}
				eventLog.Source = systemName;
				eventLog.Log = "CentralLog";
			}
			catch (Exception) { }

			// Day numbers run from 1 to 31, so starting at 0 forces the file to open on the first
			// pass.
			int fileLogDay = 0;
			StreamWriter fileLog = null;
			if (!Directory.Exists(ROOT + "logs"))
			{
				Directory.CreateDirectory(ROOT + "logs");
			}
			while (true)
			{
				// open log file if not open
				if (fileLogDay != DateTime.Now.Day)
				{
					if (fileLog != null)
						fileLog.Close();

					string sDate = getDateStr(DateTime.Now);
					fileLogDay = DateTime.Now.Day;
					// Opens the file in append mode, so a restart on the same day adds to the
					// existing C<date>.log.
					fileLog = new StreamWriter(ROOT + "logs\\" + "C" + sDate + ".log", true);
					DateTime now = DateTime.Now;
					DateTime nowUTC = now.ToUniversalTime();
					DateTime localTime = DateTime.Now;
					fileLog.WriteLine(string.Format("{0} {1}  {2}  {3}", LogDateTime(nowUTC), "Info".PadRight(8), "Log".PadRight(20), "-------------------------- Version:3.7.0.0"));

					ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
					ManagementObjectCollection moc = mc.GetInstances();

					foreach (ManagementObject mo in moc)
					{
						if ((bool)mo["IPEnabled"])
						{
							if (mo["MacAddress"] != null)
							{
								fileLog.WriteLine(string.Format("{0} {1}  {2}  {3}", LogDateTime(nowUTC), "Info".PadRight(8), "Log".PadRight(20), "Available MAC address:" + mo["MacAddress"].ToString()));
							}
						}
					}

					fileLog.WriteLine(string.Format("{0} {1}  {2}  {3}", LogDateTime(nowUTC), "Info".PadRight(8), "Log".PadRight(20), "Local time is now:" + localTime.ToLongTimeString()));

					// Closing the trace file and calling setTraceFlag with the unchanged flag
					// starts a new time-stamped trace file for the new day.
					lock (log)
						if (traceFile != null)
						{
							traceFile.Flush();
							traceFile.Close();
							traceFile = null;
							setTraceFlag(traceFlag);
						}
					try
					{
						// Cleanup runs only when configuration and general settings exist. Any
						// exception here is swallowed so that logging goes on.
						if (Server.Instance.getConfig() != null && Server.Instance.getConfig().getGeneralSettings() != null)
						{
							int daysToKeep = Server.Instance.getConfig().getGeneralSettings().daysToKeepLog;
							deleteLog(daysToKeep);
						}
					}
					catch (Exception) { }
				}

				while (entries.Count > 0 && fileLog != null)
				{
					Object o = entries.Dequeue();
					String s;
					bool isDebug = false;
					if (o.GetType() == typeof(SimpleLogEntry))
					{
						SimpleLogEntry le = (SimpleLogEntry)o;
						isDebug = le.logType == SimpleLogEntry.LogContent.Debug;
						s = string.Format("{0} {1}  {2}  {3}", LogDateTime(le.dt), le.logType.ToString().PadRight(8), le.origin.PadRight(20), le.tx);
					}
					else
						s = o.ToString();

					// Debug entries are kept out of the daily file. Every entry, debug or not, is
					// copied to the trace file while tracing is on.
					if (s != null && !isDebug)
						fileLog.WriteLine(s);

					lock (log)
						if (traceFlag && traceFile != null)
						{
							traceFile.WriteLine(s);
							traceFile.Flush();
						}
				}

				fileLog.Flush();

				// Checked only after the drain and flush. The thread then closes both files before
				// it exits.
				if (_ShutDown)
					break;

				Thread.Sleep(50);
			}
			fileLog.Close();
			lock (log)
			{
				if (traceFile != null)
				{
					traceFile.Flush();
					traceFile.Close();
				}
				traceFile = null;
			}
		}

		internal static void deleteLog(int daysAgo)
		{
			daysAgo++; // protect against DLST
			try
			{
				DirectoryInfo logDir = new DirectoryInfo(ROOT + @"logs\");
				FileInfo[] logFiles = logDir.GetFiles("*.log");
				foreach (FileInfo file in logFiles)
				{
					DateTime dt = file.LastWriteTime;
					// 60*60*24*10,000,000 is the number of ticks in a day. With daysToKeepLog 7,
					// daysAgo becomes 8, and files last written more than 8 days ago are deleted.
					// Trace files also match *.log, so the rule applies to them too.
					if (dt.Ticks < DateTime.Now.Ticks - 60 * 60 * 24 * (long)(10 * 1000 * 1000) * daysAgo)
					{
						file.Delete();
					}
				}
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Turns a UTC time into local time plus its offset. In a zone one hour ahead of UTC the
		/// offset is 3600 seconds: 3600/60/60 gives "+01" and (3600/60)%60 gives "00", so the
		/// result ends "UTC+01:00".
		/// </summary>
		static private string LogDateTime(DateTime dt)
		{
			// now summer/winter could be wrong
			DateTime currentLocal = dt.ToLocalTime();
			// get offset in secs (local time - UTC)
			long offset = (currentLocal.Ticks - dt.Ticks) / TimeSpan.TicksPerSecond;

			return string.Format("{0} {1} UTC{2:+0#;-0#}:{3:0#} ",
				currentLocal.ToString("yyyy-MM-dd"), currentLocal.ToLongTimeString(),
				offset / 60 / 60, Math.Abs((offset / 60) % 60));
		}

		private static String getDateStr(DateTime t)
		{
			// Pads the year to four digits and the month and day to two, so a month of 3 becomes
			// "03".
			return string.Format("{0:000#}-{1:0#}-{2:0#}", t.Year, t.Month, t.Day);
		}

		private static String getTimeStr(DateTime t)
		{
			return string.Format("{0:0#}-{1:0#}-{2:0#}", t.Hour, t.Minute, t.Second);
		}

		/// <summary>
		/// close
		/// before close, close all running threads
		/// </summary>
		public void close()
		{
			_ShutDown = true;
			if (thread != null)
				if (thread.IsAlive)
					thread.Join();
		}
	}
}
