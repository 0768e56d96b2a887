/*
 * Turns files to be installed into PreInstallCertificate results, either one at a time or as a
 * list whose work can be cancelled through the token.
 */
namespace CA.Core.Certificates
{
    using System.Collections.Generic;
    using System.Threading;

    public interface ICreateCertificateService
    {
        PreInstallCertificate CreateCertificate(CertificateToBeInstalled file);

        IList<PreInstallCertificate> CreateCertificates(IReadOnlyList<CertificateToBeInstalled> fileList, CancellationToken ct);
    }
}
