/*
 * Holds the string identifiers for telemetry events, exception sources and a few generic words,
 * grouped by area under comment markers. Every member is a const string, so its value is copied
 * into each assembly that reads it at compile time, and a changed value reaches those callers only
 * after they are rebuilt. Several values differ from their constant names, and == on strings is
 * ordinal and case-sensitive, so match on the value rather than the name.
 */
namespace CA.Core.Telemetering
{
    /// <summary>
    /// Static with only const members, so there is no state and no initialisation order to manage.
    /// </summary>
    public static class TelemetryConstants
    {
        // <API>
        // Client-Server activity - Instant events
        public const string LanguageChange = "LanguageChange";

        /// <summary>
        /// The Tab values share the Tab prefix and differ only in the trailing verb, e.g. TabMove
        /// versus TabOpen.
        /// </summary>
        public const string TabMove = "TabMove";

        public const string TabAdd = "TabAdd";

        public const string TabRemove = "TabRemove";

        public const string TabOpen = "TabOpen";

        /// <summary>
        /// ServerConnected through ServerReconnecting form one group of connection outcomes, and
        /// each value equals its constant name.
        /// </summary>
        public const string ServerConnected = "ServerConnected";

        public const string ServerDisconnected = "ServerDisconnected";

        public const string ServerConnectionFailed = "ServerConnectionFailed";

        public const string ServerReconnecting = "ServerReconnecting";

        /// <summary>
        /// Most certificate-authority values below start with CertificateAuthority, but
        /// CheckCertificateAuthorityOrigin puts a verb first, so a prefix search on the value
        /// misses it.
        /// </summary>
        public const string CertificateAuthorityImport = "CertificateAuthorityImport";

        public const string CertificateAuthorityGenerate = "CertificateAuthorityGenerate";

        public const string CertificateAuthorityMissing = "CertificateAuthorityMissing";

        public const string CheckCertificateAuthorityOrigin = "CheckCertificateAuthorityOrigin";

        /// <summary>
        /// The value is the bare word UnknownError, without the CertificateAuthority prefix that
        /// the constant name and its neighbours carry.
        /// </summary>
        public const string CertificateAuthorityUnknownError = "UnknownError";

        /// <summary>
        /// RenewDeviceCertificatesOperationResult (plural, with Operation) and
        /// RenewDeviceCertificateResult (singular) are easy to confuse, but they are separate
        /// strings.
        /// </summary>
        public const string RenewDeviceCertificatesOperationResult = "RenewDeviceCertificatesOperationResult";

        public const string RenewDeviceCertificateResult = "RenewDeviceCertificateResult";

        /// <summary>
        /// The three ServerStartup values share one prefix and end in Generation, Sync or Reset.
        /// </summary>
        public const string ServerStartupCertificateAuthorityGeneration = "ServerStartupCertificateAuthorityGeneration";

        public const string ServerStartupCertificateAuthoritySync = "ServerStartupCertificateAuthoritySync";

        public const string ServerStartupCertificateAuthorityReset = "ServerStartupCertificateAuthorityReset";
        /// <summary>
        /// The Facade values look like CertificateAuthorityGenerate and CertificateAuthorityImport
        /// but are distinct strings, so code matching one set does not catch the other.
        /// </summary>
        public const string FacadeCertificateAuthorityGeneration = "FacadeCertificateAuthorityGeneration";
        public const string FacadeCertificateAuthorityImport = "FacadeCertificateAuthorityImport";

        public const string DistributeTelvonexRootCertificates = "DistributeTelvonexRootCertificates";

        // Clients behavior
        public const string DotxEnable = "DotxEnable";

        public const string TelemetryEnable = "TelemetryEnable";
        public const string TelemetryTrackIdChanged = "TelemetryTrackIdChanged";

        // Other general
        public const string ProgramStart = "ProgramStart";

        public const string ProgramStop = "ProgramStop";

        public const string ResourceMonitorDisabled = "ResourceMonitorDisabled";

        public const string ThemeSelected = "ThemeSelected";

        // Client user login
        public const string UserLogOn = "UserLogOn";

