using System.Text;
using CA.Core.Acap;
using CA.Core.Acap.Private;
using CA.Core.FileSystem;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using Xunit;

namespace Tests.CACore;

public class AcapFileParserTests
{
    private const string PackageConf = "APPNAME=\"vmd\"\nPACKAGENAME=\"Video Motion Detection\"\nAPPMAJORVERSION=\"4\"\nAPPMINORVERSION=\"2\"\nAPPMICROVERSION=\"7\"\n";

    private static AcapFileParser CreateParser() =>
        new(new FileReader(), new PackageConfFileParser(), new AssemblyResourceLoader(typeof(AcapFileParserTests).Assembly));

    private static byte[] Tar(string entryName, string content, bool gzip)
    {
        var output = new MemoryStream();
        Stream target = gzip ? new GZipOutputStream(output) { IsStreamOwner = false } : output;
        using (var tar = new TarOutputStream(target, Encoding.UTF8) { IsStreamOwner = false })
        {
            byte[] bytes = Encoding.ASCII.GetBytes(content);
            var entry = TarEntry.CreateTarEntry(entryName);
            entry.Size = bytes.Length;
            tar.PutNextEntry(entry);
            tar.Write(bytes, 0, bytes.Length);
            tar.CloseEntry();
        }

        target.Dispose();
        return output.ToArray();
    }

    [Fact]
    public void ParsesPackageFileFromDisk()
    {
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, Tar("package.conf", PackageConf, gzip: false));

        PackageConfFileInfo info = CreateParser().GetApplicationFileInfo(path);

        Assert.Equal("vmd", info.AppName);
        Assert.Equal("Video Motion Detection", info.PackageName);
        Assert.Equal(new Version(4, 2, 7), info.ApplicationVersion);
        File.Delete(path);
    }

    [Fact]
    public void GzipPackageIsReadAfterPlainTarFails()
    {
        Assert.Equal("vmd", CreateParser().GetApplicationFileInfo(Tar("package.conf", PackageConf, gzip: true)).AppName);
    }

    [Fact]
    public void PackageWithoutConfOrRequiredFieldIsRejected()
    {
        var parser = CreateParser();
        Assert.Throws<AcapFileParseException>(() => parser.GetApplicationFileInfo(Tar("other.txt", PackageConf, gzip: true)));
        Assert.Throws<AcapFileParseException>(() => parser.GetApplicationFileInfo(Tar("package.conf", "APPNAME=\"vmd\"", gzip: true)));
    }

    [Fact]
    public void BundledPackageGivesItsVersionAndATypeWithoutOneGivesFalse()
    {
        var parser = CreateParser();

        Assert.True(parser.TryGetBundledFileVersion(AcapType.Watchdog, AcapArchitecture.Aarch64, out var version));
        Assert.Equal(new Version(1, 0, 2), version);
        Assert.False(parser.TryGetBundledFileVersion(AcapType.LocalFile, AcapArchitecture.Aarch64, out _));
    }

    [Fact]
    public void AcapInfoGivesArchitecturesIdsNamesAndFileNames()
    {
        Assert.True(AcapInfoFactory.AcapSupportsArchitecture(AcapType.VideoMotionDetection4, AcapArchitecture.ArmV7HF));
        Assert.False(AcapInfoFactory.AcapSupportsArchitecture(AcapType.VideoMotionDetection4, AcapArchitecture.Cris));
        Assert.Equal(("143440", "vmd"), (AcapInfoFactory.GetAcapId(AcapType.VideoMotionDetection4), AcapInfoFactory.GetAcapName(AcapType.VideoMotionDetection4)));
        Assert.EndsWith("_armv7hf.eap", AcapInfoFactory.GetFileName(AcapType.VideoMotionDetection4, AcapArchitecture.ArmV7HF));
        Assert.True(AcapInfoFactory.AcapSupportsArchitecture(AcapType.Metadata, AcapArchitecture.Mips));
        Assert.Equal(("22929", "Metadata"), (AcapInfoFactory.GetAcapId(AcapType.Metadata), AcapInfoFactory.GetAcapName(AcapType.Metadata)));
        Assert.Equal(AcapInfoFactory.GetFileName(AcapType.Metadata, AcapArchitecture.Mips), AcapInfoFactory.GetFileName(AcapType.Metadata, AcapArchitecture.Aarch64));
        Assert.Throws<InvalidOperationException>(() => AcapInfoFactory.GetAcapFileInfo((AcapType)99));
        Assert.Throws<InvalidOperationException>(() => AcapInfoFactory.GetAcapName(AcapType.Watchdog));
    }
}
