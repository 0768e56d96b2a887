// Stand-in for the camera clients of the vendor media framework Axis.MediaStreaming (RTSP over
// HTTP, multipart HTTP M-JPEG; not served by any registry). A camera is a device and is not
// rebuilt: the stand-in clients open no connection. They act as a camera that serves the stream
// the URL asks for (its codec, resolution, frame rate and audio), paced at the frame rate, with
// data that holds no picture. The RTSP stand-in hands each frame through the filter thread as one
// packet of its own layout (major format, frame type, time in ticks, data); the M-JPEG stand-in
// serves a multipart stream of empty JPEG images that the parsers turn into frames. Stream
// parameters and media time mappings are not asked for, so their callbacks are not called.
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Web;
using Axis.MediaStreaming.MediaExceptions;
using Axis.MediaStreaming.RtspClient;
using Axis.MediaStreaming.RtspClient.HttpConnection;
using Axis.MediaStreaming.TimeMapping;

namespace Axis.MediaStreaming.Protocols.Rtsp
{
    public static class RtspParameter
    {
        public const string FailoverRecordingParameterName = "failoverrecording";
    }
}

namespace Axis.MediaStreaming.TimeMapping
{
    public class ClockDriftSettings(TimeSpan tolerance)
    {
        public TimeSpan Tolerance { get; } = tolerance;
    }

    /// <summary>Called when the media time of a stream is mapped to the wall clock.</summary>
    public delegate void MediaTimeMappingUpdated(DateTime mediaTime, DateTime wallClockTime);
}

namespace Axis.MediaStreaming.RtspClient
{
    /// <summary>
    /// Only the URI and the media start time are kept. The user agent, the parameter names, the
    /// image setup flag, the extra headers, the authentication choice and the time mapping callback
    /// are taken and then dropped, because this stub sends no RTSP request to use them in.
    /// </summary>
    public class RtspClientSessionParameters(
        Uri uri,
        string userAgentName,
        IReadOnlyList<string> parameterNamesToGet,
        bool allowExplorativeImageSetup,
        IReadOnlyDictionary<string, string> extraHeaders,
        bool allowBasicAuthentication,
        DateTime? mediaStartTime = null,
        MediaTimeMappingUpdated mediaTimeMappingUpdated = null)
    {
        public Uri Uri { get; } = uri;

        public DateTime? MediaStartTime { get; } = mediaStartTime;
    }

    /// <summary>A camera paced at a frame rate; waiting ends at once when streaming ends.</summary>
    internal sealed class StandInCamera
    {
        private readonly CancellationTokenSource ended = new();
        private readonly TimeSpan frameInterval;
        private DateTime next = DateTime.UtcNow;

        public StandInCamera(Uri uri)
        {
            Query = HttpUtility.ParseQueryString(uri.Query);
            var fps = int.TryParse(Query["fps"] ?? Query["req_fps"], out var value) && value is > 0 and <= 120 ? value : 30;
            frameInterval = TimeSpan.FromSeconds(1.0 / fps);
            FramesPerSecond = fps;
        }

        public System.Collections.Specialized.NameValueCollection Query { get; }

        public int FramesPerSecond { get; }

        public int FrameCount { get; private set; }

        public bool WaitForNextFrame()
        {
            var wait = next - DateTime.UtcNow;
            if (wait > TimeSpan.Zero)
            {
                ended.Token.WaitHandle.WaitOne(wait);
            }
            next += frameInterval;
            FrameCount++;
            return !ended.IsCancellationRequested;
        }

        public void End() => ended.Cancel();
    }
}

namespace Axis.MediaStreaming.RtspClient.HttpConnection
{
    /// <summary>Called with a stream parameter that the camera returned.</summary>
    public delegate void StreamParameterReceivedAction(string name, string value);

