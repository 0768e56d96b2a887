/*
 * Application name strings for add-on packages. The Vmd2, Vmd4 and Metadata values equal the names
 * passed to AcapInfo in AcapConstantInfo.
 */
namespace CA.Core.Acap.Constants
{
    public static class AcapNames
    {
        public const string CrossLineApplicationName = "CrossLineDetection";
        public const string MetadataApplicationName = "Metadata";
        public const string Vmd2ApplicationName = "VideoMotionDetection";
        public const string Vmd3ApplicationName = "VMD3";
        public const string Vmd4ApplicationName = "vmd";
        public const string WatchdogApplicationName = "acs_watchdog";
    }
}
