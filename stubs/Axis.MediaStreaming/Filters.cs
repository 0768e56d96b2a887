// Stand-in for the vendor media framework Axis.MediaStreaming (not served by any registry):
// the filter interfaces frames are passed through, and the filter description.
namespace Axis.MediaStreaming
{
    /// <summary>Describes a filter and the filters it passes frames to.</summary>
    public class FilterInfo
    {
        public FilterInfo(string name, int hash, params FilterInfo[] children)
        {
            Name = name;
            Hash = hash;
            Children = children ?? Array.Empty<FilterInfo>();
        }

        public FilterInfo(string name, int hash, IReadOnlyDictionary<string, string> properties, params FilterInfo[] children)
            : this(name, hash, children)
        {
            Properties = properties;
        }

        public string Name { get; }

        public int Hash { get; }

        public IReadOnlyList<FilterInfo> Children { get; }

        public IReadOnlyDictionary<string, string> Properties { get; } = new Dictionary<string, string>();

        public override string ToString() =>
            Children.Count == 0 ? $"{Name}#{Hash}" : $"{Name}#{Hash}({string.Join(", ", Children)})";
    }

    public interface IBaseFilter
    {
        FilterInfo GetFilterInfo();
    }

    public interface IWriteFilter<in T> : IBaseFilter
    {
        void Write(T item);

        void Start();

        void Stop();
    }

    public interface IFlushableMediaFrameWriteFilter : IWriteFilter<MediaFrame>
    {
        void Flush();
    }

    public interface IMediaFrameReadFilter : IBaseFilter
    {
        /// <summary>Returns the next frame, or null when there is none.</summary>
        MediaFrame Read();

        void Start();
    }

    /// <summary>Reads bytes: into a buffer, or the next array, null at the end.</summary>
    public interface IByteReadFilter : IBaseFilter
    {
        int Read(byte[] buffer, int offset, int count);

        byte[] Read();

        void Start();
    }

    public interface IDataSpanReadFilter : IBaseFilter
    {
        /// <summary>Returns up to <paramref name="length"/> bytes; fewer at the end of the data.</summary>
        DataSpan Read(uint length);

        void Start();
    }

    /// <summary>
    /// Converts raw video of one subtype into another. The stand-in media types hold no raw video,
    /// so frames go through unchanged.
    /// </summary>
    public class MediaTypeConversionFilter(DirectShowMediaSubtype inputFormat, DirectShowMediaSubtype outputFormat) : PassingFrameFilter
    {
        public override void Write(MediaFrame item) => Output.Write(item);

        public override FilterInfo GetFilterInfo() =>
            new(nameof(MediaTypeConversionFilter), GetHashCode(), new Dictionary<string, string> { ["input"] = $"{inputFormat}", ["output"] = $"{outputFormat}" }, Output.GetFilterInfo());
    }

    public interface ISourceFilter
    {
        void Start();

        void EndStreaming();

        void AbortStreaming();
    }

    public interface IMediaFrameReader : IMediaFrameReadFilter, ISourceFilter, IDisposable
    {
    }
}
