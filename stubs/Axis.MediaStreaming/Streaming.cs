// Stand-in for the vendor media framework Axis.MediaStreaming (not served by any registry): the
// filter thread that pumps bytes from a source through parsers, the frame filters a live stream
// passes, and the names of encodings and application data formats.
using Axis.Core.Logging;
using Axis.MediaStreaming.MediaExceptions;

namespace Axis.MediaStreaming
{
    public interface IFilterThread : IDisposable
    {
        string ThreadName { get; set; }

        void Start();

        void Stop();
    }

    /// <summary>
    /// Reads bytes from its input on a thread of its own and writes them to its output, until the
    /// input ends or the thread is stopped; the output is then stopped.
    /// </summary>
    public class ByteFilterThread(ThreadPriority priority, int bufferSize) : IFilterThread
    {
        private readonly ILog log = Log.Create();
        private Thread thread;
        private volatile bool stopping;

        public string ThreadName { get; set; }

        public ISourceFilter Source { get; set; }

        public IByteReadFilter Input { get; set; }

        public IWriteFilter<ByteArraySpan> Output { get; set; }

        public void Start()
        {
            Source.Start();
            Input.Start();
            Output.Start();
            thread = new Thread(Run) { Name = ThreadName, Priority = priority, IsBackground = true };
            thread.Start();
        }

        public void Stop()
        {
            stopping = true;
            Source?.EndStreaming();
            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join();
            }
        }

        public void Dispose() => Stop();

        private void Run()
        {
            var buffer = new byte[bufferSize];
            try
            {
                for (int read; !stopping && (read = Input.Read(buffer, 0, buffer.Length)) > 0;)
                {
                    Output.Write(buffer[..read]);
                }
            }
            catch (Exception e) when (e.IsNotFatal())
            {
                log.Warn("Filter thread {0} ended on an error: {1}", ThreadName, e);
            }
            finally
            {
                Output.Stop();
            }
        }
    }

    /// <summary>A frame filter that passes frames on and starts and stops its output.</summary>
    public abstract class PassingFrameFilter : IWriteFilter<MediaFrame>
    {
        public IWriteFilter<MediaFrame> Output { get; set; }

        public abstract void Write(MediaFrame item);

        public void Start() => Output.Start();

        public void Stop() => Output.Stop();

        public virtual FilterInfo GetFilterInfo() => new(GetType().Name, GetHashCode(), Output.GetFilterInfo());
    }

    /// <summary>Checks the media type frame: the video encoding expected (none when Unknown) and an accepted audio encoding (Unknown for no audio).</summary>
    public class MediaFormatVerifier(VideoEncoding videoEncoding, IList<AudioEncoding> acceptedAudioEncodings) : PassingFrameFilter
    {
        private readonly AxisMediaTypeService mediaTypeService = new();

        public override void Write(MediaFrame item)
        {
            if (item.MajorFormat == MajorFormat.MediaType)
            {
                var types = mediaTypeService.GetMediaTypes(item);
                var video = mediaTypeService.TryGetVideoType(types)?.VideoEncoding ?? VideoEncoding.Unknown;
                if (video != videoEncoding)
                {
                    throw new UnsupportedVideoCodecMediaException($"Expected video encoding {videoEncoding}, found {video}.");
                }
                var audio = mediaTypeService.TryGetAudioType(types)?.AudioEncoding ?? AudioEncoding.Unknown;
                if (!acceptedAudioEncodings.Contains(audio))
                {
                    throw new UnsupportedAudioCodecMediaException($"Audio encoding {audio} is not accepted.");
                }
            }
            Output.Write(item);
        }
    }

    /// <summary>Drops video frames until the first sync point.</summary>
    public class InitialVideoSyncPointFilter : PassingFrameFilter
    {
        private bool seenSyncPoint;

        public override void Write(MediaFrame item)
        {
            seenSyncPoint |= item.MajorFormat == MajorFormat.Video && item.IsSyncPoint;
            if (item.MajorFormat != MajorFormat.Video || seenSyncPoint)
            {
                Output.Write(item);
            }
        }
    }

    /// <summary>After the given number of video frames in a row without a sync point, drops video until the next one.</summary>
    public class NonSyncPointLimiter(int maxNonSyncPointFrames) : PassingFrameFilter
    {
        private int nonSyncPointFrames;

        public override void Write(MediaFrame item)
        {
            if (item.MajorFormat == MajorFormat.Video)
            {
                nonSyncPointFrames = item.IsSyncPoint ? 0 : nonSyncPointFrames + 1;
                if (nonSyncPointFrames > maxNonSyncPointFrames)
                {
                    return;
                }
            }
            Output.Write(item);
        }
    }

    public static class VideoEncodingConverter
    {
        public static string ToText(VideoEncoding encoding) => encoding.ToString();
    }

    public enum ApplicationDataFormat
    {
        MetadataFormat,
        EventFormat,
    }

    public static class ApplicationDataFormatConverter
    {
        public static string ToText(ApplicationDataFormat format) => format.ToString();
    }

    /// <summary>Asks for application data of a format; the subscription filters are a URL query fragment.</summary>
    public class ApplicationDataConfiguration
    {
        public ApplicationDataFormat ApplicationDataFormat { get; init; }

        public string SubscriptionFilters { get; init; } = string.Empty;
    }
}