    /// <summary>
    /// Only the URI is kept. The credentials, timeouts, user agent, certificate validation
    /// callback, interface and proxy that a real HTTP connection would be set up with are dropped,
    /// so no login happens and no certificate is ever checked.
    /// </summary>
    public class HttpConnectionConfiguration(
        Uri uri,
        NetworkCredential credentials,
        TimeSpan connectTimeout,
        TimeSpan keepConnectionTimeout,
        string userAgentName,
        bool allowBasicAuthentication,
        RemoteCertificateValidationCallback remoteCertificateValidationCallback,
        string interfaceId,
        string proxy = null)
    {
        public Uri Uri { get; } = uri;
    }

    /// <summary>
    /// The clock drift settings, the RTP sequence gap limit and the backchannel flag are dropped,
    /// because no RTP packets arrive to be checked against them. The stream parameter callback is
    /// never stored either.
    /// </summary>
    public class HttpRtspClientConfiguration(
        RtspClientSessionParameters clientParameters,
        HttpConnectionConfiguration httpConnectionConfiguration,
        ClockDriftSettings clockDriftSettings,
        int maxRtpSequenceNumberGap,
        StreamParameterReceivedAction streamParameterReceived = null,
        bool expectsBackchannel = false)
    {
        public RtspClientSessionParameters ClientParameters { get; } = clientParameters;

        public HttpConnectionConfiguration HttpConnectionConfiguration { get; } = httpConnectionConfiguration;
    }

    public interface IHttpRtspClientInitializerService
    {
        /// <summary>Sets the thread up to stream from the camera into the frame filter.</summary>
        void InitializeHttpRtspClient(ByteFilterThread filterThread, IWriteFilter<MediaFrame> mediaFrameWriteFilter, HttpRtspClientConfiguration configuration);
    }

    public class HttpRtspClientInitializerService : IHttpRtspClientInitializerService
    {
        /// <summary>
        /// The one session object becomes the thread's source, input and output. Bytes it reads as
        /// packets therefore come straight back to its own Write, instead of coming from a camera
        /// over the network as the interface describes.
        /// </summary>
        public void InitializeHttpRtspClient(ByteFilterThread filterThread, IWriteFilter<MediaFrame> mediaFrameWriteFilter, HttpRtspClientConfiguration configuration)
        {
            var session = new StandInRtspSession(configuration, mediaFrameWriteFilter);
            filterThread.Source = session;
            filterThread.Input = session;
            filterThread.Output = session;
        }
    }

    internal sealed class StandInRtspSession : ISourceFilter, IByteReadFilter, IWriteFilter<ByteArraySpan>
    {
        private static readonly Dictionary<string, VideoEncoding> Codecs = new()
        {
            ["h264"] = VideoEncoding.H264, ["h265"] = VideoEncoding.H265, ["jpeg"] = VideoEncoding.MJpeg, ["av1"] = VideoEncoding.Av1, ["mpeg4"] = VideoEncoding.Mpeg4,
        };

        private readonly IWriteFilter<MediaFrame> output;
        private readonly StandInCamera camera;
        private readonly List<AxisMediaType> mediaTypes = new();
        private readonly Queue<byte[]> packets = new();
        private readonly DateTime? mediaStartTime;
        private DateTime firstFrameTime;
        private bool started;

        public StandInRtspSession(HttpRtspClientConfiguration configuration, IWriteFilter<MediaFrame> output)
        {
            this.output = output;
            var uri = configuration.ClientParameters.Uri;
            camera = new StandInCamera(uri);
            mediaStartTime = configuration.ClientParameters.MediaStartTime;
            var codec = uri.AbsolutePath.StartsWith("/mpeg4/", StringComparison.Ordinal) ? "mpeg4" : camera.Query["videocodec"] ?? (camera.Query["video"] == "0" ? null : "h264");
            if (codec != null)
            {
                var size = (camera.Query["resolution"] ?? "640x480").Split('x');
                mediaTypes.Add(new AxisMediaType(MajorFormat.Video, Codecs.GetValueOrDefault(codec, VideoEncoding.Unknown),
                    Resolution: new Resolution(uint.Parse(size[0], CultureInfo.InvariantCulture), uint.Parse(size[1], CultureInfo.InvariantCulture)), FrameRate: camera.FramesPerSecond));
            }
            if (camera.Query["audio"] == "1")
            {
                mediaTypes.Add(new AxisMediaType(MajorFormat.Audio, AudioEncoding: AudioEncoding.Aac));
            }
            packets.Enqueue(Packet(MajorFormat.MediaType, FrameType.Unknown, default, new AxisMediaTypeService().CreateMediaTypeFrame(mediaTypes).GetData()));
        }

