/*
 * Turns uploaded certificate files into pre-install results. Each result pairs the file's path,
 * type and password with a status and, on success, a parsed certificate. Both public methods
 * reject empty files before parsing and parse through a private helper that reloads the
 * certificate via an exportable PFX copy. They map a CryptographicException to a wrong-password or
 * invalid-format status by its HResult. The single-file method checks that files declared as CA
 * are valid CAs; the list method instead flags valid CAs declared as another type, honours
 * cancellation per file and drops repeats of accepted certificates.
 */
using System.Security.Cryptography.X509Certificates;

using Axis.Core.DependencyInjection;
using Axis.Core.Logging;

using WindowsClientApi.DeviceHandling.Certificates;

namespace CA.Core.Certificates.Private;

[SingleInstance]
public class CreateCertificateService : ICreateCertificateService
{
    /// <summary>
    /// HResult that marks a CryptographicException as a wrong password; any other
    /// CryptographicException is reported as an invalid file format.
    /// </summary>
    private const int WrongPasswordCode = -2147024810;
    private const string CertificateDummyPassword = "axis"; //needed to export

    public PreInstallCertificate CreateCertificate(CertificateToBeInstalled file)
    {
        // Missing or empty bytes return InvalidFileFormat at once, without calling the crypto
        // APIs.
        if (file.RawFile == null || file.RawFile.Length == 0)
        {
            return new PreInstallCertificate(file.CertFilePath, PreInstallCertificateStatus.InvalidFileFormat, file.CertificateType, file.Password);
        }

        try
        {
            X509Certificate2 certificate = CreateX509Certificate(file);
            // Only the declared-CA direction is checked here: a file marked as CA whose
            // certificate fails IsValidCA becomes InvalidCA and carries no certificate.
            if (file.CertificateType == CertificateTypeDto.CertificateAuthority && !CertificateCAService.IsValidCA(certificate))
            {
                Log.Info("CA certificate without proper extension.");
                return new PreInstallCertificate(file.CertFilePath, PreInstallCertificateStatus.InvalidCA, file.CertificateType, file.Password);
            }
            return new PreInstallCertificate(file.CertFilePath, PreInstallCertificateStatus.Ok, file.CertificateType, file.Password, certificate);
        }
        catch (System.Security.Cryptography.CryptographicException ex)
        {
            Log.Warn("Failed to create certificates: " + ex.Message.Trim());

            // Only CryptographicException is caught, so other exception types reach the caller.
            if (ex.HResult.Equals(WrongPasswordCode))
            {
                return new PreInstallCertificate(file.CertFilePath, PreInstallCertificateStatus.WrongPassword, file.CertificateType, file.Password);
            }

            return new PreInstallCertificate(file.CertFilePath, PreInstallCertificateStatus.InvalidFileFormat, file.CertificateType, file.Password);
        }
    }

    /// <summary>
    /// Keeps input order and gives each file at most one entry, so the list can be shorter than the
    /// input. Example: files A, B and a second copy of A yield two entries, A's Ok result and B's
    /// result.
    /// </summary>
    public IList<PreInstallCertificate> CreateCertificates(IReadOnlyList<CertificateToBeInstalled> fileList, CancellationToken ct)
    {
        var outputList = new List<PreInstallCertificate>();
        foreach (var file in fileList)
        {
            // The token is checked before each file instead of ending the loop, so once it fires
            // every remaining file still gets an entry with status Canceled.
            if (ct.IsCancellationRequested)
            {
                outputList.Add(new PreInstallCertificate(file.CertFilePath, PreInstallCertificateStatus.Canceled, file.CertificateType, file.Password));
                continue;
            }

            if (file.RawFile == null || file.RawFile.Length == 0)
            {
                outputList.Add(new PreInstallCertificate(file.CertFilePath, PreInstallCertificateStatus.InvalidFileFormat, file.CertificateType, file.Password));
                continue;
            }

            PreInstallCertificate result;
            try
            {
                X509Certificate2 certificate = CreateX509Certificate(file);
                // Inverse of the single-file check: a certificate that is a valid CA but was
                // submitted as another type is reported as InvalidCS.
                if (file.CertificateType != CertificateTypeDto.CertificateAuthority && CertificateCAService.IsValidCA(certificate))
                {
                    Log.Info("CA certificate installed as CS.");
                    outputList.Add(new PreInstallCertificate(file.CertFilePath, PreInstallCertificateStatus.InvalidCS, file.CertificateType, file.Password));
                    continue;
                }

                result = new PreInstallCertificate(file.CertFilePath, PreInstallCertificateStatus.Ok, file.CertificateType, file.Password, certificate);
                // Compares against the results collected so far; a later file whose certificate
                // equals an earlier one is skipped and adds no entry.
                if (outputList.Any(r => CertificateCompareService.AreEqual(r.Certificate, result.Certificate)))
                {
                    continue;
                }
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                Log.Warn("Failed to create certificates: " + ex.Message.Trim());

                result = ex.HResult.Equals(WrongPasswordCode)
                    ? new PreInstallCertificate(file.CertFilePath, PreInstallCertificateStatus.WrongPassword, file.CertificateType, file.Password)
                    : new PreInstallCertificate(file.CertFilePath, PreInstallCertificateStatus.InvalidFileFormat, file.CertificateType, file.Password);
            }
            outputList.Add(result);
        }

        return outputList;
    }

    /// <summary>
    /// Loads the raw bytes with the user's password, exports them as a PFX under the fixed password
    /// and loads that copy. The first instance is disposed when the method returns, so callers only
    /// hold the reloaded copy. Wrong passwords and unreadable formats surface here as a
    /// CryptographicException.
    /// </summary>
    private static X509Certificate2 CreateX509Certificate(CertificateToBeInstalled fileDto)
    {
        using var originalCertificate = new X509Certificate2(fileDto.RawFile, fileDto.Password, X509KeyStorageFlags.Exportable);
        var pfxForTempCertificate = originalCertificate.Export(X509ContentType.Pfx, CertificateDummyPassword);
        return new X509Certificate2(pfxForTempCertificate, CertificateDummyPassword, X509KeyStorageFlags.Exportable);
    }
}
