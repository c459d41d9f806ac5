/*
 * Loads a time profile from calendar XML and answers whether a given moment falls inside one of
 * its appointments. The constructor loads every category of the XML into an UltraCalendarInfo.
 * EvaluateTime then looks up the day and checks its appointments, caching both the last day and
 * the last answer.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.IO;
using Infragistics.Win.UltraWinSchedule;

namespace VideoOS.Central.Server.Managers
{
    class TimeProfileContentHolder
    {
        string name;
        UltraCalendarInfo calendarInfo;

        /// <summary>
        /// The last moment asked and its answer; asking again for the same DateTime returns
        /// savedResult without a lookup.
        /// </summary>
        DateTime savedDateTime = new DateTime();
        bool savedResult = false;
        Infragistics.Win.UltraWinSchedule.Day day = null;

        internal TimeProfileContentHolder(string name, string timeXml)
        {
            this.name = name;

            calendarInfo = new UltraCalendarInfo();

            calendarInfo.AllowRecurringAppointments = true;

            // tell the infoInstance to use our control for input of the date of time
            Control c = new Control(); // for all your c needs
            // One bare Control serves as the binding context for both appointments and owners.
            calendarInfo.DataBindingsForAppointments.BindingContextControl = c;
            calendarInfo.DataBindingsForOwners.BindingContextControl = c;

            // we got text, but we wanted MemoryStream... so adapt
            MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(timeXml));
            calendarInfo.LoadFromXml(ms, CalendarInfoCategories.All);
        }

        internal bool EvaluateTime(DateTime dt)
        {
            if (dt != savedDateTime)
            {
                bool result = false;

                // we avoid calling GetDay for each check, if it has already been called on the same day
                if (day == null || day.Date.DayOfYear != dt.DayOfYear)
                {
                    // The day is fetched again only when the day of year changes.
                    day = calendarInfo.GetDay(dt, true);
                }
                if (day != null && day.HasActivity)
                {
                    foreach (Appointment appointment in day.Appointments.All)
                    {
                        // An all-day appointment matches any time; otherwise dt must lie between
                        // start and end, both included. Once a match is found, later appointments
                        // are not tested.
                        if (!result)
                            result = appointment.AllDayEvent || (appointment.StartDateTime <= dt && dt <= appointment.EndDateTime);
                    }
                }

                savedDateTime = dt;
                savedResult = result;
            }

            return savedResult;
        }
    }
}
