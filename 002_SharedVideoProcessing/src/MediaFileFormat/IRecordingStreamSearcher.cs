namespace Shared.VideoProcessing.MediaFileFormat;

using System;

/// <summary>
/// Finds a file according to a default naming convection for recordings
/// </summary>
public interface IRecordingStreamSearcher
{
    /// <summary>
    /// Returns the pair covering the timestamp, or null if none does.
    /// </summary>
    RecordingStreamPair TryGetRecordingStreamPair(DateTime timestamp);

    /// <summary>
    /// Finds the file that continues a recording past the given time, bounded by the stop time.
    /// </summary>
    RecordingStreamPair TryGetContinuedRecordingStreamPair(DateTime timestamp, DateTime stopTime);
}
