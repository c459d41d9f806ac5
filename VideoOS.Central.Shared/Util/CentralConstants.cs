/*
 * Names and codes that the server, the install wizard, the setup helper and the service installer
 * must agree on.
 */
using System;

namespace VideoOS.Central.Util
{
	public class CentralConstants
	{
		/// <summary>
		/// Service name of the server; equals the ServiceName that the server's ServiceBase sets.
		/// </summary>
		public const string CentralServiceName = "CentralServer";
		public const string ProductNameShort = "Central";
		/// <summary>
		/// Name of the IIS virtual directory of the web part.
		/// </summary>
		public const string IISVirtualDirectory = "Central";
		/// <summary>
		/// Configuration file name of the server, without the .xml extension.
		/// </summary>
		public const string ConfigFileName = "CentralConfig";
		/// <summary>
		/// Prefix of the root element of the event server protocol: &lt;{prefix}Surveillance&gt;.
		/// </summary>
		public const string CentralAPIPrefix = "Central";
		/// <summary>
		/// Product code of the server licence, as a number (server) and as hex text (installer).
		/// </summary>
		public const int eLic = 0xC37;
		public const string sLic = "C37";
		/// <summary>
		/// The database, its instance and the account the installer creates.
		/// </summary>
		public const string DbDataBaseName = "VideoOS_Central";
		public const string DbDataSourceName = "localhost";
		public const string DbDataBaseUserId = "sa";
		public const string DbInstanceServiceName = "MSSQLSERVER";
		public const string DbInstanceServiceName2 = "MSSQL$" + DbDataBaseName;
	}
}
