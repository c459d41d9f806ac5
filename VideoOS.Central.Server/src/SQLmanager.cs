/*
 * Stores security-camera alarms, their update history, status values and bookmarks in SQL Server,
 * and keeps an in-memory counter for alarm ids. The constructor retries until a connection opens
 * and openDB succeeds; openDB creates any missing tables, adds the newer ALARMS columns, widens
 * CAMERA and seeds the id counter. AfterLoad then rebuilds the alarm manager from each alarm's
 * head row, the ALARMS row with seq 0. Later updates append history rows with rising seq and also
 * overwrite that head row. Alarm rows go through the shared connection behind AlarmConnection,
 * while status and bookmark work opens short-lived connections from getOpenConnection, and most
 * database work locks on the instance itself.
 */
using System;
using System.Data;
using System.Threading;
using System.Collections;

using VideoOS.Central.Shared.Alarm;
using VideoOS.Central.Shared.Info;
using VideoOS.Central.Shared.Util;
using VideoOS.Central.Shared.Command;
using VideoOS.Central.Util;

using System.Data.SqlClient;
using VideoOS.Central.Server;
using VideoOS.Central.Server.Managers;
using VideoOS.Central.Server.PlugIn;

namespace VideoOS.Central.Server
{
    /// <summary>
    /// Class implements the ISQLmanager using an SQL Server database.
    /// </summary>
    public class SQLmanager : ISQLmanager
    {
        /// <summary>
        /// ALARMS holds one head row per alarm with seq 0, plus one history row per update with seq
        /// 1, 2 and so on, so id repeats across rows. That is why id gets only the plain,
        /// non-unique ALARMIX index and no primary key.
        /// </summary>
        private static string tblALARMS = "CREATE table ALARMS ( id INT, seq INT, serverGuid varchar(40), server varchar(64), camera varchar(256), classification varchar(64), text varchar(1000), status varchar(128), link varchar(128), priority tinyint, datetick bigint, videoclipstart bigint, videoclipend bigint, lastupdate bigint, state tinyint,oper varchar(128),author varchar(128), alarmrule int )";
        /// <summary>
        /// Unlike ALARMS, EVENTS numbers its rows itself through an identity primary key.
        /// </summary>
        private static string tblEVENTS = "CREATE table EVENTS ( id INT IDENTITY PRIMARY KEY, serverGuid varchar(40), server varchar(64), camera varchar(64), classification varchar(64), text varchar(128), status varchar(128), link varchar(128), priority tinyint, datetick bigint, lastupdate bigint )";
        /// <summary>
        /// STATUS has no key, so a row is found by the pair of id and statustype. saveStatus checks
        /// for an existing pair before it inserts, while storeStatus inserts without checking.
        /// </summary>
        private static string tblSTATUS = "CREATE table STATUS ( id varchar(64), statustype INT, displayname varchar(128), value BIGINT )";
        /// <summary>
        /// One row per bookmark: seq is the bookmark's position in the alarm's list and datetime
        /// holds DateTime ticks, as saveBookmarks writes them and readBookmarks reads them back.
        /// </summary>
        private static string tblBOOKMARKS = "CREATE table BOOKMARKS (id INT, seq INT, datetime BIGINT, username varchar(128))";
        private static string keyALARMS = "CREATE INDEX ALARMIX ON ALARMS (id)";
        private static string keyBOOKMARKS = "CREATE INDEX BOOKMARKIX ON BOOKMARKS (id)";
        /// <summary>
        /// Shared connection for schema creation and alarm rows. Code reaches it through
        /// AlarmConnection, which replaces it when its state is not Open; closeDB sets it back to
        /// null.
        /// </summary>
        private SqlConnection _connection;
        private Server srv;

        /// <summary>
        /// The lock object is the instance itself, so any outside code that locks on this
        /// SQLmanager competes for the same lock as the database methods here.
        /// </summary>
        private object SyncRoot
        {
            get { return this; }
        }

        /// <summary>
        /// Id the next stored alarm will receive. openDB sets it to MAX(id)+1 from ALARMS, which is
        /// 1 for an empty table, and storeAlarm post-increments it once per alarm; with stored ids
        /// up to 41 the next alarm gets 42.
        /// </summary>
        private long nextAlarmId = 1;

        // constructor for SQLmanager
        /// <summary>
        /// Initialize a new instance of <see cref="SQLmanager"/> class,
        /// waiting until the database connection is open and the tables are prepared.
        /// </summary>
        public SQLmanager(Server server)
        {
            // srv must be assigned before the loop, because AlarmConnection and getOpenConnection
            // call srv.StopService when a connection cannot be opened.
            srv = server;
            // wait for remote Sql server to be ready
            while (!Server.ShuttingDown && (_connection == null || _connection.State != ConnectionState.Open))
            {
                // Each pass creates or reopens the shared connection and then runs openDB. An
                // SqlException is logged and retried after 15 seconds, so the constructor blocks
                // until the database answers or Server.ShuttingDown is set. Any other exception
                // type leaves the constructor.
                try
                {
                    // The getter is read only for its side effect of assigning _connection, which
                    // the loop condition then tests.
                    SqlConnection Dummy = AlarmConnection;
                    openDB();
                }
                catch (SqlException e)
                {
                    Log.Error("SQLmanager", "Info: " + e.Message);
                    Thread.Sleep(15000);
                }
            }
            // Reached when shutdown ended the loop before a connection was open.
            if (_connection == null || _connection.State != ConnectionState.Open)
            {
                throw new Exception("Unable to open Database");
            }
        }

