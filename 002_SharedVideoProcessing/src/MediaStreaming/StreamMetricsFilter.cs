/*
 * Passes every frame unchanged to a single output filter, while counting video frames and noting
 * the start times of the first and last ones. Stop logs these values before stopping the output.
 * The output must be set before Start.
 */
using Axis.Core.Logging;
using Axis.MediaStreaming;

namespace Shared.VideoProcessing.MediaStreaming;

public class StreamMetricsFilter : IWriteFilter<MediaFrame>
{
    private DateTime videoStartTime = DateTime.MinValue;
    private DateTime lastVideoStartTime = DateTime.MinValue;

    public IWriteFilter<MediaFrame> Output
    {
        get
        {
            return output;
        }
        set
        {
            // Output can be assigned only once, and a second assignment throws even if it passes
            // the same filter.
            if (output != null)
            {
                throw new InvalidOperationException("Output filter already set.");
            }

            output = value;
        }
    }

    private IWriteFilter<MediaFrame> output;

    private int videoFrameCount;

    public void Start()
    {
        if (Output == null)
        {
            throw new InvalidOperationException("Missing output filter.");
        }

        Output.Start();
    }

    public void Stop()
    {
        // The span runs from the first to the last video frame start, so it is zero when one frame
        // or no frames were written.
        TimeSpan totalTime = lastVideoStartTime - videoStartTime;
        Log.Debug($"Stopping filter after having written {videoFrameCount} video frames with a duration of {totalTime:c}, with first time being {videoStartTime:O}");
        Output.Stop();
    }

    public void Write(MediaFrame mediaItem)
    {
        if (mediaItem.MajorFormat == MajorFormat.Video)
        {
            if (videoStartTime == DateTime.MinValue)
            {
                videoStartTime = mediaItem.StartTime;
            }

            lastVideoStartTime = mediaItem.StartTime;

            videoFrameCount++;
        }

        Output.Write(mediaItem);
    }

    public FilterInfo GetFilterInfo() => new FilterInfo(nameof(StreamMetricsFilter), GetHashCode(), [output.GetFilterInfo()]);
}