        /// <summary>
        /// UserLogOff pairs with UserLogOn, while ClientLogOn has no log-off partner here.
        /// </summary>
        public const string UserLogOff = "UserLogOff";

        public const string ClientLogOn = "ClientLogOn";

        public const string HelpOpen = "HelpOpen";

        // End of client-server activity

        public const string StorageConfiguration = "StorageConfiguration";

        /// <summary>
        /// DeviceRemove and DeviceRemoved, declared a few lines apart, differ only by the trailing
        /// d, so check which one is meant.
        /// </summary>
        public const string DeviceInstalled = "DeviceInstalled";

        public const string DeviceAdd = "DeviceAdd";

        public const string DeviceRemove = "DeviceRemove";

        public const string DeviceReplace = "DeviceReplace";

        public const string DeviceSetHttpsConfiguration = "DeviceSetHttpsConfiguration";

        public const string DeviceStartStreaming = "DeviceStartStreaming";

        public const string StreamingState = "StreamingState";

        public const string DeviceNotFound = "DeviceNotFound";

        public const string DeviceDisabled = "DeviceDisabled";

        public const string DeviceRemoved = "DeviceRemoved";

        public const string DeviceNtpConfiguration = "DeviceNtpConfiguration";

        /// <summary>
        /// The value is TimePeriodSearched, without the DateTime prefix that the constant name has.
        /// </summary>
        public const string DateTimePeriodSearched = "TimePeriodSearched";

        /// <summary>
        /// StreamServerRemoved and StreamServerAdded use the past tense, unlike DeviceAdd and
        /// DeviceRemove, so the two families do not line up by value.
        /// </summary>
        public const string StreamServerRemoved = "StreamServerRemoved";

        public const string StreamServerAdded = "StreamServerAdded";

        public const string StreamReconnect = "StreamReconnect";

        /// <summary>
        /// The Client prefix keeps ClientDeviceAdd distinct from DeviceAdd.
        /// </summary>
        public const string ClientDeviceAdd = "ClientDeviceAdd";
        public const string ClientCameraAdd = "ClientCameraAdd";
        /// <summary>
        /// Each database-related value from here to DbmsExtensions equals its constant name.
        /// </summary>
        public const string DatabaseBackupValidationFail = "DatabaseBackupValidationFail";

        public const string DatabaseUpgradeUnsupported = "DatabaseUpgradeUnsupported";

        public const string DatabaseOnDiskStructureNotSupported = "DatabaseOnDiskStructureNotSupported";

        public const string DatabaseMigrationPerformance = "DatabaseMigrationPerformance";

        public const string DatabaseAccessPerformance = "DatabaseAccessPerformance";

        public const string DatabaseTableRowCounts = "DatabaseTableRowCounts";

        public const string DatabaseConnectionPoolUsage = "DatabaseConnectionPoolUsage";

        public const string LatestPrimaryKeySequenceValue = "LatestPrimaryKeySequenceValue";

        public const string TablespaceSize = "TablespaceSize";

        public const string DbmsDiskSize = "DbmsDiskSize";

        public const string DbmsExtensions = "DbmsExtensions";

        /// <summary>
        /// PlaybackShowing and LiveViewShowing end in Showing, while the instant-replay pair ends
        /// in Opened and Closed.
        /// </summary>
        public const string PlaybackShowing = "PlaybackShowing";
        public const string LiveViewShowing = "LiveViewShowing";
        public const string InstantReplayOpened = "InstantReplayOpened";
        public const string InstantReplayClosed = "InstantReplayClosed";

        public const string FirmwareInstallation = "FirmwareInstallation";

        /// <summary>
        /// The three InstallationVerifier values end in Started, FailedStartUp and Finished.
        /// </summary>
        public const string InstallationVerifierStarted = "InstallationVerifierStarted";
        public const string InstallationVerifierFailedStartUp = "InstallationVerifierFailedStartUp";
        public const string InstallationVerifierFinished = "InstallationVerifierFinished";

        public const string SystemIdentification = "SystemIdentification";

        public const string SystemSetup = "SystemSetup";

        public const string SystemDisk = "SystemDisk";

        public const string ServerSetup = "ServerSetup";

