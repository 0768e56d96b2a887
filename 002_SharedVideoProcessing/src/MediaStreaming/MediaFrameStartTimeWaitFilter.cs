/*
 * Write filter that holds each frame until its StartTime arrives, then forwards it, pacing frames
 * in real time on the writing thread. A frame due 200 ms ahead sleeps 200 ms; a frame already due
 * passes at once. Start and Stop are forwarded, and Output can be set only once.
 */
using Axis.Core.Contracts;
using Axis.Core.Logging;
using Axis.MediaStreaming;
using System;
using System.Threading;

namespace Shared.VideoProcessing.MediaStreaming;

public class MediaFrameStartTimeWaitFilter : IWriteFilter<MediaFrame>
{
    private IWriteFilter<MediaFrame> output;

    public IWriteFilter<MediaFrame> Output
    {
        get => output;
        set
        {
            Asserter.Requires(output == null, "Output filter already set.");
            output = value;
        }
    }

    public void Start()
    {
        Log.Debug("Start");
        output.Start();
    }

    public void Stop()
    {
        Log.Debug("Stop");
        output.Stop();
    }

    public void Write(MediaFrame mediaItem)
    {
        WaitUntilFrameStartTime(mediaItem);
        output.Write(mediaItem);
    }

    public FilterInfo GetFilterInfo()
    {
        return new FilterInfo(nameof(MediaFrameStartTimeWaitFilter), GetHashCode(), new[] { Output.GetFilterInfo() });
    }

    private static void WaitUntilFrameStartTime(MediaFrame mediaItem)
    {
        // StartTime is compared with UTC now, so it is treated as UTC.
        var timeToStart = mediaItem.StartTime - DateTime.UtcNow;
        if (timeToStart > TimeSpan.Zero)
        {
            Thread.Sleep(timeToStart);
        }
    }
}
