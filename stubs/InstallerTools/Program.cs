/*
 * Stand-ins for the outside programs that the install wizard (003) starts. One program: the name it
 * is started under picks the part, and the wizard's build puts a copy under each name where the
 * wizard looks for it.
 *   SQLExpress/SQLExpr.exe        SQL Server Express setup (SqlExpressSetup.cs)
 *   SQLExpress/MSSQL$<name>.exe   the database instance's service program (SqlExpressSetup.cs)
 *   service/ServerServiceInstall.msi   the server's installer package (ServiceInstallPackage.cs)
 *   %SystemRoot%/Microsoft.NET/Framework/v2.0.50727/aspnet_regiis.exe   (AspNetRegIis.cs)
 */
using System;
using System.IO;
using System.Reflection;

namespace InstallerTools
{
	public static class Program
	{
		internal static string Self
		{
			get { return Assembly.GetEntryAssembly().Location.Replace('\\', Path.DirectorySeparatorChar); }
		}

		internal static string Folder
		{
			get { return Path.GetDirectoryName(Self); }
		}

		public static int Main(string[] args)
		{
			string name = Path.GetFileName(Self);
			// Started by a Windows path ('\' between folders), the runtime looks for libraries in the wrong folder.
			AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender, ResolveEventArgs e)
			{
				string file = Path.Combine(Folder, new AssemblyName(e.Name).Name + ".dll");
				return File.Exists(file) ? Assembly.LoadFrom(file) : null;
			};
			try
			{
				if (name.Equals("SQLExpr.exe", StringComparison.OrdinalIgnoreCase))
					return SqlExpressSetup.Run(args);
				if (name.StartsWith(SqlExpressSetup.ServicePrefix, StringComparison.OrdinalIgnoreCase))
					return SqlExpressSetup.RunInstance(Path.GetFileNameWithoutExtension(name));
				if (name.Equals("ServerServiceInstall.msi", StringComparison.OrdinalIgnoreCase))
					return ServiceInstallPackage.Run();
				if (name.Equals("aspnet_regiis.exe", StringComparison.OrdinalIgnoreCase))
					return AspNetRegIis.Run(args);
				Console.Error.WriteLine(name + ": start this program under the name of the tool it stands in for");
				return 2;
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(name + ": " + e.Message);
				return 1;
			}
		}
	}
}
