namespace Shared.VideoProcessing.MediaFileFormat.Metadata;

using System;
using Axis.MediaStreaming;

/// <summary>
/// Reads metadata frames from a file.
/// </summary>
public interface IMetadataFormatReader
{
    /// <summary>
    /// Gets or sets the file read position.
    /// </summary>
    long Position { get; set; }

    /// <summary>
    /// Reads the next metadata frame from the current position.
    /// </summary>
    MediaFrame GetFrame();

    /// <summary>
    /// Sets start time <see cref="IMetadataFormatReader.GetFrame()"/> will start reading from.
    /// </summary>
    void SetStartTime(DateTime startTime);
}
