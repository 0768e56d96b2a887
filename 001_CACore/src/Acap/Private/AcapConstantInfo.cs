/*
 * Static tables that describe each add-on package. They hold per-architecture file entries, each
 * pairing a bundled file name with an optional download source, and per-package records of name,
 * application ID and minimum embedded version. An entry with AcapArchitecture.Any covers every
 * architecture, and a null URI means that file has no download source.
 */
namespace CA.Core.Acap.Private
{
    using System;
    using System.Collections.Generic;
    using Constants;

    internal static class AcapConstantInfo
    {
        /// <summary>
        /// A static readonly field, so every caller shares this one list instance, while each
        /// property below builds a new list on every access.
        /// </summary>
        public static readonly List<AcapFileInfo> MetadataFileInfo = new List<AcapFileInfo>
        {
            new AcapFileInfo(AcapArchitecture.Any, null, AcapConstants.MetaDataFileName)
        };

        /// <summary>
        /// One entry per architecture. Each download URI is built from its own download file name,
        /// which differs from the bundle file name stored next to it.
        /// </summary>
        public static List<AcapFileInfo> Vmd4FileInfo => new List<AcapFileInfo>
        {
            new AcapFileInfo(AcapArchitecture.Mips, GetVmd4DownloadUri(AcapConstants.Vmd4MipsDownloadFileName), AcapConstants.Vmd4MipsAcapBundleFileName),
            new AcapFileInfo(AcapArchitecture.ArmV7, GetVmd4DownloadUri(AcapConstants.Vmd4ArmV7DownloadFileName), AcapConstants.Vmd4ArmV7BundleFileName),
            new AcapFileInfo(AcapArchitecture.ArmV7HF, GetVmd4DownloadUri(AcapConstants.Vmd4ArmV7HFDownloadFileName), AcapConstants.Vmd4ArmV7HFBundleFileName),
            new AcapFileInfo(AcapArchitecture.Aarch64, GetVmd4DownloadUri(AcapConstants.Vmd4Aarch64DownloadFileName), AcapConstants.Vmd4Aarch64BundleFileName)
        };

        public static List<AcapFileInfo> Vmd2FileInfo => new List<AcapFileInfo>
        {
            new AcapFileInfo(AcapArchitecture.Any, new Uri(AcapConstants.Vmd2DownloadUrl), AcapConstants.Vmd2ApplicationFileName)
        };

        public static List<AcapFileInfo> WatchdogFileInfo => new List<AcapFileInfo>
        {
            new AcapFileInfo(AcapArchitecture.Any, null, AcapConstants.WatchdogAarch64BundleFileName)
        };

        public static AcapInfo Vmd2AcapInfo =>
            new AcapInfo(AcapNames.Vmd2ApplicationName, AcapConstants.Vmd2AppId, AcapVersions.MinEmbeddedVersionForAcap);

        public static AcapInfo Vmd4AcapInfo =>
            new AcapInfo(AcapNames.Vmd4ApplicationName, AcapConstants.Vmd4AppId, AcapConstants.MinEmbeddedVersionForApplicationSdkVersion212);

        public static AcapInfo MetadataAcapInfo =>
            new AcapInfo(AcapNames.MetadataApplicationName, AcapConstants.MetadataAppId, AcapVersions.MinimumVersionToInstallVideoContentStream);

        /// <summary>
        /// Name and ID are null here, so only the minimum embedded version is set.
        /// </summary>
        public static AcapInfo LocalFileAcapInfo =>
            new AcapInfo(null, null, AcapVersions.MinEmbeddedVersionForAcap);

        /// <summary>
        /// Resolves the file name against the base URI. Because the base ends with a slash, the
        /// name is appended, so a base ending in "/latest/" plus "x.eap" gives a path ending in
        /// "/latest/x.eap".
        /// </summary>
        private static Uri GetVmd4DownloadUri(string fileName)
        {
            var baseUri = new Uri(AcapConstants.Vmd4DownloadUrlBase);
            return new Uri(baseUri, fileName);
        }
    }
}