        /// <summary>
        /// Monitor and MonitorScreen are distinct values, but a prefix match on Monitor catches
        /// both.
        /// </summary>
        public const string Monitor = "Monitor";

        public const string MonitorScreen = "MonitorScreen";

        public const string VideoController = "VideoController";

        public const string MemoryModule = "MemoryModule";

        public const string ProxyConfiguration = "ProxyConfiguration";

        /// <summary>
        /// ViewFrame is followed by short single-word values for its kinds; ViewFrameFolder and
        /// ViewFrameWebpage lack the Type infix in their names, yet their values, Folder and
        /// Webpage, follow the same form.
        /// </summary>
        public const string ViewFrame = "ViewFrame";
        public const string ViewFrameFolder = "Folder";
        public const string ViewFrameTypeAuxDevice = "AuxDevice";
        public const string ViewFrameTypeCamera = "Camera";
        public const string ViewFrameTypeSequence = "Sequence";
        public const string ViewFrameTypeGrid = "Grid";
        public const string ViewFrameTypeMap = "Map";
        public const string ViewFrameTypeHotspot = "Hotspot";
        public const string ViewFrameWebpage = "Webpage";
        public const string ViewFrameTypeLabel = "Label";

        // Secure remote access
        public const string ReasonAviServiceUnknownError = "AviServiceUnknownError";

        /// <summary>
        /// Both Reason constants drop the Reason prefix in their values, which start with
        /// AviService and Canceled.
        /// </summary>
        public const string ReasonCanceledBeforeStarted = "CanceledBeforeStarted";
        public const string SecureRemoteAccessEnable = "SecureRemoteAccessEnable";

        public const string SecureRemoteAccessDisable = "SecureRemoteAccessDisable";
        /// <summary>
        /// The three Login values end in Organizations, AccessToken and Servers.
        /// </summary>
        public const string LoginGetOrganizations = "LoginGetOrganizations";

        public const string LoginGetAccessToken = "LoginGetAccessToken";
        public const string LoginGetServers = "LoginGetServers";
        public const string GetDataUsageForOrganization = "GetDataUsageForOrganization";

        /// <summary>
        /// StartMyTelvonexSession and MyTelvonexSessionExpired put the product name in different
        /// positions, so a prefix search on the value finds only one of them.
        /// </summary>
        public const string StartMyTelvonexSession = "StartMyTelvonexSession";
        public const string MyTelvonexSessionExpired = "MyTelvonexSessionExpired";

        public const string ExportClip = "ExportClip";

        public const string CallResult = "CallResult";

        /// <summary>
        /// ACSAPI is all capitals, while later Acs values use mixed case; since equality is
        /// case-sensitive, keep the exact casing.
        /// </summary>
        public const string ACSAPI = "ACSAPI";

        public const string WindowsClientAPI = "WindowsClientAPI";

        /// <summary>
        /// The value ends in Api while the constant name ends in API, so an ordinal comparison
        /// against the name's spelling will not match.
        /// </summary>
        public const string DetailedWindowsClientAPI = "DetailedWindowsClientApi";
        public const string WindowsClientApiInvalidType = "WindowsClientApiInvalidType";

        /// <summary>
        /// ComponentProxyAPI keeps the API capitals in its value, as WindowsClientAPI does.
        /// </summary>
        public const string ComponentProxyAPI = "ComponentProxyAPI";

        public const string DeviceDiscovery = "DeviceDiscovery";

        public const string CustomErrorAddDeviceWithoutName = "CustomErrorAddDeviceWithoutName";

        public const string JobStatus = "JobStatus";

        /// <summary>
        /// The three NewAcsVersion values share a prefix and end in Downloaded or Clicked variants.
        /// </summary>
        public const string NewAcsVersionDownloadedFromClient = "NewAcsVersionDownloadedFromClient";
        public const string NewAcsVersionBarItemClicked = "NewAcsVersionBarItemClicked";
        public const string NewAcsVersionConfigurationPageLinkClicked = "NewAcsVersionConfigurationPageLinkClicked";

        public const string MediaProfileChange = "MediaProfileChange";

        public const string StreamingProfileChange = "StreamingProfileChange";

        public const string SiteDesignerProjectInstalled = "SiteDesignerProjectInstalled";

