/*
 * Groups telemetry by feature area, spanning the client UI, server, devices, storage, licensing,
 * plugins and infrastructure.
 */
namespace CA.Core.Telemetering
{
    public enum TelemetryCategory
    {
        /// <summary>
        /// API has the value 0, which is the default for an unset field.
        /// </summary>
        API,
        UserInteraction,
        UI,
        Program,
        Network,
        Telemetry,
        UnhandledException,
        SessionIdentity,
        Certificate,
        Language,
        User,
        ClientLogin,
        PeerToPeerProxy,
        MyTelvonexSession,
        Plugin,
        Help,
        Device,
        Storage,
        Streaming,
        Database,
        Firmware,
        InstallationVerifier,
        SecureRemoteAccess,
        SecureRemoteAccessV2,
        System,
        Server,
        Export,
        CustomError,
        Job,
        SoftwareUpdate,
        Recording,
        SiteDesigner,
        Startup,
        WebProxy,
        Setting,
        ActionRule,
        DeepLink,
        BodyWorn,
        SystemBackup,
        UpdateServiceAgent,
        AcsServiceApi,
        Registry,
        License,
        LicensePro,
        Schedule,
        InventorySync,
        OpenTelemetry,
        OneNotificationService,
        FirewallSettings,
        AcsPlugin,
        BundledPlugin,
        AcsComponent,
        Performance,
        Onboarding,
        EventCategories,
        ResourceMonitor,
        RecordingCleanup,
        /// <summary>
        /// Values are implicit and follow declaration order, so inserting a member renumbers every
        /// later one; if the numbers are stored or sent, add new categories only at the end.
        /// </summary>
        SetConfigurationAdvanced
    }
}
