/*
 * Checks the helper's service restart and its lookup of the gateway's TLS certificate. Each test
 * writes a services file and, where needed, an IIS-style configuration, then reads the result from
 * the files, the LocalMachine My store and the log. Gateway and Site set up the certificate, the
 * site binding and the service account in that order.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Proxy.OnDemandMgr.Helper;
using Xunit;

namespace Tests
{
    public class ServiceTests : HelperTest
    {
        /// <summary>
        /// Only ProxyGatewayService has a startName, which the certificate tests expect to be
        /// granted key access.
        /// </summary>
        const string Services = @"<services>
  <service name=""ProxyGatewayService"" status=""Running"" startName=""NT AUTHORITY\NetworkService"" />
  <service name=""OtherService"" status=""Running"" />
</services>";

        [Fact]
        public void RestartWindowsServiceRestartsARunningProxyService()
        {
            var path = Config("SERVICES_CONFIG", Services);
            var log = Log(() => Assert.True(new ProxyOnDemandMgrHelperClass().RestartWindowsService("ProxyGatewayService")));
            Assert.Contains("Service 'ProxyGatewayService' restarted.", log);
            // After the restart the file is expected to show the service Running again.
            Assert.Contains(@"name=""ProxyGatewayService"" status=""Running""", File.ReadAllText(path));
        }

        [Fact]
        public void RestartWindowsServiceRefusesOtherServicesAndFailsOnAnUnknownOne()
        {
            var path = Config("SERVICES_CONFIG", Services);
            var helper = new ProxyOnDemandMgrHelperClass();
            Assert.False(helper.RestartWindowsService("OtherService"));
            // Comparing with the exact text shows the file was never saved, since XDocument.Save
            // would add an XML declaration.
            Assert.Equal(Services, File.ReadAllText(path));
            // ProxyMissing is not in the file, so the service lookup throws, and the helper is
            // expected to log an error and return false.
            var log = Log(() => Assert.False(helper.RestartWindowsService("ProxyMissing")));
            Assert.Contains("[ERROR] BackgroundProcess/ExecuteChangesPage: trying to stop 'ProxyMissing'", log);
        }

        /// <summary>
        /// Makes a certificate, lists the gateway service and puts the certificate on the https
        /// binding of the first site that the helper looks for; returns its thumbprint.
        /// </summary>
        static string Gateway(ProxyOnDemandMgrHelperClass helper)
        {
            Assert.True(helper.CreateSigningCertificate("odtest-gateway", ""));
            using (var store = OpenStore())
            {
                // Single also asserts that no leftover certificate with this subject remains from
                // another test.
                var thumbprint = store.Certificates.Cast<X509Certificate2>().Single(c => c.Subject == "CN=odtest-gateway").Thumbprint;
                Site("PROXY Pro Server Web Site", thumbprint);
                Config("SERVICES_CONFIG", Services);
                // X509Certificate2 gives the thumbprint in upper case, while
                // ByteArrayToThumbprintString gives lower case, as the last test shows.
                return thumbprint.ToLower();
            }
        }

        static void Site(string name, string hash)
        {
            // The https binding carries the hash as hex, which Binding parses into bytes; the http
            // binding has none.
            Config("APPHOST_CONFIG", $@"<configuration><system.applicationHost><sites>
  <site name=""{name}"" id=""1"">
    <bindings>
      <binding protocol=""http"" bindingInformation=""*:80:"" />
      <binding protocol=""https"" bindingInformation=""*:443:"" certificateHash=""{hash}"" certificateStoreName=""My"" />
    </bindings>
  </site>
</sites></system.applicationHost></configuration>");
        }

        [Fact]
        public void GetSSLCertificateForGatewayServiceFindsTheSiteCertificateAndGrantsTheServiceAccount()
        {
            var helper = new ProxyOnDemandMgrHelperClass();
            var thumbprint = Gateway(helper);
            // The returned hash must match the stored certificate, and the grant must name the
            // service's startName account.
            var log = Log(() => Assert.Equal(thumbprint, ProxyOnDemandMgrHelperClass.ByteArrayToThumbprintString(helper.GetSSLCertificateForGatewayService())));
            Assert.Contains(@"to 'NT AUTHORITY\NetworkService'", log);
        }

        [Fact]
        public void GetSSLCertificateForGatewayServiceWithoutServiceCertificateOrSite()
        {
            var helper = new ProxyOnDemandMgrHelperClass();
            var thumbprint = Gateway(helper);
            // With no services listed there is no account to grant, yet the certificate is still
            // expected back.
            Config("SERVICES_CONFIG", "<services />");
            var log = Log(() => Assert.Equal(thumbprint, ProxyOnDemandMgrHelperClass.ByteArrayToThumbprintString(helper.GetSSLCertificateForGatewayService())));
            Assert.DoesNotContain("granted", log);
            // A hash that matches no stored certificate is expected to give an empty array.
            Site("PROXY Pro Server Web Site", "00ff");
            Assert.Empty(helper.GetSSLCertificateForGatewayService());
            // A valid hash on a site with another name is expected to give an empty array too.
            Site("Another Web Site", thumbprint);
            Assert.Empty(helper.GetSSLCertificateForGatewayService());
        }

        [Fact]
        public void ThumbprintConversionsGoBothWays()
        {
            var helper = new ProxyOnDemandMgrHelperClass();
            // Hex digits are read in either case, two per byte.
            Assert.Equal(new byte[] { 0x0A, 0x1B }, helper.ThumbprintStringToByteArray("0a1B"));
            Assert.Equal("0a1b", ProxyOnDemandMgrHelperClass.ByteArrayToThumbprintString(new byte[] { 0x0A, 0x1B }));
        }
    }
}