        /// <summary>
        /// Creates the shared connection on first use and replaces it whenever its state is not
        /// Open. The old connection is closed first and any error from that close is ignored.
        /// getOpenConnection throws when Open fails, so a failed reopen normally leaves by that
        /// exception after stopping the service.
        /// </summary>
        private SqlConnection AlarmConnection
        {
            get
            {
                if (_connection == null)
                    _connection = getOpenConnection();

                if (_connection.State != ConnectionState.Open)
                {
                    // If connection is broken clean it and reopen
                    try
                    {
                        _connection.Close();
                    }
                    catch { } // Already closed

                    _connection = getOpenConnection();

                    // This second check covers a connection that came back from getOpenConnection
                    // without being Open; the service is stopped but the connection is still
                    // returned.
                    if (_connection.State != ConnectionState.Open)
                    {
                        Log.Error("SQLManager", "Database connection cannot be established - stopping server!");

                        // Shutdown server - cannot handle alarms if no database
                        srv.StopService();
                    }
                }
                return _connection;
            }
        }

        /// <summary>
        /// Gets maximum id used.
        /// </summary>
        public long MaxAlarmId
        {
            // nextAlarmId is the next unused id, so one less is the highest id used so far: 42
            // gives 41, and before openDB runs the result is 0.
            get { return nextAlarmId - 1; }
        }

        /// <summary>
        /// Upgrades the schema in a fixed order. Missing tables come first, so that findFields and
        /// findColumnSize find ALARMS. Then the columns that may be missing are appended, CAMERA is
        /// widened, and last the id counter is seeded. Names are compared in upper case because
        /// findTables and findFields upper-case what the database returns.
        /// </summary>
        private void openDB()
        {
            // findTables and the other schema helpers open their own connections from
            // getOpenConnection, separate from _connection.
            ArrayList tables = findTables();
            try
            {
                if (!tables.Contains("ALARMS"))
                {
                    // createDB rethrows any failure, which ends openDB; the constructor retries
                    // only when that failure is an SqlException.
                    createDB("ALARMS", tblALARMS, keyALARMS);
                }
                if (!tables.Contains("EVENTS"))
                {
                    createDB("EVENTS", tblEVENTS, null);
                }
                if (!tables.Contains("STATUS"))
                {
                    createDB("STATUS", tblSTATUS, null);
                }
                if (!tables.Contains("BOOKMARKS"))
                {
                    createDB("BOOKMARKS", tblBOOKMARKS, keyBOOKMARKS);
                }
                // A table without these columns gets them appended as nullable columns, so its
                // existing rows hold NULL there; AfterLoad turns a NULL into 0. tableAdd logs a
                // failed add and does not throw, so startup continues without the column.
                ArrayList fields = findFields("ALARMS");
                if (!fields.Contains("ALARMRULE"))
                {
                    tableAdd("ALARMS", "ALARMRULE", "INT");
                }
                if (!fields.Contains("VIDEOCLIPSTART"))
                {
                    tableAdd("ALARMS", "VIDEOCLIPSTART", "BIGINT");
                }
                if (!fields.Contains("VIDEOCLIPEND"))
                {
                    tableAdd("ALARMS", "VIDEOCLIPEND", "BIGINT");
                }
                // Changed field sizes for existing installs
                if (findColumnSize("ALARMS", "CAMERA") < 256)
                {
                    // findColumnSize returns 0 when it finds no row, so a missing CAMERA column
                    // also leads here; the alter then fails and is only logged.
                    tableAlterColumn("ALARMS", "CAMERA", "varchar(256)");
                }

                string sql;
                SqlCommand cmd;

                // No need for unique alarmid's - id's are uniqe per server/rule/server/time
                sql = "SET IDENTITY_INSERT ALARMS ON";
                cmd = new SqlCommand(sql, AlarmConnection);

                // MAX returns DBNull on an empty table, which sets 0 before the increment, so the
                // first alarm gets id 1. With a highest stored id of 41, the counter becomes 42.
                // The cast to int matches the INT column.
                sql = "SELECT MAX(id) FROM ALARMS";
                cmd = new SqlCommand(sql, AlarmConnection);
                object o = cmd.ExecuteScalar();
                if (o != null && o.GetType() != typeof(DBNull))
                    nextAlarmId = (int)o;
                else
                    nextAlarmId = 0;
                nextAlarmId++;
            }
            catch (Exception e)
            {
                // Rethrowing hands the failure to the constructor, which retries on SqlException
                // and passes any other type to its caller.
                throw e;
            }
        }

