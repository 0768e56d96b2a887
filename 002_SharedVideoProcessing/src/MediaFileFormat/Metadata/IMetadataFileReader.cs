namespace Shared.VideoProcessing.MediaFileFormat.Metadata;

using System;
using Axis.MediaStreaming;

/// <summary>
/// Interface for reading metadata files.
/// </summary>
public interface IMetadataFileReader : IMediaFrameReader, IMediaFrameReadFilter, ISourceFilter, IDisposable
{
    /// <summary>
    /// Sets when metadata should be read.
    /// </summary>
    /// <param name="startTime">Start time.</param>
    /// <param name="stopTime">End time.</param>
    void SetTimeInterval(DateTime startTime, DateTime stopTime);
}
