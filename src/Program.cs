/*
 * Process entry point that hands one Service1 instance to the Windows service control manager;
 * ServiceBase.Run blocks until the service stops.
 */
using System.ServiceProcess;
using Services = QuantumUpdateManager.Services;

namespace QuantumUpdateManager
{
    internal static class Program
    {
        private static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new Service1()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
