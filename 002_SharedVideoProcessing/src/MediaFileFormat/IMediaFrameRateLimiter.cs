namespace Shared.VideoProcessing.MediaFileFormat;

using System;

/// <summary>
/// Limits written frames to Limit frames per second.
/// </summary>
public interface IMediaFrameRateLimiter
{
    double Limit { get; set; }

    bool IsFrameRateLimited { get; }

    /// <summary>
    /// Records a frame as written so later ShouldInclude calls count it.
    /// </summary>
    void Include(DateTime timestamp, bool isSyncPoint);

    void Exclude(DateTime timestamp, bool isSyncPoint);

    /// <summary>
    /// Query if the frame rate limiter should include this frame
    /// </summary>
    /// <param name="timestamp"></param>
    /// <param name="isSyncPoint"></param>
    /// <returns>true if writing this frame will keep writing data with the desired frame rate</returns>
    bool ShouldInclude(DateTime timestamp, bool isSyncPoint);

    /// <summary>
    /// Clears all counted frames.
    /// </summary>
    void Reset();
}
