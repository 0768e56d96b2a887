using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CA.Core.ApplicationSettings;
using CA.Core.Certificates;
using CA.Core.Certificates.Private;
using Tests.Helpers;
using WindowsClientApi.DeviceHandling.Certificates;
using WindowsClientApi.DeviceHandling.Devices;
using Xunit;

namespace Tests.CACore;

public class CertificateTests
{
    private static X509Certificate2 CreateCertificate(string subject, bool isCa, X509Certificate2 issuer = null)
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(isCa, false, 0, true));
        var start = DateTimeOffset.UtcNow.AddDays(-1);
        if (issuer == null)
        {
            return request.CreateSelfSigned(start, start.AddYears(1));
        }

        using var signed = request.Create(issuer, start, start.AddMonths(6), new byte[] { 1, 2, 3, 4 });
        return signed.CopyWithPrivateKey(rsa);
    }

    [Fact]
    public void ServerCertificateChainIsWrittenToPemFilesAndReadBack()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        var locations = new CertificateLocations(Fake<ILocations>.Create(("UnversionedServerApplicationPath", folder)));
        Directory.CreateDirectory(locations.CertificateFolder);
        var ca = CreateCertificate("CN=Test CA", isCa: true);
        var leaf = CreateCertificate("CN=server", isCa: false, ca);
        var service = new ServerCertificateFileSystemService(null, locations, new CertificateFileWriter());

        service.WriteCertificateAndKeyToFile(new CertificateChain(new[] { ca }, leaf));
        var chain = service.GetPublicServerCertificates();

        Assert.Equal(leaf.Thumbprint, chain.LeafCertificate.Thumbprint);
        Assert.Equal(ca.Thumbprint, Assert.Single(chain.IntermediateCertificates).Thumbprint);
        Assert.StartsWith("-----BEGIN PRIVATE KEY-----", File.ReadAllText(locations.ServerCertificateKey));
        string pfx = Path.Combine(folder, "server.pfx");
        new CertificateFileWriter().WritePfxWithPrivateKey(leaf, pfx);
        Assert.True(X509CertificateLoader.LoadPkcs12FromFile(pfx, null).HasPrivateKey);
    }

    [Fact]
    public void UnreadableCertificateFileFailsWithTheBlockIndex()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        var locations = new CertificateLocations(Fake<ILocations>.Create(("UnversionedServerApplicationPath", folder)));
        Directory.CreateDirectory(locations.CertificateFolder);
        File.WriteAllText(locations.ServerCertificateFile, "-----BEGIN CERTIFICATE-----\nAAAA\n-----END CERTIFICATE-----\n");
        var service = new ServerCertificateFileSystemService(null, locations, new CertificateFileWriter());

        var exception = Assert.Throws<ReadCertificateException>(() => service.GetPublicServerCertificates());
        Assert.Contains("#0", exception.Message);
    }

    [Fact]
    public void CreateCertificateChecksFileTypeAndPassword()
    {
        var service = new CreateCertificateService();
        var ca = CreateCertificate("CN=Test CA", isCa: true);
        var leaf = CreateCertificate("CN=device", isCa: false, ca);
        byte[] leafPfx = leaf.Export(X509ContentType.Pfx, "secret");

        var ok = service.CreateCertificate(new CertificateToBeInstalled("leaf.pfx", leafPfx, CertificateTypeDto.ClientServer, "secret"));
        Assert.Equal(PreInstallCertificateStatus.Ok, ok.Status);
        Assert.True(CertificateCompareService.AreEqual(leaf, ok.Certificate));
        Assert.Equal(PreInstallCertificateStatus.InvalidCA,
            service.CreateCertificate(new CertificateToBeInstalled("leaf.pfx", leafPfx, CertificateTypeDto.CertificateAuthority, "secret")).Status);
        Assert.NotEqual(PreInstallCertificateStatus.Ok,
            service.CreateCertificate(new CertificateToBeInstalled("leaf.pfx", leafPfx, CertificateTypeDto.ClientServer, "wrong")).Status);
        Assert.Equal(PreInstallCertificateStatus.InvalidFileFormat,
            service.CreateCertificate(new CertificateToBeInstalled("empty.pfx", Array.Empty<byte>(), CertificateTypeDto.ClientServer)).Status);
    }

    [Fact]
    public void CreateCertificatesDropsRepeatsFlagsCaAsServerCertificateAndHonoursCancellation()
    {
        var service = new CreateCertificateService();
        var ca = CreateCertificate("CN=Test CA", isCa: true);
        var leaf = CreateCertificate("CN=device", isCa: false, ca);
        var leafFile = new CertificateToBeInstalled("leaf.cer", leaf.Export(X509ContentType.Cert), CertificateTypeDto.ClientServer);
        var caFile = new CertificateToBeInstalled("ca.cer", ca.Export(X509ContentType.Cert), CertificateTypeDto.ClientServer);

        var results = service.CreateCertificates(new[] { leafFile, caFile, leafFile }, CancellationToken.None);

        Assert.Equal(new[] { PreInstallCertificateStatus.Ok, PreInstallCertificateStatus.InvalidCS }, results.Select(r => r.Status));
        Assert.All(service.CreateCertificates(new[] { leafFile, caFile }, new CancellationToken(true)),
            r => Assert.Equal(PreInstallCertificateStatus.Canceled, r.Status));
    }

    [Fact]
    public void CertificateToolsAndPemExtension()
    {
        var certificate = CreateCertificate("CN=pem", isCa: false);

        string pem = certificate.ToPemCertificate("\n");
        var lines = pem.TrimEnd('\n').Split('\n');

        Assert.Equal("-----BEGIN CERTIFICATE-----", lines[0]);
        Assert.Equal("-----END CERTIFICATE-----", lines[^1]);
        Assert.All(lines[1..^2], line => Assert.Equal(64, line.Length));
        Assert.Equal(Convert.ToBase64String(certificate.RawData), string.Concat(lines[1..^1]));
        Assert.Null(CertificateTools.CreateCertificateOrNull(() => new byte[] { 1, 2, 3 }, out string error));
        Assert.NotEmpty(error);
        Assert.True(CertificateCompareService.AreEqual(certificate, CertificateTools.CreateCertificateOrNull(() => certificate.RawData, out _)));
        Assert.False(CertificateCompareService.AreEqual(certificate, null));
    }

    [Fact]
    public void ServerCertificateIdGroupsFiveBitSymbols()
    {
        Assert.Equal("1111 1111 1111 1111 1111 1111 1111 1111", ServerCertificateIdConverter.ToServerCertificateId(new string('0', 64)));
        Assert.Equal("ZZZZ ZZZZ ZZZZ ZZZZ ZZZZ ZZZZ ZZZZ ZZZZ", ServerCertificateIdConverter.ToServerCertificateId(new string('f', 64)));
        Assert.Equal("Z111 1111 1111 1111 1111 1111 1111 1111", ServerCertificateIdConverter.ToServerCertificateId("f8" + new string('0', 62)));
    }

    [Fact]
    public void FirmwareValidatorUsesThresholdsPerNumbering()
    {
        Assert.False(CertificateFirmwareValidator.SupportsNewApi("5.40", ProductType.Camera));
        Assert.True(CertificateFirmwareValidator.SupportsNewApi("5.60", ProductType.Camera));
        Assert.False(CertificateFirmwareValidator.SupportsHttps("5.60", ProductType.Camera));
        Assert.True(CertificateFirmwareValidator.SupportsHttps("6.10", ProductType.Camera));
        Assert.False(CertificateFirmwareValidator.SupportsNewApi("1.20", ProductType.ACSDoorController));
        Assert.True(CertificateFirmwareValidator.SupportsHttps("1.30", ProductType.ACSDoorController));
        Assert.False(CertificateFirmwareValidator.SupportsHttps("9.0", ProductType.AXIS2N));
    }
}
