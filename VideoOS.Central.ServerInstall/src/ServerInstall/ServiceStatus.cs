/*
 * ServiceStatus (running, stopped, error) is declared with ServiceControl in ServiceController.cs.
 */
namespace VideoOS.Central.ServerInstall
{
}
