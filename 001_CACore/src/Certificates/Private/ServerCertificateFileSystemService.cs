/*
 * Writes and reads the server certificate chain as PEM files in the folder given by the
 * certificate locations. Writing hands the chain and the leaf's private key to a file writer.
 * Reading splits the certificate file into base64 blocks and takes the first as the leaf and the
 * rest as intermediates. When the key is requested, it is read from its PEM file with BouncyCastle
 * and attached to the leaf through an in-memory PKCS#12 round trip; only RSA keys with CRT
 * parameters are accepted.
 */
using CA.Core.FileSystem;
using Org.BouncyCastle.Pkcs;
using Axis.Core.Logging;

using System.Security.Cryptography.X509Certificates;

namespace CA.Core.Certificates.Private;

public class ServerCertificateFileSystemService : IServerCertificateFileSystemService
{
    /// <summary>
    /// Markers used both to split a PEM file into blocks and to strip any that remain from each
    /// block.
    /// </summary>
    private static readonly string CertificateBegin = "-----BEGIN CERTIFICATE-----";
    private static readonly string CertificateEnd = "-----END CERTIFICATE-----";

    private readonly IFileSystemService fileSystemService;
    private readonly ICertificateLocations certificateLocations;
    private readonly ICertificateFileWriter certificateFileWriter;

    public ServerCertificateFileSystemService(
        IFileSystemService fileSystemService,
        ICertificateLocations certificateLocations,
        ICertificateFileWriter certificateFileWriter)
    {
        this.fileSystemService = fileSystemService;
        this.certificateLocations = certificateLocations;
        this.certificateFileWriter = certificateFileWriter;
    }

    public void CreateOrUpdateCertificateFolder()
    {
        var folder = certificateLocations.CertificateFolder;
        Log.Info($"Ensuring {folder} is admin protected");
        // Covers both a missing folder, which is created, and an existing one, whose security is
        // updated to admin protection.
        fileSystemService.CreateOrUpdateDirectoryWithAdminSecurity(folder, false);
    }

    public void WriteCertificateAndKeyToFile(CertificateChain certificateChain)
    {
        Log.Info($"Writing certificates to {certificateLocations.CertificateFolder}");

        certificateChain.LogCertificateChain("Writing certificate to file");

        // The whole chain goes to the certificate file, and only the leaf supplies the key file;
        // the reader below expects the leaf as the first PEM block of this file.
        certificateFileWriter.WritePemCertificate(certificateChain, certificateLocations.ServerCertificateFile);
        certificateFileWriter.WritePemPrivateKey(certificateChain.LeafCertificate, certificateLocations.ServerCertificateKey);
    }

    public CertificateChain GetServerCertificatesWithPrivateKey()
    {
        string serverCertificateKey = certificateLocations.ServerCertificateKey;
        Log.Info($"Retrieving server certificate key from {serverCertificateKey}");
        // The key is read before the certificate file, so a missing or unsupported key fails
        // before the chain is loaded.
        var loadedKey = LoadPrivateKeyFromPem(serverCertificateKey);

        CertificateChain publicServerCertificates = GetPublicServerCertificates();
        var preInstalledCertificate = CombineCertificateWithPrivateKey(publicServerCertificates.LeafCertificate, loadedKey);
        Log.Info($"Combined leaf certificate {preInstalledCertificate.Thumbprint} with private key {serverCertificateKey}");

        // Intermediates pass through unchanged; only the leaf is replaced by the copy that carries
        // the private key.
        return new CertificateChain(publicServerCertificates.IntermediateCertificates, preInstalledCertificate);
    }

    public CertificateChain GetPublicServerCertificates()
    {
        var serverCertificateFile = certificateLocations.ServerCertificateFile;
        Log.Debug($"Loading server certificate from {serverCertificateFile}");

        CertificateChain certificateChain = LoadCertificateFromPem(certificateLocations.ServerCertificateFile);
        certificateChain.LogCertificateChain("Retrieved certificate");

        return certificateChain;
    }

