/*
 * Main takes a file name from a "name=" argument, finds that file next to the running executable,
 * and runs an AssemblyInstaller on it. Install runs only when ServiceExists finds no service
 * matching the central service name. When that service does exist, the file is uninstalled only if
 * the second argument is exactly "uninstall". Any exception, including one from the installer, is
 * shown in one message box, and Main then returns normally.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Windows.Forms;
using VideoOS.Central.Util;

namespace VideoOS.Central.Server
{
    public class Form1 : Form
    {
        [STAThread]
        private static void Main(String[] args)
        {
            try
            {
                string name;
                string path;
                if (args.Length > 0)
                { 
                    string arg = args[0];
                    // "name=" may appear anywhere in the argument, and everything after it is
                    // used, so "/name=Svc.dll" yields "Svc.dll".
                    int argpos = arg.IndexOf("name=");
                    // With no arguments, or no "name=", Main does nothing at all.
                    if (argpos > -1)
                    {
                        name = arg.Substring(argpos + 5);
                        string binpath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\";
                        path = binpath + name;

                        if (!ServiceExists(CentralConstants.CentralServiceName))
                        {
                            // The installer gets a single empty command-line string as its
                            // options.
                            AssemblyInstaller ains = new AssemblyInstaller(path, new String[] { "" });
                            IDictionary savedState = new Hashtable();
                            ains.Install(savedState);
                        }
                        else
                        {
                            if (args.Length > 1)
                            {
                                if (args[1] == "uninstall")
                                {
                                    // Uninstall starts from a new empty state dictionary, not one
                                    // saved by an earlier install.
                                    AssemblyInstaller ains = new AssemblyInstaller(path, new String[] { "" });
                                    IDictionary savedState = new Hashtable();
                                    ains.Uninstall(savedState);
                                }

                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show("Exception in ServerServiceInstall: " + exc.Message + "\n\nInstall process tries to continue");
            }
        }

        /// <summary>
        /// Check for servicename - service display name, ignoring all capital/ non-capital letter.
        /// </summary>
        /// <param name="name"> service name </param>
        /// <returns> true if service exists </returns>
        public static bool ServiceExists(string name)
        {
            bool ret = false;
            ServiceController[] services = ServiceController.GetServices();
            // Both sides are upper-cased, so "svc" matches "SVC".
            name = name.ToUpper();

            for (int i = 0; i < services.Length; i++)
            {
                ServiceController service = services[i];
                string sname = service.ServiceName.ToUpper();
                string dname = service.DisplayName.ToUpper();

                // A match on either the service name or the display name is enough, and the scan
                // stops there.
                if (sname == name || dname == name)
                {
                    ret = true;
                    break;
                }
            }

            return ret;
        }

    }
}
