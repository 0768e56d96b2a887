namespace Shared.VideoProcessing.MediaFileFormat.Index;

using System;
using System.Diagnostics.CodeAnalysis;
using Axis.MediaStreaming;
using JetBrains.Annotations;

/// <summary>
/// <para>Parses an Index file. See <see cref="IndexFrameHeader"/> for more details.</para>
/// </summary>
public interface IIndexFormatParser
{
    /// <summary>
    /// Format version of the index being parsed; it must be one of SupportedFormatVersions.
    /// </summary>
    uint FormatVersion { get; }

    /// <summary>Index start time.</summary>
    DateTime StartTime { get; }

    /// <summary>
    /// Index stop time. Is null if it was still recording (disabled or ongoing).
    /// </summary>
    [CanBeNull]
    DateTime? StopTime { get; }

    /// <summary>
    /// A list of supported format versions this parser supports.
    /// </summary>
    uint[] SupportedFormatVersions { get; }

    /// <summary>
    /// The media type index frame header.
    /// </summary>
    IndexFrameHeader MediaTypeIndexHeader { get; }

    /// <summary>
    /// Reads and initializes the index file stream.
    /// Also moves the stream position to first header.
    /// </summary>
    void Initialize();

    /// <summary>
    /// Seeks to a time.
    /// Requires <see cref="Initialize"/> first.
    /// </summary>
    /// <param name="time">Time to seek.</param>
    /// <param name="startPosition">Start position.</param>
    /// <param name="formatsToInclude">Formats to include.</param>
    /// <returns>True if seek was successful; otherwise false.</returns>
    bool Seek(DateTime time, StartPosition startPosition, MajorFormat[] formatsToInclude);

    /// <summary>
    /// Reads next header with file position and media type index.
    /// Requires <see cref="Initialize"/> first.
    /// </summary>
    /// <returns>Index header.</returns>
    [return: System.Diagnostics.CodeAnalysis.NotNull]
    IndexFrameHeader Read();
}