    private static CertificateChain LoadCertificateFromPem(string certificatePath)
    {
        // Splitting on both markers removes them and leaves the base64 bodies plus the whitespace
        // between blocks, which the filter drops. Example: a file with two certificates splits
        // into body one, the line break between them and body two, leaving two entries.
        List<string> certificates = File.ReadAllText(certificatePath)
            .Trim()
            .Split(new[] { CertificateBegin, CertificateEnd }, StringSplitOptions.RemoveEmptyEntries)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .ToList();

        var parsedCertificates = new List<X509Certificate2>();
        for (int i = 0; i < certificates.Count; i++)
        {
            string cert = certificates[i];
            try
            {
                parsedCertificates.Add(CreateCertificate(cert));
            }
            catch (Exception exception) when (exception.IsNotFatal())
            {
                // The index counts from zero over the non-blank blocks, and the message gives the
                // block's length, not its content.
                throw new ReadCertificateException($"Failed to read certificate #{i} ({cert.Length} characters) from {certificatePath}", exception);
            }
        }

        // First throws InvalidOperationException when the file holds no non-blank block.
        var leafCertificate = parsedCertificates.First();
        var intermediateCertificates = parsedCertificates.Skip(1).ToList();

        return new CertificateChain(intermediateCertificates, leafCertificate);
    }

    private static X509Certificate2 CreateCertificate(string cert)
    {
        // Removing the markers again and trimming makes the parse independent of how the block was
        // cut; line breaks inside the body are skipped by Convert.FromBase64String.
        return new X509Certificate2(Convert.FromBase64String(cert.Replace(CertificateBegin, string.Empty, StringComparison.Ordinal)
                                                 .Replace(CertificateEnd, string.Empty, StringComparison.Ordinal)
                                                 .Trim()));
    }

    private static Org.BouncyCastle.Crypto.AsymmetricKeyParameter LoadPrivateKeyFromPem(string privateKeyPath)
    {
        using (var stringReader = System.IO.File.OpenText(privateKeyPath))
        {
            var reader = new Org.BouncyCastle.OpenSsl.PemReader(stringReader);
            // Only the first PEM object is read. A key pair yields its private half, and a bare
            // key parameter is returned as it is. Anything else, including null when the file
            // holds no PEM object, throws NotSupportedException.
            var keyObject = reader.ReadObject();
            switch (keyObject)
            {
                case Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair asymmetricCipherKeyPair:
                    return asymmetricCipherKeyPair.Private;
                case Org.BouncyCastle.Crypto.AsymmetricKeyParameter asymmetricKeyParameter:
                    return asymmetricKeyParameter;
                default:
                    Log.Warn($"Unable to load private key from file path {privateKeyPath}");
                    throw new NotSupportedException("Unsupported private key");
            }
        }
    }

