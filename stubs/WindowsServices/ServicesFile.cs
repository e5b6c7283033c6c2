// Plain stand-in for the Windows service manager and WMI, which these machines lack: the
// services are the file named by the environment variable SERVICES_CONFIG, laid out as
// <services><service name="..." status="Running" startName="..."/></services>.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace WindowsServices
{
    static class ServicesFile
    {
        static string Path => Environment.GetEnvironmentVariable("SERVICES_CONFIG");

        /// <summary>
        /// With SERVICES_CONFIG unset or its file missing, there are no services.
        /// </summary>
        internal static XDocument Load()
        {
            return File.Exists(Path) ? XDocument.Load(Path) : new XDocument(new XElement("services"));
        }

        internal static void Save(XDocument services)
        {
            services.Save(Path);
        }

        internal static XElement Find(XDocument services, string name)
        {
            return services.Root.Elements("service").FirstOrDefault(e => (string)e.Attribute("name") == name);
        }
    }
}
