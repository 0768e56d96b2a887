/*
 * Gets the remoting certificate and its default subject name, both non-null, and removes that
 * certificate from the certificate store.
 */
namespace CA.Core.Certificates
{
    using System.Security.Cryptography.X509Certificates;
    using JetBrains.Annotations;

    public interface IRemotingCertificateService
    {
        [Pure]
        [NotNull]
        X509Certificate2 GetRemotingCertificate();

        [Pure]
        [NotNull]
        string GetDefaultRemotingSubjectName();

        void RemoveRemotingCertificateFromCertificateStore();
    }
}
