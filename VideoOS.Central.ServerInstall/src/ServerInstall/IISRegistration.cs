/*
 * Runs aspnet_regiis.exe with -i from a v2.0* folder under the Windows .NET Framework directory.
 * Problems are reported through FormMain.show, and the method returns true only when the tool
 * exits with code zero.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace VideoOS.Central.ServerInstall
{
    public class IISRegistration
    {
        internal static bool DoIt(FormMain main)
        {
            bool ret = false;
            try
            {
                string frameworkDir = Environment.GetEnvironmentVariable("SystemRoot")+"\\Microsoft.NET\\Framework";
                string[] versionDirs = Directory.GetDirectories(frameworkDir, "v2.0*");
                if (versionDirs.Length == 0)
                {
                    main.show("No .NET Version 2.0 found - AspNet_RegIIS not performed.");
                    return ret;
                }

                string regiisPath = "";
                bool bNotFound = true;
                // bNotFound starts true and turns false at the first existing aspnet_regiis.exe,
                // searching the matching folders from the last one returned back to the first, so
                // after the loop false means found.
                for (int i = versionDirs.Length; bNotFound && i > 0;)
                {
                    i--;
                    regiisPath = versionDirs[i] + "\\aspnet_regiis.exe";
                    if (File.Exists(regiisPath))
                        bNotFound = false;
                }
                if (!bNotFound)
                {
                    ProcessStartInfo psi = new ProcessStartInfo(regiisPath, "-i");
                    psi.UseShellExecute = false;
                    psi.WorkingDirectory = frameworkDir;
                    psi.CreateNoWindow = true;

                    Process process = Process.Start(psi);
                    process.WaitForExit();

                    // A nonzero exit code is only reported; the caller gets false and the install
                    // goes on.
                    if (process.ExitCode != 0)
                    {
                        main.show("AspNet_RegIIS did not complete:" + process.ExitCode + "\r\nInstall will continue");
                    }
                    else
                        ret = true;
                    process.Close();
                }
                else
                {
                    main.show("No AspNet_RegIIS.exe found - AspNet_RegIIS not performed.");
                }
            }
            catch (Exception)
            {
                // Any exception, such as a failed directory listing or process start, gives false
                // without a message.
                ret = false;
            }
            return ret;
        }
    }
}
