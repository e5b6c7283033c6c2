/*
 * Sets the process-wide ServicePointManager protocol set from the OS version and logs which set
 * was chosen.
 */
using System;
using System.Net;

public static class TLSEnvironment
{
    public static void ConfigureTLSSecureProtocol()
    {
        var v = Environment.OSVersion.Version;
        // 10.0.17763 gets TLS 1.2 only. 10.0.20348, 10.1 and any major version above 10 also get
        // TLS 1.3.
        if (v.Major > 10 || (v.Major == 10 && v.Minor > 0) || (v.Major == 10 && v.Minor == 0 && v.Build >= 20348))
        {
            // This assignment replaces the whole protocol set rather than adding to it.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            Proxy.Log.LogManager.PrxLog.WriteInfo("TLSEnvironment.ConfigureTLSSecureProtocol found OS={0}.{1}.{2} and enabled TLSv1.2 + TLSv1.3", v.Major, v.Minor, v.Build);
        }
        else
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Proxy.Log.LogManager.PrxLog.WriteInfo("TLSEnvironment.ConfigureTLSSecureProtocol found OS={0}.{1}.{2} and enabled TLSv1.2 ONLY", v.Major, v.Minor, v.Build);
        }
    }
}
