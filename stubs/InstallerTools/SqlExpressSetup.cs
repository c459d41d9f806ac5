/*
 * Stands in for the SQL Server Express setup (SQLExpress\SQLExpr.exe) and for the service program of
 * the database instance it installs. The database engine here is the SQL stand-in (StandInServer sql,
 * beside this program), which hands each statement to MariaDB and keeps its own logins; so of the
 * setup's arguments only INSTANCENAME=<name> is used. The setup copies this program beside itself as
 * MSSQL$<name>.exe and enters the service MSSQL$<name>, which runs that copy, into the service table.
 * Started by the service control manager, the copy runs the SQL stand-in on port 1433 (the port that
 * the server name "localhost" means) and reports Running once the port answers.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Threading;

namespace InstallerTools
{
	internal static class SqlExpressSetup
	{
		internal const string ServicePrefix = "MSSQL$";
		internal const int Port = 1433;

		internal static int Run(string[] args)
		{
			string instance = null;
			foreach (string a in args)
				if (a.StartsWith("INSTANCENAME=", StringComparison.OrdinalIgnoreCase))
					instance = a.Substring("INSTANCENAME=".Length).Trim('"');
			if (string.IsNullOrEmpty(instance))
			{
				Console.Error.WriteLine("SQLExpr: INSTANCENAME=<name> is required");
				return 1;
			}
			string program = Path.Combine(Program.Folder, ServicePrefix + instance + ".exe");
			File.Copy(Program.Self, program, true);
			ServiceInstaller installer = new ServiceInstaller();
			installer.ServiceName = ServicePrefix + instance;
			installer.DisplayName = "SQL Server (" + instance + ")";
			installer.Context = new InstallContext(null, new string[] { "assemblypath=" + program });
			installer.Install(new Hashtable());
			return 0;
		}

		internal static int RunInstance(string serviceName)
		{
			Instance service = new Instance();
			service.ServiceName = serviceName;
			ServiceBase.Run(new ServiceBase[] { service });
			return 0;
		}

		class Instance : ServiceBase
		{
			Process engine;

			protected override void OnStart(string[] args)
			{
				engine = Process.Start(new ProcessStartInfo(Path.Combine(Program.Folder, "StandInServer.exe"), "sql " + Port) { UseShellExecute = false });
				for (int i = 0; i < 150 && !engine.HasExited; i++)
				{
					try
					{
						using (new TcpClient("127.0.0.1", Port))
							return;
					}
					catch (SocketException)
					{
						Thread.Sleep(200);
					}
				}
				throw new InvalidOperationException("the SQL stand-in did not answer on port " + Port);
			}

			protected override void OnStop()
			{
				if (!engine.HasExited)
				{
					engine.Kill();
					engine.WaitForExit();
				}
			}
		}
	}
}
