/*
 * Writes certificates and keys to disk: a PFX with its private key, a PEM file holding every
 * certificate of a chain in turn, and a PKCS#8 PEM private key produced through BouncyCastle. Any
 * non-fatal write failure is rethrown as a FileWritingException that carries the path. Errors
 * while exporting or converting happen before the write and propagate unchanged.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace CA.Core.Certificates.Private;

public class CertificateFileWriter : ICertificateFileWriter
{
    public void WritePfxWithPrivateKey(X509Certificate2 certificate, string destinationPath)
    {
        ArgumentNullException.ThrowIfNull(certificate);

        // Exported without a password; this runs before the try, so an export failure is not
        // wrapped as a FileWritingException.
        byte[] bytes = certificate.Export(X509ContentType.Pfx);

        try
        {
            File.WriteAllBytes(destinationPath, bytes);
        }
        catch (Exception e) when (e.IsNotFatal())
        {
            throw new FileWritingException("Failed to write to " + destinationPath, destinationPath, e);
        }
    }

    public void WritePemCertificate(X509Certificate2 certificate, string path)
    {
        ArgumentNullException.ThrowIfNull(certificate);

        // A single certificate is wrapped in a CertificateChain so that both overloads share the
        // PEM formatting.
        WritePemCertificate(new CertificateChain(certificate), path);
    }

    public void WritePemCertificate(CertificateChain certificateChain, string path)
    {
        ArgumentNullException.ThrowIfNull(certificateChain);

        // PEM blocks are joined with no separator, since each one already ends with a newline.
        string allPemCertificates = string.Join(
            "",
            certificateChain.AllCertificates.Select(cert => cert.ToPemCertificate(Environment.NewLine)));

        try
        {
            File.WriteAllText(path, allPemCertificates);
        }
        catch (IOException e)
        {
            throw new FileWritingException("Failed to write to " + path, path, e);
        }
        catch (Exception e) when (e.IsNotFatal())
        {
            throw new FileWritingException("Failed to write to " + path, path, e);
        }
    }

    public void WritePemPrivateKey(X509Certificate2 certificate, string path)
    {
        ArgumentNullException.ThrowIfNull(certificate);

        // Only RSA keys are handled here; GetRSAPrivateKey returns null when the key is not RSA or
        // when no private key is present.
        var privateKey = new Pkcs8Generator(DotNetUtilities.GetRsaKeyPair(certificate.GetRSAPrivateKey()).Private)
            .Generate();

        try
        {
            using TextWriter tw = new StreamWriter(path);
            var pemWriter = new PemWriter(tw);
            pemWriter.WriteObject(privateKey);
        }
        catch (Exception e) when (e.IsNotFatal())
        {
            throw new FileWritingException("Failed to write to " + path, path, e);
        }
    }
}
