/*
 * Starts the process as a Windows service by handing one Worker instance to the service control
 * manager.
 */
using System.ServiceProcess;

internal static class Program
{
    static void Main()
    {
        ServiceBase[] servicesToRun = new ServiceBase[] { new SameSeriesVoucherService.Worker() };
        ServiceBase.Run(servicesToRun);
    }
}
