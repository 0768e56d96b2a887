/*
 * Builds an X509Certificate2 from bytes so that a parse failure yields null plus error text
 * instead of an exception.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Axis.Core.Logging;

namespace CA.Core.Certificates
{
    public static class CertificateTools
    {
        public static X509Certificate2 CreateCertificateOrNull(Func<byte[]> factoryFunc, out string errorDetails)
        {
            X509Certificate2 certificate = null;
            errorDetails = string.Empty;

            try
            {
                // Only CryptographicException is caught; exceptions of any other type, including
                // ones thrown by factoryFunc itself, still propagate.
                certificate = new X509Certificate2(factoryFunc());
            }
            catch (CryptographicException e)
            {
                Log.Warn($"Failed to create X509 certificate object. {e}");
                errorDetails = e.ToString();
            }

            return certificate;
        }
    }
}
