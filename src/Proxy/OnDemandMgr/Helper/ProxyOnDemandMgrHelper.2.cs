using System;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.ServiceProcess;
using System.Management;
using CERTENROLLLib;

namespace Proxy.OnDemandMgr.Helper
{
    /// <summary>
    /// The fixed GUID is the COM interface identity; changing it or reordering members breaks
    /// existing COM clients bound to this vtable.
    /// </summary>
    [Guid("F63235BC-2910-11E2-A0AC-005056C00008")]
    [ComVisible(true)]
    public interface IProxyOnDemandMgrHelper
    {
        /// <summary>
        /// Returns an int status rather than bool, unlike the other members.
        /// </summary>
        int TouchURL(string appURL);
        bool EnsureApplicationPoolStarted(string appPoolName);
        bool CreateSigningCertificate(string certName, string userName);
        bool RecycleApplicationPool(string appPoolName);
        bool RecycleApplicationPoolByPath(string appDomainAppId, string appDomainAppPath);
        bool RestartWindowsService(string serviceName);
        byte[] GetSSLCertificateForGatewayService();

    }
}
