/*
 * Spot-checks small helpers: URI parsing, file and environment variable deletion, development
 * feature switches and their help text, byte size text, and the upgrade check on software
 * versions. DevelopmentFeatures is process-wide, so values applied here stay for the rest of the
 * run.
 */
using CA.Core;
using CA.Core.ApplicationSettings;
using CA.Core.FeatureToggling;
using CA.Core.FileSystem.Private;
using CA.Core.Net;
using CA.Core.OS.Private;
using CA.Core.Text;
using Xunit;

namespace Tests.CACore;

public class UtilityTests
{
    [Fact]
    public void UriHelperRecognisesSchemesAndCleansAddresses()
    {
        Assert.True(UriHelper.IsWebUri("https://cam1/axis-cgi"));
        Assert.False(UriHelper.IsWebUri("rtsp://cam1/media"));
        // Scheme matching ignores case, so the upper-case RTSP prefix matches RtspScheme.
        Assert.True(UriHelper.HasScheme("RTSP://cam1", UriHelper.RtspScheme));
        Assert.False(UriHelper.HasScheme("cam1/video", UriHelper.HttpAndHttpsSchemes));
        // The doubled trailing slash ends as one once the protocol is removed and the address
        // cleaned.
        Assert.Equal("cam1/", UriHelper.CleanUpAddress(UriHelper.RemoveProtocol("http://cam1//")));
        // Scheme, port and path are all stripped, leaving the bare host.
        Assert.Equal("cam1", UriHelper.GetDnsSafeHost("http://cam1:8080/"));
    }

    [Fact]
    public void FileUtilitiesDeleteRemovesFileAndIgnoresMissingOne()
    {
        var files = new FileUtilities();
        string path = Path.GetTempFileName();

        files.Delete(path, maxRetryAttempts: 2);
        // GetTempFileName created the file. The second Delete meets a missing file and returns
        // without throwing.
        files.Delete(path, maxRetryAttempts: 2);

        Assert.False(files.Exists(path));
    }

    [Fact]
    public void EmptyValueDeletesTheEnvironmentVariable()
    {
        var service = new EnvironmentVariableService();
        service.SetEnvironmentVariable("CA_CORE_TEST_VARIABLE", "set", EnvironmentVariableTarget.Process);

        // An empty value removes the variable instead of storing an empty string.
        service.SetEnvironmentVariable("CA_CORE_TEST_VARIABLE", "", EnvironmentVariableTarget.Process);

        Assert.Null(Environment.GetEnvironmentVariable("CA_CORE_TEST_VARIABLE"));
    }

    [Fact]
    public void CommandLineSetsDevelopmentFeaturesOfTheProductOnly()
    {
        Assert.Contains("SingleInstance=?", DevelopmentFeaturesConfiguration.GetAcceptableCommandLineArgs(AxisProductType.Client));
        Assert.DoesNotContain("DiscoverAxisOnvifCameras=?", DevelopmentFeaturesConfiguration.GetAcceptableCommandLineArgs(AxisProductType.Client));
        Assert.True(DevelopmentFeatures.SingleInstance);

        // A value after = sets the switch, and a bare name with one dash turns it on. A feature
        // that Client does not accept is ignored.
        DevelopmentFeaturesConfiguration.Apply(new[] { "--SingleInstance=false", "-SraEnableLocal", "--DiscoverAxisOnvifCameras" }, AxisProductType.Client);

        Assert.False(DevelopmentFeatures.SingleInstance);
        Assert.True(DevelopmentFeatures.SraEnableLocal);
        Assert.False(DevelopmentFeatures.DiscoverAxisOnvifCameras);
    }

    [Fact]
    public void DevelopmentFeaturesHelpListsTheFeaturesOfEachProduct()
    {
        var help = new StringWriter();
        var console = Console.Out;
        // Help is captured through a synchronized writer, and Console.Out is restored in finally
        // even if Usage throws.
        Console.SetOut(TextWriter.Synchronized(help));
        try
        {
            DevelopmentFeaturesConfiguration.Usage(AxisProductType.Setup);
            DevelopmentFeaturesConfiguration.Usage(AxisProductType.ServiceControl);
        }
        finally
        {
            Console.SetOut(console);
        }

        // Splitting on the heading puts any text before the first heading in sections[0], Setup's
        // help in sections[1] and ServiceControl's in sections[2].
        var sections = help.ToString().Split("Development Features");
        Assert.Equal(new[] { "PostgreSql=?" }, DevelopmentFeaturesConfiguration.GetAcceptableCommandLineArgs(AxisProductType.Setup));
        // Each option line is four spaces, the switch, padding spaces, then a description.
        Assert.Matches(@"\n    --PostgreSql +\S", sections[1]);
        Assert.DoesNotContain("--ForceOffline", sections[1]);
        Assert.Contains("--ForceOffline", sections[2]);
        Assert.Contains("--PostgreSql", sections[2]);
        Assert.DoesNotContain("--SingleInstance", sections[2]);
    }

    [Fact]
    public void DataSizeTextUsesTheLargestUnitItFills()
    {
        Assert.Equal("512 B", DataSizeToString.GetByteSizeText(512));
        // Units step by 1024, so 1536 bytes reads 1.5 KB.
        Assert.Equal("1.5 KB", DataSizeToString.GetByteSizeText(1536));
        Assert.Equal("3 MB", DataSizeToString.GetByteSizeText(3 * DataSize.Megabyte));
        // The sign is kept and the unit chosen by size, so -2048 reads -2 KB.
        Assert.Equal("-2 KB", DataSizeToString.GetByteSizeText(-2048));
    }

    [Fact]
    public void UpgradeIsNewerVersionOrOfficialToMainBuild()
    {
        Assert.True(UpgradableSettingHelperUtility.IsUpgradingToNewerVersion(new SoftwareVersion("5.50.1"), new SoftwareVersion("5.51")));
        // Moving from 3.2 to 0.9 counts as an upgrade even though 0.9 is numerically lower.
        Assert.True(UpgradableSettingHelperUtility.IsUpgradingToNewerVersion(new SoftwareVersion("3.2"), new SoftwareVersion("0.9")));
        Assert.False(UpgradableSettingHelperUtility.IsUpgradingToNewerVersion(new SoftwareVersion("3.2"), new SoftwareVersion("3.2")));
        Assert.False(new SoftwareVersion("beta").IsVersionValid);
    }
}
