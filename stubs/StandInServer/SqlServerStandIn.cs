/*
 * Stand-in for SQL Server: listens on 127.0.0.1 (port 1433 unless given) and answers what
 * System.Data.SqlClient sends: PRELOGIN (no encryption), LOGIN7, SQL batches, and RPCs for
 * parameterised commands (sp_executesql), sp_password and other stored procedures. Each statement
 * goes to MariaDB over its unix socket (TSqlToMariaDb translates the dialect); rows, row counts and
 * errors come back in TDS (TdsWire). A SQL login is the MariaDB account user@localhost with the same
 * password; a trusted login is MariaDB's administrator (root over the socket). The database master
 * is MariaDB's "no database"; the other databases are MariaDB's.
 *   StandInServer sql [port] [mariadb socket, default /run/mysqld/mysqld.sock]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MySqlConnector;

namespace StandInServer
{
	public static class SqlServerStandIn
	{
		public static int Run(string[] args)
		{
			int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
			string socket = args.Length > 1 ? args[1] : "/run/mysqld/mysqld.sock";
			var listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine("SQL Server stand-in on 127.0.0.1:" + port + ", MariaDB at " + socket);
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				var session = new TdsSession(client, socket);
				new Thread(session.Serve) { IsBackground = true }.Start();
			}
		}
	}

	/// <summary>One client connection and the MariaDB connection behind it.</summary>
	public class TdsSession
	{
		const ushort More = TdsWriter.DoneMore, Count = TdsWriter.DoneCount;
		readonly TcpClient client;
		readonly TdsStream io;
		readonly string socket;
		string user, password, loginDb, currentDb;
		bool trusted;
		MySqlConnection db;

		public TdsSession(TcpClient client, string socket)
		{
			this.client = client;
			this.socket = socket;
			io = new TdsStream(client.GetStream());
		}

		public void Serve()
		{
			try
			{
				for (TdsMessage m = io.Read(); m != null; m = io.Read())
				{
					var w = new TdsWriter();
					switch (m.Type)
					{
						case TdsStream.PreLogin:
							w.PreLoginReply();
							break;
						case TdsStream.Login7:
							if (!Login(m.Data, w))
							{
								io.Send(TdsStream.Reply, w.ToArray());
								return;
							}
							break;
						case TdsStream.Batch:
						case TdsStream.Rpc:
							if (m.ResetConnection)
								Connect(loginDb);
							var r = new TdsReader(m.Data);
							r.SkipAllHeaders();
							if (m.Type == TdsStream.Batch)
								Execute(r.Unicode((m.Data.Length - r.Pos) / 2), null, w, false);
							else
								Rpc(r, w);
							break;
						case TdsStream.Attention:
							w.Done(TdsWriter.DoneToken, TdsWriter.DoneAttention, 0, 0);
							break;
						default:
							w.Error(40000, 1, 16, "Unsupported TDS packet type 0x" + m.Type.ToString("X2") + ".");
							w.Done(TdsWriter.DoneToken, TdsWriter.DoneError, 0, 0);
							break;
					}
					io.Send(TdsStream.Reply, w.ToArray());
					if (m.Type == TdsStream.Login7)
						io.PacketSize = packetSize;
				}
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("sql session: " + e.Message);
			}
			finally
			{
				if (db != null)
					db.Dispose();
				client.Close();
			}
		}

		int packetSize;

		bool Login(byte[] data, TdsWriter w)
		{
			var r = new TdsReader(data);
			packetSize = Math.Max(512, Math.Min(32767, BitConverter.ToInt32(data, 8)));
			trusted = (data[25] & 0x80) != 0;
			user = r.Login7Field(40);
			password = r.Login7Password(44);
			loginDb = r.Login7Field(68);
			if (loginDb == "")
				loginDb = "master";
			if (trusted && !SameOsUser())
			{
				w.Error(18452, 1, 14, "Login failed. The login is from an untrusted domain and cannot be used with Integrated authentication.");
				w.Done(TdsWriter.DoneToken, TdsWriter.DoneError, 0, 0);
				return false;
			}
			try
			{
				Connect(loginDb);
			}
			catch (MySqlException e)
			{
				if (e.Number == 1049 || e.Number == 1044)
					w.Error(4060, 1, 11, "Cannot open database \"" + loginDb + "\" requested by the login. The login failed.");
				else if (e.Number == 1045 || e.Number == 1698)
					w.Error(18456, 1, 14, "Login failed for user '" + user + "'.");
				else
					w.Error(17, 1, 16, "SQL Server does not exist or access denied. (" + e.Message + ")");
				w.Done(TdsWriter.DoneToken, TdsWriter.DoneError, 0, 0);
				return false;
			}
			w.EnvChange(1, loginDb, "master");
			w.CollationChange();
			w.EnvChange(2, "us_english", "");
			w.LoginAck("StandInServer");
			w.EnvChange(4, packetSize.ToString(), "4096");
			w.Done(TdsWriter.DoneToken, 0, 0, 0);
			return true;
		}

		/// <summary>
		/// A trusted login stands for the caller's OS account, so it is taken only from a program of
		/// the account this stand-in runs as (the owner of both ends of the connection in /proc/net/tcp).
		/// </summary>
		bool SameOsUser()
		{
			string near = ((IPEndPoint)client.Client.LocalEndPoint).Port.ToString("X4");
			string far = ((IPEndPoint)client.Client.RemoteEndPoint).Port.ToString("X4");
			string mine = null, peer = null;
			foreach (string line in File.ReadAllLines("/proc/net/tcp"))
			{
				string[] f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
				if (f.Length < 8 || f[3] != "01" || f[1].Length < 4 || f[2].Length < 4)
					continue;      // established connections only
				string lp = f[1].Substring(f[1].Length - 4), rp = f[2].Substring(f[2].Length - 4);
				if (lp == near && rp == far)
					mine = f[7];
				else if (lp == far && rp == near)
					peer = f[7];
			}
			return mine != null && mine == peer;
		}

		/// <summary>(Re)opens the MariaDB connection on a database; a pooled reopen also clears the session.</summary>
		void Connect(string database)
		{
			if (db != null)
				db.Dispose();
			db = null;
			var b = new MySqlConnectionStringBuilder
			{
				Server = socket,
				ConnectionProtocol = MySqlConnectionProtocol.UnixSocket,
				UserID = trusted ? "root" : user,
				Password = trusted ? "" : password,
				Database = IsMaster(database) ? "" : database,
				NoBackslashEscapes = true,
				AllowUserVariables = true,
				GuidFormat = MySqlGuidFormat.None,
				ConvertZeroDateTime = true,
				DefaultCommandTimeout = 0,
			};
			var c = new MySqlConnection(b.ConnectionString);
			c.Open();
			new MySqlCommand("SET SESSION sql_mode = CONCAT(@@sql_mode, ',NO_BACKSLASH_ESCAPES')", c).ExecuteNonQuery();
			db = c;
			currentDb = database;
		}

		static bool IsMaster(string database)
		{
			return string.Equals(database, "master", StringComparison.OrdinalIgnoreCase);
		}

		void Rpc(TdsReader r, TdsWriter w)
		{
			int nameLength = r.UShort();
			string proc = nameLength == 0xFFFF ? (r.UShort() == 10 ? "sp_executesql" : "") : r.Unicode(nameLength);
			r.UShort();     // option flags
			var pars = new List<KeyValuePair<string, object>>();
			while (!r.AtEnd)
				pars.Add(r.Parameter());
			int dot = proc.LastIndexOf('.');
			proc = proc.Substring(dot + 1).Trim('[', ']');
			bool ok;
			if (proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
				ok = Execute((string)pars[0].Value, pars.GetRange(Math.Min(2, pars.Count), Math.Max(0, pars.Count - 2)), w, true);
			else if (proc.Equals("sp_password", StringComparison.OrdinalIgnoreCase))
				ok = SpPassword(pars, w);
			else
			{
				var names = new List<string>();
				for (int i = 0; i < pars.Count; i++)
					names.Add("@p" + i);
				var positional = new List<KeyValuePair<string, object>>();
				for (int i = 0; i < pars.Count; i++)
					positional.Add(new KeyValuePair<string, object>(names[i], pars[i].Value));
				ok = Run(new TSqlStatement { Sql = "CALL `" + proc + "`(" + string.Join(",", names) + ")", Verb = "CALL" }, positional, w, TdsWriter.DoneInProcToken);
			}
			w.ReturnStatus(ok ? 0 : -6);
			w.Done(TdsWriter.DoneProcToken, ok ? (ushort)0 : TdsWriter.DoneError, 0, 0);
		}

		/// <summary>sp_password @old, @new, @loginame: sets a login's password. SQL Server always has the login sa; here it is made on first use, as a MariaDB administrator.</summary>
		bool SpPassword(List<KeyValuePair<string, object>> pars, TdsWriter w)
		{
			string newPassword = null, login = trusted ? "root" : user;
			foreach (var p in pars)
			{
				if (p.Key.Equals("@new", StringComparison.OrdinalIgnoreCase) && !(p.Value is DBNull))
					newPassword = (string)p.Value;
				else if (p.Key.Equals("@loginame", StringComparison.OrdinalIgnoreCase) && !(p.Value is DBNull))
					login = (string)p.Value;
			}
			string account = Quote(login) + "@'localhost'";
			var exists = new MySqlCommand("SELECT COUNT(*) FROM mysql.global_priv WHERE User = @u AND Host = 'localhost'", db);
			exists.Parameters.AddWithValue("@u", login);
			string sql;
			try
			{
				if (Convert.ToInt64(exists.ExecuteScalar()) > 0)
					sql = "ALTER USER " + account + " IDENTIFIED BY " + Quote(newPassword ?? "");
				else if (login == "sa")
					sql = "CREATE USER " + account + " IDENTIFIED BY " + Quote(newPassword ?? "") + "; GRANT ALL PRIVILEGES ON *.* TO " + account + " WITH GRANT OPTION";
				else
				{
					w.Error(15007, 1, 16, "'" + login + "' is not a valid login or you do not have permission.");
					w.Done(TdsWriter.DoneInProcToken, (ushort)(More | TdsWriter.DoneError), 0, 0);
					return false;
				}
			}
			catch (MySqlException e)
			{
				SqlError(e, w, TdsWriter.DoneInProcToken);
				return false;
			}
			return Run(new TSqlStatement { Sql = sql, Verb = "ALTER" }, null, w, TdsWriter.DoneInProcToken);
		}

		static string Quote(string s)
		{
			return "'" + s.Replace("'", "''") + "'";
		}

		/// <summary>Runs a T-SQL batch (or the statement of sp_executesql) statement by statement; stops at the first error.</summary>
		bool Execute(string text, List<KeyValuePair<string, object>> pars, TdsWriter w, bool inProc)
		{
			byte token = inProc ? TdsWriter.DoneInProcToken : TdsWriter.DoneToken;
			List<TSqlStatement> statements;
			try
			{
				statements = TSqlToMariaDb.Translate(text);
			}
			catch (FormatException e)
			{
				w.Error(105, 1, 15, e.Message);
				w.Done(token, TdsWriter.DoneError, 0, 0);
				return false;
			}
			foreach (var s in statements)
			{
				if (!Run(s, pars, w, token))
				{
					if (!inProc)
						w.Done(token, TdsWriter.DoneError, 0, 0);
					return false;
				}
			}
			if (!inProc)
				w.Done(token, 0, 0, 0);
			return true;
		}

		/// <summary>One statement: its result sets and row count, each closed by a done token that says more follows.</summary>
		bool Run(TSqlStatement s, List<KeyValuePair<string, object>> pars, TdsWriter w, byte token)
		{
			if (s.Use != null)
			{
				string old = currentDb;
				try
				{
					if (IsMaster(s.Use))
						Connect(s.Use);
					else
					{
						new MySqlCommand("USE `" + s.Use.Replace("`", "``") + "`", db).ExecuteNonQuery();
						currentDb = s.Use;
					}
				}
				catch (MySqlException e)
				{
					SqlError(e, w, token);
					return false;
				}
				w.EnvChange(1, currentDb, old);
				w.Done(token, More, 0, 0);
				return true;
			}
			if (s.Sql == null)
			{
				w.Done(token, More, 0, 0);
				return true;
			}
			try
			{
				var cmd = new MySqlCommand(s.Sql, db);
				if (pars != null)
					foreach (var p in pars)
						cmd.Parameters.AddWithValue(p.Key, p.Value);
				using (MySqlDataReader reader = cmd.ExecuteReader())
				{
					bool rows = false;
					do
					{
						if (reader.FieldCount == 0)
							continue;
						rows = true;
						var cols = Describe(reader);
						w.ColMetadata(cols);
						long n = 0;
						var values = new object[cols.Count];
						while (reader.Read())
						{
							reader.GetValues(values);
							w.Row(cols, values);
							n++;
						}
						w.Done(token, More | Count, 0xC1, n);
					} while (reader.NextResult());
					if (!rows)
					{
						ushort cmdCode = s.Verb == "INSERT" ? (ushort)0xC3 : s.Verb == "DELETE" ? (ushort)0xC4 : s.Verb == "UPDATE" ? (ushort)0xC5 : (ushort)0;
						w.Done(token, cmdCode != 0 ? (ushort)(More | Count) : More, cmdCode, Math.Max(0, reader.RecordsAffected));
					}
				}
				return true;
			}
			catch (MySqlException e)
			{
				SqlError(e, w, token);
				return false;
			}
		}

		static readonly Dictionary<int, int> ErrorNumbers = new Dictionary<int, int>
		{
			{ 1146, 208 },      // invalid object name
			{ 1054, 207 },      // invalid column name
			{ 1064, 102 },      // incorrect syntax
			{ 1050, 2714 },     // there is already an object named ...
			{ 1007, 1801 },     // database already exists
			{ 1062, 2627 },     // duplicate key
			{ 1049, 911 },      // database does not exist (USE)
			{ 1044, 916 },      // not a valid user in the database
			{ 1142, 229 },      // permission denied
			{ 1227, 229 },
		};

		static void SqlError(MySqlException e, TdsWriter w, byte token)
		{
			int number;
			if (!ErrorNumbers.TryGetValue(e.Number, out number))
				number = 50000;
			w.Error(number, 1, 16, e.Message);
			w.Done(token, More | TdsWriter.DoneError, 0, 0);
		}

		/// <summary>SQL Server types for MariaDB's result columns, chosen by the .NET type MySqlConnector reads.</summary>
		static List<TdsColumn> Describe(MySqlDataReader reader)
		{
			var cols = new List<TdsColumn>();
			var schema = reader.GetColumnSchema();
			for (int i = 0; i < reader.FieldCount; i++)
			{
				var c = new TdsColumn { Name = reader.GetName(i) };
				Type t = reader.GetFieldType(i);
				int size = schema[i].ColumnSize ?? 0;
				if (t == typeof(bool)) { c.Type = 0x68; c.Length = 1; }
				else if (t == typeof(byte)) { c.Type = 0x26; c.Length = 1; }
				else if (t == typeof(sbyte) || t == typeof(short)) { c.Type = 0x26; c.Length = 2; }
				else if (t == typeof(ushort) || t == typeof(int)) { c.Type = 0x26; c.Length = 4; }
				else if (t == typeof(uint) || t == typeof(long)) { c.Type = 0x26; c.Length = 8; }
				else if (t == typeof(float)) { c.Type = 0x6D; c.Length = 4; }
				else if (t == typeof(double)) { c.Type = 0x6D; c.Length = 8; }
				else if (t == typeof(ulong) || t == typeof(decimal))
				{
					c.Type = 0x6A;
					c.Precision = (byte)Math.Min(38, schema[i].NumericPrecision ?? 20);
					c.Scale = (byte)Math.Min((int)c.Precision, schema[i].NumericScale ?? 0);
				}
				else if (t == typeof(DateTime)) { c.Type = schema[i].DataTypeName == "DATE" ? (byte)0x28 : (byte)0x6F; c.Length = 8; }
				else if (t == typeof(TimeSpan)) { c.Type = 0x29; c.Scale = 7; }
				else if (t == typeof(Guid)) { c.Type = 0x24; c.Length = 16; }
				else if (t == typeof(byte[])) { c.Type = 0xA5; c.Length = size > 0 && size <= 8000 ? size : 0xFFFF; }
				else { c.Type = 0xA7; c.Length = size > 0 && size <= 8000 ? size : 0xFFFF; }
				cols.Add(c);
			}
			return cols;
		}
	}
}
