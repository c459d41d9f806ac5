/*
 * Declares the ServiceStatus values: unknown, error, stopped and running, numbered 0–3.
 */
namespace VideoOS.Central.ServerInstall
{
    public enum ServiceStatus
    {
        Unknown = 0,
        Error = 1,
        Stopped = 2,
        Running = 3
    }
}