        public const string InstallationCompleted = "InstallationCompleted";

        public const string RegisteredWebpage = "RegisteredWebpage";

        public const string WebPageOpened = "WebPageOpened";

        public const string WebProxyRequestBlocked = "WebProxyRequestBlocked";

        public const string PluginHasFaultedState = "PluginHasFaultedState";
        public const string InstalledServerPlugin = "InstalledServerPlugin";
        public const string WebPageIconConversionError = "WebPageIconConversionError";

        /// <summary>
        /// The filter-thread and exception-group values follow the same pattern of one Created and
        /// one Statistics value each.
        /// </summary>
        public const string FilterThreadCreated = "FilterThreadCreated";
        public const string FilterThreadStatistics = "FilterThreadStatistics";

        public const string ExceptionGroupCreated = "ExceptionGroupCreated";
        public const string ExceptionGroupStatistics = "ExceptionGroupStatistics";

        public const string EntityFrameworkError = "EntityFrameworkError";

        public const string SystemControlUnitAdded = "SystemControlUnitAdded";

        public const string UploadedVideos = "UploadedVideos";

        public const string PortsBlocked = "PortsBlocked";

        public const string FeatureToggle = "FeatureToggle";

        /// <summary>
        /// ActionRule equals TelemetryCategory.ActionRule.ToString(), because an enum's ToString
        /// returns the member name; Action and Trigger are the generic words declared next to it.
        /// </summary>
        public const string ActionRule = "ActionRule";
        public const string Action = "Action";
        public const string Trigger = "Trigger";

        public const string DeadLockDetected = "DeadLockDetected";

        public const string ClientSettingsValues = "ClientSettingsValues";

        public const string DeepLinkEvent = "DeepLinkEvent";

        public const string ColumnsContextMenu = "ColumnsContextMenu";

        /// <summary>
        /// Six SystemBackup values share one prefix, and the last two add a second Database level.
        /// </summary>
        public const string SystemBackupArchive = "SystemBackupArchive";
        public const string SystemBackupSummary = "SystemBackupSummary";
        public const string SystemBackupError = "SystemBackupError";
        public const string SystemBackupPluginCompletion = "SystemBackupPluginCompletion";
        public const string SystemBackupDatabaseSummary = "SystemBackupDatabaseSummary";
        public const string SystemBackupDatabaseCluster = "SystemBackupDatabaseCluster";

        /// <summary>
        /// UpdateServiceAgent is also the prefix of the Schedule and Manual values, so a StartsWith
        /// check on it matches all three.
        /// </summary>
        public const string UpdateServiceAgentSchedule = "UpdateServiceAgentSchedule";
        public const string UpdateServiceAgentManual = "UpdateServiceAgentManual";
        public const string UpdateServiceAgent = "UpdateServiceAgent";

        public const string TimeSyncStats = "TimeSyncStats";

        public const string WindowsTimeServiceConfiguration = "WindowsTimeServiceConfiguration";

        public const string CopyButton = "CopyButton";
        public const string NetworkInterfaceAddressChanged = "NetworkInterfaceAddressChanged";

        public const string BundledPluginSummary = "BundledPluginSummary";

        public const string AcsServiceApiLogEvent = "AcsServiceApiLogEvent";

        /// <summary>
        /// RegistryCanonicalization starts with the same word as the Registry constant declared
        /// after the API section.
        /// </summary>
        public const string RegistryCanonicalization = "RegistryCanonicalization";

        /// <summary>
        /// A StartsWith check on License matches both LicenseSummary and LicenseProSummary.
        /// </summary>
        public const string LicenseSummary = "LicenseSummary";

        public const string LicenseProSummary = "LicenseProSummary";

        /// <summary>
        /// Schedule equals the TelemetryCategory.Schedule member name.
        /// </summary>
        public const string Schedule = "Schedule";

        public const string SynchronizeInventory = "SynchronizeInventory";

        /// <summary>
        /// The value is StreamingAlarm, not StreamingEvent, so search the code by the constant name
        /// rather than the string.
        /// </summary>
        public const string StreamingEvent = "StreamingAlarm";

