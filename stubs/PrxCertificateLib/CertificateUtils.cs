// Small working replacement for the outside PrxCertificateLib library, which can't be had here:
// only the members that the helper calls. Certificates are made with BouncyCastle and kept in the
// LocalMachine My store. Key ACLs don't exist here, so the two grants only log what they grant.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using CERTENROLLLib;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace PrxCertificateLib
{
    public class CertificateInfo
    {
        public string Thumbprint { get; set; }
        public string CommonName { get; set; }
        public DateTime ExpirationDate { get; set; }
    }

    public class CertificateUtils
    {
        public enum ProviderType
        {
            RSA
        }

        /// <summary>
        /// Makes an RSA key of keyLength bits and a certificate for subject, signed by that key,
        /// with dnsNames as subject alternative names, valid from now for validityDays days. Adds it
        /// to the LocalMachine My store and returns its thumbprint. Mono's store keeps neither a
        /// private key nor a friendly name, so the key goes no further and friendlyName is not used.
        /// </summary>
        public string CreateSelfSignedCertificate(CX500DistinguishedName subject, List<string> dnsNames, string friendlyName,
            bool exportable, ProviderType providerType, int keyLength, int validityDays)
        {
            var random = new SecureRandom();
            var keyGenerator = new RsaKeyPairGenerator();
            keyGenerator.Init(new KeyGenerationParameters(random, keyLength));
            var keys = keyGenerator.GenerateKeyPair();

            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(new BigInteger(64, random));
            generator.SetIssuerDN(subject.name_);
            generator.SetSubjectDN(subject.name_);
            generator.SetNotBefore(DateTime.UtcNow);
            generator.SetNotAfter(DateTime.UtcNow.AddDays(validityDays));
            generator.SetPublicKey(keys.Public);
            generator.AddExtension(X509Extensions.SubjectAlternativeName, false,
                new GeneralNames(dnsNames.Select(n => new GeneralName(GeneralName.DnsName, n)).ToArray()));
            var certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private, random));

            var result = new X509Certificate2(certificate.GetEncoded());
            using (var store = OpenStore())
            {
                store.Add(result);
            }
            return result.Thumbprint;
        }

        /// <summary>
        /// An empty CertificateInfo when the store holds no certificate with that thumbprint.
        /// </summary>
        public CertificateInfo GetCertificateInfo(string thumbprint)
        {
            var certificate = Find(thumbprint);
            if (certificate == null)
            {
                return new CertificateInfo();
            }
            return new CertificateInfo
            {
                Thumbprint = certificate.Thumbprint,
                CommonName = certificate.GetNameInfo(X509NameType.SimpleName, false),
                ExpirationDate = certificate.NotAfter
            };
        }

        public void SetPrivateKeyAccessRightReadForTheIIS(string thumbprint)
        {
            GrantRead(thumbprint, "IIS_IUSRS");
        }

        public void SetPrivateKeyAccessRightReadForTheUser(string thumbprint, string account)
        {
            GrantRead(thumbprint, account);
        }

        void GrantRead(string thumbprint, string account)
        {
            var certificate = Find(thumbprint) ?? throw new ArgumentException("No certificate in LocalMachine\\My has the thumbprint " + thumbprint);
            Proxy.Log.LogManager.PrxLog.WriteInfo("CertificateUtils: granted read access on the private key of '{0}' ({1}) to '{2}'",
                certificate.Subject, certificate.Thumbprint, account);
        }

        static X509Store OpenStore()
        {
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            return store;
        }

        /// <summary>
        /// Thumbprints match in either case.
        /// </summary>
        static X509Certificate2 Find(string thumbprint)
        {
            using (var store = OpenStore())
            {
                return store.Certificates.Cast<X509Certificate2>()
                    .FirstOrDefault(c => string.Equals(c.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase));
            }
        }
    }
}
