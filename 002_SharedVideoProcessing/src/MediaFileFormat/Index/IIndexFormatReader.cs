namespace Shared.VideoProcessing.MediaFileFormat.Index;

using System;
using System.Diagnostics.CodeAnalysis;
using Axis.MediaStreaming;

/// <summary>
/// Reads headers from an index file that is already prepared for reading.
/// </summary>
public interface IIndexFormatReader
{
    /// <summary>
    /// Format version of the index being read.
    /// </summary>
    uint FormatVersion { get; }

    /// <summary>
    /// The media type index frame header.
    /// </summary>
    IndexFrameHeader MediaTypeIndexHeader { get; }

    /// <summary>
    /// Seeks to a time.
    /// </summary>
    /// <param name="time">Time to seek.</param>
    /// <param name="startPosition">Start position.</param>
    /// <param name="formatsToInclude">Formats to include.</param>
    /// <returns>True if seek was successful; otherwise false.</returns>
    bool Seek(DateTime time, StartPosition startPosition, MajorFormat[] formatsToInclude);

    /// <summary>
    /// Gets next header with file position and media type index.
    /// </summary>
    /// <returns>Index header.</returns>
    [return: NotNull]
    IndexFrameHeader Read();
}
