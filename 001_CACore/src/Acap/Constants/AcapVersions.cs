/*
 * Minimum firmware and embedded-development versions used as thresholds. Each property builds a
 * new Version, and MinimumVersionToInstallVideoContentStream is an alias for 2.0.
 */
namespace CA.Core.Acap.Constants
{
    using System;

    public static class AcapVersions
    {
        public static Version MinFirmwareVersionSupportAcapListCommand => new Version(5, 40, 4);

        public static Version MinEmbeddedVersionForAcap => new Version(1, 10);

        public static Version MinEmbeddedVersionForV2Acap => new Version(1, 20);

        public static Version MinEmbeddedVersionForApplicationSdkVersion2 => new Version(2, 0);

        public static Version MinimumVersionToInstallVideoContentStream => MinEmbeddedVersionForApplicationSdkVersion2;
    }
}