    private static X509Certificate2 CombineCertificateWithPrivateKey(X509Certificate2 certificate, Org.BouncyCastle.Crypto.AsymmetricKeyParameter privateKey)
    {
        // The PKCS#12 store holds only the certificate, under its friendly name; the private key
        // is attached after loading instead of being stored in the bundle.
        var pkcs12Store = new Pkcs12StoreBuilder().Build();

        var certEntry = new X509CertificateEntry(Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(certificate));
        pkcs12Store.SetCertificateEntry(certificate.FriendlyName, certEntry);

        // Keys that are not RSA CRT parameters are rejected here, before anything is saved.
        if (privateKey is Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters bouncyCastleParams)
        {
            var container = new System.Security.Cryptography.CspParameters
            {
                KeyContainerName = System.Guid.NewGuid().ToString(),
                Flags = System.Security.Cryptography.CspProviderFlags.UseMachineKeyStore
            };
            // The key is not kept in the container, so disposing the provider deletes it again.
            using var rsa = new System.Security.Cryptography.RSACryptoServiceProvider(container) { PersistKeyInCsp = false };
            System.Security.Cryptography.RSAParameters csParams = ConvertFromBouncyCastleToDotNetParams(bouncyCastleParams);
            rsa.ImportParameters(csParams);
        }
        else
        {
            Log.Warn($"Unable to combine certificate {certificate.Thumbprint} with a private key.");
            throw new NotSupportedException("Unsupported key type.");
        }

        using (var ms = new System.IO.MemoryStream())
        {
            // The bundle is written to memory and loaded back as a .NET certificate with machine
            // key set, exportable and persisted key flags.
            pkcs12Store.Save(ms, Array.Empty<char>(), new Org.BouncyCastle.Security.SecureRandom());
            var preInstalledCertificate = new X509Certificate2(ms.ToArray(), string.Empty, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

            if (privateKey is Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters rsaBouncyCastleParams)
            {
                var rsa = Org.BouncyCastle.Security.DotNetUtilities.ToRSA(rsaBouncyCastleParams);
                // CopyWithPrivateKey returns a new certificate that carries the RSA key, and that
                // copy becomes the result.
                preInstalledCertificate = RSACertificateExtensions.CopyWithPrivateKey(preInstalledCertificate, rsa);
            }

            return preInstalledCertificate;
        }
    }

    /// <summary>
    /// Converts RSA parameters from a BouncyCastle key pair to a dotnet cryptography
    /// library <see cref="System.Security.Cryptography.RSAParameters"/>
    /// </summary>
    /// <param name="bouncyCastleParams">BouncyCastle libraries RSA parameters, typically obtained from <see cref="Org.BouncyCastle.OpenSsl.PemReader.ReadObject()"/></param>
    /// <returns>The equivalent <see cref="System.Security.Cryptography.RSAParameters"/></returns>
    private static System.Security.Cryptography.RSAParameters ConvertFromBouncyCastleToDotNetParams(Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters bouncyCastleParams)
    {
        // ImportParameters expects D to be as long as the modulus and P, Q, DP, DQ and InverseQ to
        // be half as long, rounded up, while ToByteArrayUnsigned drops leading zero bytes.
        // Example: a 2048-bit modulus gives length 256 and halfLength 128; a P whose top byte is
        // zero comes back as 127 bytes and is padded to 128.
        int length = bouncyCastleParams.Modulus.GetLengthofByteArrayUnsigned();
        int halfLength = (length + 1) / 2;

        return new System.Security.Cryptography.RSAParameters
        {
            Modulus = bouncyCastleParams.Modulus.ToByteArrayUnsigned(),
            P = PadWithZeros(bouncyCastleParams.P.ToByteArrayUnsigned(), halfLength),
            Q = PadWithZeros(bouncyCastleParams.Q.ToByteArrayUnsigned(), halfLength),
            DP = PadWithZeros(bouncyCastleParams.DP.ToByteArrayUnsigned(), halfLength),
            DQ = PadWithZeros(bouncyCastleParams.DQ.ToByteArrayUnsigned(), halfLength),
            InverseQ = PadWithZeros(bouncyCastleParams.QInv.ToByteArrayUnsigned(), halfLength),
            D = PadWithZeros(bouncyCastleParams.Exponent.ToByteArrayUnsigned(), length),
            Exponent = bouncyCastleParams.PublicExponent.ToByteArrayUnsigned()
        };
    }

    private static byte[] PadWithZeros(byte[] array, int minimumSize)
    {
        // Arrays already at or above the target size are returned unchanged and are never
        // truncated.
        if (array.Length >= minimumSize)
        {
            return array;
        }

        // Copying at the offset puts the zeros in front, which keeps the big-endian value the
        // same: three bytes padded to five gain two leading zero bytes.
        int offset = minimumSize - array.Length;
        var ret = new byte[minimumSize];
        Array.Copy(array, 0, ret, offset, array.Length);
        return ret;
    }
}
