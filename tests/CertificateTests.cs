/*
 * Checks that the helper's signing certificate lands in the LocalMachine My store with the
 * expected name, key and lifetime, and which accounts the certificate library's grants name in the
 * log. HelperTest's Dispose removes every CN=odtest- certificate afterwards.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Proxy.OnDemandMgr.Helper;
using Xunit;

namespace Tests
{
    public class CertificateTests : HelperTest
    {
        [Fact]
        public void CreateSigningCertificateAddsTheCertificateToTheStore()
        {
            Assert.True(new ProxyOnDemandMgrHelperClass().CreateSigningCertificate("odtest-signing", "alice"));
            using (var store = OpenStore())
            {
                var certificate = store.Certificates.Cast<X509Certificate2>().Single(c => c.Subject == "CN=odtest-signing");
                Assert.Equal("DNS Name=odtest-signing", certificate.Extensions["2.5.29.17"].Format(false));
                Assert.Equal(2048, certificate.PublicKey.Key.KeySize);
                // The two-minute window below the 1095-day end leaves room for the time between
                // creation and this check.
                Assert.InRange(certificate.NotAfter.ToUniversalTime(), DateTime.UtcNow.AddDays(1095).AddMinutes(-2), DateTime.UtcNow.AddDays(1095));
            }
        }

        [Fact]
        public void CreateSigningCertificateGrantsAUserButNoComputerAccount()
        {
            var helper = new ProxyOnDemandMgrHelperClass();
            foreach (var user in new[] { "alice", "HOST$", "" })
            {
                // Each pass expects the IIS grant, but a user grant only for alice: a name ending
                // in $ and the empty name get none.
                var log = Log(() => Assert.True(helper.CreateSigningCertificate("odtest-grant", user)));
                Assert.Contains("to 'IIS_IUSRS'", log);
                Assert.Equal(user == "alice", log.Contains("to 'alice'"));
                Assert.DoesNotContain("HOST$", log);
            }
        }
    }
}
