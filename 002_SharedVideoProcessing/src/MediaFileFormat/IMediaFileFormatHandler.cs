namespace Shared.VideoProcessing.MediaFileFormat;

using System.IO;
using Axis.MediaStreaming;

/// <summary>
/// Converts frames between live and stored form and serializes them for one format version.
/// </summary>
public interface IMediaFileFormatHandler
{
    /// <summary>
    /// Version used when writing; reading takes the version explicitly.
    /// </summary>
    MediaFileFormatVersion CurrentVersion { get; }

    /// <summary>
    /// The encodings are supplied because a stored frame alone may not carry them.
    /// </summary>
    MediaFrame ToMediaFrame(StoredMediaFrame storedMediaFrame, VideoEncoding videoEncoding, AudioEncoding audioEncoding);

    StoredMediaFrame ToStoredMediaFrame(MediaFrame frame);

    /// <summary>
    /// Writes a <see cref="StoredMediaFrame"/> to a <see cref="BinaryWriter"/>
    /// using the meta data format defined in this class.
    /// </summary>
    /// <param name="frame"><see cref="StoredMediaFrame"/> to write.</param>
    /// <param name="writer"><see cref="BinaryWriter"/> to write it to.</param>
    /// <returns>Size written.</returns>
    int WriteFrame(StoredMediaFrame frame, BinaryWriter writer);

    /// <summary>
    /// Reads a <see cref="StoredMediaFrame"/> using a <see cref="BinaryReader"/>.
    /// </summary>
    /// <param name="reader">Reader to read <see cref="StoredMediaFrame"/> from.</param>
    /// <param name="version">Version of the stored media frame to read.</param>
    /// <returns>Instance of <see cref="StoredMediaFrame"/>.</returns>
    StoredMediaFrame ReadFrame(BinaryReader reader, MediaFileFormatVersion version);
}
