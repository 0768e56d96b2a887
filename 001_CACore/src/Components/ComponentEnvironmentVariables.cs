/*
 * Names of the environment variables handed to component commands. Those marked
 * IncludeInTelemetry are the only variables whose values reach telemetry.
 */
namespace CA.Core.Components;

public static class ComponentEnvironmentVariables
{
    [IncludeInTelemetry]
    public static readonly string DeploymentEnvironment = "ACS_DEPLOYMENT_ENVIRONMENT";

    public static readonly string ComponentDataPath = "ACS_COMPONENT_DATA_PATH";

    public static readonly string ComponentInstallationPath = "ACS_COMPONENT_INSTALLATION_PATH";

    public static readonly string ComponentInstallationPathUnversioned = "ACS_COMPONENT_INSTALLATION_PATH_UNVERSIONED";

    [IncludeInTelemetry]
    public static readonly string FirewallConfiguration = "ACS_FIREWALL_CONFIGURATION";

    public static readonly string CertificateAuthorityPath = "ACS_CERTIFICATE_AUTHORITY_PATH";

    [IncludeInTelemetry]
    public static readonly string ReverseProxy = "ACS_REVERSE_PROXY";

    [IncludeInTelemetry]
    public static readonly string PortNumberBase = "ACS_PORT_NUMBER_BASE";

    public static readonly string BackupArchivesPath = "ACS_BACKUP_ARCHIVES_PATH";

    [IncludeInTelemetry]
    public static readonly string ProductVersion = "ACS_PRODUCT_VERSION";

    public static readonly string ClientInstallerPath = "ACS_CLIENT_INSTALLER_PATH";
}

/// <summary>
/// Marks an environment variable name whose value may be sent to telemetry.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public sealed class IncludeInTelemetryAttribute : Attribute
{
}
