// Stand-in for the Windows service manager's System.ServiceProcess.ServiceController, which Mono
// does not implement off Windows. Only the members the installer host calls are here. A service
// is the key HKLM\SYSTEM\CurrentControlSet\Services\NAME of the (emulated) registry, and its run
// state is the DWORD "Status" there, holding a ServiceControllerStatus number; absent means
// Stopped.
using System;
using System.Threading;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    internal enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    internal sealed class ServiceController : IDisposable
    {
        private readonly string serviceName;

        internal ServiceController(string name)
        {
            serviceName = name;
        }

        /// <summary>
        /// Read from the registry on every call, so Refresh has nothing to reload.
        /// </summary>
        internal ServiceControllerStatus Status
        {
            get
            {
                using (RegistryKey key = OpenKey(false))
                {
                    object value = key.GetValue("Status");
                    return value is int ? (ServiceControllerStatus)(int)value : ServiceControllerStatus.Stopped;
                }
            }
        }

        internal bool CanStop
        {
            get { return Status == ServiceControllerStatus.Running; }
        }

        internal void Refresh()
        {
        }

        internal void Stop()
        {
            using (RegistryKey key = OpenKey(true))
            {
                key.SetValue("Status", (int)ServiceControllerStatus.Stopped, RegistryValueKind.DWord);
                key.Flush();
            }
        }

        internal void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime deadline = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= deadline)
                {
                    throw new TimeoutException("Service " + serviceName + " did not reach " + desiredStatus + ".");
                }
                Thread.Sleep(250);
            }
        }

        public void Dispose()
        {
        }

        private RegistryKey OpenKey(bool writable)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + serviceName, writable);
            if (key == null)
            {
                throw new InvalidOperationException("Service " + serviceName + " was not found on computer '.'.");
            }
            return key;
        }
    }
}