        public void Start()
        {
            if (!started)
            {
                started = true;
                output.Start();
            }
        }

        public void Stop() => output.Stop();

        public void EndStreaming() => camera.End();

        public void AbortStreaming() => camera.End();

        public byte[] Read()
        {
            if (packets.Count == 0)
            {
                if (!camera.WaitForNextFrame())
                {
                    return null;
                }
                int frame = camera.FrameCount - 1;
                if (frame == 0)
                {
                    firstFrameTime = mediaStartTime ?? DateTime.UtcNow;
                }
                var time = firstFrameTime.AddSeconds(frame / (double)camera.FramesPerSecond);
                foreach (var type in mediaTypes)
                {
                    bool key = type.MajorFormat == MajorFormat.Audio || frame % camera.FramesPerSecond == 0;
                    byte[] data = type.VideoEncoding switch
                    {
                        VideoEncoding.H264 or VideoEncoding.H265 => new byte[] { 0, 0, 0, 1, (byte)(key ? 0x65 : 0x41), 0x88 },
                        VideoEncoding.MJpeg => new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 },
                        _ => new byte[4],
                    };
                    packets.Enqueue(Packet(type.MajorFormat, key ? FrameType.KeyFrame : FrameType.NonKeyFrame, time, data));
                }
            }
            return packets.Dequeue();
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            var packet = Read();
            if (packet == null)
            {
                return 0;
            }
            if (packet.Length > count)
            {
                throw new ReadMediaException("The read buffer is smaller than a packet.");
            }
            packet.CopyTo(buffer, offset);
            return packet.Length;
        }

        public void Write(ByteArraySpan item)
        {
            var packet = item.ToArray();
            output.Write(new MediaFrame((MajorFormat)packet[0], (FrameType)packet[1], false,
                new DateTime(BitConverter.ToInt64(packet, 2), DateTimeKind.Utc), packet[10..]));
        }

        public FilterInfo GetFilterInfo() => new(nameof(StandInRtspSession), GetHashCode(), output.GetFilterInfo());

        private static byte[] Packet(MajorFormat format, FrameType frameType, DateTime time, byte[] data) =>
            new[] { (byte)format, (byte)frameType }.Concat(BitConverter.GetBytes(time.Ticks)).Concat(data).ToArray();
    }
}

namespace Axis.MediaStreaming.HttpMjpegClient
{
    /// <summary>
    /// Only the URL is kept. The credentials, timeouts, user agent, interface, proxy and
    /// certificate callback are dropped, because the connector below makes no HTTP request.
    /// </summary>
    public class MjpegCameraConnectorParameters(
        Uri url,
        NetworkCredential credentials,
        TimeSpan connectTimeout,
        TimeSpan keepConnectionTimeout,
        string userAgentName,
        bool allowBasicAuthentication,
        string devInt = null,
        string proxy = null,
        RemoteCertificateValidationCallback remoteCertificateValidationCallback = null)
    {
        public Uri Url { get; } = url;
    }

    /// <summary>Serves the multipart M-JPEG stream of the URL: one part of an empty JPEG image per frame.</summary>
    public class MjpegCameraConnector(MjpegCameraConnectorParameters parameters) : ISourceFilter, IByteReadFilter
    {
        internal const string Boundary = "--myboundary";
        private static readonly byte[] EmptyJpeg = { 0xFF, 0xD8, 0xFF, 0xD9 };
        private readonly StandInCamera camera = new(parameters.Url);
        private byte[] pending = Array.Empty<byte>();
        private int position;

