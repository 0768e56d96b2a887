/*
 * Returns the server certificate chain, either with private keys or public only.
 */
namespace CA.Core.Certificates
{
    public interface IServerCertificateService
    {
        CertificateChain GetServerCertificatesWithPrivateKey();

        CertificateChain GetPublicServerCertificates();
    }
}
