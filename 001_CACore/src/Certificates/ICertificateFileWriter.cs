/*
 * Writes certificates to files: a PFX that includes the private key, the PEM text of one
 * certificate or a whole chain, or the private key alone as PEM. Every argument is annotated
 * non-null.
 */
namespace CA.Core.Certificates
{
    using System.Security.Cryptography.X509Certificates;
    using JetBrains.Annotations;

    public interface ICertificateFileWriter
    {
        void WritePfxWithPrivateKey([NotNull] X509Certificate2 certificate, [NotNull] string destinationPath);

        void WritePemCertificate([NotNull] X509Certificate2 certificate, [NotNull] string path);

        void WritePemCertificate([NotNull] CertificateChain certificateChain, [NotNull] string path);

        void WritePemPrivateKey([NotNull] X509Certificate2 certificate, [NotNull] string path);
    }
}
