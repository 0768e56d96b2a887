/*
 * Creates or updates the certificate folder, writes a certificate chain and key into it, and reads
 * the server certificates back, either with private keys or public only.
 */
namespace CA.Core.Certificates
{
    using System.Diagnostics.CodeAnalysis;
    using JetBrains.Annotations;

    public interface IServerCertificateFileSystemService
    {
        /// <summary>
        /// The suppression only silences an argument-validation analyzer rule.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", Justification = "MenuCommands")]
        void CreateOrUpdateCertificateFolder();

        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", Justification = "MenuCommands")]
        void WriteCertificateAndKeyToFile(CertificateChain certificateChain);

        CertificateChain GetServerCertificatesWithPrivateKey();

        CertificateChain GetPublicServerCertificates();
    }
}
