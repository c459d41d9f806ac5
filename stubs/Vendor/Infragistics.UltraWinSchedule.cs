/*
 * Stand-in for the commercial calendar control library Infragistics.Win.UltraWinSchedule (not to be
 * had here), with what TimeProfileContentHolder uses to tell whether a moment lies in a time
 * profile. It reads appointments from a plain XML of its own (the time profile's definition):
 *
 *   <calendar>
 *     <appointment start="2024-01-01T08:00:00" end="2024-01-01T17:00:00"
 *                  allday="no" recurrence="none|daily|weekly" days="Monday Friday" until="2024-12-31"/>
 *   </calendar>
 *
 * Times are local, ISO 8601. Any element named appointment is read, at any depth. Without a
 * recurrence the appointment happens once, from start to end. A daily one happens every day from
 * start's date, a weekly one on the listed days (default: start's day of the week), each time from
 * start's time of day for the length of end - start, up to and including the until date (none: no
 * end). An all-day appointment covers the whole of each day it touches. GetDay gives the
 * appointments (occurrences, with their own start and end) that touch the day.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace Infragistics.Win.UltraWinSchedule
{
	public enum CalendarInfoCategories
	{
		All
	}

	public class DataBindings
	{
		public Control BindingContextControl { get; set; }
	}

	public class UltraCalendarInfo
	{
		class Definition
		{
			internal DateTime start, end;
			internal DateTime? until;
			internal bool allDay;
			internal string recurrence;
			internal List<DayOfWeek> days = new List<DayOfWeek>();
		}

		readonly List<Definition> definitions = new List<Definition>();

		public UltraCalendarInfo()
		{
			DataBindingsForAppointments = new DataBindings();
			DataBindingsForOwners = new DataBindings();
		}

		/// <summary>When false, the recurrence of appointments is ignored (each happens once).</summary>
		public bool AllowRecurringAppointments { get; set; }
		public DataBindings DataBindingsForAppointments { get; private set; }
		public DataBindings DataBindingsForOwners { get; private set; }

		public void LoadFromXml(Stream stream, CalendarInfoCategories categories)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(stream);
			definitions.Clear();
			foreach (XmlElement e in doc.GetElementsByTagName("appointment"))
			{
				Definition d = new Definition();
				d.start = DateTime.Parse(e.GetAttribute("start"), CultureInfo.InvariantCulture);
				d.end = DateTime.Parse(e.GetAttribute("end"), CultureInfo.InvariantCulture);
				string allDay = e.GetAttribute("allday").ToLowerInvariant();
				d.allDay = allDay == "yes" || allDay == "true" || allDay == "1";
				d.recurrence = e.GetAttribute("recurrence").ToLowerInvariant();
				if (e.HasAttribute("until"))
					d.until = DateTime.Parse(e.GetAttribute("until"), CultureInfo.InvariantCulture).Date;
				foreach (string day in e.GetAttribute("days").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
					d.days.Add((DayOfWeek)Enum.Parse(typeof(DayOfWeek), day, true));
				if (d.days.Count == 0)
					d.days.Add(d.start.DayOfWeek);
				definitions.Add(d);
			}
		}

		/// <summary>The day with the appointments that touch it; create is not needed here.</summary>
		public Day GetDay(DateTime date, bool create)
		{
			date = date.Date;
			List<Appointment> found = new List<Appointment>();
			foreach (Definition d in definitions)
			{
				TimeSpan length = d.end - d.start;
				bool recurring = AllowRecurringAppointments && (d.recurrence == "daily" || d.recurrence == "weekly");
				if (!recurring)
				{
					if (Touches(d, d.start, d.end, date))
						found.Add(new Appointment(d.start, d.end, d.allDay));
					continue;
				}
				// An occurrence that starts up to its length before the day may still reach into it.
				for (DateTime on = date.AddDays(-Math.Ceiling(length.TotalDays)); on <= date; on = on.AddDays(1))
				{
					if (on < d.start.Date || (d.until.HasValue && on > d.until.Value))
						continue;
					if (d.recurrence == "weekly" && !d.days.Contains(on.DayOfWeek))
						continue;
					DateTime start = on + d.start.TimeOfDay;
					if (Touches(d, start, start + length, date))
						found.Add(new Appointment(start, start + length, d.allDay));
				}
			}
			return new Day(date, found.ToArray());
		}

		static bool Touches(Definition d, DateTime start, DateTime end, DateTime day)
		{
			if (d.allDay)
				return start.Date <= day && day <= end.Date;
			return start < day.AddDays(1) && end >= day;
		}
	}

	public class Day
	{
		internal Day(DateTime date, Appointment[] appointments)
		{
			Date = date;
			Appointments = new AppointmentsSubset(appointments);
		}

		public DateTime Date { get; private set; }
		public bool HasActivity { get { return Appointments.All.Length > 0; } }
		public AppointmentsSubset Appointments { get; private set; }
	}

	public class AppointmentsSubset
	{
		internal AppointmentsSubset(Appointment[] all)
		{
			All = all;
		}

		public Appointment[] All { get; private set; }
	}

	public class Appointment
	{
		internal Appointment(DateTime start, DateTime end, bool allDay)
		{
			StartDateTime = start;
			EndDateTime = end;
			AllDayEvent = allDay;
		}

		public bool AllDayEvent { get; private set; }
		public DateTime StartDateTime { get; private set; }
		public DateTime EndDateTime { get; private set; }
	}
}
