// Small working replacement for CERTENROLLLib, the interop of Windows' certificate-enrollment COM
// API, which doesn't exist here: only the distinguished name that the helper encodes.
using Org.BouncyCastle.Asn1.X509;

namespace CERTENROLLLib
{
    public enum X500NameFlags
    {
        XCN_CERT_X500_NAME_STR = 3
    }

    public class CX500DistinguishedName
    {
        internal X509Name name_;

        /// <summary>
        /// Throws when name is not an X.500 name such as "CN=server".
        /// </summary>
        public void Encode(string name, X500NameFlags flags)
        {
            name_ = new X509Name(name);
        }
    }
}
