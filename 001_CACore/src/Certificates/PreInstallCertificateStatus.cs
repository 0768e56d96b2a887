/*
 * Result of preparing a certificate; the explicit 5 makes Canceled 6 and InvalidCS 7.
 */
namespace CA.Core.Certificates
{
    public enum PreInstallCertificateStatus
    {
        Ok,

        InvalidFileFormat,

        WrongPassword,

        InvalidCA = 5,

        Canceled,

        InvalidCS
    }
}
