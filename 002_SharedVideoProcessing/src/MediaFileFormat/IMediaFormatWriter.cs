namespace Shared.VideoProcessing.MediaFileFormat;

using System;
using Axis.MediaStreaming;

/// <summary>
/// Appends media frames to a recording file and reports its size for splitting decisions.
/// </summary>
public interface IMediaFormatWriter
{
    /// <summary>
    /// Gets the start time of the last media frame received, use to determine elapsed time.
    /// </summary>
    DateTime LastMediaFrameStartTime { get; }

    /// <summary>
    /// Gets how many bytes have been written to file so far
    /// </summary>
    long CurrentPosition { get; }

    /// <summary>
    /// Returns a position value the caller can use for indexing.
    /// </summary>
    long AddMediaFrame(MediaFrame mediaFrame);

    void Flush();
}