        /// <summary>
        /// OpenTelemetryShutdown begins with the TelemetryCategory.OpenTelemetry member name.
        /// </summary>
        public const string OpenTelemetryShutdown = "OpenTelemetryShutdown";

        public const string HandledWeakCertificate = "HandledWeakCertificate";

        /// <summary>
        /// Both AcsComponent values start with the TelemetryCategory.AcsComponent member name.
        /// </summary>
        public const string AcsComponentCommandExecution = "AcsComponentCommandExecution";

        public const string AcsComponentContentVerification = "AcsComponentContentVerification";

        public const string AnalyticscgConfiguration = "AnalyticscgConfiguration";

        public const string HttpsCertificateValidationSettings = "HttpsCertificateValidationSettings";

        // </API>

        // <UnhandledExceptions>
        public const string UnhandledExceptionSource = "AppDomain.CurrentDomain.UnhandledException";
        /// <summary>
        /// These source values are dotted member paths rather than single words; the first matches
        /// the .NET AppDomain.CurrentDomain.UnhandledException event name.
        /// </summary>
        public const string CrashOnFaultedExceptionSource = "Task.CrashOnFaulted";
        public const string WindowsClientApiExceptionSource = "WindowsClientApiExceptionConverter.Convert";

        // </UnhandledExceptions>

        public const string Registry = "Registry";
        /// <summary>
        /// Registry, Certificate and Export sit outside the API markers and equal the
        /// TelemetryCategory member names of the same spelling, while Remove and Create have no
        /// such member.
        /// </summary>
        public const string Certificate = "Certificate";
        public const string Remove = "Remove";
        public const string Export = "Export";
        public const string Create = "Create";

        /// <summary>
        /// OnboardingSummary begins with the TelemetryCategory.Onboarding member name.
        /// </summary>
        public const string OnboardingSummary = "OnboardingSummary";

        /// <summary>
        /// EventCategory is a prefix of EventCategoryNoRetentionTime, so a StartsWith check matches
        /// both; the TelemetryCategory member is the plural EventCategories.
        /// </summary>
        public const string EventCategory = "EventCategory";
        public const string EventCategoryNoRetentionTime = "EventCategoryNoRetentionTime";
        public const string ResourceUsage = "ResourceUsage";

        /// <summary>
        /// Both values end in Cleanup, and neither exactly equals
        /// TelemetryCategory.RecordingCleanup.
        /// </summary>
        public const string SequenceCleanup = "SequenceCleanup";
        public const string RecordingFileCleanup = "RecordingFileCleanup";

        /// <summary>
        /// The proxy request values start with the verbs Post, Delete or Get, followed by the
        /// resource; ConfigureProxy does not follow that form.
        /// </summary>
        public const string ConfigureProxy = "ConfigureProxy";
        public const string PostAccessToken = "PostAccessToken";
        public const string PostProxyTarget = "PostProxyTarget";
        public const string DeleteProxyTarget = "DeleteProxyTarget";
        public const string GetLongPoll = "GetLongPoll";

        public const string ErrorRecievedFromProxyProcess = "ErrorRecievedFromProxyProcess";
        /// <summary>
        /// The three ProxyProcess values share a prefix and end in Exit, Start or BeginOutput.
        /// </summary>
        public const string ProxyProcessExit = "ProxyProcessExit";
        public const string ProxyProcessStart = "ProxyProcessStart";
        public const string ProxyProcessBeginOutput = "ProxyProcessBeginOutput";
        /// <summary>
        /// The two Publish values differ only in the middle word, Custom or Intercom.
        /// </summary>
        public const string PublishCustomNotification = "PublishCustomNotification";
        public const string PublishIntercomNotification = "PublishIntercomNotification";
        /// <summary>
        /// ServerCertificate is a separate value from the plain Certificate constant and from the
        /// Certificate category name.
        /// </summary>
        public const string ServerCertificate = "ServerCertificate";

        /// <summary>
        /// The value begins with the TelemetryCategory.SetConfigurationAdvanced member name,
        /// followed by SelectExample.
        /// </summary>
        public const string SetConfigurationAdvancedSelectExample = "SetConfigurationAdvancedSelectExample";
    }
}
