/*
 * Immutable holder for a certificate file that is to be installed: its path, raw bytes,
 * certificate type and password, which defaults to empty when none is given.
 */
using WindowsClientApi.DeviceHandling.Certificates;

namespace CA.Core.Certificates
{
    public class CertificateToBeInstalled
    {
       public CertificateToBeInstalled(
            string certFilePath,
            byte[] rawFile,
            CertificateTypeDto certificateType,
            string password = "")
        {
            CertFilePath = certFilePath;
            RawFile = rawFile;
            CertificateType = certificateType;
            Password = password;
        }
        
        public string CertFilePath { get; }

        /// <summary>
        /// Keeps the array reference that was passed in, so later changes to that array show
        /// through here.
        /// </summary>
        public byte[] RawFile { get; }

        public CertificateTypeDto CertificateType { get; }

        public string Password { get; }
    }
}
