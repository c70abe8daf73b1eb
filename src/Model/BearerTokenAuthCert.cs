/*
 * Pairs a Base64-encoded certificate string with its certificate id; the constructor sets both
 * once and they are read-only afterwards.
 */
namespace Brimerel.Sysadex.Device.Sdk.Model
{
    public class BearerTokenAuthCert
    {
        public BearerTokenAuthCert(string cert, string id)
        {
            Base64EncodedCertificate = cert;
            CertificateId = id;
        }

        public string Base64EncodedCertificate { get; }

        public string CertificateId { get; }
    }
}
