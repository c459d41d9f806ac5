/*
 * Installs SQL Server Express when needed, starts its instance service, sets the admin password
 * and creates the product database from bundled scripts. Installdatabase drives the sequence: save
 * the encrypted connection string, check for an existing instance, handle old data files, run
 * SQLExpr.exe, start the service, change the password, then run createdb.sql against master and
 * VideoOS_Central.sql against the new database. The password is shared state held in
 * Installpassword, which creates a random 12-character value when none was supplied, so every step
 * uses the same one. Scripts are split at GO separators, and each batch runs on its own
 * connection.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using VideoOS.Central.Util;
using System.Windows.Forms;

using System.Diagnostics;

namespace VideoOS.Central.ServerInstall
{
    /// <summary>
    /// Database installer class. Provides database installation functions.
    /// </summary>
    internal class DBInstaller
    {
        // This is a constant (as opposed to a parameter) because if
        // interactive use of this solution ever returns, then an
        // administrative password should be automatically generated, too.
        private const int _defaultRandomPasswordLength = 12;

        /// <summary>
        /// Arguments for SQLExpr.exe: {0} takes the instance name and {1} the sa password. The
        /// instance uses SQL security mode, with network protocols disabled.
        /// </summary>
        readonly string _setupArgsFormat = "-QB /QB INSTANCENAME=\"{0}\" SECURITYMODE=SQL DISABLENETWORKPROTOCOLS=1 SAPWD=\"{1}\" ADDLOCAL=SQL_Engine,SQL_Data_Files,SQL_SharedTools,Client_Components,Connectivity";
        /// <summary>
        /// Appended only when a data location is set; the surrounding spaces let it join the
        /// argument string directly.
        /// </summary>
        readonly string _setupDataDir = " INSTALLSQLDATADIR=\"{0}\" ";

        /// <summary>
        /// Empty means no password has been chosen yet; the Installpassword getter fills it on
        /// first read.
        /// </summary>
        private string _installpassword = string.Empty;
        /// <summary>
        /// Installdatabase sets this to the caller's location. When it is still empty,
        /// OldDBFileExists fills it with the default Program Files path, so a later setup run then
        /// passes that path as INSTALLSQLDATADIR.
        /// </summary>
        private string DBlocation = "";

        // The administrative password. Lazy load.
        private string Installpassword
        {
            get
            {
                // Null, empty or whitespace-only values are replaced, so a blank argument to
                // Installdatabase still gives a random password that all later steps reuse.
                if (_installpassword == null || _installpassword.Trim() == string.Empty)
                {
                    _installpassword = GenerateRandomPassword(_defaultRandomPasswordLength);
                }

                return _installpassword;
            }
            set
            {
                _installpassword = value;
            }
        }

        internal string OldDBFileExists()
        {
            string path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            if (DBlocation == null || DBlocation == "")
                DBlocation = path + @"\Microsoft SQL Server\";
            // Probes MSSQL.1 through MSSQL.24 under DBlocation. For example, with the default
            // location it checks "...\Microsoft SQL Server\MSSQL.3\MSSQL\Data\VideoOS_Central.mdf"
            // and, if that file exists, returns "...\Microsoft SQL Server\MSSQL.3".
            for (int instance = 1; instance < 25; instance++)
            {
                string tmpRoot = DBlocation + @"MSSQL." + instance;
                string tmpDataDir = DBlocation + @"MSSQL." + instance + @"\MSSQL\Data";
                string tmpPath = tmpDataDir + @"\VideoOS_Central.mdf";
                if (File.Exists(tmpPath))
                {
                    // The MSSQL.n root is returned rather than the Data folder, so callers delete
                    // or move the whole instance tree.
                    return tmpRoot; // pass back root path for all MSSQL.x instances
                }
            }

            path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + " (x86)";
            if (DBlocation == null || DBlocation == "")
                DBlocation = path + @"\Microsoft SQL Server\";
            for (int instance = 1; instance < 25; instance++)
            {
                string tmpRoot = DBlocation + @"MSSQL." + instance;
                string tmpDataDir = DBlocation + @"MSSQL." + instance + @"\MSSQL\Data";
                string tmpPath = tmpDataDir + @"\VideoOS_Central.mdf";
                if (File.Exists(tmpPath))
                {
                    return tmpRoot; // pass back root path for all MSSQL.x instances
                }
            }

            return null;
        }

        internal void DeleteOldDBFiles()
        {
            // Deletes the whole MSSQL.n tree without asking; does nothing when no old data file is
            // found.
            string oldFileRootPath = OldDBFileExists();
            if (oldFileRootPath != null)
                Directory.Delete(oldFileRootPath, true);
        }

        internal bool CheckForOldDB(FormMain main)
        {
            // Returns FALSE if user wants to cancel the Database install
            // Returns TRUE if the creation & install of database can proceed (old database may or may not exist)
            string oldFileRootPath = OldDBFileExists();
            if (oldFileRootPath != null)
            {
                // Yes deletes the tree, No renames it aside, and Cancel aborts the database
                // install; Yes is the default button.
                DialogResult res = MessageBox.Show("Old Central database found:"+ oldFileRootPath + "\r\nDo you wish to DELETE these files?",
                    "Database", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
                if (res == DialogResult.Cancel)
                {
                    main.show("Database install canceled by user");
                    return false;
                }
                if (res == DialogResult.Yes)
                {
                    main.show("Deleting old database at:" + oldFileRootPath);
                    Directory.Delete(oldFileRootPath, true);
                }
                else
                {   // No - Backup old database and create new empty database
                    // Takes the first free suffix. For example, if "MSSQL.1old1" exists as a file
                    // or folder, it tries "MSSQL.1old2", and so on, so an earlier backup is never
                    // overwritten.
                    int i = 1;
                    string suffix= "old";
                    while (File.Exists(oldFileRootPath+suffix + i) || Directory.Exists(oldFileRootPath + suffix + i))
                    {
                        i++;
                    }

                    main.show("Moving old database to:" + oldFileRootPath + suffix + i);
                    Directory.Move(oldFileRootPath, oldFileRootPath + suffix + i);
                }
            }
            return true;
        }

        /// <summary>
        /// Install the database and create the empty database.
        /// </summary>
        /// <param name="password">The password to assign to the system admin account "sa"</param>
        /// <param name="main">The form that shows the progress</param>
        /// <param name="location">The database data location</param>
        internal bool Installdatabase(string password, FormMain main, string location)
        {
            // Both values are stored first because the connection string, the setup arguments and
            // every later login read these fields.
            Installpassword = password;
            DBlocation = location;
            // A failure to save the connection string shows a message box but does not stop the
            // install.
            bool ret = InsertConnectionString();
            Thread.Sleep(500);

            // Determine if the sql server express has already been installed; a stopped instance
            // service counts as installed, although the database probe cannot reach it
            ret = IsMSDEInstalled() || ServiceControl.GetServiceStatus(CentralConstants.DbInstanceServiceName2, 1) == ServiceStatus.Stopped;
            if (!ret)
            {
                ret = CheckForOldDB(main);
                if (!ret) return false;

                // The user has selected OK, so let's now try and do the database install
                main.show("Initiating Database Install");
                int iReturn = InstallMSDEService();
                // A nonzero setup exit code is reported but does not stop the sequence; whether
                // the instance starts decides if the install goes on.
                if (iReturn != 0)
                    main.show("Database Install completed, but returned code:" + iReturn);
                else
                    main.show("Database Install complete");
            }

            // Start the MSDE instance
            main.show("Starting Database instance");
            ret = StartMSDEInstance();
            if (!ret)
            {
                main.show("Could not start Database instance");
                return false;
            }

            // Updating the sa password
            main.show("Updating Database 'sa' password");
            // UpdatePassword either returns true or throws, so a password failure leaves this
            // method as an exception instead of a false return.
            ret = UpdatePassword();
            if (!ret)
            {
                main.show("Could not set the Database Password");
                return false;
            }

            // Check if VideoOS_Central database exists
            ret = IsExistDatabase();
            if (!ret)
            {
                // Create the new database
                main.show("Creating the Central Database");
                ret = CreateCentralDatabase(main);
                if (!ret)
                {
                    main.show("Could not Create the Central Database tables" );
                    return false;
                }
                else
                    main.show("Central Database created.");
            }
            
            return true;
        }

        /// <summary>
        /// Generates a random alphanumeric + some special characters password.
        /// </summary>
        /// <param name="length">Desired length of the password</param>
        /// <returns>The random password</returns>
        private static string GenerateRandomPassword(int length)
        {
            string password = "";
            // Holds 70 characters: 52 letters, 10 digits and 8 symbols.
            string letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz" +
                "1234567890-_()%$@!";
            using (RNGCryptoServiceProvider random = new RNGCryptoServiceProvider())
            {
                byte[] data = new byte[4];
                for (int i = 0; i < length; i++)
                {
                    random.GetBytes(data);
                    // Four random bytes form an unsigned integer, which is reduced modulo
                    // letters.Length - 1. For example, a value of 100 gives 100 % 69 = 31, which
                    // picks 'f'.
                    int index = (int)(BitConverter.ToUInt32(data, 0) % (uint)(letters.Length - 1));
                    password += letters[index];
                }
            }
            return password;
        }

        /// <summary>
        /// Change the userid content to the specified newPassword
        /// the change
        /// </summary>
        /// <param name="serverName">The name of the database instance</param>
        /// <param name="userid">The userID being that will assigned a new password</param>
        /// <param name="newPassword">The new password value</param>
        private static bool SetPassword(string serverName, string userid, string newPassword)
        {
            // Open the connection
            bool ret = true;
            // Logs in to master with a trusted connection to run sp_password, then polls a
            // SQL-authenticated login with the new password until the server accepts it.
            SqlConnection conn = new
                SqlConnection();
            // Open a connection to the master database using trusted connection
            conn.ConnectionString =
                String.Format(DBConnectionManager.FormatConnectionStringTrusted, serverName, "master");
            try
            {
                conn.Open();

                // Setup the command and send it to the server
                SqlCommand command = new
                    SqlCommand("sp_password");
                command.CommandType = System.Data.CommandType.StoredProcedure;
                command.Parameters.AddWithValue("@new", newPassword);
                command.Parameters.AddWithValue("@loginame", userid);
                command.Connection = conn;
                command.ExecuteNonQuery();

                // Close the connection
                conn.Close();

                //Wait until the password have changed.
                SqlConnection newPasswordConn = new
                    SqlConnection();
                newPasswordConn.ConnectionString =
                    String.Format(DBConnectionManager.FormatConnectionString, serverName, "master", userid, newPassword);
                // Tries up to 600 times, 100 ms apart (about a minute). If the new password is
                // never accepted, the method still returns true.
                for (int i = 0; i < 600; i++)
                {
                    try
                    {
                        newPasswordConn.Open();
                        newPasswordConn.Close();
                        break;
                    }
                    catch (Exception)
                    {
                    }
                    Thread.Sleep(100);
                }
            }
            catch (SqlException e)
            {
                // Only a SqlException is wrapped with the user name; other exceptions propagate
                // unchanged.
                throw new Exception("Failed to change password for user " + userid + "\n" +
                    e.Message);
            }
            return ret;
        }

        /// <summary>
        /// A two-stage probe. Logging in to master separates a missing server from a bad login.
        /// Logging in to the named database then decides between OK and DatabaseNotFound.
        /// </summary>
        private static DatabaseExistResults DoesDatabaseExist(string serverName, string databaseName, string userName, string password)
        {
            SqlConnection conn = new SqlConnection();

            // Open a connection to the master database
            conn.ConnectionString = 
                    String.Format(DBConnectionManager.FormatConnectionString, serverName, "master", userName, password);
            try
            {
                conn.Open();
            }
            catch (SqlException e)
            {
                // On master, every error other than 17 is reported as LoginError.
                switch (e.Number)
                {
                    case 17: //SQL Server does not exist or access denied.
                        return DatabaseExistResults.ServerNotFound;
                    case 18456: //Login failed
                        return DatabaseExistResults.LoginError;
                    case 18452: //Login failed
                        return DatabaseExistResults.LoginError;
                    default:
                        return DatabaseExistResults.LoginError;
                }
            }
            conn.Close();
            
            // Open a connection to the database
            conn.ConnectionString =
                String.Format(DBConnectionManager.FormatConnectionString, serverName, databaseName, userName, password);
            try
            {
                conn.Open();
            }
            catch (SqlException e)
            {
                switch (e.Number)
                {
                    // At this stage error 17 maps to DatabaseNotFound rather than ServerNotFound,
                    // because the server already answered the master login.
                    case 4060: //Invalid database
                        return DatabaseExistResults.DatabaseNotFound;
                    case 17: //SQL Server does not exist or access denied.
                        return DatabaseExistResults.DatabaseNotFound;
                    case 18456: //Login failed
                        return DatabaseExistResults.LoginError;
                    case 18452: //Login failed
                        return DatabaseExistResults.LoginError;
                    default:
                        return DatabaseExistResults.LoginError;
                }
            }
            conn.Close();
            return DatabaseExistResults.OK;
        }

        private static void ExecuteSQL(string sql, string serverName, string databaseName, string userName, string password)
        {
            ExecuteSQL(sql, String.Format(DBConnectionManager.FormatConnectionString, serverName, databaseName, userName, password));
        }

        private static void ExecuteSQL(string sql, string connectionstring)
        {
            // Open the database containing the table
            SqlConnection conn = new
                SqlConnection();
            conn.ConnectionString = connectionstring;
            // Tries up to 25 opens, 500 ms apart, to wait for a server that is still starting.
            // After the last failure the connection stays closed, so the error surfaces from
            // ExecuteNonQuery.
            for (int i = 0; i < 25; i++)
            {
                try
                {
                    conn.Open();
                    // Switching to the connection's own database checks that the target database
                    // is reachable, not just the server.
                    conn.ChangeDatabase(conn.Database);
                }
                catch (Exception)
                {
                    conn.Close();
                    Thread.Sleep(500);
                    continue;
                }
                break;
            }
            // Setup the command and send it to the server.
            SqlCommand command = new SqlCommand(sql);
            command.Connection = conn;
            command.ExecuteNonQuery();

            // Close the connection
            conn.Close();
        }

        /// <summary>
        /// Splits the script at the earliest of "GO\r", "\nGO" or "\rGO", ignoring case, and runs
        /// each batch separately, because GO is a client batch separator that the server does not
        /// accept.
        /// </summary>
        private static void ExecuteSQLScript(string SQL, string serverName, string databaseName, string userName, string password)
        {
            bool dump=false;
            string s = SQL;
            while (s != "" && !dump)
            {
                int index = s.ToUpper().IndexOf("GO\r");

                // seperate statement before the next go statment
                if ((s.ToUpper().IndexOf("\nGO") < index && s.ToUpper().IndexOf("\nGO") != -1) || index == -1)
                {
                    index = s.ToUpper().IndexOf("\nGO");
                }

                if ((s.ToUpper().IndexOf("\rGO") < index && s.ToUpper().IndexOf("\rGO") != -1) || index == -1)
                {
                    index = s.ToUpper().IndexOf("\rGO");
                }
                string ExactSQL;
                if (index != -1)
                {
                    // For "SELECT 1\r\nGO\r\nSELECT 2", index is 9 at "\nGO". The batch is
                    // Substring(0, 8), which is "SELECT 1" without its trailing \r. The remainder
                    // starts 3 characters after index, at "\r\nSELECT 2", and its leading \r\n is
                    // then dropped. A GO at the very start gives an empty batch.
                    ExactSQL = s.Substring(0, Math.Max(index - 1, 0));
                    if (ExactSQL.StartsWith("\r\n"))
                        ExactSQL = ExactSQL.Substring(2);
                    s = s.Substring(index + 3);

                    if (s.Length > 2 && s.Substring(0, 2) == "\r\n")
                        s = s.Substring(2);
                }
                else
                {
                    //Just execute everything that remains
                    ExactSQL = s;
                    s = "";
                }


                // Search for comments using /*
                int pos = ExactSQL.IndexOf("/*");
                if (pos != -1)
                {
                    ExactSQL = ExactSQL.Substring(0, pos) + ExactSQL.Substring(ExactSQL.IndexOf("*/") + 2);
                    if (ExactSQL.StartsWith("\r\n"))
                        ExactSQL = ExactSQL.Substring(2);
                }

                // Execute the sql; an empty batch, as between two GO lines, is skipped
                if (ExactSQL.Trim() != "")
                    ExecuteSQL(ExactSQL, serverName, databaseName, userName, password);
            } // End of ... While not the end of the sql statement
        }     // End of ... private void ExecuteSQLScript(string SQL)

        static internal void ExecuteSQLScriptFile(string filename,
            string serverName, string databaseName, string userName, string password)
        {
            string s;
            // The true argument lets StreamReader pick the encoding from a byte order mark.
            using (StreamReader sr = new StreamReader(filename, true))
            {
                s = sr.ReadToEnd();								// Get the contents of the
                // file
            }
            ExecuteSQLScript(s, serverName, databaseName, userName, password);
        }

        #region setup functions

        internal bool IsMSDEInstalled()
        {
            //Check if the service exists
            return (ServiceControl.ServiceExists(CentralConstants.DbInstanceServiceName)
               ||ServiceControl.ServiceExists(CentralConstants.DbInstanceServiceName2)&& IsExistDatabase());
        }

        private int InstallMSDEService()
        {
            int ret = 0;
            try
            {
                string exepath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                DirectoryInfo sqlDir = new DirectoryInfo(Path.Combine(exepath, "SQLExpress"));
                string path = Path.Combine(sqlDir.FullName, "SQLExpr.exe");
				// Reading Installpassword here generates the random password if none was set, and
				// the same value is later used for the login.
				string args = String.Format(_setupArgsFormat,CentralConstants.DbDataBaseName, Installpassword);
                if (DBlocation != "")
                    args = args + String.Format(_setupDataDir, DBlocation);

                ProcessStartInfo cmdInfo = new ProcessStartInfo(path, args);
                cmdInfo.UseShellExecute = true;
                cmdInfo.WorkingDirectory = sqlDir.FullName;
                Process cmdProc = Process.Start(cmdInfo);
                cmdProc.WaitForInputIdle();
                cmdProc.WaitForExit();
                // A nonzero setup exit code is returned as is; an exception, such as a missing
                // SQLExpr.exe, gives -1.
                if (cmdProc.ExitCode != 0)
                {
                    ret = cmdProc.ExitCode;
                }
            }
            catch (Exception)
            {
                ret = -1;
            }
            return ret;
        }

        private bool StartMSDEInstance()
        {
            bool ret = true;
            try
			{
				// Always starts DbInstanceServiceName2, whichever service name IsMSDEInstalled
				// matched.
				ServiceStatus status = ServiceControl.StartService(CentralConstants.DbInstanceServiceName2);
				if (status != ServiceStatus.Running)
				{
					throw new Exception("Failed to start Database:"+CentralConstants.DbInstanceServiceName2 + " service.\n");
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
				ret = false;
			}
            return ret;
        }

		private bool UpdatePassword()
		{
			return SetPassword(CentralConstants.DbDataSourceName, CentralConstants.DbDataBaseUserId, Installpassword);
		}

		private bool IsExistDatabase()
		{
            bool ret = false;
            DatabaseExistResults result = DatabaseExistResults.DatabaseNotFound;

            result = DoesDatabaseExist(CentralConstants.DbDataSourceName, CentralConstants.DbDataBaseName, CentralConstants.DbDataBaseUserId, Installpassword);
            switch (result)
            {
                // Treating a failed login as existing means creation is skipped when the current
                // password does not work.
                case DatabaseExistResults.LoginError:
                    ret = true;
                    break;
                case DatabaseExistResults.OK:
                    ret = true;
                    break;
                default:
                    ret = false;
                    break;
            }
            return ret;
		}

		private bool CreateDatabase(FormMain main)
		{
			bool ret = true;
			try
			{
				string exepath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
				DirectoryInfo dir = new DirectoryInfo(Path.Combine(exepath, "SQL"));
				// createdb.sql runs against master because the product database does not exist
				// yet; CreateDBObjects then runs its script inside the new database.
				ExecuteSQLScriptFile(Path.Combine(dir.FullName, "createdb.sql"),
					CentralConstants.DbDataSourceName, "master", CentralConstants.DbDataBaseUserId, Installpassword);
			}
			catch (Exception e)
			{
				MessageBox.Show("Failed to create VideoOS_Central database\n" + e.Message);
				ret = false;
			}
			return ret;
		}

		private bool CreateDBObjects()
		{
			bool ret = true;
			try
			{
				string exepath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
				DirectoryInfo dir = new DirectoryInfo(Path.Combine(exepath, "SQL"));
				ExecuteSQLScriptFile(Path.Combine(dir.FullName, "VideoOS_Central.sql"),
					CentralConstants.DbDataSourceName, CentralConstants.DbDataBaseName, CentralConstants.DbDataBaseUserId, Installpassword);
			}
			catch (Exception e)
			{
				MessageBox.Show("Failed to create VideoOS_Central Tables\n" + e.Message);
				ret = false;
			}
			return ret;
		}

		private bool InsertConnectionString()
		{
			bool ret = true;
			try
			{
                // Stores the same Installpassword that UpdatePassword later sets, so the saved
                // connection string matches the login.
                DBConnectionManager.SaveAndEncryptConnectionString(
					CentralConstants.DbDataSourceName, CentralConstants.DbDataBaseName, CentralConstants.DbDataBaseUserId, Installpassword);
			}
			catch (Exception e)
			{
				MessageBox.Show("Failed to Update Connection string in the registry\n" + e.Message);
				ret = false;
			}
			return ret;
		}

		private bool CreateCentralDatabase(FormMain main)
		{
			// The table script runs only if the database script succeeded.
			bool ret = CreateDatabase(main);
			if (ret)
				return CreateDBObjects();
			return false;
		}
        #endregion
    }
}
