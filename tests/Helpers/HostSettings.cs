using CA.Core.ApplicationSettings;
using CA.Core.ApplicationSettings.Private;

namespace Tests.Helpers;

/// <summary>
/// The host's settings registered in SettingsService once for the whole run, as a host does at
/// start; IncomingPortsSettings reads them when it is first used.
/// </summary>
internal static class HostSettings
{
    public static readonly IServerAdminSettings Admin = Fake<IServerAdminSettings>.Create(("GetPortNumberBase", 50000), ("GetReverseProxyPort", 443));

    public static readonly IServerDefaultValues Defaults = Fake<IServerDefaultValues>.Create(("IsFirewallConfigured", true), ("DefaultDatabaseBackupDir", "/backup"));

    public static readonly IncomingPortsSettings Ports;

    static HostSettings()
    {
        SettingsService.Init();
        SettingsService.Register(Admin);
        SettingsService.Register(Defaults);
        Ports = new IncomingPortsSettings();
    }
}
