// Stand-in, not Windows: the part of System.ServiceProcess that the program calls, answered from
// the Windows host file (stubs/WindowsHost.cs). Start and Stop change a service's state there.
using System.Collections.Generic;
using System.Linq;
using OTCred.Stubs;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus { Stopped = 1, StartPending = 2, StopPending = 3, Running = 4, ContinuePending = 5, PausePending = 6, Paused = 7 }

    public class ServiceController : IDisposable
    {
        public ServiceController(string name) { ServiceName = name; }

        public string ServiceName { get; private set; }

        /// <summary>The service's state; InvalidOperationException when the host has no such service, as on Windows.</summary>
        public ServiceControllerStatus Status
        {
            get
            {
                Dictionary<string, object> service = WindowsHost.Service(WindowsHost.Read(), ServiceName);
                if (service == null) throw Missing();
                object state;
                return service.TryGetValue("State", out state)
                    ? (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), Convert.ToString(state).Replace(" ", ""), true)
                    : ServiceControllerStatus.Stopped;
            }
        }

        /// <summary>
        /// Start and Stop set the final state at once and never throw when the service is already
        /// in it; on Windows the service passes through a pending state, and starting a running
        /// service or stopping a stopped one throws InvalidOperationException.
        /// </summary>
        public void Start() { SetState(ServiceControllerStatus.Running); }

        public void Stop() { SetState(ServiceControllerStatus.Stopped); }

        void SetState(ServiceControllerStatus status)
        {
            WindowsHost.Change(host =>
            {
                Dictionary<string, object> service = WindowsHost.Service(host, ServiceName);
                if (service == null) throw Missing();
                service["State"] = status.ToString();
            });
        }

        public void WaitForStatus(ServiceControllerStatus desired, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (Status != desired)
            {
                if (DateTime.UtcNow > end) throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Threading.Thread.Sleep(250);
            }
        }

        public static ServiceController[] GetServices()
        {
            return WindowsHost.List(WindowsHost.Read(), "Services")
                .Select(s => new ServiceController(Convert.ToString(s["Name"]))).ToArray();
        }

        InvalidOperationException Missing()
        {
            return new InvalidOperationException("Service " + ServiceName + " was not found on computer '.'.");
        }

        public void Dispose() { }
    }
}
