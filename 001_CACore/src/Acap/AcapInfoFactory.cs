/*
 * Maps each AcapType to fixed data: the downloadable files per architecture, the identifier and
 * name, and the minimum device firmware version. GetAcapFileInfo underlies the architecture and
 * file name queries, while GetAcapId and GetAcapName go through the private GetAcapInfo. The two
 * switches cover different sets of types: Watchdog has file info but no case in GetAcapInfo.
 * LocalFile gets a freshly built file list with a null URL and name.
 */
using Axis.Core.Contracts;
using CA.Core.Acap.Constants;
using CA.Core.Acap.Private;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CA.Core.Acap
{
    /// <summary>
    /// A class used to abstract ACAP specifics directly into constants in the application.
    /// </summary>
    public static class AcapInfoFactory
    {
        /// <summary>
        /// Acaps the type of the supports.
        /// </summary>
        /// <param name="acapType">Type of the acap.</param>
        /// <param name="acapArchitecture">The acap architecture.</param>
        /// <returns>True if this ACAP supports the combination, false if not or unknown.</returns>
        public static bool AcapSupportsArchitecture(AcapType acapType, AcapArchitecture acapArchitecture)
        {
            // The lookup throws for a type not listed in GetAcapFileInfo, so this call can throw
            // rather than return a value.
            IReadOnlyList<AcapFileInfo> supportedArchitectures = GetAcapFileInfo(acapType);

            // An entry for AcapArchitecture.Any accepts every architecture and is checked first;
            // only when there is none is an entry for the exact architecture looked for.
            return supportedArchitectures.Any(info => info.Architecture == AcapArchitecture.Any)
                   || supportedArchitectures.Contains(info => info.Architecture == acapArchitecture);
        }

        /// <summary>
        /// Acaps the type of the supports.
        /// </summary>
        /// <param name="acapType">Type of the acap.</param>
        /// <param name="version">The application firmware version.</param>
        /// <returns>True if this ACAP supports the combination, false if not or unknown.</returns>
        public static bool AcapSupportsSdkVersion(AcapType acapType, Version version)
        {
            // Compares against the per-type minimum. If that minimum were 5.50, a device at 5.60
            // or 5.50 would pass and one at 5.40 would not.
            return version >= GetMinimumEmbeddedDevelopmentVersion(acapType);
        }

        /// <summary>
        /// Determines whether [is any architecture] [the specified acap type].
        /// </summary>
        /// <param name="acapType">Type of the acap.</param>
        /// <returns>
        ///   <c>true</c> if [is any architecture] [the specified acap type]; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsAnyArchitecture(AcapType acapType)
        {
            // True for LocalFile, whose single entry is built with AcapArchitecture.Any.
            return GetAcapFileInfo(acapType)
                .Any(file => file.Architecture == AcapArchitecture.Any);
        }

        /// <summary>
        /// Gets all the different files that should be downloaded and opened for the given assembly.
        /// </summary>
        /// <param name="appType">The type of application needing to get its information.</param>
        /// <returns>
        /// A read-only list of <see cref="AcapFileInfo"/>.
        /// </returns>
        public static IReadOnlyList<AcapFileInfo> GetAcapFileInfo(AcapType appType)
        {
            switch (appType)
            {
                case AcapType.VideoMotionDetection4:
                    return AcapConstantInfo.Vmd4FileInfo;
                case AcapType.VideoMotionDetection2:
                    return AcapConstantInfo.Vmd2FileInfo;
                case AcapType.Metadata:
                    return AcapConstantInfo.MetadataFileInfo;
                case AcapType.LocalFile:
                    // A new list is built on each call. Its one entry has no download URL and no
                    // file name, so file name queries for LocalFile return null.
                    return new List<AcapFileInfo>
                    {
                        new AcapFileInfo(AcapArchitecture.Any, null, null)
                    };
                case AcapType.Watchdog:
                    return AcapConstantInfo.WatchdogFileInfo;
                default:
                    // Any value not listed above throws the exception that Asserter.FailException
                    // returns.
                    throw Asserter.FailException("Unexpected application type selected: {0}", appType);
            }
        }

        /// <summary>
        /// Gets the ACAP identifier.
        /// </summary>
        /// <param name="acapType">Type of the acap.</param>
        /// <returns>The acap identifier.</returns>
        public static string GetAcapId(AcapType acapType)
        {
            if (acapType == AcapType.LocalFile)
            {
                // LocalFile is rejected here even though GetAcapInfo has a case for it, so
                // GetAcapName still works for LocalFile while GetAcapId does not.
                throw Asserter.FailException("ACAP id cannot be retrieved from constant when local file");
            }

            return GetAcapInfo(acapType).ApplicationId;
        }

        /// <summary>
        /// Gets the name of the acap.
        /// </summary>
        /// <param name="acapType">Type of the acap.</param>
        /// <returns>The name of the acap.</returns>
        public static string GetAcapName(AcapType acapType)
        {
            return GetAcapInfo(acapType).Name;
        }

        /// <summary>
        /// Gets the name of the file.
        /// </summary>
        /// <param name="acapType">Type of the acap.</param>
        /// <param name="acapArchitecture">The acap architecture.</param>
        /// <returns>The file name or null if archiecture is not supported.</returns>
        /// <remarks>
        /// The file name is taken from the partial uri given, but the actual url is not expected to include the full file name since the
        /// name will be altered when saved locally.
        /// </remarks>
        public static string GetFileName(AcapType acapType, AcapArchitecture acapArchitecture)
        {
            // Takes the first entry in list order that matches either the exact architecture or
            // Any, so an Any entry placed before an exact match wins. The result is null when
            // nothing matches, and also for LocalFile, whose entry has no file name.
            return
                GetAcapFileInfo(acapType)
                    .FirstOrDefault(info => info.Architecture == acapArchitecture || info.Architecture == AcapArchitecture.Any)
                    ?.FileName;
        }

        /// <summary>
        /// Gets the minimum embedded development version.
        /// </summary>
        /// <param name="acapType">Type of the acap.</param>
        /// <returns>Mimimum embedded version for the acap.</returns>
        public static Version GetMinimumEmbeddedDevelopmentVersion(AcapType acapType)
        {
            switch (acapType)
            {
                case AcapType.VideoMotionDetection4:
                    return AcapConstants.MinimumEmbeddedVersionDemandedToInstallVmd4;
                case AcapType.Metadata:
                    return AcapVersions.MinimumVersionToInstallVideoContentStream;
                case AcapType.VideoMotionDetection2:
                    return AcapVersions.MinEmbeddedVersionForAcap;
                default:
                    // VMD2 and every other type share this minimum; Watchdog and LocalFile land
                    // here and do not throw.
                    return AcapVersions.MinEmbeddedVersionForAcap;
            }
        }

        /// <summary>
        /// Tries the get the file name.
        /// </summary>
        /// <param name="acapType">Type of the acap.</param>
        /// <param name="acapArchitecture">The acap architecture.</param>
        /// <param name="fileName">Name of the file.</param>
        /// <returns>true if the file name exists, false otherwise</returns>
        public static bool TryGetFileName(AcapType acapType, AcapArchitecture acapArchitecture, out string fileName)
        {
            fileName = GetFileName(acapType, acapArchitecture);
            // False both when no entry matches and when the matching entry has a null file name.
            return fileName != null;
        }

        private static AcapInfo GetAcapInfo(AcapType acapType)
        {
            // Watchdog has no case here, so it reaches the default and throws.
            switch (acapType)
            {
                case AcapType.VideoMotionDetection2:
                    return AcapConstantInfo.Vmd2AcapInfo;
                case AcapType.VideoMotionDetection4:
                    return AcapConstantInfo.Vmd4AcapInfo;
                case AcapType.Metadata:
                    return AcapConstantInfo.MetadataAcapInfo;
                case AcapType.LocalFile:
                    return AcapConstantInfo.LocalFileAcapInfo;
                default:
                    throw Asserter.FailException("Unexpected application type selected: {0}", acapType);
            }
        }
    }
}
