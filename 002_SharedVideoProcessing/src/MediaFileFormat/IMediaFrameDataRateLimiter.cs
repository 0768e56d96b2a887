namespace Shared.VideoProcessing.MediaFileFormat;

using System;

/// <summary>
/// Limits written data to a rate given by Limit, tracked through included and excluded frames.
/// </summary>
public interface IMediaFrameDataRateLimiter
{
    uint Limit { get; set; }

    bool IsDataRateLimited { get; }

    /// <summary>
    /// Records a frame as written so later ShouldInclude calls count it.
    /// </summary>
    void Include(DateTime timestamp, bool isSyncPoint, int size);

    void Exclude(DateTime timestamp, bool isSyncPoint, int size);

    /// <summary>
    /// Query if the data rate limit should include this frame
    /// </summary>
    /// <param name="timestamp"></param>
    /// <param name="isSyncPoint"></param>
    /// <param name="size"></param>
    /// <returns>true if writing this frame will keep writing data with the desired data rate</returns>
    bool ShouldInclude(DateTime timestamp, bool isSyncPoint, int size);

    /// <summary>
    /// Clears all counted frames.
    /// </summary>
    void Reset();
}
