/*
 * Defines how the server keeps alarms, events, per-resource status values and alarm bookmarks in
 * SQL Server through ADO.NET. Alarms are addressed by a long id, and MaxAlarmId reports the
 * highest one stored. Status entries are keyed by a string resource id together with an
 * AlarmStatusType. The two storeEvent overloads differ only in taking the time as ticks or as a
 * date string. readAlarm returns a live SqlDataReader built on a connection the caller passes in,
 * for example one from getOpenConnection. That connection must stay open while the reader is read,
 * and it remains the caller's to close.
 */
using System;
using System.Collections;
using System.Data.SqlClient;
using VideoOS.Central.Shared.Alarm;
using VideoOS.Central.Shared.Info;

namespace VideoOS.Central.Server
{
    /// <summary>
    /// Managage read and write alarms and event in sql-table.
    /// </summary>
    public interface ISQLmanager
    {
        /// <summary>
        /// Get maximum alarm id (for alarms stored in DB)
        /// </summary>
        long MaxAlarmId { get; }

        /// <summary>
        /// After all is loaded into the DB Manager, this method is called - the DB Manager can implement event generation by Key 
        /// </summary>
        bool AfterLoad();

        /// <summary>
        /// Store an event in the sql-table.
        /// </summary>
        /// <param name="serverGuid">the Guid of server ID</param>
        /// <param name="server">The server firing event </param>
        /// <param name="camera">The camera id. Must be valid</param>
        /// <param name="itemType">The camera, hotzone etc.</param>
        /// <param name="text">The text that represent the event.</param>
        /// <param name="status">The detailed event id e.g. Alarm.Stop</param>
        /// <param name="priority">The priority</param>
        /// <param name="tick">Time in ticks</param>
        /// <param name="link">Link to data on server for e.g. manual played audio file or recorded image</param>
        void storeEvent(Guid serverGuid, string server, string camera, ItemType itemType, string text, string status, int priority, long tick, string link);

        /// <summary>
        /// Store an event in the sql-table.
        /// </summary>
        /// <param name="serverGuid">the Guid of server ID</param>
        /// <param name="server">The server firing event </param>
        /// <param name="camera">The camera id. Must be valid</param>
        /// <param name="itemType">The camera, hotzone etc.</param>
        /// <param name="text">The text that represent the event.</param>
        /// <param name="status">The detailed event id e.g. Alarm.Stop</param>
        /// <param name="priority">The priority</param>
        /// <param name="date">Timestamp of event</param>
        /// <param name="link">Link to data on server for e.g. manual played audio file or recorded image</param>
        void storeEvent(Guid serverGuid, string server, string camera, ItemType itemType, string text, string status, int priority, string date, string link);

        /// <summary>
        /// Store an alarm in the sql-table.
        /// </summary>
        /// <param name="serverGuid">the Guid of server ID</param>
        /// <param name="engineName">The engine name</param>
        /// <param name="cameraId">The camera id. Must be valid</param>
        /// <param name="cameraName">The camera name</param>
        /// <param name="itemType">The camera, hotzone etc.</param>
        /// <param name="alarmId">The alarm id</param>
        /// <param name="status">The current alarm condition</param>
        /// <param name="priority">The priority</param>
        /// <param name="tick">Time in ticks</param>
        /// <param name="link">Link to data on server for e.g. manual played audio file or recorded image</param>
        /// <param name="text">The text that represent the event. Can be short description of the alarm.</param>
        /// <param name="owner">The owner name</param>
        /// <param name="linkSources">Contain linked data to the alarm.</param>
        /// <param name="alarmRule">external alarm rule to map alarm</param>
        void storeAlarm(Guid serverGuid, string engineName, string cameraId, string cameraName, ItemType itemType, string alarmId, string status, int priority, long tick, string link, string text, string owner, Hashtable linkSources, int alarmRule);

