namespace Shared.VideoProcessing.MediaFileFormat.Metadata;

using System;
using System.IO;

/// <summary>
/// Finds a file according to a default naming convective for metadata.
/// </summary>
public interface IMetadataStreamSearcher
{
    /// <summary>
    /// Gets the metadata stream that is current at the provided timestamp.
    /// </summary>
    /// <param name="timestamp">The timestamp.</param>
    /// <returns>The stream matching the timestamp.</returns>
    public Stream GetMetadataStream(DateTime timestamp);
}
