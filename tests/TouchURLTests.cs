/*
 * Checks that TouchURL returns the HTTP status of each answer, sets TLS 1.2 only and logs with its
 * prefix, and that the helper's dependencies come from its own resources. A local HttpListener on
 * a free port answers the requests.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Proxy.OnDemandMgr.Helper;
using Xunit;

namespace Tests
{
    public class TouchURLTests : HelperTest
    {
        /// <summary>
        /// Binding port 0 lets the system choose an unused port, which is read back and released
        /// for HttpListener or, unserved, for a refused connection.
        /// </summary>
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public async Task TouchURLReturnsTheStatusOfEveryAnswer()
        {
            var url = $"http://127.0.0.1:{FreePort()}/";
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(url);
                listener.Start();
                // Serves exactly two requests, one for each TouchURL call; awaiting it afterwards
                // makes sure both were answered.
                var serving = Task.Run(() =>
                {
                    for (var i = 0; i < 2; i++)
                    {
                        var context = listener.GetContext();
                        // Any path but /ok gets 500, so the second call shows that an error status
                        // is returned rather than thrown.
                        context.Response.StatusCode = context.Request.Url.AbsolutePath == "/ok" ? 200 : 500;
                        context.Response.Close();
                    }
                });
                var helper = new ProxyOnDemandMgrHelperClass();
                var log = Log(() =>
                {
                    Assert.Equal(200, helper.TouchURL(url + "ok"));
                    Assert.Equal(500, helper.TouchURL(url + "fail"));
                });
                await serving;
                Assert.Contains("TLSv1.2 ONLY", log);
                // OD# is the prefix the helper's logger puts before each level tag.
                Assert.Contains($"OD#[INFO] TouchURL({url}ok) http status = 200", log);
            }
        }

        [Fact]
        public void TouchURLOfARefusedConnectionThrowsAfterSettingTls12Only()
        {
            // Starting from TLS 1.1 shows that the helper sets TLS 1.2 even when the request then
            // fails.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11;
            // The refused connection surfaces as an AggregateException, as a failed task does when
            // its result is waited on.
            Assert.Throws<AggregateException>(() => new ProxyOnDemandMgrHelperClass().TouchURL($"http://127.0.0.1:{FreePort()}/"));
            Assert.Equal(SecurityProtocolType.Tls12, ServicePointManager.SecurityProtocol);
        }

        [Fact]
        public void EmbeddedAssembliesAreServedFromTheHelpersResources()
        {
            new ProxyOnDemandMgrHelperClass();
            var logging = AppDomain.CurrentDomain.GetAssemblies().Single(a => a.GetName().Name == "ProxySDKLogging");
            // An assembly loaded from bytes has an empty Location.
            Assert.Equal(string.Empty, logging.Location);
            foreach (var name in new[] { "ProxySDKLogging", "PrxCertificateLib", "Microsoft.Web.Administration" })
            {
                // No copy sits beside the tests, so the helper's resources are the only source.
                Assert.False(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name + ".dll")), name);
            }
        }
    }
}
