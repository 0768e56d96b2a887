/*
 * Holds one frame as read back from a stored file, including its format version and optional
 * checksum.
 */
using System;
using Axis.MediaStreaming;

namespace Shared.VideoProcessing.MediaFileFormat
{
    public class StoredMediaFrame
    {
        /// <summary>
        /// The data array reference is kept as passed, not copied.
        /// </summary>
        public StoredMediaFrame(MediaFileFormatVersion version, MajorFormat majorFormat, FrameType frameType, DateTime time,
            uint? checksum,
            byte[] data)
        {
            Version     = version;
            MajorFormat = majorFormat;
            FrameType   = frameType;
            Time        = time;
            Checksum    = checksum;
            Data        = data;
        }

        public MediaFileFormatVersion Version { get; }
        public MajorFormat            MajorFormat { get; }
        /// <summary>
        /// Derived on each read, so it follows later changes to the settable FrameType.
        /// </summary>
        public bool                   IsSyncPoint => FrameType == FrameType.SyncPoint;
        public FrameType              FrameType { get; set; }
        public DateTime               Time { get; }
        public uint?                  Checksum { get; }
        public byte[]                 Data { get; }
    }
}
