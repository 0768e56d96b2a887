namespace Shared.VideoProcessing.MediaFileFormat;

/// <summary>
/// Reads stored frames from a recording file by offset or in sequence.
/// </summary>
public interface IMediaFormatReader
{
    /// <summary>
    /// Gets or sets the file read position.
    /// </summary>
    long Position { get; set; }

    /// <summary>
    /// Reads the frame at the given byte offset.
    /// </summary>
    StoredMediaFrame GetFrame(long offset);

    StoredMediaFrame GetFrame();
}
