/*
 * Connection strings of the product database. The installer formats them for its own logins and
 * saves the server's string encrypted in the registry (parameter "ConnectionString"); the server
 * builds its connection from that saved string.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;

namespace VideoOS.Central.Util
{
	public static class DBConnectionManager
	{
		/// <summary>
		/// {0} server, {1} database, {2} user, {3} password (SQL Server authentication).
		/// The product uses no ambient transactions, so connections do not enlist: under Mono a
		/// pooled connection reopened after the server's stop otherwise fails on Transaction.Current.
		/// </summary>
		public const string FormatConnectionString = "Data Source={0};Initial Catalog={1};User ID={2};Password={3};Enlist=false";
		/// <summary>
		/// {0} server, {1} database, logging in as the current account.
		/// </summary>
		public const string FormatConnectionStringTrusted = "Data Source={0};Initial Catalog={1};Integrated Security=SSPI;Enlist=false";

		public const string ConnectionStringParameter = "ConnectionString";

		public static void SaveAndEncryptConnectionString(string dataSource, string database, string userId, string password)
		{
			Util.SaveAndEncryptParameter(ConnectionStringParameter, String.Format(FormatConnectionString, dataSource, database, userId, password));
		}

		/// <summary>
		/// A new, closed connection with the saved connection string; when none is saved, the
		/// product database on the local default instance with a trusted login (written to the trace log).
		/// </summary>
		public static SqlConnection GetConnection()
		{
			string connectionString = Util.LoadAndDecryptParameter(ConnectionStringParameter);
			if (connectionString == null)
			{
				connectionString = String.Format(FormatConnectionStringTrusted, "localhost", CentralConstants.DbDataBaseName);
				Trace.TraceWarning("DBConnectionManager: no saved connection string, using " + connectionString);
			}
			return new SqlConnection(connectionString);
		}
	}
}
