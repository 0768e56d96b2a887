namespace CA.Core.FeatureToggling
{
    using CA.Core.FeatureToggling.Private;

    /// <summary>
    /// The development features that are available.
    /// </summary>
    public static class DevelopmentFeatures
    {
        /// <summary>
        /// Gets a value indicating whether SRA XEP should be enabled on local servers.
        /// Used to test SRA on a local machine.
        /// </summary>
        [DevelopmentFeature(
            "Enable SRA for local access (good for testing SRA on local computer)",
            AxisProductType.Client)]
        public static bool SraEnableLocal => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating whether Axis cameras should be discovered as Onvif devices and get the Onvif driver assigned (instead of the Axis driver).
        /// </summary>
        [DevelopmentFeature(
            "Discover Axis cameras as Onvif devices",
            AxisProductType.Server)]
        public static bool DiscoverAxisOnvifCameras => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating whether only one instance of the client should be allowed per Windows user.
        /// </summary>
        [DevelopmentFeature(
            "Force only one instance of the client per user",
            defaultValue: true,
            AxisProductType.Client)]
        public static bool SingleInstance => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating whether we should use the development servers for ACC WS.
        /// </summary>
        [DevelopmentFeature(
            "Use the development servers for ACC WS",
            AxisProductType.Client, AxisProductType.Server)]
        public static bool AccWsDev => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating whether telemetry information should be logged that includes the computer name and Windows user name to Azure.
        /// </summary>
        [DevelopmentFeature(
            "Send telemetry information such as computer name and Windows user name to Azure",
            AxisProductType.Client, AxisProductType.Server)]
        public static bool SendUserTelemetry => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating whether stack traces for exception logging should be logged by default.
        /// </summary>
        [DevelopmentFeature(
            "Enables default stack traces for exception logging, otherwise stack traces are cleaned up",
            AxisProductType.Client, AxisProductType.Server)]
        public static bool UseDefaultStackTraces => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating whether to enable a debugging port for web pages.
        /// </summary>
        [DevelopmentFeature(
            "Enables a debugging port for web pages.",
            AxisProductType.Client)]
        public static bool DisableWebSecurity => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating whether to enable HTTP/HTTPS endpoints .
        /// </summary>
        [DevelopmentFeature(
            "Enables server side windows client API Https endpoints.",
            AxisProductType.Server)]
        public static bool WindowsClientApiHttpsEndpoints => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating whether to reuse existing media profile for Onvif streams
        /// </summary>
        [DevelopmentFeature(
            "Reuses existing Onvif media profiles by default",
            AxisProductType.Server)]
        public static bool ReuseExistingOnvifMediaProfile => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating whether to include metadata when exporting.
        /// </summary>
        [DevelopmentFeature(
            "Include metadata when exporting to mkv",
            AxisProductType.Client)]
        public static bool IncludeMetadataOnExport => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating whether export to mkv with json should be enabled.
        /// </summary>
        [DevelopmentFeature(
            "Enables the option to include json with metadata when exporting",
            AxisProductType.Client)]
        public static bool IncludeJsonOnExport => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating whether streaming errors will instead send alarms.
        /// </summary>
        [DevelopmentFeature(
            "Enables sending alarms on streaming media exceptions",
            AxisProductType.Server)]
        public static bool SendAlarmsOnStreamingError => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating whether or not to enable ACSP features in the client and server.
        /// </summary>
        [DevelopmentFeature(
            "Common toggle for ACS Pro features.",
            defaultValue: true,
            AxisProductType.Server, AxisProductType.Client)]
        public static bool ACSP => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating whether or not to use the stage environment for the
        /// connected cloud services.
        /// </summary>
        [DevelopmentFeature(
            "Toggles the stage environment for connected cloud services.",
            defaultValue: false,
            AxisProductType.Server, AxisProductType.Client)]
        public static bool CloudStaging => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating whether or not to enable NATS Body Worn API.
        /// </summary>
        [DevelopmentFeature(
            "Enables the NATS Body Worn API.",
            AxisProductType.Server)]
        public static bool NatsBodyWornApi => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating whether or not to allow export using the ASF format.
        /// </summary>
        [DevelopmentFeature(
            "Enables exporting using the ASF format.",
            defaultValue: true,
            AxisProductType.Client)]
        public static bool EnableAsf => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating whether or not to use the Secure Remote Access v2 server mode.
        /// </summary>
        [DevelopmentFeature(
            "Enables Secure Remote Access v2.",
            defaultValue: true,
            AxisProductType.Client)]
        public static bool SRAv2 => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating whether or not to force SRAv2 to be used with TURN-server relaying, for debugging purposes.
        /// </summary>
        [DevelopmentFeature(
            "Forces Secure Remote Access v2 to utilize TURN-server relaying.",
            defaultValue: false,
            AxisProductType.Client)]
        public static bool SRAv2ForceTurn => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating whether or not to allow local SRAv2 servers to be discovered via server list.
        /// </summary>
        [DevelopmentFeature(
            "Stops filtering of local Secure Remote Access v2 servers.",
            defaultValue: false,
            AxisProductType.Client)]
        public static bool SRAv2EnableLocal => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating whether or not the web client composition should be available.
        /// </summary>
        [DevelopmentFeature(
            "Enables features related to the web client composition",
            defaultValue: true,
            AxisProductType.Server)]
        public static bool VmsWebClientComposition => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating whether or not Kerberos should be used for Windows API authentication and streaming authentication whenever possible.
        /// </summary>
        [DevelopmentFeature(
            "Enables Kerberos authentication for the Windows client API.",
            defaultValue: true,
            AxisProductType.Client, AxisProductType.Server)]
        public static bool EnableKerberos => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating whether or not the whole certificate chain will be pinned.
        /// </summary>
        [DevelopmentFeature(
            "Changes certificate pinning to pin the CA certificate instead of the leaf certificate.",
            AxisProductType.Client, AxisProductType.Server, AxisProductType.ServiceControl)]
        public static bool CACertificatePinning => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating whether or not the production content for the components configuration page will be served by default.
        /// </summary>
        [DevelopmentFeature(
            "Enables the Component Configuration page content by default.",
            AxisProductType.Client)]
        public static bool Components => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating whether or not warnings that the device is about to become unlicensed should be ignored.
        /// </summary>
        [DevelopmentFeature(
            "Ignore license splash warnings that appear before the system becomes unlicensed.",
            AxisProductType.Client)]
        public static bool IgnoreLicenseWarnings => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating whether or not the internet availability service should always return offline.
        /// </summary>
        [DevelopmentFeature(
            "Force the InternetAvailabilityService to always return offline.",
            AxisProductType.Client, AxisProductType.Server, AxisProductType.ServiceControl)]
        public static bool ForceOffline => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating whether or not the internet availability service should always return online.
        /// ForceOnline has higher priority than ForceOffline.
        /// </summary>
        [DevelopmentFeature(
            "Force the InternetAvailabilityService to always return online. ForceOnline has higher priority than ForceOffline",
            AxisProductType.Client, AxisProductType.Server, AxisProductType.ServiceControl)]
        public static bool ForceOnline => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating whether or not to bypass analyticscg check during camera installation.
        /// </summary>
        [DevelopmentFeature(
            "Bypasses the check for the analyticscg component to be running during camera installation.",
            AxisProductType.Server)]
        public static bool BypassAnalyticscg => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating whether WebProxyServer will accept any hostname when connecting to the web proxy.
        /// </summary>
        [DevelopmentFeature(
            "Allows for any hostname to connect to webproxy.",
            AxisProductType.Server)]
        public static bool AnyHostNameForWebProxy => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating if component installer can continue installation of a component even though full signature couldn't be validated.
        /// </summary>
        [DevelopmentFeature(
            "Allows installation of components where the component signature cannot be fully validated.",
            AxisProductType.Server)]
        public static bool AllowComponentInstallationWithPartialValidation => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating whether or not more detailed telemetry from calls to the windows client api should be sent. Should never be on for releases.
        /// </summary>
        [DevelopmentFeature(
            "Enables detailed telemetry for WindowsClientApi calls. Will create many events, use with care",
            AxisProductType.Server)]
        public static bool SendDetailedWindowsClientApiCallTelemetry => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating whether or not connection details can be configured from gui.
        /// </summary>
        [DevelopmentFeature(
            "Allow configuration of connection info in edit camera dialog and other devices",
            AxisProductType.Client)]
        public static bool AllowEditCameraConnectionConfiguration => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating whether or not to enable the GetRecordings method in the external API.
        /// </summary>
        [DevelopmentFeature(
            "Enables the API method GetRecordings in the External API",
            defaultValue: true,
            AxisProductType.Server)]
        public static bool EnableExternalApiGetRecordings => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating whether we should use the Postgre SQL dbms
        /// </summary>
        [DevelopmentFeature(
            "Adds PostgreSQL as Database management system",
            defaultValue: true,
            AxisProductType.Server,
            AxisProductType.ServiceControlConsole,
            AxisProductType.ServiceControl,
            AxisProductType.Setup)]
        public static bool PostgreSql => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating whether or not to output device installed events that can be caught through NATS.
        /// </summary>
        [DevelopmentFeature(
            "Enables sending events for successfully installed device ids via NATS.",
            AxisProductType.Server)]
        public static bool SendInstalledDevicesEvents => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating whether or not to disable signature validation when installing components.
        /// </summary>
        [DevelopmentFeature(
            "Prevent signature validation when installing components",
            AxisProductType.Server)]
        public static bool DisableComponentSignatureValidation => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating whether or not to enable motion detection upgrade, e.g automatically upgrade from VMD to AOA with people and vehicle classifications.
        /// </summary>
        [DevelopmentFeature(
            "Enables upgrade for motion detection. E.g. if a device is using VMD, it would be possible to upgrade to AOA if device supports that.",
            AxisProductType.Server)]
        public static bool EnableMotionDetectionUpgrade => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating whether or not to allow custom split views to be sent to a muscha decoder.
        /// </summary>
        [DevelopmentFeature(
            "Allow custom split views to be sent to a Muscha decoder.",
            AxisProductType.Client)]
        public static bool AllowCustomSplitViews => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating whether or not to connect as Windows Client API and streaming on port 443 via api-gateway.
        /// </summary>
        [DevelopmentFeature(
            "Connect Windows Client API TCP and streaming on port 443",
            defaultValue: true,
            AxisProductType.Client)]
        public static bool RouteViaApiGateway => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating whether or not to show the allow internet access checkbox in server settings.
        /// </summary>
        [DevelopmentFeature(
            "Shows the Allow internet access checkbox in server settings.",
            AxisProductType.Server)]
        public static bool EnableAllowInternetAccessCheckBox => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating whether or not to enable allow list during deserialization in remoting.
        /// </summary>
        [DevelopmentFeature(
            "Enables white list during deserialization in remoting.",
            defaultValue: true,
            AxisProductType.Client, AxisProductType.Server)]
        public static bool EnableDeserializationWhitelist => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating whether or not to enable the new schedule user interface.
        /// </summary>
        [DevelopmentFeature(
            "Enables the new schedule user interface.",
            AxisProductType.Client)]
        public static bool EnableNewScheduleUI => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating whether or not to enable new SD card features.
        /// </summary>
        [DevelopmentFeature(
            "Enables the new SD card features.",
            AxisProductType.Client, AxisProductType.Server)]
        public static bool SdCardStorage => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating whether or not the browser cache is cleared on every client launch.
        /// </summary>
        [DevelopmentFeature(
            "Clears CefSharp browser cache when initializing the client.",
            AxisProductType.Client)]
        public static bool ClearBrowserCacheOnStartup => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating whether or not to allow virtual keyboard requests from the CefSharp browser when no physical keyboard is detected.
        /// </summary>
        [DevelopmentFeature(
            "Allows virtual keyboard requests from the CefSharp browser when no keyboard is detected.",
            defaultValue: true,
            AxisProductType.Client)]
        public static bool AllowBrowserVirtualKeyboardRequests => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating whether or not to enable frequent daily jobs. Jobs will then be triggered once every hour instead of once every day.
        /// </summary>
        [DevelopmentFeature(
            "Triggers daily/nightly jobs every hour instead of every day",
            AxisProductType.Server)]
        public static bool EnableFrequentDailyJobs => DevelopmentFeaturesHelper.Get();

        /// <summary>
        /// Gets a value indicating whether or not to allow multi sensor cameras to use Axis Object Analytics.
        /// </summary>
        [DevelopmentFeature(
            "Allows multi sensor cameras to use Axis Object Analytics.",
            AxisProductType.Server)]
        public static bool AllowAoaOnMultiSensorCameras => DevelopmentFeaturesHelper.Get();
    }
}
