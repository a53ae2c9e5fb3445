// Stand-in for the Windows service manager, which these machines lack (Mono's own ServiceController
// throws NotImplementedException on Linux). Compiled in only off Windows, in place of Mono's type.
// The services are the subkeys of HKLM\SYSTEM\CurrentControlSet\Services; a service's state is its key's
// value Status, a ServiceControllerStatus number, absent meaning Stopped. It starts and stops no process.
using System;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public class ServiceController : IDisposable
    {
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        public ServiceControllerStatus Status
        {
            get
            {
                using (var key = Registry.LocalMachine.OpenSubKey(ServicesKey + "\\" + ServiceName))
                {
                    return (ServiceControllerStatus)(int)(key.GetValue("Status") ?? (int)ServiceControllerStatus.Stopped);
                }
            }
        }

        public static ServiceController[] GetServices()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(ServicesKey))
            {
                var names = key?.GetSubKeyNames() ?? new string[0];
                return names.Select(name => new ServiceController(name)).ToArray();
            }
        }

        public void Stop()
        {
            SetStatus(ServiceControllerStatus.Stopped);
        }

        public void Start()
        {
            SetStatus(ServiceControllerStatus.Running);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= deadline)
                    throw new TimeoutException($"{ServiceName} servisi {timeout} içinde {desiredStatus} durumuna geçmedi");
                Thread.Sleep(250);
            }
        }

        public void Dispose()
        {
        }

        private void SetStatus(ServiceControllerStatus status)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(ServicesKey + "\\" + ServiceName, true))
            {
                key.SetValue("Status", (int)status, RegistryValueKind.DWord);
            }
        }
    }
}
