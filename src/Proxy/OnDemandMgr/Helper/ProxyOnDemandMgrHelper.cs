/*
 * Gives COM clients IIS application-pool control, URL probing, signing-certificate creation,
 * service restart and HTTPS certificate lookup through IProxyOnDemandMgrHelper. Each IIS operation
 * opens its own ServerManager and finds a pool or site by name. Pool operations hand off to one of
 * two polling routines that wait out transitional states, act, and report whether the pool ends up
 * Started. Certificate work goes through CertificateUtils. ReadWebSiteInfo copies a site's
 * applications and bindings into plain models, and GetSSLCertificateForGatewayService takes the
 * first https binding's certificate, grants a service account read access to its private key, and
 * returns the thumbprint as bytes. All logging uses a static logger that the constructor sets, so
 * an instance must exist before any method runs.
 */
using CERTENROLLLib;
using Microsoft.Win32;
using Microsoft.Web.Administration;
using PrxCertificateLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Proxy.OnDemandMgr.Helper
{
    /// <summary>
    /// The fixed Guid gives this interface a stable COM identity that registered clients bind to.
    /// </summary>
    [Guid("F63235BC-2910-11E2-A0AC-005056C00008")]
    [ComVisible(true)]
    public interface IProxyOnDemandMgrHelper
    {
        bool RecycleApplicationPoolByPath(string appDomainAppId, string appDomainAppPath);
        bool EnsureApplicationPoolStarted(string appPoolName);
        bool RecycleApplicationPool(string appPoolName);
        Task<int> TouchURLAsync(string appURL);
        int TouchURL(string appURL);
        bool CreateSigningCertificate(string certName, string userName);
        bool RestartWindowsService(string serviceName);
        byte[] GetSSLCertificateForGatewayService();
    }

    /// <summary>
    /// ClassInterfaceType.None exposes only IProxyOnDemandMgrHelper to COM. The ProgId lets
    /// late-bound clients create the class by name.
    /// </summary>
    [Guid("F632320F-2910-11E2-A0AC-005056C00008")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("Proxy.OnDemandManager.Helper")]
    public class ProxyOnDemandMgrHelperClass : IProxyOnDemandMgrHelper
    {
        /// <summary>
        /// A plain field bag, copied out of a ServerManager Application so the data stays usable
        /// after the manager is disposed.
        /// </summary>
        internal class WebApplicationModel
        {
            public WebApplicationModel() { }
            public string Path;
            public string PhysicalPath;
            public string ApplicationPoolName;
            public string EnabledProtocols;
        }
        
        internal class WebSiteBindingModel
        {
            public WebSiteBindingModel() { }
            public string BindingInformation;
            public string CertificateThumbPrint;
            public string CertificateStoreName;
            public int Port;
            public string Host;
            public string Protocol;
            /// <summary>
            /// Set only for https bindings that carry a certificate hash, and null otherwise.
            /// </summary>
            public CertificateInfo certInfo;
        }
        internal class WebSiteModel
        {
            public WebSiteModel() { }
            public string SiteName;
            public Int64 SiteId;
            public WebApplicationModel SiteApplicationRoot;
            /// <summary>
            /// Holds the application at path "/pim", if the site has one.
            /// </summary>
            public WebApplicationModel SiteApplicationPIM;
            public List<WebSiteBindingModel> SiteBindings;
        }

        /// <summary>
        /// Static and therefore shared by every instance. Each new instance replaces it.
        /// </summary>
        static Proxy.Interface.Log.IPrxLog logger_;

        public ProxyOnDemandMgrHelperClass()
        {
            logger_ = Proxy.Log.LogManager.InitializeDebugLogger("OnDemandHelper", "OD#", Assembly.GetExecutingAssembly(), false, null);
        }

        /// <summary>
        /// Waits up to about 600 ms for a transitional pool state to settle. It then recycles a
        /// started pool or starts a stopped one, waits again, and returns true only if a final read
        /// after a further 100 ms shows Started.
        /// </summary>
        private bool Internal_DoRecycle(string FnParent, ApplicationPool applicationPool)
        {
            var state = applicationPool.State;
            logger_.WriteInfo("{0}: State of '{1}' is {2}", FnParent, applicationPool.Name, state);
            var guardUp = 5;
            // guardUp counts down from 5 and stops after the test with -1, so the loop polls at
            // most 6 times (5,4,3,2,1,0) at 100 ms each. The counter is not decremented once the
            // state leaves Unknown or Stopping.
            while ((state == ObjectState.Unknown || state == ObjectState.Stopping) && guardUp-- >= 0)
            {
                Thread.Sleep(100);
                state = applicationPool.State;
                logger_.WriteInfo("{0}: State of '{1}' is {2}", FnParent, applicationPool.Name, state);
            }
            if (state == ObjectState.Started)
            {
                logger_.WriteInfo("{0}: Requesting recycle of '{1}'", FnParent, applicationPool.Name);
                // Recycle returns the pool's new state, and that value decides whether the second
                // wait loop runs.
                state = applicationPool.Recycle();
            }
            else if (state == ObjectState.Stopped)
            {
                logger_.WriteInfo("{0}: Requesting start of '{1}'", FnParent, applicationPool.Name);
                state = applicationPool.Start();
                // The state returned by Start is discarded; a fresh read after 500 ms is used
                // instead.
                Thread.Sleep(500);
                state = applicationPool.State;
            }
            else
            {
                // Starting, and any state other than Started or Stopped, returns false without any
                // request.
                logger_.WriteInfo("{0}: Application Pool '{1}' is not in Started or Stopped state, cannot recycle", FnParent, applicationPool.Name);
                return false;
            }
            guardUp = 5;
            while ((state == ObjectState.Unknown || state == ObjectState.Stopping) && guardUp-- >= 0)
            {
                Thread.Sleep(100);
                state = applicationPool.State;
                logger_.WriteInfo("{0}: State of '{1}' is {2}", FnParent, applicationPool.Name, state);
            }
            // This final read after 100 ms alone decides the result, whatever the loop ended on.
            Thread.Sleep(100);
            state = applicationPool.State;
            logger_.WriteInfo("{0}: State of '{1}' is {2} at function exit", FnParent, applicationPool.Name, state);
            return (state == ObjectState.Started);
        }

        /// <summary>
        /// Same polling as Internal_DoRecycle, except that a pool already Started returns true at
        /// once without any request.
        /// </summary>
        private bool Internal_DoEnsurePoolStarted(string FnParent, ApplicationPool applicationPool)
        {
            var state = applicationPool.State;
            logger_.WriteInfo("{0}: State of '{1}' is {2}", FnParent, applicationPool.Name, state);
            var guardUp = 5;
            while ((state == ObjectState.Unknown || state == ObjectState.Stopping) && guardUp-- >= 0)
            {
                Thread.Sleep(100);
                state = applicationPool.State;
                logger_.WriteInfo("{0}: State of '{1}' is {2}", FnParent, applicationPool.Name, state);
            }
            if (state == ObjectState.Started)
            {
                logger_.WriteInfo("{0}: Application Pool '{1}' is started - all set!", FnParent, applicationPool.Name);
                return true;
            }
            else if (state == ObjectState.Stopped)
            {
                logger_.WriteInfo("{0}: Requesting start of '{1}'", FnParent, applicationPool.Name);
                state = applicationPool.Start();
                Thread.Sleep(500);
                state = applicationPool.State;
            }
            else
            {
                logger_.WriteInfo("{0}: Application Pool '{1}' is not in Started or Stopped state, cannot start it!", FnParent, applicationPool.Name);
                return false;
            }
            guardUp = 5;
            while ((state == ObjectState.Unknown || state == ObjectState.Stopping) && guardUp-- >= 0)
            {
                Thread.Sleep(100);
                state = applicationPool.State;
                logger_.WriteInfo("{0}: State of '{1}' is {2}", FnParent, applicationPool.Name, state);
            }
            Thread.Sleep(100);
            state = applicationPool.State;
            logger_.WriteInfo("{0}: State of '{1}' is {2} at function exit", FnParent, applicationPool.Name, state);
            return (state == ObjectState.Started);
        }

        /// <summary>
        /// Finds the pool by matching the application path against the physical paths of the
        /// virtual directories, then recycles that pool. Returns false if no directory matches or
        /// no pool of that name exists.
        /// </summary>
        public bool RecycleApplicationPoolByPath(string appDomainAppId, string appDomainAppPath)
        {
            logger_.WriteInfo("RecycleApplicationPoolByPath: appDomainAppId='{0}', appDomainAppPath='{1}'", appDomainAppId, appDomainAppPath);
            using var serverManager = new ServerManager();
            var poolName = string.Empty;
            foreach (Site site in serverManager.Sites)
            {
                foreach (Application application in site.Applications)
                {
                    foreach (VirtualDirectory virtualDirectory in application.VirtualDirectories)
                    {
                        // This is a case-insensitive prefix match, and the first hit in
                        // enumeration order wins, not the longest. A request for "C:\web\app\"
                        // matches a directory at "C:\web" if that directory is seen first. The
                        // break leaves only the innermost loop; the empty check stops later hits
                        // from overwriting the pool name.
                        if (poolName == string.Empty && appDomainAppPath.StartsWith(virtualDirectory.PhysicalPath, StringComparison.CurrentCultureIgnoreCase))
                        {
                            poolName = application.ApplicationPoolName;
                            break;
                        }
                    }
                }
            }
            if (poolName == string.Empty)
            {
                logger_.WriteInfo("RecycleApplicationPoolByPath: Unable to find Path='{0}'", appDomainAppPath);
                return false;
            }
            logger_.WriteInfo("RecycleApplicationPoolByPath: Path='{0}' is running in ApplicationPool={1}", appDomainAppPath, poolName);
            foreach (ApplicationPool appPool in serverManager.ApplicationPools)
            {
                // Pool names are compared with ==, which is ordinal and case-sensitive, unlike the
                // path match above.
                if (appPool.Name == poolName)
                {
                    return Internal_DoRecycle("RecycleApplicationPoolByPath", appPool);
                }
            }
            logger_.WriteInfo("RecycleApplicationPoolByPath: did not find pool = {0}", poolName);
            return false;
        }

        public bool EnsureApplicationPoolStarted(string appPoolName)
        {
            using var serverManager = new ServerManager();
            foreach (ApplicationPool appPool in serverManager.ApplicationPools)
            {
                if (appPool.Name == appPoolName)
                {
                    return Internal_DoEnsurePoolStarted("EnsureApplicationPoolStarted", appPool);
                }
            }
            logger_.WriteInfo("EnsureApplicationPoolStarted: did not find pool = {0}", appPoolName);
            return false;
        }
        public bool RecycleApplicationPool(string appPoolName)
        {
            using var serverManager = new ServerManager();
            foreach (ApplicationPool appPool in serverManager.ApplicationPools)
            {
                if (appPool.Name == appPoolName)
                {
                    return Internal_DoRecycle("RecycleApplicationPool", appPool);
                }
            }
            logger_.WriteInfo("RecycleApplicationPool: did not find pool = {0}", appPoolName);
            return false;
        }

        /// <summary>
        /// Returns the HTTP status code as an int, so error statuses such as 404 come back as
        /// values rather than exceptions. Transport failures throw. TLS settings are reapplied
        /// process-wide on every call, and each call uses a new HttpClient.
        /// </summary>
        public async Task<int> TouchURLAsync(string appURL)
        {
            TLSEnvironment.ConfigureTLSSecureProtocol();

            using (var client = new System.Net.Http.HttpClient())
            {
                client.DefaultRequestHeaders.Add("User-Agent", "Chrome/142 (Windows NT) HttpClient/OnDemandMgr");
                using (var response = await client.GetAsync(appURL))
                {
                    return (int)response.StatusCode;
                }
            }
        }

        public int TouchURL(string appURL)
        {
            var m = TouchURLAsync(appURL);
            // Blocks the calling thread until the request completes. A failure inside the task
            // surfaces from Wait as an AggregateException.
            m.Wait();
            logger_.WriteInfo("TouchURL({0}) http status = {1}", appURL, m.Result);
            return m.Result;
        }

        /// <summary>
        /// Creates a self-signed certificate whose subject and name list are certName, then grants
        /// IIS read access to its private key. When userName qualifies, it also grants that user
        /// read access.
        /// </summary>
        public bool CreateSigningCertificate(string certName, string userName)
        {
            var certHelper = new CertificateUtils();
            var distinguishedName = new CX500DistinguishedName();
            // Encodes the subject as "CN=<certName>"; for example, "Signer" becomes "CN=Signer".
            distinguishedName.Encode(string.Format("CN={0}", certName), X500NameFlags.XCN_CERT_X500_NAME_STR);
            var ret = certHelper.CreateSelfSignedCertificate(distinguishedName, new List<string> { certName },
                certName, false, CertificateUtils.ProviderType.RSA, 2048, 1095);
            // An empty or null result means creation failed. A non-empty result is the identifier
            // that the permission calls use to find the new certificate.
            if (!string.IsNullOrEmpty(ret))
            {
                try
                {
                    certHelper.SetPrivateKeyAccessRightReadForTheIIS(ret);
                    // The non-empty check runs first, so Substring never sees an empty string.
                    // Names ending in "$" get only the IIS grant.
                    if (!string.IsNullOrEmpty(userName) && userName.Substring(userName.Length - 1) != "$")
                    {
                        certHelper.SetPrivateKeyAccessRightReadForTheUser(ret, userName);
                    }
                }
                catch (Exception ex)
                {
                    logger_.WriteError("CreateSigningCertificate('{0}', '{1}') failed to set permissions for System or Administrators", certName, userName);
                    logger_.WriteException(ex);
                    // Returns false even though certificate creation has already succeeded at this
                    // point.
                    return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stops the named service if it is running, waits for Stopped, then starts it. Returns
        /// true only when Start succeeds.
        /// </summary>
        public bool RestartWindowsService(string serviceName)
        {
            var serviceStopped = false;
            ServiceController sc = null;

            // Here we make sure only Proxy services can be restarted.
            if (!serviceName.ToLower().StartsWith("proxy"))
                return false;


            try
            {
                sc = new ServiceController(serviceName);
                // Only a Running service is told to stop. Any other state, including Stopped, goes
                // straight to the wait loop.
                if (sc.Status.Equals(ServiceControllerStatus.Running))
                {
                    sc.Stop();
                }
                // Polls every 500 ms for up to five minutes. Refresh is needed because
                // ServiceController.Status reports a cached value.
                var t = DateTime.Now;
                Thread.Sleep(500);
                sc.Refresh();
                while (DateTime.Now < t.AddMinutes(5) && (!sc.Status.Equals(ServiceControllerStatus.Stopped)))
                {
                    logger_.WriteInfo("{1} status = {0}, waiting for Stopped", sc.Status, serviceName);
                    Thread.Sleep(500);
                    sc.Refresh();
                }
                // Set once the loop exits, whether Stopped was reached or the five minutes ran
                // out. Start is then attempted; if it throws, the exception is logged and the
                // method returns false.
                serviceStopped = true;
            }
            catch (System.Exception ex)
            {
                logger_.WriteError("BackgroundProcess/ExecuteChangesPage: trying to stop '{0}' threw execption:", serviceName);
                logger_.WriteException(ex);
                // serviceStopped stays false on this path, so the block below never uses or
                // disposes sc a second time.
                sc?.Dispose();
            }

            if (serviceStopped)
            {
                try
                {
                    sc.Start();
                    logger_.WriteInfo("Service '{0}' restarted.", serviceName);
                    return true;
                }
                catch (System.Exception ex)
                {
                    logger_.WriteError("BackgroundProcess/ExecuteChangesPage: trying to start '{0}' threw execption:", serviceName);
                    logger_.WriteException(ex);
                }
                finally
                {
                    // Runs whether Start succeeded or threw, so sc is disposed exactly once on
                    // this path.
                    sc.Dispose();
                }
            }
            return false;
        }
        /// <summary>
        /// Converts each pair of hex digits to one byte, so "AB12" gives {0xAB, 0x12}. Upper and
        /// lower case both parse. A string of odd length makes the final Substring throw.
        /// </summary>
        public byte[] ThumbprintStringToByteArray(string Thumbprint)
        {
            /// Internal - translates array of hex encoded bytes into an actual binary longbyte[] 
            byte[] result = new byte[Thumbprint.Length / 2];
            for (int i = 0; i < Thumbprint.Length; i += 2)
            {
                result[i / 2] = byte.Parse(Thumbprint.Substring(i, 2), System.Globalization.NumberStyles.HexNumber);
            }
            return result;
        }

        /// <summary>
        /// Returns the thumbprint bytes of the site's HTTPS certificate. An empty array means no
        /// site, no https certificate or no thumbprint was found.
        /// </summary>
        public byte[] GetSSLCertificateForGatewayService()
        {
            var possibleWebSiteNames = new string[] { @"PROXY Pro Server Web Site", @"PC-Duo Server Web Site" };
            var serviceName = "ProxyGatewayService";
            WebSiteModel webSiteInfo = null;
            var certHelper = new CertificateUtils();

            var idx = 0;
            // Tries the hard-coded site names in order, and the first site that exists wins.
            while (webSiteInfo == null && idx < possibleWebSiteNames.Count())
            {
                webSiteInfo = ReadWebSiteInfo(possibleWebSiteNames[idx++], certHelper);
            }

            if (webSiteInfo == null)
            {
                logger_.WriteInfo("GetSSLCertificateForGatewayService: found no compatible web site");
                return new byte[0];
            }
            logger_.WriteInfo("GetSSLCertificateForGatewayService: found website '{0}'", webSiteInfo.SiteName);
            // Takes the first binding whose protocol is exactly "https". certInfo is null if there
            // are no bindings, no https binding, or no certificate on it.
            var certInfo = webSiteInfo.SiteBindings?.FirstOrDefault(b => b.Protocol.Equals("https"))?.certInfo;
            if (certInfo == null)
            {
                logger_.WriteInfo("GetSSLCertificateForGatewayService: found no cert for web site '{0}'", webSiteInfo.SiteName);
                return new byte[0];
            }

            var thumbprint = certInfo.Thumbprint;
            if (string.IsNullOrEmpty(certInfo.Thumbprint))
            {
                logger_.WriteInfo("GetSSLCertificateForGatewayService: cert '{0}' has no thumbprint, returning ''", certInfo.CommonName);
                return new byte[0];
            }
            logger_.WriteInfo("GetSSLCertificateForGatewayService: found cert '{0}' with thumbprint {1} expires {2}",
                certInfo.CommonName, certInfo.Thumbprint, certInfo.ExpirationDate.ToString());
            var services = ServiceController.GetServices();
            // match is only tested against null afterwards, so every controller, match included,
            // can be disposed right away.
            var match = services.Where(sc => sc.ServiceName.Equals(serviceName)).FirstOrDefault();
            foreach (var service in services)
                service.Dispose();
            if (match == null)
            {
                logger_.WriteInfo("GetSSLCertificateForGatewayService: unable to find service entry for '{0}'", serviceName);
                // If the service is not registered, the thumbprint is still returned, but no
                // private-key grant is made.
                return ThumbprintStringToByteArray(thumbprint);
            }

            // set private key access for the 'Log On As' account
            string processOwner = null;
            // Reads the service's log-on account from WMI, and only the first returned row is
            // used.
            var selectQuery = String.Format("SELECT StartName FROM Win32_Service WHERE Name = '{0}'", serviceName);
            using (var search = new ManagementObjectSearcher(selectQuery))
            {
                foreach (var mo in search.Get())
                {
                    processOwner = mo["StartName"].ToString();
                    break;
                }
            }

            if (!string.IsNullOrEmpty(processOwner))
            {
                logger_.WriteInfo("GetSSLCertificateForGatewayService: discovered StartName '{0}' for service '{1}', setting private key access", processOwner, serviceName);
                // Gives that account read access to the certificate's private key before the
                // thumbprint is returned.
                certHelper.SetPrivateKeyAccessRightReadForTheUser(thumbprint, processOwner);
            }
            else
            {
                logger_.WriteInfo("GetSSLCertificateForGatewayService: unable to discover StartName for service '{0}'", serviceName);
            }
            return ThumbprintStringToByteArray(thumbprint);
        }

        /// <summary>
        /// Copies a site's root and "/pim" applications and all of its bindings into plain models,
        /// resolving certificate details for https bindings. Returns null if no site has exactly
        /// this name.
        /// </summary>
        internal WebSiteModel ReadWebSiteInfo(string _webSiteName, CertificateUtils _certHelper)
        {
            // now determine how the http site is bound (for IP, hostheader, and SSL cert)
            WebSiteModel webSiteInfo = null;
            // Disposed at method exit, which is why every value is copied into model objects
            // first.
            using var serverManager = new ServerManager();
            // Uses Equals, an ordinal, case-sensitive comparison, and takes the first site with
            // the name.
            var webSite = serverManager.Sites.Where(p => p.Name.Equals(_webSiteName)).FirstOrDefault();
            if (webSite != null)
            {
                webSiteInfo = new WebSiteModel();
                webSiteInfo.SiteName = webSite.Name;
                webSiteInfo.SiteId = webSite.Id;

                var siteApp = webSite.Applications.Where(p => p.Path.Equals(@"/")).FirstOrDefault();
                if (siteApp != null)
                {
                    var tempSiteApp = new WebApplicationModel();
                    tempSiteApp.Path = siteApp.Path;
                    // Only the first virtual directory's physical path is recorded.
                    tempSiteApp.PhysicalPath = siteApp.VirtualDirectories[0].PhysicalPath;
                    tempSiteApp.ApplicationPoolName = siteApp.ApplicationPoolName;
                    tempSiteApp.EnabledProtocols = siteApp.EnabledProtocols;
                    webSiteInfo.SiteApplicationRoot = tempSiteApp;
                }
                siteApp = webSite.Applications.Where(p => p.Path.Equals(@"/pim")).FirstOrDefault();
                if (siteApp != null)
                {
                    var tempSiteApp = new WebApplicationModel();
                    tempSiteApp.Path = siteApp.Path;
                    tempSiteApp.PhysicalPath = siteApp.VirtualDirectories[0].PhysicalPath;
                    tempSiteApp.ApplicationPoolName = siteApp.ApplicationPoolName;
                    tempSiteApp.EnabledProtocols = siteApp.EnabledProtocols;
                    webSiteInfo.SiteApplicationPIM = tempSiteApp;
                }
                List<WebSiteBindingModel> bindingInfo = new List<WebSiteBindingModel>();
                foreach (var binding in webSite.Bindings)
                {
                    var info = new WebSiteBindingModel();
                    info.BindingInformation = binding.BindingInformation;
                    info.Port = binding.EndPoint.Port;
                    info.Host = binding.Host;
                    info.Protocol = binding.Protocol;
                    if (binding.Protocol.Equals(@"https") && binding.CertificateHash != null)
                    {
                        // Turns the raw hash into lowercase hex so it can be used as the lookup
                        // key for GetCertificateInfo.
                        info.CertificateThumbPrint = ByteArrayToThumbprintString(binding.CertificateHash);
                        info.CertificateStoreName = binding.CertificateStoreName;
                        info.certInfo = _certHelper.GetCertificateInfo(info.CertificateThumbPrint);
                    }

                    bindingInfo.Add(info);
                }
                webSiteInfo.SiteBindings = bindingInfo;
            }
            return webSiteInfo;
        }

        /// <summary>
        /// Writes two lowercase hex digits per byte, so {0xAB, 0x01} becomes "ab01".
        /// ThumbprintStringToByteArray reverses this.
        /// </summary>
        public static string ByteArrayToThumbprintString(byte[] ba)
        {
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        }
    }
}
