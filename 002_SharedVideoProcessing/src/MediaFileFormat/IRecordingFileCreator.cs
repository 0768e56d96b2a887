namespace Shared.VideoProcessing.MediaFileFormat;

/// <summary>
/// Creates files according to a default naming convection for recordings
/// </summary>
public interface IRecordingFileCreator
{
    /// <summary>
    /// Creates a new media file and index file pair for the given writer.
    /// </summary>
    RecordingStreamPair CreateRecordingStreamPair(FileWriterId fileWriterId);
}