        // Function called after configuration data are read from the server
        /// <summary>
        /// Function is called after the configuration data are read from the server.
        /// </summary>
        /// <returns>
        /// True if the call succeeds.
        /// </returns>
        public bool AfterLoad()
        {
            // Only head rows, those with seq 0, are read, so each alarm is added once with the
            // state, owner and priority that updateAlarm last wrote to it. Any exception is logged
            // and the method still returns true, so alarms added before the failure stay in the
            // alarm manager.
            SqlDataReader r = null;
            try
            {
                // Read any unresolved alarms
                string sql = "SELECT id,server,camera,text,status,priority,datetick,lastupdate,state,oper,serverGuid,alarmrule,videoclipstart,videoclipend FROM ALARMS where seq=0";
                SqlCommand cmd = new SqlCommand(sql, AlarmConnection);

                // The reader runs on the shared connection, which cannot run another command until
                // the reader is closed, unless MARS is enabled.
                r = cmd.ExecuteReader();
                if (r == null)
                {
                    return true;
                }

                Hashtable linksources = null;
                while (r.Read())
                {
                    // Ordinals follow the SELECT list. GetString throws on NULL, so a head row
                    // with NULL in columns 1 to 10 ends the whole load through the outer catch.
                    int alarmId = r.GetInt32(0);
                    string engineName = r.GetString(1);
                    string cameraId = r.GetString(2);
                    // The text column holds the value that storeAlarm passed in its text position,
                    // so it returns to that same position in the AlarmInfo.
                    string cameraName = r.GetString(3);   // Name another thing for the future
                    string status = r.GetString(4);
                    // priority and state are tinyint columns, so they are read as bytes and
                    // widened to int.
                    int prio = r.GetByte(5);
                    long tick = r.GetInt64(6);
                    long updTick = r.GetInt64(7);
                    int state = r.GetByte(8);
                    string owner = r.GetString(9);
                    // storeAlarm writes serverGuid as the Guid's string form, which this
                    // constructor parses back; a malformed value throws and ends the load.
                    Guid serverGuid = new Guid(r.GetString(10));
                    int ruleid = 0;
                    long clipstart = 0;
                    long clipend = 0;

                    // These three columns can be NULL in rows that existed before openDB appended
                    // them. GetInt32 and GetInt64 throw on NULL, and each catch leaves the default
                    // of 0.
                    try { ruleid = r.GetInt32(11); }
                    catch (Exception) { }
                    try { clipstart = r.GetInt64(12); }
                    catch (Exception) { }
                    try { clipend = r.GetInt64(13); }
                    catch (Exception) { }

                    // Link sources are not stored in ALARMS, so they come from the alarm rule's
                    // configuration; when the rule lookup returns null, the alarm gets null link
                    // sources.
                    ConfigAlarmDetail cad = ConfigAlarmManager.Instance.getConfigAlarmDetail(ruleid);
                    if (cad == null)
                    {
                        linksources = null;
                    }
                    else
                    {
                        linksources = cad.linkSources;
                    }

                    // The stored tinyint is cast directly to the enum, with no check that the
                    // value is defined.
                    AlarmInfo.stateEnum myState = (AlarmInfo.stateEnum)state;

                    srv.getAlarmManager().add(new AlarmInfo(ruleid, alarmId, serverGuid, engineName, cameraId, status, cameraName, prio, tick, updTick, myState, owner, linksources, clipstart, clipend));
                }
            }
            catch (Exception e)
            {
                Log.Error(e.Source + "::openCreateDB", "exception=" + e);
            }
            finally
            {
                // Closing the reader, also after a failed row, frees the shared connection for the
                // next command.
                if (r != null)
                    r.Close();
            }
            return true;
        }


        // store event in account server database

        /// <summary>
        /// Store an event in the server database.
        /// </summary>
        /// <param name="serverGuid"></param>
        /// <param name="server">Name of recording server.</param>
        /// <param name="camera">Name of camera.</param>
        /// <param name="text">Description of the alarm.</param>
        /// <param name="priority">Priority
        ///  1 = low
        ///  2 = medium
        ///  3 = high
        ///  4 = success
        /// </param>
        /// <param name="tick">DateTime as long in ticks</param>
        /// <param name="link">Reference to video sequence.</param>
        public void storeEvent(Guid serverGuid, string server, string camera, ItemType itemType, string text, string status, int priority, long tick, string link)
        {
            // One EVENTS row per event, every value a parameter; the identity column numbers it and
            // lastupdate is the time of storing, as in ALARMS.
            ExecuteCommand("INSERT into EVENTS (serverGuid,server,camera,classification,text,status,link,priority,datetick,lastupdate) VALUES (@serverGuid,@server,@camera,@classification,@text,@status,@link,@priority,@datetick,@lastupdate)",
                new SqlParameter("@serverGuid", serverGuid.ToString()), new SqlParameter("@server", server ?? ""), new SqlParameter("@camera", camera ?? ""),
                new SqlParameter("@classification", itemType.ToClassification()), new SqlParameter("@text", text ?? ""), new SqlParameter("@status", status ?? ""),
                new SqlParameter("@link", link ?? ""), new SqlParameter("@priority", priority), new SqlParameter("@datetick", tick),
                new SqlParameter("@lastupdate", DateTime.Now.ToUniversalTime().Ticks));
        }

        /// <summary>
        /// Store an alarm in the server database.
        /// </summary>
        /// <param name="serverGuid"></param>
        /// <param name="server">Name of recording server.</param>
        /// <param name="camera">Name of camera.</param>
        /// <param name="text">Description of the alarm.</param>
        /// <param name="priority">Priority
        ///  0 = low
        ///  1 = medium
        ///  2 = high
        ///  3 = success
        /// </param>
        /// <param name="date">Date of alarm in roundtrip format</param>
        /// <param name="link">Reference to video sequence.</param>
        public void storeEvent(Guid serverGuid, string server, string camera, ItemType itemType, string text, string status, int priority, string date, string link)
        {
        }



