/*
 * Stand-in for the device handling client library (WindowsClientApi.DeviceHandling): only the
 * certificate type, the CA check and the product types that CA.Core calls.
 */
using System.Security.Cryptography.X509Certificates;

namespace WindowsClientApi.DeviceHandling.Certificates
{
    public enum CertificateTypeDto
    {
        ClientServer,
        CertificateAuthority,
    }

    public static class CertificateCAService
    {
        /// <summary>A certificate is a valid CA when its basic constraints mark it as one.</summary>
        public static bool IsValidCA(X509Certificate2 certificate)
        {
            return certificate.Extensions.OfType<X509BasicConstraintsExtension>().Any(e => e.CertificateAuthority);
        }
    }
}

namespace WindowsClientApi.DeviceHandling.Devices
{
    public enum ProductType
    {
        Camera,
        ACSDoorController,
        AXIS2N,
    }
}
