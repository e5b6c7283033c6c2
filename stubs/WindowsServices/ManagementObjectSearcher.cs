// Plain stand-in for System.Management's WMI queries, which Mono doesn't implement: only the form
// the helper sends, SELECT ... FROM Win32_Service WHERE Name = '...', answered from the services
// file (see ServicesFile.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using WindowsServices;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        readonly string name_;

        public ManagementObjectSearcher(string queryString)
        {
            name_ = Regex.Match(queryString, @"FROM\s+Win32_Service\s+WHERE\s+Name\s*=\s*'(.*)'", RegexOptions.IgnoreCase).Groups[1].Value;
        }

        public IEnumerable<ManagementObject> Get()
        {
            var service = ServicesFile.Find(ServicesFile.Load(), name_);
            return service == null ? new ManagementObject[0] : new[] { new ManagementObject(service) };
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A property is the service's attribute of that name, in any case: StartName is startName.
    /// </summary>
    public class ManagementObject
    {
        readonly XElement service_;

        internal ManagementObject(XElement service)
        {
            service_ = service;
        }

        public object this[string propertyName] =>
            service_.Attributes().FirstOrDefault(a => string.Equals(a.Name.LocalName, propertyName, StringComparison.OrdinalIgnoreCase))?.Value;
    }
}
