/*
 * Installs the server as a service. The service installer (004) runs it through an
 * AssemblyInstaller on this executable: the service gets the name the installers and the
 * server's StopService look up, CentralConstants.CentralServiceName.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace VideoOS.Central.Server
{
    [RunInstaller(true)]
    public class ServerInstaller : Installer
    {
        public ServerInstaller()
        {
            ServiceProcessInstaller processInstaller = new ServiceProcessInstaller();
            processInstaller.Account = ServiceAccount.LocalSystem;
            ServiceInstaller serviceInstaller = new ServiceInstaller();
            serviceInstaller.ServiceName = VideoOS.Central.Util.CentralConstants.CentralServiceName;
            serviceInstaller.StartType = ServiceStartMode.Automatic;
            Installers.Add(processInstaller);
            Installers.Add(serviceInstaller);
        }
    }
}
