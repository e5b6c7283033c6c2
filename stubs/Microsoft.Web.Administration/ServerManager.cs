// Plain stand-in for IIS's configuration API (Microsoft.Web.Administration), which these machines
// lack: only the members that the helper calls. It reads and writes the file named by the
// environment variable APPHOST_CONFIG, laid out as IIS's applicationHost.config.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Remoting.Metadata.W3cXsd2001;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public enum ObjectState
    {
        Starting,
        Started,
        Stopping,
        Stopped,
        Unknown
    }

    /// <summary>
    /// With APPHOST_CONFIG unset or its file missing, there are no sites and no pools.
    /// </summary>
    public class ServerManager : IDisposable
    {
        readonly string path_ = Environment.GetEnvironmentVariable("APPHOST_CONFIG");
        readonly XDocument config_;

        public ServerManager()
        {
            config_ = File.Exists(path_) ? XDocument.Load(path_) : new XDocument(new XElement("configuration"));
            var host = config_.Root.Element("system.applicationHost");
            Sites = Children(host?.Element("sites"), "site").Select(e => new Site(e)).ToList();
            ApplicationPools = Children(host?.Element("applicationPools"), "add").Select(e => new ApplicationPool(e, this)).ToList();
        }

        public List<Site> Sites { get; }
        public List<ApplicationPool> ApplicationPools { get; }

        public void Dispose()
        {
        }

        internal void Save()
        {
            config_.Save(path_);
        }

        internal static IEnumerable<XElement> Children(XElement parent, string name)
        {
            return parent?.Elements(name) ?? Enumerable.Empty<XElement>();
        }
    }

    public class Site
    {
        internal Site(XElement site)
        {
            Name = (string)site.Attribute("name");
            Id = (long)site.Attribute("id");
            Applications = ServerManager.Children(site, "application").Select(e => new Application(e)).ToList();
            Bindings = ServerManager.Children(site.Element("bindings"), "binding").Select(e => new Binding(e)).ToList();
        }

        public string Name { get; }
        public long Id { get; }
        public List<Application> Applications { get; }
        public List<Binding> Bindings { get; }
    }

    public class Application
    {
        internal Application(XElement application)
        {
            Path = (string)application.Attribute("path");
            ApplicationPoolName = (string)application.Attribute("applicationPool");
            EnabledProtocols = (string)application.Attribute("enabledProtocols");
            VirtualDirectories = ServerManager.Children(application, "virtualDirectory").Select(e => new VirtualDirectory(e)).ToList();
        }

        public string Path { get; }
        public string ApplicationPoolName { get; }
        public string EnabledProtocols { get; }
        public List<VirtualDirectory> VirtualDirectories { get; }
    }

    public class VirtualDirectory
    {
        internal VirtualDirectory(XElement virtualDirectory)
        {
            PhysicalPath = (string)virtualDirectory.Attribute("physicalPath");
        }

        public string PhysicalPath { get; }
    }

    /// <summary>
    /// BindingInformation is "ip:port:host", where the ip "*" stands for any address.
    /// </summary>
    public class Binding
    {
        internal Binding(XElement binding)
        {
            Protocol = (string)binding.Attribute("protocol");
            BindingInformation = (string)binding.Attribute("bindingInformation");
            var parts = BindingInformation.Split(':');
            EndPoint = new IPEndPoint(parts[0] == "*" ? IPAddress.Any : IPAddress.Parse(parts[0]), int.Parse(parts[1]));
            Host = parts[2];
            var hash = (string)binding.Attribute("certificateHash");
            CertificateHash = hash == null ? null : SoapHexBinary.Parse(hash).Value;
            CertificateStoreName = (string)binding.Attribute("certificateStoreName");
        }

        public string Protocol { get; }
        public string BindingInformation { get; }
        public IPEndPoint EndPoint { get; }
        public string Host { get; }
        public byte[] CertificateHash { get; }
        public string CertificateStoreName { get; }
    }

    /// <summary>
    /// The state is the pool's state attribute, Started when it has none.
    /// </summary>
    public class ApplicationPool
    {
        readonly XElement pool_;
        readonly ServerManager manager_;

        internal ApplicationPool(XElement pool, ServerManager manager)
        {
            pool_ = pool;
            manager_ = manager;
        }

        public string Name => (string)pool_.Attribute("name");

        public ObjectState State => (ObjectState)Enum.Parse(typeof(ObjectState), (string)pool_.Attribute("state") ?? "Started");

        /// <summary>
        /// Marks the pool Started in the file and returns the new state.
        /// </summary>
        public ObjectState Start()
        {
            pool_.SetAttributeValue("state", ObjectState.Started);
            manager_.Save();
            return State;
        }

        /// <summary>
        /// A recycle leaves the pool in the state it was in.
        /// </summary>
        public ObjectState Recycle()
        {
            return State;
        }
    }
}
