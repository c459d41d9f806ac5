using System;
using System.ServiceProcess;

namespace VideoOS.Central.ServerInstall
{
    /// <summary>
    /// The state of a Service
    /// </summary>
    public enum ServiceStatus
    {
        /// <summary>
        /// The Service is Running
        /// </summary>
        Running,
        /// <summary>
        /// The Service is Stopped
        /// </summary>
        Stopped,
        /// <summary>
        /// The Service is not in a State that is recognized
        /// </summary>
        Error
    }

    /// <summary>
    /// The ServiceControl class is used to start stop and get the status of a service.
    /// </summary>
    public class ServiceControl
    {
        /// <summary>
        /// How many seconds to wait for a service status
        /// </summary>
        private static readonly int _defaultWaitForStatus = 20;

        /// <summary>
        /// Only static members; no instances.
        /// </summary>
        private ServiceControl()
        {
        }

        /// <summary>
        /// Get the Status of a Service
        /// </summary>
        /// <param name="serviceName">The name of the service who's status to retreive</param>
        /// <param name="maxTime">How many seconds to wait for a status.</param>
        public static ServiceStatus GetServiceStatus(string serviceName, int maxTime)
        {
            ServiceStatus status = ServiceStatus.Error;

            ServiceController sc = null;
            try
            {
                sc = new ServiceController(serviceName);
                for (int i=0; i<maxTime; i++)
                {
                    ServiceControllerStatus sts = sc.Status;
                    if (sts == ServiceControllerStatus.Stopped)
                    {
                        status = ServiceStatus.Stopped;
                        break;
                    }
                    else if (sts == ServiceControllerStatus.Running)
                    {
                        status = ServiceStatus.Running;
                        break;
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(1000);
                    }
                }
            }
            catch (Exception)
            {
                status = ServiceStatus.Error;
                // ignore exception
            }
            finally
            {
                if (sc != null)
                {
                    sc.Close();
                }
            }
            return status;
        }

        /// <summary>
        /// Get the Status of a Service.  is a shorthand for GetServiceStatus(serviceName, _defaultWaitForStatus).
        /// </summary>
        /// <param name="serviceName">The name of the service who's status to retreive</param>
        /// <returns>The status of the service</returns>
        public static ServiceStatus GetServiceStatus(string serviceName)
        {
            return GetServiceStatus(serviceName, _defaultWaitForStatus);
        }
        /// <summary>
        /// Start a Service
        /// </summary>
        /// <param name="serviceName">The name of the service to start</param>
        /// <returns>The status of the service afterwards</returns>
        public static ServiceStatus StartService(string serviceName)
        {
            ServiceController sc = null;

            ServiceStatus status = GetServiceStatus(serviceName);

            if (status != ServiceStatus.Running)
            {
                try
                {
                    sc = new ServiceController(serviceName);
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 40));
                    sc.Close();
                    sc = null;
                    status = GetServiceStatus(serviceName);
                }
                catch (Exception)
                {
                    status = ServiceStatus.Error;
                    // ignore exception
                }
                finally
                {
                    if (sc != null)
                    {
                        sc.Close();
                    }
                }
            }
            return status;
        }

        /// <summary>
        /// Stop a Service...
        /// </summary>
        /// <param name="serviceName">The name of the service to stop</param>
        /// <returns>The status of the service afterwards</returns>
        public static ServiceStatus StopService(string serviceName)
        {
            ServiceController sc = null;

            ServiceStatus status = GetServiceStatus(serviceName);

            if (status != ServiceStatus.Stopped)
            {
                try
                {
                    sc = new ServiceController(serviceName);
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 20));
                    sc.Close();
                    sc = null;
                    System.Threading.Thread.Sleep(100);
                    status = GetServiceStatus(serviceName);
                }
                catch (Exception)
                {
                    status = ServiceStatus.Error;
                    // ignore exception
                }
                finally
                {
                    if (sc != null)
                    {
                        sc.Close();
                    }
                }
            }
            return status;
        }

        /// <summary>
        /// Restarts a Service
        /// </summary>
        /// <remarks>
        /// If Stopping the Service fails, we still try to start it.
        /// </remarks>
        /// <param name="serviceName">The Service to Restart</param>
        /// <returns>True if the service could be restarted.</returns>
        public static bool RestartService(string serviceName)
        {
            bool success = true;
            StopService(serviceName);

            ServiceStatus status = StartService(serviceName);

            success = (status == ServiceStatus.Running);
            return success;
        }

        /// <summary>
        /// Check if a service exists
        /// </summary>
        /// <param name="name">Short name or Display Name </param>
        /// <returns>true if name is found</returns>
        public static bool ServiceExists(string name)
        {
            bool found = false;
            ServiceController[] controllers = ServiceController.GetServices();
            name = name.ToUpper();

            for (int i = 0; i < controllers.Length; i++)
            {
                ServiceController controller = controllers[i];
                string shortName = controller.ServiceName.ToUpper();
                string displayName = controller.DisplayName.ToUpper();

                if (shortName == name || displayName == name)
                {
                    found = true;
                    break;
                }
            }
            return found;
        }

        /// <summary>
        /// Wait for a given service to go in a given state.
        /// </summary>
        /// <param name="name">The service name.</param>
        /// <param name="status">The wanted status.</param>
        /// <param name="timeOut">Number of seconds to wait (use "0" for infinite)</param>
        /// <returns>Whether the state was reached.</returns>
        public static bool WaitForService(string name, ServiceStatus status, int timeOut)
        {
            bool result = true;
            try
            {
                ServiceControllerStatus wanted;
                switch (status)
                {
                    case ServiceStatus.Running:
                        wanted = ServiceControllerStatus.Running;
                        break;
                    case ServiceStatus.Stopped:
                        wanted = ServiceControllerStatus.Stopped;
                        break;
                    default:
					    throw new ArgumentException("Only 'Stopped' and 'Running' are valid arguments", "staus");
                }

                ServiceController sc = new ServiceController(name);
                try
                {
                    if (timeOut <= 0)
                    {
                        sc.WaitForStatus(wanted);
                    }
                    else
                    {
                        TimeSpan span = new TimeSpan(timeOut * TimeSpan.TicksPerSecond);
                        sc.WaitForStatus(wanted, span);
                    }
                }
                catch (Exception)
                {
                    result = false;
                }
            }
            catch (Exception)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Wait for a given service to start.
        /// </summary>
        /// <param name="name">The name of the service.</param>
        /// <returns>Whether the service was started in time.</returns>
        public static bool WaitForServiceToRun(string name)
        {
            return WaitForService(name, ServiceStatus.Running, 0);
        }

        /// <summary>
        /// Wait for a given service to stop.
        /// </summary>
        /// <param name="name">The name of the service.</param>
        /// <returns>Whether the service has been stopped in the give amount of time.</returns>
        public static bool WaitForServiceToStop(string name)
        {
            return WaitForService(name, ServiceStatus.Stopped, 0);
        }
    }
}
