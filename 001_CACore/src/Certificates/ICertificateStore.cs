/*
 * Adds, finds and removes certificates in X509 stores selected by StoreName. Try methods report
 * failure through their bool result and put text in errorDetails, and OrDefault lookups may return
 * null when nothing matches.
 */
namespace CA.Core.Certificates
{
    using System.Collections.Generic;
    using System.Security.Cryptography.X509Certificates;
    using JetBrains.Annotations;

    public interface ICertificateStore
    {
        [Pure]
        bool TryAddCertificateAuthority(X509Certificate2 certificate, out string errorDetails);

        bool TryRemoveCertificateAuthorities(out string errorDetails);

        /// <summary>
        /// Takes a certificate thumbprint and returns the trusted root for that certificate.
        /// </summary>
        [Pure]
        X509Certificate2 FindTrustedRootForCertificate(string certificateThumbprint);

        bool TryRemoveCertificate(StoreName storeName, X509Certificate2 certificate);

        [Pure]
        [CanBeNull]
        X509Certificate2 GetPublicCertificateByThumbprintOrDefault(StoreName storeName, string thumbprint);

        [Pure]
        [CanBeNull]
        X509Certificate2 GetCertificateBySubjectNameOrDefault(StoreName storeName, string subjectName);

        void AddCertificates(CertificateChain certificateChain);

        void RemoveCertificates(StoreName storeName, IReadOnlyList<string> thumbprints);
    }
}
