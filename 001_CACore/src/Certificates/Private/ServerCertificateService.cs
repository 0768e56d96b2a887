/*
 * Caches the server certificate chain for the process in two forms, one with the leaf's private
 * key and one public only, each loaded on first request through the file system service. The two
 * Lazy values load independently, so the files are read once for each form. The form with the key
 * also logs the intermediate count, thumbprint and subject. In the default Lazy mode creation is
 * thread-safe and a failed load is cached, so later calls rethrow the same exception instead of
 * retrying.
 */
using System.Security.Cryptography.X509Certificates;

using Axis.Core.DependencyInjection;
using Axis.Core.Logging;

namespace CA.Core.Certificates.Private;

[SingleInstance]
internal sealed class ServerCertificateService : IServerCertificateService
{
    private readonly Lazy<CertificateChain> serverCertificatesWithPrivateKey;
    private readonly Lazy<CertificateChain> publicServerCertificate;

    public ServerCertificateService(IServerCertificateFileSystemService serverCertificateFileSystemService)
    {
        serverCertificatesWithPrivateKey = new Lazy<CertificateChain>(() => InitCertificate(serverCertificateFileSystemService));
        publicServerCertificate = new Lazy<CertificateChain>(serverCertificateFileSystemService.GetPublicServerCertificates);
    }

    public CertificateChain GetServerCertificatesWithPrivateKey()
    {
        return serverCertificatesWithPrivateKey.Value;
    }

    public CertificateChain GetPublicServerCertificates()
    {
        return publicServerCertificate.Value;
    }

    private static CertificateChain InitCertificate(IServerCertificateFileSystemService serverCertificateFileSystemService)
    {
        var certificateChain = serverCertificateFileSystemService.GetServerCertificatesWithPrivateKey();

        Log.Info($"Using server certificate with {certificateChain.IntermediateCertificates.Count} intermediate CAs, " +
                 $"thumbprint '{certificateChain.LeafCertificate.Thumbprint}' " +
                 $"and subject name '{certificateChain.LeafCertificate.Subject}'");

        return certificateChain;
    }
}
