namespace Shared.VideoProcessing.MediaFileFormat.Private;

using System.Collections.Generic;
using Axis.MediaStreaming;

/// <summary>
/// Interface for handling conversions between <see cref="StoredMediaFrame"/> and <see cref="MediaFrame"/>.
/// </summary>
internal interface IStoredFrameConversionService
{
    /// <summary>
    /// Rebuilds a media type frame from stored bytes.
    /// </summary>
    MediaFrame GetRepairedMediaTypeFrame(IReadOnlyList<byte> data);

    /// <summary>
    /// Returns the frame data with the AAC HBR AU header bytes removed.
    /// </summary>
    byte[] GetFrameDataWithoutAacHbrAuHeaderBytes(IReadOnlyList<byte> frameData);
}
