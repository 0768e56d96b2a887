using Axis.MediaStreaming;

namespace Tests.Helpers;

/// <summary>The end of a filter chain: keeps the frames written to it (under a lock on itself, for readers on other threads).</summary>
internal sealed class FrameList : List<MediaFrame>, IFlushableMediaFrameWriteFilter
{
    public void Write(MediaFrame item)
    {
        lock (this)
        {
            Add(item);
        }
    }

    /// <summary>Counts the frames of a format while a filter thread may still write.</summary>
    public int CountOf(MajorFormat format)
    {
        lock (this)
        {
            return this.Count(f => f.MajorFormat == format);
        }
    }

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
