/*
 * Writes timestamped event lines to a daily log file through one background thread. WriteLine only
 * formats a line and puts it on a synchronized static queue. The thread is started by the
 * constructor of the single static Instance. It reads RootPath, creates a "logs" folder there if
 * needed, and then every 50 ms moves all queued lines into the current file and flushes it. close
 * asks the thread to do one more drain and flush and then stop.
 */
using VideoOS.Central.ServerAPI;
using System;
using System.IO;
using System.Threading;
using System.Collections;

namespace VideoOS.Central.Server
{
	public class EventLogManager
	{
		static private String ROOT = "";

		static private Queue baseEntries = new Queue();
		static private Queue entries = Queue.Synchronized(baseEntries);
		private ThreadStart threadStart;
		private Thread      thread;
		public int shutDown = 0;
		public static readonly EventLogManager Instance = new EventLogManager();
		public static bool DefaultLogging = false;

		private EventLogManager()
		{
			threadStart = new ThreadStart(run);
			thread      = new Thread (threadStart);
			thread.Name = "EventLogThread";
			thread.Start();
		}

		public void WriteLine(DateTime dateTime, string server, string item, string eventText)
		{
			// A DateTime with zero ticks, such as default(DateTime), is replaced by the current
			// UTC time, so callers can pass it to mean "now".
			if (dateTime.Ticks == 0) { dateTime = DateTime.Now.ToUniversalTime(); };
			// Server and item are padded to 30 characters so the columns line up; longer values
			// are kept whole.
			entries.Enqueue(string.Format("{0} {1}  {2} {3}", LogDateTime(dateTime), server.PadRight(30), item.PadRight(30), eventText));
		}

        private void run()
		{
			ROOT = Server.Instance.RootPath;

			if (!Directory.Exists(ROOT+"logs"))
			{
				Directory.CreateDirectory(ROOT+"logs");
			}
			int day = 0;
			StreamWriter file=null;
			// shutDown goes from 0 to 1 in close, and the loop sets it to 2 only after one more
			// drain and flush, so lines queued before close still get written.
			while (shutDown != 2)
			{
				// Day starts at 0, which matches no day of the month, so the first pass always
				// opens a file; after that, a change of local day closes that file and opens a new
				// one.
				if(day != DateTime.Now.Day)
				{
					if(file!=null) {file.Close();}
					string date = getDateStr(DateTime.Now);
					day = DateTime.Now.Day;
					string fileName = "Event" + date + ".log";
				
					// The file is opened for appending, so a restart on the same day adds to that
					// day's file.
					file = new StreamWriter(ROOT + "logs\\" + fileName, true);
					DateTime logTime = DateTime.Now.ToUniversalTime();
					file.WriteLine(string.Format("{0} {1}  {2} {3}", LogDateTime(logTime), "Info".PadRight(8), "Log".PadRight(20), "-------------------------- Version:3.7.0.0"));
				}
				while (entries.Count > 0)
				{
					file.WriteLine((string)entries.Dequeue());
				}
				file.Flush();
				if (shutDown == 1)
				{
					shutDown = 2;
				}
				Thread.Sleep(50);
			}
			if(file!=null) {file.Close();}
		}

		public void close()
		{
			shutDown = 1;
		}

		private static string  getDateStr(DateTime  t)  
		{
			return t.ToString("yyyy-MM-dd");
		}

        private static string LogDateTime(DateTime dt)
        {
            DateTime local = dt.ToLocalTime();
            // The offset is local minus UTC, in seconds: for UTC+05:30 it is 19800, giving hours
            // 19800/3600 = 5 and minutes (19800/60)%60 = 30, printed as "UTC+05:30".
            long offset = (local.Ticks - dt.Ticks) / TimeSpan.TicksPerSecond;

            return string.Format("{0}  {1} UTC{2:+0#;-0#}:{3:0#} ", local.ToString("yyyy-MM-dd"), local.ToLongTimeString(), offset / 3600, (offset / 60) % 60);
        }
    }
}
