using Axis.MediaStreaming;

namespace Tests.Helpers;

/// <summary>The end of a filter chain: keeps the frames written to it.</summary>
internal sealed class FrameList : List<MediaFrame>, IFlushableMediaFrameWriteFilter
{
    public void Write(MediaFrame item) => Add(item);

    public void Start()
    {
    }

    public void Stop()
    {
    }

    public void Flush()
    {
    }

    public FilterInfo GetFilterInfo() => new(nameof(FrameList), GetHashCode());
}
