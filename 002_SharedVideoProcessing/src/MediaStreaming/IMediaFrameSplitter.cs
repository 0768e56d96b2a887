/*
 * Declares a disposable frame write filter that hands out outputs, each with optional pre-roll
 * frames, a timeout and an overflow check.
 */
namespace Shared.VideoProcessing.MediaStreaming;

using System;
using Axis.MediaStreaming;

public interface IMediaFrameSplitter : IWriteFilter<MediaFrame>, IDisposable
{
    IMediaFrameSplitterOutput GetSplitterOutput(
        bool doIncludePreRollFrames,
        TimeSpan? availableFrameTimeout,
        MediaFrameSplitter.IsSplitterBufferOverflown isBufferOverflown);
}
