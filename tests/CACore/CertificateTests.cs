using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CA.Core.ApplicationSettings;
using CA.Core.Certificates;
using CA.Core.Certificates.Private;
using CA.Core.Net;
using CA.Core.OS;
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

        using var signed = request.Create(issuer, start, issuer.NotAfter.AddDays(-1), Guid.NewGuid().ToByteArray());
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

    [Fact]
    public void CertificateNameFieldsAndTheirFallbacks()
    {
        var full = CreateCertificate("CN=cam1, OU=Video, O=\"Example, Inc\", L=Lund, E=admin@example.com", isCa: false);
        var organisationOnly = CreateCertificate("O=Example", isCa: false);

        Assert.Equal(("cam1", "Example, Inc", "Video", "Lund", "admin@example.com"),
            (CertificateStrings.GetSubjectDisplayName(full), CertificateStrings.GetOrganisation(full), CertificateStrings.GetOrganisationalUnit(full),
                CertificateStrings.GetLocality(full), CertificateStrings.GetEmailAddress(full)));
        Assert.Equal("Example", CertificateStrings.GetIssuerDisplayName(organisationOnly));
        Assert.Equal(string.Empty, CertificateStrings.GetSubjectDisplayName(CreateCertificate("L=Lund", isCa: false)));
        Assert.Null(CertificateStrings.GetLocality(organisationOnly));
    }

    [Fact]
    public void CertificateStoreAddsFindsTheTrustedRootAndRemoves()
    {
        var store = new CertificateStore((name, _) => new X509StoreWrapper(name, StoreLocation.CurrentUser));
        var root = CreateCertificate($"CN=Test root {Guid.NewGuid()}", isCa: true);
        var intermediate = CreateCertificate($"CN=Test intermediate {Guid.NewGuid()}", isCa: true, root);
        var leaf = CreateCertificate($"CN=Test leaf {Guid.NewGuid()}", isCa: false, intermediate);
        try
        {
            Assert.True(store.TryAddCertificateAuthority(root, out _));
            store.AddCertificates(new CertificateChain(new[] { intermediate }, leaf));

            Assert.Equal(root.Thumbprint, store.FindTrustedRootForCertificate(leaf.Thumbprint).Thumbprint);
            Assert.False(store.GetPublicCertificateByThumbprintOrDefault(StoreName.My, leaf.Thumbprint).HasPrivateKey);
            Assert.Equal(intermediate.Thumbprint, store.GetCertificateBySubjectNameOrDefault(StoreName.CertificateAuthority, intermediate.Subject).Thumbprint);
        }
        finally
        {
            store.RemoveCertificates(StoreName.My, new[] { leaf.Thumbprint });
            store.RemoveCertificates(StoreName.CertificateAuthority, new[] { intermediate.Thumbprint });
            Assert.True(store.TryRemoveCertificate(StoreName.Root, root));
        }

        Assert.Null(store.GetPublicCertificateByThumbprintOrDefault(StoreName.My, leaf.Thumbprint));
        Assert.Null(store.FindTrustedRootForCertificate(leaf.Thumbprint));
    }

    [Fact]
    public void RemotingCertificateIsCreatedForTheHostNamesReusedWhenStoredAndRemoved()
    {
        var store = new CertificateStore((name, _) => new X509StoreWrapper(name, StoreLocation.CurrentUser));
        var service = new RemotingCertificateService(store, Fake<ISystemInformationService>.Create(("MachineName", $"test-{Guid.NewGuid():N}")),
            Fake<INetworkConfigurationInformationService>.Create(("Hostname", "server.example"), ("LocalHost", "localhost")));

        var created = service.GetRemotingCertificate();
        store.AddCertificates(new CertificateChain(Array.Empty<X509Certificate2>(), created));
        var stored = service.GetRemotingCertificate();
        service.RemoveRemotingCertificateFromCertificateStore();

        Assert.Equal(service.GetDefaultRemotingSubjectName(), created.Subject);
        Assert.Equal(new[] { "server.example", "localhost" }, created.Extensions.OfType<X509SubjectAlternativeNameExtension>().Single().EnumerateDnsNames());
        Assert.Equal(created.Thumbprint, stored.Thumbprint);
        Assert.Null(store.GetCertificateBySubjectNameOrDefault(StoreName.My, created.Subject));
    }

    [Fact]
    public void ServerCertificateChainIsReadFromItsFilesOnce()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        var locations = new CertificateLocations(Fake<ILocations>.Create(("UnversionedServerApplicationPath", folder)));
        Directory.CreateDirectory(locations.CertificateFolder);
        var leaf = CreateCertificate("CN=server", isCa: false, CreateCertificate("CN=Test CA", isCa: true));
        var files = new ServerCertificateFileSystemService(null, locations, new CertificateFileWriter());
        files.WriteCertificateAndKeyToFile(new CertificateChain(Array.Empty<X509Certificate2>(), leaf));
        var service = new ServerCertificateService(files);

        var first = service.GetPublicServerCertificates();
        File.Delete(locations.ServerCertificateFile);

        Assert.Same(first, service.GetPublicServerCertificates());
        Assert.Equal(leaf.Thumbprint, first.LeafCertificate.Thumbprint);
    }
}