        /// <summary>
        /// Stores Alarm
        /// </summary>
        /// <param name="serverGuid"></param>
        /// <param name="engineName">Name of recording server.</param>
        /// <param name="cameraId">Name of camera.</param>
        /// <param name="text">Description of the alarm.</param>
        /// <param name="priority">Priority
        ///  0 = low
        ///  1 = medium
        ///  2 = high
        ///  3 = success
        /// </param>
        /// <param name="tick">Event time stamp in ticks</param>
        /// <param name="link">Reference to video sequence.</param>
        /// <param name="linkSources">Sources for a given link - if blank, alarmsource is used</param>
        /// <param name="alarmRule">Alarm rule id</param>
        public void storeAlarm(Guid serverGuid, string engineName, string cameraId, string cameraName, ItemType itemType, string alarmId, string status, int priority, long tick, string link, string text, string owner, Hashtable linkSources, int alarmRule)
        {
            // DataBase overflow...
            try
            {
                // fix inconsistancies
                status = status.Replace('\'', ' ');		// Replace ' to avoid database error
                // Single quotes in status, text and engineName become spaces before anything is
                // logged or stored. A null status, text or engineName throws in this block, so the
                // alarm is neither added to the alarm manager nor inserted, and the error is only
                // logged.
                text = text.Replace('\'', ' ');		// Replace ' to avoid database error
                engineName = engineName.Replace('\'', ' ');		// Replace ' to avoid database error

                // When the item type gives no classification and the item is a plug-in, the
                // plug-in manager maps the server and item id to one.
                string classification = itemType.ToClassification();
                if (classification == "" && itemType == ItemType.PlugInItem)
                {
                    classification = PluginManager.Instance.PlugInTypeToClassification(serverGuid, cameraId);
                }

                // A null link is stored as an empty string.
                if (link == null)
                    link = "";
                else
                    link = link.Replace('\'', ' ');		// Replace ' to avoid database error

                // nowUtc ticks become lastupdate both in memory and in the row, while tick, the
                // event time, goes to datetick.
                DateTime nowUtc = DateTime.Now.ToUniversalTime();

                // Priorities below 1 are raised to 1, so a priority of 0 or a negative one is
                // stored and held in memory as 1.
                if (priority < 1)
                    priority = 1;

                // Adding alarm id number (alarm guid) to status field also, to make it easier to keep track of alarms moving around between clients
                status = alarmId + ":" + status;

                // Every new alarm starts with an empty clip range; updateAlarmVideoClip later
                // writes it to the head row.
                long clipstart = 0;
                long clipend = 0;

                // After the alarm id prefix is added, a status longer than 124 characters is cut
                // to 124 plus "...", at most 127 characters, which fits the varchar(128) column.
                // For example, alarm id "A1" with a 200-character status gives 203 characters,
                // stored as the first 124 and "...".
                if (status.Length > 124) // mod with link removed due to problems viewing videoclips if only event is recieved
                    status = status.Substring(0, 124) + "...";

                // The post-increment takes the current counter as this alarm's id and advances it
                // for the next alarm, under the lock so that two alarms never get the same id; the
                // log entry shows that id.
                long id;
                lock (SyncRoot)
                    id = nextAlarmId++;
                Log.Entry(new SimpleLogEntry(SimpleLogEntry.LogContent.Data, "New Alarm, id=" + id + ", item=" + engineName + "." + cameraName, new DateTime(tick), status));

                // The alarm reaches the alarm manager before the INSERT runs. If the insert fails,
                // the alarm stays in memory but AfterLoad will not reload it after a restart.
                srv.getAlarmManager().add(new AlarmInfo(alarmRule, id, serverGuid, engineName, cameraId, status, text, priority, tick, nowUtc.Ticks, AlarmInfo.stateEnum.New, owner, linkSources, clipstart, clipend));
                // Numbers and the Guid string are formatted into the statement, while the
                // free-text fields are passed as parameters. seq 0 marks the head row, author is
                // empty and state is the integer value of New.
                string cmd = string.Format("INSERT into ALARMS (id,seq,server,camera,classification,text,status,priority,datetick,lastupdate,link,state,oper,author,serverGuid,alarmrule,videoClipStart,videoClipEnd) VALUES ({0},0,@server,@camera,@classification,@text,@status,{1},{2},{3},@link,'{4}',@oper,'','{5}',{6},{7},{8})",
                    id, priority, tick, nowUtc.Ticks, (int)AlarmInfo.stateEnum.New, serverGuid.ToString(), alarmRule, clipstart, clipend);

                // The lock keeps commands on the shared connection running one at a time.
                lock (SyncRoot)
                {
                    SqlCommand check = new SqlCommand(cmd, AlarmConnection);
                    check.Parameters.AddWithValue("@server", engineName);
                    check.Parameters.AddWithValue("@camera", cameraId ?? "");
                    check.Parameters.AddWithValue("@classification", classification ?? "");
                    check.Parameters.AddWithValue("@text", text);
                    check.Parameters.AddWithValue("@status", status);
                    check.Parameters.AddWithValue("@link", link);
                    check.Parameters.AddWithValue("@oper", owner ?? "");
                    check.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                Log.Error("SQLmanager::storeAlarm", "exception=" + e);
            }
        }

        // Read the alarm log
        /// <summary>
        /// Function reads the log of a specific alarm id.
        /// </summary>
        /// <param name="id">
        /// Id of alarm to read log for.
        /// </param>
        /// <param name="connection">
        /// Database connection object.
        /// </param>
        /// <returns>
        /// Returns a SqlDataReader instance filled with all associated sequence numbers,
        /// description of the change made, datetime, state before change, and owner.
        /// </returns>
        public SqlDataReader readAlarm(long id, SqlConnection connection)
        {
            // Returns every row of one alarm, newest update first, because seq rises with each
            // update and the head row with seq 0 comes last. The reader is returned open on
            // connection, so the caller owns it and must close it before that connection can run
            // another command.
            string cmd = "SELECT seq,text,datetick,state,author,priority FROM ALARMS WHERE id=" + id + " ORDER BY seq DESC";
            SqlCommand proc;
            SqlDataReader data;
            // The lock covers only starting the query; the caller reads the rows after the lock is
            // released.
            lock (SyncRoot)
            {
                proc = new SqlCommand(cmd, connection);
                data = proc.ExecuteReader();
            }
            return data;
        }

        /// <summary>
        /// Function updates an Alarm instance.
        /// </summary>
        /// <param name="id">
        /// Alarm id.
        /// </param>
        /// <param name="description">
        /// Description of the changed made.
        /// </param>
        /// <param name="newState">
        /// New state.
        /// </param>
        /// <param name="newOwner">
        /// Name of the new owner.
        /// </param>
        /// <param name="author">
        /// Name of the alarm data update author.
        /// </param>
        public void updateAlarm(long id, string description, AlarmInfo.stateEnum newState, string newOwner, string author, int priority, long tick)
        {
            // DataBase overflow...
            description = description.Replace('\'', ' ');		// Replace ' to avoid database error

            // Each update runs two steps under one lock: it appends a history row, then overwrites
            // the head row, so AfterLoad reloads the latest state and owner.
            lock (SyncRoot)
            {
                try
                {
                    DateTime nowUtc = DateTime.Now.ToUniversalTime();

                    Log.Entry(new SimpleLogEntry(SimpleLogEntry.LogContent.Data, "Update Alarm:" + id + " state=" + newState + ",owner=" + newOwner, nowUtc, "By:" + author));

                    // INSERT ... SELECT numbers the new row MAX(seq)+1 over the alarm's existing
                    // rows, so an alarm with rows seq 0 and 1 gets seq 2. The history row holds
                    // the description in text, the new state, the priority and tick as datetick,
                    // and leaves server, camera, classification, link and status empty.
                    string cmd = string.Format("INSERT into ALARMS (id,seq,server,camera,classification,text,state,priority,datetick,lastupdate,link,oper,author,status) SELECT {0},MAX(seq) + 1,'','','',@text,{1},{2},{3},{4},'',@oper,@author,'' FROM ALARMS WHERE id={0}", id, (int)newState, priority, tick, nowUtc.Ticks);

                    SqlCommand proc = new SqlCommand(cmd, AlarmConnection);
                    proc.Parameters.AddWithValue("@text", description);
                    proc.Parameters.AddWithValue("@oper", newOwner ?? "");
                    proc.Parameters.AddWithValue("@author", author ?? "");
                    proc.ExecuteNonQuery();

                    // Only states whose integer value is above 0 rewrite the head row's state,
                    // owner and priority. A state with value 0 adds just the history row and
                    // leaves the head row unchanged.
                    int iState = (int)newState;
                    if (iState > 0)
                    {
                        cmd = "UPDATE ALARMS SET state=" + iState + ",oper=@oper,priority=" + priority + " WHERE id=" + id + " AND seq=0";
                        proc = new SqlCommand(cmd, AlarmConnection);
                        proc.Parameters.AddWithValue("@oper", newOwner ?? "");
                        proc.ExecuteNonQuery();
                    }
                }
                catch (Exception e)
                {
                    Log.Error("SQLmanager::updateAlarm", "exception=" + e);
                }
            }
        }

        /// <summary>
        /// Function updates the videoClipStart and/or videoClipEnd (unix timestamp in msec) of an Alarm instance.
        /// </summary>
        /// <param name="id">
        /// Alarm id.
        /// </param>
        public void updateAlarmVideoClip(long id, long start, long end)
        {
            lock (SyncRoot)
            {
                try
                {
                    // Only the head row holds the clip range, and both bounds are overwritten
                    // together, so a caller that changes one bound must pass the current value of
                    // the other.
                    string cmd = "UPDATE ALARMS SET videoClipStart=" + start + ",videoClipEnd=" + end + " WHERE id=" + id + " AND seq=0";
                    SqlCommand proc = new SqlCommand(cmd, AlarmConnection);
                    proc.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    Log.Error("SQLmanager::updateAlarmVideoClip", "exception=" + e);
                }
            }
        }

        /// <summary>
        /// Function deletes all adjacent sequence numbers of the Alarm instance.
        /// </summary>
        /// <param name="id">
        /// The alarm id
        /// </param>
        public void deleteAlarm(long id)
        {
            try
            {
                lock (SyncRoot)
                {
                    // Removes the head row and every history row of the alarm in one statement.
                    // The bookmarks are then deleted on a separate connection outside the lock; an
                    // exception in this first step skips that.
                    SqlCommand proc = new SqlCommand("DELETE FROM ALARMS WHERE id=" + id, AlarmConnection);
                    proc.ExecuteNonQuery();
                }
                deleteBookmarks(id);
            }
            catch (Exception e)
            {
                Log.Error("SQLmanager::deleteAlarm", "exception:" + e);
            }
        }

        /// <summary>
        /// Function updates/adds a status in the database.
        /// </summary>
        /// <param name="id">
        /// Id of the status.
        /// </param>
        /// <param name="statustype">
        /// Type of the staus.
        /// </param>
        /// <param name="displayname">
        /// Name of the status.
        /// </param>
        /// <param name="value">
        /// Value of the status.
        /// </param>
        public void saveStatus(string id, AlarmStatusType statustype, string displayname, long value)
        {
            try
            {
                // A null display name falls back to the id.
                if (displayname == null)
                    displayname = id;
                displayname = displayname.Replace('\'', ' ');		// Replace ' to avoid database error
                // Status work uses its own connection from getOpenConnection rather than the
                // shared alarm connection, and closes it at the end.
                SqlConnection connection = getOpenConnection();

                string sql;
                SqlCommand proc;
                SqlDataReader data;
                // The read and the following write run under one lock, so two saveStatus calls on
                // this instance for the same id and type cannot both find no row and both insert.
                lock (SyncRoot)
                {
                    sql = "SELECT value FROM STATUS where id=@id AND statustype=" + (int)statustype;
                    proc = new SqlCommand(sql, connection);
                    proc.Parameters.AddWithValue("@id", id ?? "");
                    data = proc.ExecuteReader();
                    if (data == null)
                        return;		// Error exit

                    // The reader must be closed before the next command on the same connection can
                    // run. An existing row gets only its value updated and keeps its displayname.
                    if (data.Read())	// has status record
                    {
                        data.Close();
                        sql = "UPDATE STATUS SET value=" + value + " WHERE id=@id AND statustype=" + (int)statustype;
                        proc = new SqlCommand(sql, connection);
                        proc.Parameters.AddWithValue("@id", id ?? "");
                        proc.ExecuteNonQuery();
                    }
                    else
                    {
                        data.Close();
                        sql = string.Format("INSERT into STATUS (id,displayname,statustype,value) VALUES (@id,@displayname,{0},{1})", (int)statustype, value);
                        proc = new SqlCommand(sql, connection);
                        proc.Parameters.AddWithValue("@id", id ?? "");
                        proc.Parameters.AddWithValue("@displayname", displayname);
                        proc.ExecuteNonQuery();
                    }
                }
                connection.Close();
            }
            catch (Exception e)
            {
                Log.Error("SQLmanager::storeStatus", e.Message);
            }
        }

        /// <summary>
        /// Runs one non-query on a new connection from getOpenConnection and then closes it. Errors
        /// are logged and not rethrown, so storeStatus, deleteStatus, updateStatus and
        /// deleteBookmarks cannot tell whether their statement ran.
        /// </summary>
        private void ExecuteCommand(string cmd, params SqlParameter[] parameters)
        {
            try
            {
                SqlConnection connection = getOpenConnection();

                SqlCommand proc = new SqlCommand(cmd, connection);
                proc.Parameters.AddRange(parameters);
                proc.ExecuteNonQuery();
                connection.Close();
            }
            catch (Exception e)
            {
                Log.Error("ExecuteCommand", e.Message);
            }
        }

        /// <summary>
        /// Function stores a new status in the database.
        /// </summary>
        /// <param name="id">
        /// Id of the status.
        /// </param>
        /// <param name="statustype">
        /// Type of the staus.
        /// </param>
        /// <param name="displayname">
        /// Name of the status.
        /// </param>
        /// <param name="value">
        /// Value of the status.
        /// </param>
        public void storeStatus(string id, AlarmStatusType statustype, string displayname, long value)
        {
            // Inserts without checking for an existing row, so calling it twice with the same id
            // and type leaves two rows; saveStatus updates a row in place instead.
            string cmd = string.Format("INSERT into STATUS (id,displayname,statustype,value) VALUES (@id,@displayname,{0},{1})", (int)statustype, value);

            ExecuteCommand(cmd, new SqlParameter("@id", id ?? ""), new SqlParameter("@displayname", displayname ?? ""));
        }

        /// <summary>
        /// Function deletes a status from the database with specified id.
        /// </summary>
        /// <param name="id">
        /// Status id.
        /// </param>
        /// <param name="statustype">
        /// The status type.
        /// </param>
        public void deleteStatus(string id, AlarmStatusType statustype)
        {
            // Removes only the rows of the given status type.
            string cmd = "DELETE FROM STATUS WHERE id=@id AND statustype=" + (int)statustype;

            ExecuteCommand(cmd, new SqlParameter("@id", id ?? ""));
        }

        public void deleteStatus(string id)
        {
            // Removes the id's rows of every status type.
            string cmd = "DELETE FROM STATUS WHERE id=@id ";

            ExecuteCommand(cmd, new SqlParameter("@id", id ?? ""));
        }

        /// <summary>
        /// Function updates a status in the database.
        /// </summary>
        /// <param name="id">
        /// Id descriping which status to be updated.
        /// </param>
        /// <param name="statustype">
        /// Type of the status.
        /// </param>
        /// <param name="value">
        /// The new value.
        /// </param>
        public void updateStatus(string id, AlarmStatusType statustype, long value)
        {
            // Changes nothing when no row matches; unlike saveStatus, it never inserts.
            string cmd = "UPDATE STATUS SET value=" + value + " WHERE id=@id AND statustype=" + (int)statustype;

            ExecuteCommand(cmd, new SqlParameter("@id", id ?? ""));
        }

        /// <summary>
        /// Function reads a status from the database.
        /// </summary>
        /// <param name="id">
        /// Id descriping which status to be updated.
        /// </param>
        /// <param name="statustype">
        /// Type of the status.
        /// </param>
        public long readStatus(string id, AlarmStatusType statustype)
        {
            SqlConnection connection = null;
            try
            {
                // Returns 0 both when no row matches and on any error, so a stored 0 looks the
                // same as a missing row. The finally block closes the connection on every path,
                // including the early return.
                connection = getOpenConnection();

                string sql = "SELECT value FROM STATUS where id=@id AND statustype=" + (int)statustype;
                SqlCommand proc = new SqlCommand(sql, connection);
                proc.Parameters.AddWithValue("@id", id ?? "");
                SqlDataReader data = proc.ExecuteReader();
                long value = 0;
                if (data == null)
                    return 0;		// Error exit

                if (data.Read())
                    value = data.GetInt64(0);
                data.Close();
                return value;
            }
            catch (Exception e)
            {
                Log.Info("SQLmanager::readStatus", e.Message);
                return 0;
            }
            finally
            {
                if (connection != null)
                    connection.Close();
            }
        }

        /// <summary>
        /// Function reads all status from the database of a specific type
        /// </summary>
        /// <param name="statustype">
        /// Type of the status.
        /// </param>
        public Hashtable readStatusAll(AlarmStatusType statustype)
        {
            SqlConnection connection = null;
            try
            {
                connection = getOpenConnection();
                // Builds a map from status id to value for one type. No matching rows give an
                // empty table, but an error gives null. Hashtable.Add throws on a repeated id,
                // which storeStatus can create, so such duplicates also give null.
                lock (SyncRoot)
                {
                    Hashtable htable = new Hashtable();
                    string sql = "SELECT id,value FROM STATUS where statustype=" + (int)statustype;
                    SqlCommand proc = new SqlCommand(sql, connection);
                    SqlDataReader data = proc.ExecuteReader();
                    if (data == null)
                        return htable;		// Error exit
                    while (data.Read())
                    {
                        string id = data.GetString(0);
                        long value = data.GetInt64(1);

                        htable.Add(id, value);
                    }
                    data.Close();
                    return htable;
                }
            }
            catch (Exception e)
            {
                Log.Error("SQLmanager::readStatus", e.Message);
                return null;
            }
            finally
            {
                if (connection != null)
                    connection.Close();
            }
        }

        public void saveBookmarks(AlarmManagementInfo ami, string username)
        {
            try
            {
                // Replaces the alarm's whole bookmark list. The old rows are deleted first on
                // another connection, then each bookmark is inserted with seq 0, 1, 2 in list
                // order. Nothing undoes the delete, so a failed insert can leave only part of the
                // list stored.
                deleteBookmarks(ami.AlarmId);		// Delete old bookmarks

                username = username.Replace('\'', ' ');		// Replace ' to avoid database error

                SqlConnection connection = getOpenConnection();

                string cmd;
                SqlCommand proc;
                lock (SyncRoot)
                {
                    int i = 0;
                    foreach (Bookmark bookmark in ami.Bookmarks)
                    {
                        // A bookmark with no creator is stamped with the saving user; this changes
                        // the Bookmark object in ami as well as the stored row.
                        if (bookmark.CreatedBy == null || bookmark.CreatedBy == "")
                            bookmark.CreatedBy = username;

                        // The time is stored as DateTime ticks. readBookmarks turns them back with
                        // new DateTime(t), which carries no DateTimeKind, so bookmarks read back
                        // have kind Unspecified.
                        cmd = string.Format("INSERT into BOOKMARKS (id,seq,datetime,username) VALUES ({0},{1},{2},@username)", ami.AlarmId, i, bookmark.Time.Ticks);
                        proc = new SqlCommand(cmd, connection);
                        proc.Parameters.AddWithValue("@username", bookmark.CreatedBy);
                        proc.ExecuteNonQuery();
                        i++;
                    }
                }
                connection.Close();
            }
            catch (Exception e)
            {
                Log.Error("SQLmanager::saveBookmark", e.Message);
            }
        }

        public void deleteBookmarks(long id)
        {
            string cmd = "DELETE FROM BOOKMARKS WHERE id=" + id;

            ExecuteCommand(cmd);
        }

        public AlarmManagementInfo readBookmarks(long id)
        {
            // Ordering by seq returns the list in the order saveBookmarks wrote it. An alarm
            // without bookmarks gives an AlarmManagementInfo that has only AlarmId set.
            string cmd = "SELECT seq,datetime,username FROM BOOKMARKS WHERE id=" + id + " ORDER BY seq";

            // Opening, reading and closing all happen under the lock. There is no catch here, so
            // unlike most methods in this class, database errors reach the caller.
            lock (SyncRoot)
            {
                // read a given bookmark
                SqlConnection connection = getOpenConnection();
                SqlCommand proc = new SqlCommand(cmd, connection);
                AlarmManagementInfo ami = new AlarmManagementInfo();
                ami.AlarmId = id;

                SqlDataReader data = proc.ExecuteReader();
                if (data == null)
                    return ami;		// Error exit
                while (data.Read())
                {
                    // Column 0, seq, is selected only for the ordering and is not read.
                    long t = data.GetInt64(1);
                    string username = data.GetString(2);
                    Bookmark b = new Bookmark(new DateTime(t));
                    b.CreatedBy = username;
                    ami.Bookmarks.Add(b);
                }
                data.Close();
                connection.Close();

                return ami;
            }
        }

        /// <summary>
        /// Function closes the database connection.
        /// </summary>
        public void closeDB()
        {
            // After this, the next use of AlarmConnection opens a new shared connection, because
            // the getter recreates a null connection.
            lock (SyncRoot)
            {
                if (_connection != null)
                    _connection.Close();
                _connection = null;
            }
        }

        // create Alarm if it does not exist
        private void createDB(string name, string createStatement, string keyStatement)
        {
            try
            {
                // Uses _connection directly rather than AlarmConnection, so it relies on the
                // constructor having set up the shared connection before openDB runs. The index is
                // created only when keyStatement is given. Any failure is logged and rethrown so
                // that openDB stops.
                SqlCommand check = new SqlCommand(createStatement, _connection);
                check.ExecuteNonQuery();
                if (keyStatement != null)
                {
                    check = new SqlCommand(keyStatement, _connection);
                    check.ExecuteNonQuery();
                }
                Log.Info("SQLmanager", "Table created for :" + name);
            }
            catch (Exception e)
            {
                Log.Error("SQLmanager::checkCreateDB", "create new table:" + name + " exception:" + e);
                throw;
            }
        }

        private void drop(string name)
        {
            try
            {
                Log.Info("SQLmanager", "Table drop:" + name);
                // Any error from the DROP, for example a missing table, is silently ignored.
                SqlCommand check = new SqlCommand("DROP table " + name, _connection);
                check.ExecuteNonQuery();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns an open connection to the database.
        /// </summary>
        /// <remarks>
        /// If an open connection was not possible the holding service will be stopped.
        /// </remarks>
        /// <returns></returns>
        public SqlConnection getOpenConnection()
        {
            // Opens the connection that DBConnectionManager.GetConnection supplies and returns it
            // to the caller, who must close it. Every failure stops the service before throwing,
            // so each failed attempt in the constructor's retry loop also calls StopService.
            SqlConnection conn = DBConnectionManager.GetConnection();
            try
            {
                conn.Open();
                if (conn.State != ConnectionState.Open)
                {
                    Log.Error("SqlManager", "Unable to open database connection");
                    srv.StopService();
                    throw new Exception("No Database connection");
                }
                return conn;
            }
            catch (SqlException e)
            {
                Log.Error("SqlManager", "Unable to open database connection:" + e.Message);
                srv.StopService();
                throw;
            }
        }

        private ArrayList findTables()
        {
            SqlConnection conn = getOpenConnection();

            // Lists base tables only, leaving out views, and upper-cases each name so that
            // openDB's checks match whatever case the database reports.
            string sql = "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.Tables WHERE TABLE_TYPE = 'BASE TABLE'";
            SqlCommand cmd = new SqlCommand(sql, conn);
            SqlDataReader data = cmd.ExecuteReader();
            ArrayList tables = new ArrayList();
            while (data.Read())
            {
                string t = data.GetString(0);
                tables.Add(t.ToUpper());
            }
            data.Close();
            conn.Close();

            return tables;
        }

        private ArrayList findFields(string table)
        {
            SqlConnection conn = getOpenConnection();

            // Column names are upper-cased for the same reason as in findTables; a table name that
            // matches nothing gives an empty list.
            string sql = "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.Columns WHERE TABLE_NAME = @table";
            SqlCommand cmd = new SqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@table", table ?? "");
            SqlDataReader data = cmd.ExecuteReader();
            ArrayList fields = new ArrayList();
            while (data.Read())
            {
                string t = data.GetString(0);
                fields.Add(t.ToUpper());
            }
            data.Close();
            conn.Close();

            return fields;
        }

        private void tableAdd(string table, string field, string type)
        {
            try
            {
                SqlConnection conn = getOpenConnection();

                // Table, field and type are joined into the statement, so they must be a valid
                // table name, column name and type. For example, ALARMS, ALARMRULE and INT give
                // "ALTER TABLE ALARMS ADD ALARMRULE INT ". A failure is only logged.
                string sql = "ALTER TABLE " + table + " ADD " + field + " " + type + " ";
                SqlCommand cmd = new SqlCommand(sql, conn);
                cmd.ExecuteNonQuery();
                conn.Close();

                Log.Info("SQLmanager", "Table add succeded for:" + sql);
            }
            catch (Exception e)
            {
                Log.Error("SQLmanager", "Table add failed:" + e.Message);
            }
        }

        private int findColumnSize(string table, string column)
        {
            SqlConnection conn = getOpenConnection();

            // CHARACTER_MAXIMUM_LENGTH is the declared length of a character column, for example
            // 64 for varchar(64), which makes openDB widen CAMERA; when no column matches, the
            // result is 0.
            string sql = "SELECT CHARACTER_MAXIMUM_LENGTH FROM INFORMATION_SCHEMA.Columns WHERE TABLE_NAME = @table AND COLUMN_NAME = @column";
            SqlCommand cmd = new SqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@table", table ?? "");
            cmd.Parameters.AddWithValue("@column", column ?? "");
            SqlDataReader data = cmd.ExecuteReader();
            int val = 0;
            if (data.Read())
            {
                val = data.GetInt32(0);
            }
            data.Close();
            conn.Close();
            return val;
        }

        private void tableAlterColumn(string table, string column, string newDefinition)
        {
            try
            {
                SqlConnection conn = getOpenConnection();

                // ALTER COLUMN replaces the column's whole type, so newDefinition must give the
                // complete type, as "varchar(256)" does. Failures are logged, and the column keeps
                // its old size.
                string sql = "ALTER TABLE " + table + " ALTER COLUMN " + column + " " + newDefinition;
                SqlCommand cmd = new SqlCommand(sql, conn);
                cmd.ExecuteNonQuery();
                conn.Close();

                Log.Info("SQLmanager", "Column size alter succeded for:" + sql);
            }
            catch (Exception e)
            {
                Log.Error("SQLmanager", "Column size alter failed:" + e.Message);
            }
        }
    }
}
