/*
 * Treats two certificates as equal when their thumbprints match exactly; two null certificates
 * also count as equal.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace CA.Core.Certificates
{
    public static class CertificateCompareService
    {
        public static bool AreEqual(X509Certificate2 cert1, X509Certificate2 cert2)
        {
            return string.Equals(cert1?.Thumbprint, cert2?.Thumbprint, StringComparison.Ordinal);
        }
    }
}
