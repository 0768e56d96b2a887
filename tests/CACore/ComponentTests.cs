/*
 * Runs component commands as real processes through ComponentCommandExecutor and checks the
 * environment they see and the telemetry they leave. CreateExecutor wires in the variable service
 * from CreateEnvironmentService, whose fake locations fix the paths the assertions expect.
 * Telemetry records gather in a shared pending queue, so tests that count records drain it first.
 * Each command writes into the per-test temporary folder, which is also its working directory.
 */
using CA.Core.ApplicationSettings;
using CA.Core.Certificates.Private;
using CA.Core.Components;
using CA.Core.Components.Private;
using CA.Core.Environments;
using CA.Core.Processes;
using CA.Core.Telemetering;
using Tests.Helpers;
using Xunit;

namespace Tests.CACore;

public class ComponentTests
{
    /// <summary>
    /// Component id "acs.sample" at version 1.2 gives an installation path of
    /// "/components/acs.sample/1.2" and a data path of "/data/acs.sample", as the assertions below
    /// show.
    /// </summary>
    private static readonly ComponentContext Context = new("acs.sample", "Sample", new Version(1, 2));
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own fresh temporary
    /// folder.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// Runs once, before the first test, climbing parent folders from the build output until one
    /// holds stubs/Shell, then puts that folder first on PATH so it is searched before any other.
    /// </summary>
    static ComponentTests()
    {
        // Component commands run through "cmd /C"; on Linux the stand-in in stubs/Shell serves it.
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(directory.FullName, "stubs", "Shell")))
        {
            directory = directory.Parent;
        }

        Environment.SetEnvironmentVariable("PATH", Path.Combine(directory.FullName, "stubs", "Shell") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    private ComponentEnvironmentVariableService CreateEnvironmentService(DeploymentEnvironment environment)
    {
        // The same locations object backs SharedComponentPaths, CertificateLocations and the
        // service itself, so these four paths are the roots of every expanded path variable.
        var locations = Fake<ILocations>.Create(
            ("UnversionedServerApplicationPath", folder), ("ComponentDataPath", "/data"), ("ComponentInstallationPath", "/components"), ("ServerInstallationPath", "/server"));
        return new ComponentEnvironmentVariableService(
            Fake<IDeploymentEnvironmentProvider>.Create(("GetDeploymentEnvironment", environment)),
            new SharedComponentPaths(locations),
            new CertificateLocations(locations),
            HostSettings.Ports,
            HostSettings.Admin,
            HostSettings.Defaults,
            Fake<IProductInformation>.Create(("ProductVersion", "6.1")),
            locations);
    }

    /// <summary>
    /// The telemetry service gets the same deployment environment as the variable service, and what
    /// it reports depends on it, as the failing-command test shows.
    /// </summary>
    private ComponentCommandExecutor CreateExecutor(DeploymentEnvironment environment) => new(
        new ProcessService(),
        new ComponentCommandExecutorDefaultSettings(),
        CreateEnvironmentService(environment),
        new ComponentCommandExecutorTelemetryService(Fake<IDeploymentEnvironmentProvider>.Create(("GetDeploymentEnvironment", environment))));

    [Fact]
    public async Task CommandRunsWithComponentEnvironmentAndIsReportedToTelemetry()
    {
        // Drains records from earlier tests so Assert.Single below sees only this run.
        Telemetry.TakePendingRecords();
        var command = new ComponentCommand(CommandType.Install, "echo", "$ACS_PRODUCT_VERSION $ACS_COMPONENT_INSTALLATION_PATH $ACS_REVERSE_PROXY $ACS_PORT_NUMBER_BASE > out.txt", folder);

        await CreateExecutor(DeploymentEnvironment.Production).ExecuteCommandAsync(command, Context, CancellationToken.None);

        // The values are the product version 6.1 from the fake, reverse proxy 443 and port base
        // 50000 from HostSettings.Ports. The relative out.txt lands in folder because folder is
        // the working directory.
        Assert.Equal("6.1 /components/acs.sample/1.2 443 50000", File.ReadAllText(Path.Combine(folder, "out.txt")).Trim());
        var record = Assert.Single(Telemetry.TakePendingRecords());
        Assert.Equal("AcsComponentCommandExecution", record.Name);
        Assert.Equal("0", record.Properties[TelemetryProperty.ExitCode]);
        Assert.Contains("ACS_PRODUCT_VERSION", (string)record.Properties[TelemetryProperty.EnvironmentVariables]);
        // The reported variable list holds ACS_PRODUCT_VERSION but not ACS_COMPONENT_DATA_PATH, so
        // it is not every ACS_ variable.
        Assert.DoesNotContain("ACS_COMPONENT_DATA_PATH", (string)record.Properties[TelemetryProperty.EnvironmentVariables]);
    }

    [Fact]
    public async Task ExecutableInAFolderWithASpaceRuns()
    {
        string tools = Directory.CreateDirectory(Path.Combine(folder, "My Tools")).FullName;
        // Both the folder and the file name contain a space, and the script echoes its first
        // argument, so "ran alpha" shows the path stayed whole and "alpha" arrived as one separate
        // argument.
        File.WriteAllText(Path.Combine(tools, "run tool.sh"), "#!/bin/sh\necho \"ran $1\" > out.txt\n");
        File.SetUnixFileMode(Path.Combine(tools, "run tool.sh"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        await CreateExecutor(DeploymentEnvironment.Development).ExecuteCommandAsync(
            new ComponentCommand(CommandType.Install, Path.Combine(tools, "run tool.sh"), "alpha", folder), Context, CancellationToken.None);

        Assert.Equal("ran alpha", File.ReadAllText(Path.Combine(folder, "out.txt")).Trim());
    }

    [Fact]
    public async Task FailedCommandThrowsWithStandardErrorAndGetStatusIsReportedOnlyOutsideProduction()
    {
        Telemetry.TakePendingRecords();
        var command = new ComponentCommand(CommandType.GetStatus, "sh", "-c 'echo broken >&2; exit 3'", folder);

        var exception = await Assert.ThrowsAsync<ComponentCommandException>(
            () => CreateExecutor(DeploymentEnvironment.Production).ExecuteCommandAsync(command, Context, CancellationToken.None));
        Assert.Equal(3, exception.ExitCode);
        // echo ends with a newline, so an exact match on "broken" shows the captured error is
        // trimmed.
        Assert.Equal("broken", exception.StandardError);
        // In Production a failed GetStatus leaves no record, but the same command under Test below
        // leaves one.
        Assert.Empty(Telemetry.TakePendingRecords());

        await Assert.ThrowsAsync<ComponentCommandException>(
            () => CreateExecutor(DeploymentEnvironment.Test).ExecuteCommandAsync(command, Context, CancellationToken.None));
        Assert.Equal("broken", Assert.Single(Telemetry.TakePendingRecords()).Properties[TelemetryProperty.StandardError]);
    }

    [Fact]
    public async Task CommandsRunOneAtATimeAndReportedErrorTextKeepsItsLast8192Characters()
    {
        var executor = CreateExecutor(DeploymentEnvironment.Test);
        // Each run appends start, waits 0.3 s, then appends end, so two overlapping runs would log
        // start, start, end, end.
        var step = new ComponentCommand(CommandType.Install, "sh", "-c 'echo start >> log; sleep 0.3; echo end >> log'", folder);
        await Task.WhenAll(Enumerable.Range(0, 2).Select(_ => executor.ExecuteCommandAsync(step, Context, CancellationToken.None)));
        Assert.Equal(new[] { "start", "end", "start", "end" }, File.ReadAllLines(Path.Combine(folder, "log")));

        Telemetry.TakePendingRecords();
        // printf pads 7 to 9000 digits on standard error: 8999 zeros followed by 7.
        var failing = new ComponentCommand(CommandType.Install, "sh", "-c 'printf \"%09000d\" 7 >&2; exit 1'", folder);
        var exception = await Assert.ThrowsAsync<ComponentCommandException>(() => executor.ExecuteCommandAsync(failing, Context, CancellationToken.None));

        Assert.Equal(9000, exception.StandardError.Length);
        // The exception keeps all 9000 characters, while the record keeps only the last 8192: 8191
        // zeros and the final 7.
        Assert.Equal(new string('0', 8191) + "7", Assert.Single(Telemetry.TakePendingRecords()).Properties[TelemetryProperty.StandardError]);
    }

    [Fact]
    public async Task CommandThatCannotStartIsReportedAsException()
    {
        Telemetry.TakePendingRecords();
        var command = new ComponentCommand(CommandType.Install, "echo", "x", Path.Combine(folder, "missing"));

        await Assert.ThrowsAsync<FaultedComponentInstallationException>(
            () => CreateExecutor(DeploymentEnvironment.Production).ExecuteCommandAsync(command, Context, CancellationToken.None));

        var record = Assert.Single(Telemetry.TakePendingRecords());
        Assert.Equal(nameof(FaultedComponentInstallationException), record.Name);
        // The working directory does not exist, so no process starts and there is no exit code.
        // The record is named after the exception and holds "unknown".
        Assert.Equal("unknown", record.Properties[TelemetryProperty.ExitCode]);
    }

    [Fact]
    public void ExpandStringReplacesComponentVariables()
    {
        // The %NAME% form expands the data path to "/data/acs.sample" and the environment to
        // "Development". The lower-case %acs_product_version% is not matched and stays as written.
        string expanded = CreateEnvironmentService(DeploymentEnvironment.Development).ExpandString("%ACS_COMPONENT_DATA_PATH%/%ACS_DEPLOYMENT_ENVIRONMENT%/%acs_product_version%", Context);

        Assert.Equal("/data/acs.sample/Development/%acs_product_version%", expanded);
    }
}
