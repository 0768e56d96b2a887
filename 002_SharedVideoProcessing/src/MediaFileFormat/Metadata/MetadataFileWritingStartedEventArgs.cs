/*
 * Event data holding one FileWriterId, set only by the constructor and read-only to handlers.
 */
using System;
using Axis.MediaStreaming;

namespace Shared.VideoProcessing.MediaFileFormat.Metadata
{
    public class MetadataFileWritingStartedEventArgs : EventArgs
    {
        public MetadataFileWritingStartedEventArgs(FileWriterId fileWriterId)
        {
            FileWriterId = fileWriterId;
        }

        public FileWriterId FileWriterId { get; private set; }
    }
}