        /// <summary>
        /// Starting opens nothing here. Parts are made on demand by the reads and paced by the
        /// camera, so streaming runs whether or not Start was called.
        /// </summary>
        public void Start()
        {
        }

        public void EndStreaming() => camera.End();

        public void AbortStreaming() => camera.End();

        public byte[] Read()
        {
            if (!HasPending())
            {
                return null;
            }
            var rest = pending[position..];
            position = pending.Length;
            return rest;
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            if (!HasPending())
            {
                return 0;
            }
            int read = Math.Min(count, pending.Length - position);
            Array.Copy(pending, position, buffer, offset, read);
            position += read;
            return read;
        }

        public FilterInfo GetFilterInfo() => new(nameof(MjpegCameraConnector), GetHashCode());

        /// <summary>Makes the next part once the last is read; false when streaming has ended.</summary>
        private bool HasPending()
        {
            if (position == pending.Length)
            {
                if (!camera.WaitForNextFrame())
                {
                    return false;
                }
                var header = Encoding.ASCII.GetBytes($"{Boundary}\r\nContent-Type: image/jpeg\r\nContent-Length: {EmptyJpeg.Length}\r\n\r\n");
                (pending, position) = ([.. header, .. EmptyJpeg, .. "\r\n"u8], 0);
            }
            return true;
        }
    }

    /// <summary>Splits a multipart stream into the bodies of its parts, by their Content-Length.</summary>
    public class MjpegMultipartParser : IWriteFilter<ByteArraySpan>
    {
        private readonly List<byte> received = new();

        public IWriteFilter<ByteArraySpan> Output { get; set; }

        public void Write(ByteArraySpan item)
        {
            received.AddRange(item.ToArray());
            while (true)
            {
                var text = Encoding.ASCII.GetString(received.ToArray());
                int headerEnd = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (headerEnd < 0)
                {
                    return;
                }
                var lengthLine = text[..headerEnd].Split("\r\n").FirstOrDefault(l => l.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    ?? throw new ParseMediaException("A multipart header has no Content-Length.");
                int length = int.Parse(lengthLine["Content-Length:".Length..].Trim(), CultureInfo.InvariantCulture);
                int bodyStart = headerEnd + 4;
                if (received.Count < bodyStart + length)
                {
                    return;
                }
                Output.Write(received.GetRange(bodyStart, length).ToArray());
                received.RemoveRange(0, Math.Min(received.Count, bodyStart + length + 2));
            }
        }

        public void Start() => Output.Start();

        public void Stop() => Output.Stop();

        public FilterInfo GetFilterInfo() => new(nameof(MjpegMultipartParser), GetHashCode(), Output.GetFilterInfo());
    }

    /// <summary>Makes a key frame of each JPEG image, stamped on arrival, after an M-JPEG media type frame.</summary>
    public class JpegFrameParser(TimeSpan keepConnectionTimeout, TimeSpan clockDriftTolerance) : IWriteFilter<ByteArraySpan>
    {
        private bool mediaTypeSent;

        public IWriteFilter<MediaFrame> Output { get; set; }

        public void Write(ByteArraySpan item)
        {
            var jpeg = item.ToArray();
            if (jpeg.Length < 2 || jpeg[0] != 0xFF || jpeg[1] != 0xD8)
            {
                throw new ParseMediaException("The part is not a JPEG image.");
            }
            if (!mediaTypeSent)
            {
                Output.Write(new AxisMediaTypeService().CreateMediaTypeFrame(new AxisMediaType(MajorFormat.Video, VideoEncoding.MJpeg)));
                mediaTypeSent = true;
            }
            Output.Write(new MediaFrame(MajorFormat.Video, FrameType.KeyFrame, false, DateTime.UtcNow, jpeg));
        }

        public void Start() => Output.Start();

        public void Stop() => Output.Stop();

        public FilterInfo GetFilterInfo() => new(nameof(JpegFrameParser), GetHashCode(), Output.GetFilterInfo());
    }
}
