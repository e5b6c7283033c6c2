// Plain stand-in for System.ServiceProcess's ServiceController, which Mono doesn't implement:
// only the members that the helper calls, over the services file (see ServicesFile.cs).
using System;
using System.Linq;
using System.Xml.Linq;
using WindowsServices;

namespace System.ServiceProcess
{
    /// <summary>
    /// Only two of the real enum's seven states exist, with their real values; Stop and Start here
    /// write the final state at once, where the real ones return while the service may still be
    /// pending.
    /// </summary>
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController : IDisposable
    {
        ServiceControllerStatus? status_;

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        /// <summary>
        /// Read from the file at first use and after each Refresh.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                if (status_ == null)
                {
                    status_ = (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), (string)Service(ServicesFile.Load()).Attribute("status"));
                }
                return status_.Value;
            }
        }

        public static ServiceController[] GetServices()
        {
            return ServicesFile.Load().Root.Elements("service").Select(e => new ServiceController((string)e.Attribute("name"))).ToArray();
        }

        public void Refresh()
        {
            status_ = null;
        }

        public void Stop()
        {
            Write(ServiceControllerStatus.Stopped);
        }

        public void Start()
        {
            if (Status == ServiceControllerStatus.Running)
            {
                throw new InvalidOperationException("Service " + ServiceName + " is already running.");
            }
            Write(ServiceControllerStatus.Running);
        }

        public void Dispose()
        {
        }

        void Write(ServiceControllerStatus status)
        {
            var services = ServicesFile.Load();
            Service(services).SetAttributeValue("status", status);
            ServicesFile.Save(services);
            status_ = null;
        }

        XElement Service(XDocument services)
        {
            return ServicesFile.Find(services, ServiceName) ?? throw new InvalidOperationException("Service " + ServiceName + " was not found.");
        }
    }
}
