using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using Proxy.OnDemandMgr.Helper;
using Xunit;

// Environment variables, ServicePointManager and standard error are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Starts the helper as the example does: its module initializer serves the embedded
    /// assemblies before a test method that names the helper's class is compiled.
    /// </summary>
    public abstract class HelperTest : IDisposable
    {
        protected HelperTest()
        {
            RuntimeHelpers.RunModuleConstructor(typeof(IProxyOnDemandMgrHelper).Module.ModuleHandle);
        }

        /// <summary>
        /// What the loggers write to standard error while action runs.
        /// </summary>
        protected static string Log(Action action)
        {
            var error = Console.Error;
            var log = new StringWriter();
            Console.SetError(log);
            try
            {
                action();
            }
            finally
            {
                Console.SetError(error);
            }
            return log.ToString();
        }

        /// <summary>
        /// Writes xml to a new file and points the environment variable at it.
        /// </summary>
        protected static string Config(string variable, string xml)
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, xml);
            Environment.SetEnvironmentVariable(variable, path);
            return path;
        }

        protected static X509Store OpenStore()
        {
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            return store;
        }

        /// <summary>
        /// Removes the certificates that the tests made, all named CN=odtest-....
        /// </summary>
        public void Dispose()
        {
            using (var store = OpenStore())
            {
                foreach (var certificate in store.Certificates.Cast<X509Certificate2>().Where(c => c.Subject.StartsWith("CN=odtest-")).ToList())
                {
                    store.Remove(certificate);
                }
            }
            Environment.SetEnvironmentVariable("APPHOST_CONFIG", null);
            Environment.SetEnvironmentVariable("SERVICES_CONFIG", null);
        }
    }
}
