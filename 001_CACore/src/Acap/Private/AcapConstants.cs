/*
 * Application IDs, file names, download locations and version thresholds for the bundled add-on
 * packages, read by AcapConstantInfo to build its file and package tables.
 */
namespace CA.Core.Acap.Private
{
    using System;

    internal static class AcapConstants
    {
        /// <summary>
        /// The IDs are kept as strings to match the string ApplicationId of AcapInfo.
        /// </summary>
        public const string MetadataAppId = "22929";
        public const string Vmd2AppId = "8546";
        public const string Vmd4AppId = "143440";

        /// <summary>
        /// File names of the bundled packages. The download names further down are separate values
        /// that are combined with Vmd4DownloadUrlBase.
        /// </summary>
        public const string Vmd4MipsAcapBundleFileName = "AXIS_Video_Motion_Detection_4_2-5_mipsisa32r2el.eap";
        public const string Vmd4ArmV7BundleFileName = "AXIS_Video_Motion_Detection_4_2-5_armv7.eap";
        public const string Vmd4ArmV7HFBundleFileName = "AXIS_Video_Motion_Detection_4_2-5_armv7hf.eap";
        public const string Vmd4Aarch64BundleFileName = "AXIS_Video_Motion_Detection_4_3-3_aarch64.eap";
        public const string WatchdogAarch64BundleFileName = "acs_watchdog_1_0_2_aarch64_signed.eap";
        public const string Vmd2ApplicationFileName = "AXIS_Video_Motion_Detection_2_2-0.eap";

        public const string FtpAcapBaseUrl = "http://downloads.example/ftp/pub_soft/applications/acap/";
        public const string Vmd2DownloadUrl = "http://downloads.example/ftp/pub_soft/applications/acap/VMD2/latest/AXISVideoMotionDetection.eap";
        /// <summary>
        /// GetVmd4DownloadUri resolves file names relative to this base, and the trailing slash
        /// keeps the last path segment from being replaced.
        /// </summary>
        public const string Vmd4DownloadUrlBase = "http://downloads.example/ftp/pub_soft/applications/acap/VMD4/latest/";

        public const string Vmd4MipsDownloadFileName = "AXIS_Video_Motion_Detection_4_mipsisa32r2el.eap";
        public const string Vmd4ArmV7DownloadFileName = "AXIS_Video_Motion_Detection_4_armv7.eap";
        public const string Vmd4ArmV7HFDownloadFileName = "AXIS_Video_Motion_Detection_4_armv7hf.eap";
        public const string Vmd4Aarch64DownloadFileName = "AXIS_Video_Motion_Detection_4_aarch64.eap";
        public const string MetaDataFileName = "AXIS_Video_Content_Stream_ACS_1_0-3_lua.eap";

        /// <summary>
        /// Each access returns a new Version of 2.12, and the property below is an alias of it.
        /// </summary>
        public static Version MinEmbeddedVersionForApplicationSdkVersion212 => new Version(2, 12);

        public static Version MinimumEmbeddedVersionDemandedToInstallVmd4 => MinEmbeddedVersionForApplicationSdkVersion212;
    }
}
