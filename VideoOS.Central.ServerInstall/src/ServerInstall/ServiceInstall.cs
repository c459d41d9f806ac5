/*
 * Stops any existing server service, then runs the bundled ServerServiceInstall.msi through the
 * shell, and starts the service once the installer exits, returning the overall outcome.
 * InstallServerService polls the waiting flag, and ProcessExited clears it. Because the process's
 * SynchronizingObject is the form, the Exited handler is marshalled to the form's thread. The
 * result field carries the handler's outcome back to the polling loop, which also ends when the
 * form reports AppExit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using VideoOS.Central.Util;

namespace VideoOS.Central.ServerInstall
{
    internal class ServiceInstall
    {
        /// <summary>
        /// Set after the installer starts and cleared only by ProcessExited; the polling loop waits
        /// on it.
        /// </summary>
        private bool waiting;
        /// <summary>
        /// Reset to true on each call, then overwritten by the catch block or by ProcessExited.
        /// </summary>
        private bool result;
        FormMain main;

        internal ServiceInstall()
        {
        }

        internal bool InstallServerService(FormMain main)
        {
            this.main = main;
            result = true;
            // If the service already exists, stop it.
            if (IsServiceInstalled())
            {
                main.show("Existing " + CentralConstants.ProductNameShort + " Server service being stopped ...");
                ServiceControl.StopService(CentralConstants.CentralServiceName);
                // If the old service does not reach Stopped within the wait, the MSI is not run
                // and false is returned.
                if (!ServiceControl.WaitForService(CentralConstants.CentralServiceName, ServiceStatus.Stopped, 10))
                {
                    main.show("Failed to stop " + CentralConstants.ProductNameShort + " server service.");
                    return false;
                }
                main.show(CentralConstants.ProductNameShort + " Server service stopped.");
            }
            try
            {
                string exepath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                DirectoryInfo serviceDir = new DirectoryInfo(Path.Combine(exepath, "service"));
                string path = Path.Combine(serviceDir.FullName, "ServerServiceInstall.msi");

                string args = "";

                main.show("Starting " + CentralConstants.ProductNameShort + " Server install program...");

                Process cmdProc = new Process();
                ProcessStartInfo cmdInfo = new ProcessStartInfo(path, args);
                cmdInfo.UseShellExecute = true;
                cmdInfo.WorkingDirectory = serviceDir.FullName;

                // The handler is attached and EnableRaisingEvents is set before Start; without
                // them Exited is not raised and only AppExit would end the loop.
                cmdProc.Exited += new EventHandler(ProcessExited);
                cmdProc.EnableRaisingEvents = true;

                // to allow delegates from the started process (running in another thread) (Shadow stack handling)
                cmdProc.SynchronizingObject = main; 

                cmdProc.StartInfo = cmdInfo;
                cmdProc.Start();

                waiting = true;
                // Sleeps in 50 ms steps; if AppExit ends the loop first, result keeps its earlier
                // value, which is true unless an exception occurred.
                while (waiting && !main.AppExit)
                {
                    System.Threading.Thread.Sleep(50);
                }
            }
            catch (Exception e)
            {
                main.show("Failed to install " + CentralConstants.ProductNameShort + " Server service.\n" + e.Message);
                result = false;
            }
            return result;
        }

        private void ProcessExited(object source, EventArgs e)
        {
            Process p = (Process)source;
            // Only a zero exit code from the installer leads to starting the service; waiting is
            // cleared on both paths.
            if (p.ExitCode != 0)
            {
                main.show("Failed to install " + CentralConstants.ProductNameShort + " Server Service.");
                result = false;
            }
            else
            {
                main.show(CentralConstants.ProductNameShort + " Server service installed.");
                main.show("Starting " + CentralConstants.ProductNameShort + " Server service...");
                result = StartServerInstance();
                if (result)
                    main.show("service started.");
                else
                    main.show("Failed to start " + CentralConstants.ProductNameShort + " Server service.");
            }
            p.Close();
            waiting = false;
        }
        internal bool IsServiceInstalled()
        {
            return ServiceControl.ServiceExists(CentralConstants.CentralServiceName);
        }

        private bool StartServerInstance()
        {
            bool ret = true;
            try
            {
                ServiceStatus status = ServiceControl.StartService(CentralConstants.CentralServiceName);
                // Any status other than Running becomes an exception, so both kinds of failure
                // show one message box and return false.
                if (status != ServiceStatus.Running)
                {
                    throw new Exception("Failed to start " + CentralConstants.CentralServiceName + " service.\n");
                }
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message);
                ret = false;
            }
            return ret;
        }
    }
}
