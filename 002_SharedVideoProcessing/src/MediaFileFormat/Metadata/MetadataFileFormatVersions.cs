namespace Shared.VideoProcessing.MediaFileFormat.Metadata;

/// <summary>
/// Declaration of the serialized metadata file formats.
/// </summary>
public enum MetadataFileFormatVersions : uint
{
    /// <summary>
    /// First version: each frame has major format, sync point flag, time, length and data.
    /// </summary>
    Version0,
}
