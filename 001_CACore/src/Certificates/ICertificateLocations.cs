/*
 * The certificate folder plus the paths of the authority file, the server certificate and key, and
 * the license payload signing certificate; all are annotated non-null.
 */
namespace CA.Core.Certificates
{
    using JetBrains.Annotations;

    public interface ICertificateLocations
    {
        [NotNull]
        string CertificateFolder { get; }

        [NotNull]
        string CertificateAuthorityFile { get; }

        [NotNull]
        string ServerCertificateFile { get; }

        [NotNull]
        string ServerCertificateKey { get; }

        [NotNull]
        string LicenseSystemPayloadSigningCertificateFile { get; }
    }
}
