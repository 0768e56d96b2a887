/*
 * Pass-through write filter that calls OnFirstVideoFrame once, with the first video frame, before
 * forwarding that frame. Every frame, video or not, is then forwarded unchanged.
 */
using Axis.Core.Contracts;
using Axis.MediaStreaming;
using System;

namespace Shared.VideoProcessing.MediaStreaming;

public class OnFirstVideoFrameWriteFilter : IWriteFilter<MediaFrame>
{
    private bool hasSeenVideo;

    public IWriteFilter<MediaFrame> Output { get; set; }

    public Action<MediaFrame> OnFirstVideoFrame { get; set; }

    public void Write(MediaFrame mediaItem)
    {
        // The flag is set after the callback, so if the callback throws, the frame is not
        // forwarded and the next video frame calls it again.
        if (mediaItem.MajorFormat == MajorFormat.Video && !hasSeenVideo)
        {
            OnFirstVideoFrame?.Invoke(mediaItem);
            hasSeenVideo = true;
        }
        Output.Write(mediaItem);
    }

    public void Start()
    {
        Output.Start();
    }

    public void Stop()
    {
        Output.Stop();
    }

    public FilterInfo GetFilterInfo()
    {
        return new FilterInfo(
            nameof(OnFirstVideoFrameWriteFilter),
            GetHashCode(),
            new[] { Output.GetFilterInfo() });
    }
}
