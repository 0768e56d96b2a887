/*
 * Holds constants shared by index file code: the default suffix, the current format version, and
 * -1 markers for no further section or frame.
 */
using System;
using Axis.MediaStreaming.MediaExceptions;

namespace Shared.VideoProcessing.MediaFileFormat.Index
{
    public static class IndexFileFormatHandler
    {
        public const string DefaultFileNameSuffix = ".acsi";
        public static readonly uint CurrentVersion = 1;
        public static readonly long NoMoreSectionOffset = -1;
        public static readonly long NoMoreFrameOffset = -1;

        /// <summary>
        /// Only builds the exception; the caller throws it, with the unreadable version in the
        /// message.
        /// </summary>
        internal static UnsupportedVersionMediaException CreateUnsupportedVersionMediaException(uint version)
        {
            return new UnsupportedVersionMediaException(
                $"Reading from index file version {version} is not supported.");
        }
    }
}
