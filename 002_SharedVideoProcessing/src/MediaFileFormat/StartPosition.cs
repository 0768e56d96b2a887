namespace Shared.VideoProcessing.MediaFileFormat;

/// <summary>
/// How a seek chooses the frame to start from relative to the requested time.
/// </summary>
public enum StartPosition
{
    /// <summary>Start at a media frame (ideally a sync point) at the same timestamp as or before the given timestamp.</summary>
    BeforeOrAtStartTime,

    /// <summary>Start at a media frame (ideally a sync point) after the given timestamp.</summary>
    AfterStartTime,
}