        /// <summary>
        /// Read an alarm from sql-database
        /// </summary>
        /// <param name="id">Alarm identifier</param>
        /// <param name="connection">Son connection to DB, where the reader was created on</param>
        /// <returns>Sql Reader</returns>
        SqlDataReader readAlarm(long id, SqlConnection connection);

        /// <summary>
        /// Update alarm in sql-table
        /// </summary>
        /// <param name="id">Alarm id</param>
        /// <param name="description">Description</param>
        /// <param name="newState">New:0,In progress:1,Closed:2,Delayed:3</param>
        /// <param name="newOwner">New owner</param>
        /// <param name="author">Author</param>
        /// <param name="priority">Priority</param>
        /// <param name="tick">The time tick</param>
        void updateAlarm(long id, string description, AlarmInfo.stateEnum newState, string newOwner, string author, int priority, long tick);

        /// <summary>
        /// Sets the video clip of the alarm with the given id, the same long id used by readAlarm,
        /// updateAlarm and deleteAlarm, as a start and end pair of long values.
        /// </summary>
        void updateAlarmVideoClip(long id, long start, long end);

        /// <summary>
        /// Delete an alarm from sql-table
        /// </summary>
        /// <param name="id">The alarm id</param>
        void deleteAlarm(long id);

        /// <summary>
        /// Save status for a ressource (camera/hotzone...) in a hash table and store it to local files
        /// </summary>
        /// <param name="id">The status id (camera id)</param>
        /// <param name="statustype">Obsolete. Use AlarmStatusType.IsLocked (Alarm is locked) </param>
        /// <param name="displayname">Name of item</param>
        /// <param name="value">1 or 0 - represent True or False or e.g. a bitmask where each bit represent true or false</param>
        void saveStatus(string id, AlarmStatusType statustype, string displayname, long value);

        /// <summary>
        /// Takes the same resource id, status type, display name and value as saveStatus, and the
        /// value follows the same convention: a bitmask of 5 (binary 101) marks bits 0 and 2 as
        /// true.
        /// </summary>
        void storeStatus(string id, AlarmStatusType statustype, string displayname, long value);

        /// <summary>
        /// Removes only the entry matching both the resource id and the status type, so other
        /// status types kept for the same id are not named by this call.
        /// </summary>
        void deleteStatus(string id, AlarmStatusType statustype);

        /// <summary>
        /// Overload that takes only the resource id, with no status type to narrow which entries
        /// are meant.
        /// </summary>
        void deleteStatus(string id);

        /// <summary>
        /// Unlike saveStatus and storeStatus it takes no display name, so only the value of the
        /// entry keyed by id and status type is passed.
        /// </summary>
        void updateStatus(string id, AlarmStatusType statustype, long value);

        /// <summary>
        /// Returns the long value for one id and status type; a bitmask value is tested by masking,
        /// so value &amp; 4 is nonzero when bit 2 is set.
        /// </summary>
        long readStatus(string id, AlarmStatusType statustype);

        /// <summary>
        /// Returns every entry of one status type in a non-generic Hashtable, whose keys and values
        /// are untyped objects that callers must cast.
        /// </summary>
        Hashtable readStatusAll(AlarmStatusType statustype);

        /// <summary>
        /// Save bookmark
        /// </summary>
        void saveBookmarks(AlarmManagementInfo ami, string username);

        /// <summary>
        /// Delete bookmark
        /// </summary>
        /// <param name="id">The alarm id</param>
        void deleteBookmarks(long id);

        /// <summary>
        /// Read bookmark
        /// </summary>
        /// <param name="id">The alarm id</param>
        AlarmManagementInfo readBookmarks(long id);

        /// <summary>
        /// Closes the manager's database access as a whole and takes no argument, unlike readAlarm,
        /// which works on a connection supplied by the caller.
        /// </summary>
        void closeDB();

        /// <summary>
        /// Return an open connection to caller
        /// </summary>
        /// <returns>An open connection to SQL-server</returns>
        SqlConnection getOpenConnection();
    }
}
