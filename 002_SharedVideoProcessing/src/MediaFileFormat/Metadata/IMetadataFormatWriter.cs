namespace Shared.VideoProcessing.MediaFileFormat.Metadata;

using System;
using Axis.MediaStreaming;

/// <summary>
/// Appends metadata frames to a file.
/// </summary>
public interface IMetadataFormatWriter
{
    /// <summary>
    /// Gets the start time of the last media frame received, use to determine elapsed time.
    /// </summary>
    DateTime LastMediaFrameStartTime { get; }

    /// <summary>
    /// Gets how many bytes have been written to file so far.
    /// </summary>
    long CurrentPosition { get; }

    /// <summary>
    /// Returns a position value the caller can use for indexing.
    /// </summary>
    long AddMetadataFrame(MediaFrame mediaFrame);

    void Flush();
}
