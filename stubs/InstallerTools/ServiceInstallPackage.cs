/*
 * Stands in for the Windows Installer package of the server (service\ServerServiceInstall.msi). The
 * package's files are beside it already (the wizard's build puts the server and the service
 * installer there); like the package's custom action it runs the service installer on the server,
 * "ServerServiceInstall.exe name=VideoOS.Central.Server.exe", and ends with its exit code.
 */
using System.Diagnostics;
using System.IO;

namespace InstallerTools
{
	internal static class ServiceInstallPackage
	{
		internal static int Run()
		{
			ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Program.Folder, "ServerServiceInstall.exe"), "name=VideoOS.Central.Server.exe");
			info.UseShellExecute = false;
			info.WorkingDirectory = Program.Folder;
			using (Process p = Process.Start(info))
			{
				p.WaitForExit();
				return p.ExitCode;
			}
		}
	}
}
