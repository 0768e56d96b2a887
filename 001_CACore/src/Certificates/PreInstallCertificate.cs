/*
 * Tracks a certificate file that has been chosen for installation. Its path, type and password are
 * fixed at construction, while Status and the parsed Certificate can be updated afterwards.
 */
using System.Security.Cryptography.X509Certificates;
using WindowsClientApi.DeviceHandling.Certificates;

namespace CA.Core.Certificates
{
    public class PreInstallCertificate
    {
        /// <summary>
        /// Certificate is null when it is omitted, and its setter allows assigning it later.
        /// </summary>
        public PreInstallCertificate(
            string filePath,
            PreInstallCertificateStatus status,
            CertificateTypeDto certificateType,
            string password,
            X509Certificate2 certificate = null)
        {
            this.FilePath = filePath;
            this.Certificate = certificate;
            this.Status = status;
            this.Password = password;
            this.CertificateType = certificateType;
        }
        
        public string FilePath { get; }

        public PreInstallCertificateStatus Status { get; set; }

        public X509Certificate2 Certificate { get; set; }

        public CertificateTypeDto CertificateType { get; }

        public string Password { get; }
    }
}
