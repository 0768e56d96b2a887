/*
 * Tests of the media streaming filters on their normal paths, plus the shared builders and helper
 * filters that MediaStreamingRulesTests also uses. Frames are built from a fixed base time, 40 ms
 * apart per index, with a key frame at every fifth video index. Expected times, payloads and
 * pre-roll boundaries therefore follow from the index alone. Each test wires a filter's Output or
 * Input to an in-memory helper, writes or reads frames, then checks what reached the helper, on
 * which thread or with what timing. A manual clock, a list-backed source and stream adapters let
 * timing, looping and byte-level encryption run entirely in memory.
 */
using System.Diagnostics;
using System.Text;
using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;
using CA.Core.Security.Cryptography;
using CA.Core.Time;
using Shared.VideoProcessing.MediaStreaming;
using Shared.VideoProcessing.MediaStreaming.Alarms;
using Tests.Helpers;
using Xunit;

namespace Tests.VideoProcessing;

public class MediaStreamingTests
{
    /// <summary>
    /// Internal, so the rules tests share this base time and media type service through a static
    /// import.
    /// </summary>
    internal static readonly DateTime T0 = new(2026, 12, 25, 10, 0, 0, DateTimeKind.Utc);
    internal static readonly AxisMediaTypeService Types = new();
    private readonly AesEncryptionService aes = new();

    /// <summary>
    /// Video is always included; audio is kept by default and application data only on request, so
    /// MediaType() describes video and audio.
    /// </summary>
    internal static MediaFrame MediaType(bool withAudio = true, bool withApplicationData = false) => Types.CreateMediaTypeFrame(new[]
    {
        new AxisMediaType(MajorFormat.Video, VideoEncoding.H264, Resolution: new Resolution(640, 480), FrameRate: 25),
        new AxisMediaType(MajorFormat.Audio, AudioEncoding: AudioEncoding.Aac),
        new AxisMediaType(MajorFormat.ApplicationData),
    }.Where(t => (withAudio || t.MajorFormat != MajorFormat.Audio) && (withApplicationData || t.MajorFormat != MajorFormat.ApplicationData)).ToList());

    /// <summary>
    /// Frame i starts 40·i ms after T0. Without text, its payload is the 50 bytes i, i+1, …, i+49,
    /// each cast to byte so values past 255 wrap, which gives frames of different indexes different
    /// data. With text, the payload is its UTF-8 bytes.
    /// </summary>
    internal static MediaFrame Frame(MajorFormat format, int i, bool key = false, string text = null) =>
        new(format, key ? FrameType.KeyFrame : FrameType.NonKeyFrame, false, T0.AddMilliseconds(40 * i), text == null ? Enumerable.Range(i, 50).Select(b => (byte)b).ToArray() : Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Key frames fall on indexes 0, 5, 10 and so on.
    /// </summary>
    internal static MediaFrame Video(int i) => Frame(MajorFormat.Video, i, i % 5 == 0);

    [Fact]
    public void MediaFrameEncryptionAndDecryptionFiltersRestoreTheFrames()
    {
        var key = aes.GenerateEncryptionKey();
        var encrypted = new FrameList();
        var encryption = new MediaFrameEncryptionFilter(aes, key) { Output = encrypted };
        encryption.Start();
        encryption.Write(MediaType());
        encryption.Write(Video(0));

        var decrypted = new FrameList();
        var decryption = new MediaFrameDecryptionFilter(aes, key) { Output = decrypted };
        encrypted.ForEach(decryption.Write);

        // The media type frame passes through unencrypted, the video payload changes, and
        // decryption gives back both frames equal to freshly built ones.
        Assert.Equal(MediaType(), encrypted[0]);
        Assert.NotEqual(Video(0).GetData(), encrypted[1].GetData());
        Assert.Equal(new[] { MediaType(), Video(0) }, decrypted);
    }

    [Fact]
    public void ByteArrayEncryptionAndDecryptionFiltersRestoreTheByteStream()
    {
        var key = aes.GenerateEncryptionKey();
        var stream = new MemoryStream();
        var encryption = new ByteArrayEncryptionFilter(aes, key) { Output = new StreamWriteFilter(stream) };
        // Two separate writes put two encrypted pieces into the one stream.
        encryption.Write(new DataSpan(Encoding.UTF8.GetBytes("first block, ")));
        encryption.Write(new DataSpan(Encoding.UTF8.GetBytes("second block")));

        string Decrypt(uint upstreamChunk)
        {
            // With uint.MaxValue each upstream read returns as much as is asked; with 3 every
            // upstream read returns at most 3 bytes, so decryption gets its input in small pieces.
            var decryption = new ByteArrayDecryptionFilter(aes, key) { Input = new StreamReadFilter(new MemoryStream(stream.ToArray()), upstreamChunk) };
            decryption.Start();
            var result = new MemoryStream();
            var buffer = new byte[5];
            // A 5-byte buffer reads the plaintext piecewise until Read returns 0.
            for (int read; (read = decryption.Read(buffer, 0, buffer.Length)) > 0;)
            {
                result.Write(buffer, 0, read);
            }
            return Encoding.UTF8.GetString(result.ToArray());
        }

        Assert.Equal("first block, second block", Decrypt(uint.MaxValue));
        Assert.Equal("first block, second block", Decrypt(3));
    }

    [Fact]
    public void SplitterGivesEachOutputTheMetadataPreRollAndLaterFrames()
    {
        var splitter = new MediaFrameSplitter(Types, new PreRollBuffer());
        splitter.Start();
        var metadata = new MediaFrame(MajorFormat.Metadata, FrameType.Unknown, false, T0, MediaType().Data);
        splitter.Write(metadata);
        for (int i = 0; i < 3; i++)
        {
            splitter.Write(Video(i));
        }

        // Created after the metadata and Video(0) to Video(2); it overflows only past ten frames
        // and times out after 5 seconds, neither of which happens here.
        using var output = splitter.GetSplitterOutput(true, TimeSpan.FromSeconds(5), (count, size) => count > 10);
        splitter.Write(Video(3));
        splitter.Stop();

        var frames = new List<MediaFrame>();
        // Reading stops at a null frame or at the end-of-stream frame that follows Stop.
        for (var frame = output.Read(); frame != null && frame.MajorFormat != MajorFormat.EndOfStream; frame = output.Read())
        {
            frames.Add(frame);
        }
        Assert.Equal(new[] { metadata.Data.ToByteArray() }.Concat(Enumerable.Range(0, 4).Select(i => Video(i).GetData())), frames.Select(f => f.GetData()));
        // The output gets the metadata, then the buffered Video(0) to Video(2) as pre-roll with
        // the last one unflagged, then the live Video(3).
        Assert.Equal(new[] { false, true, true, false, false }, frames.Select(f => f.PreRoll));
    }

    [Fact]
    public void MediaFrameFilterPassesOnlyTheAcceptedFormats()
    {
        var sink = new FrameList();
        var filter = new MediaFrameFilter(new[] { MajorFormat.Video }, Types) { Output = sink };
        filter.Start();
        filter.Write(MediaType());
        filter.Write(Frame(MajorFormat.Audio, 0));
        filter.Write(Video(0));

        // Only the video frame reaches the sink; neither the media type frame nor the audio frame
        // is forwarded.
        Assert.Equal(new[] { MajorFormat.Video }, sink.Select(f => f.MajorFormat));
    }

    [Fact]
    public void MediaFrameDiscarderDropsAudioAndItsMediaType()
    {
        var sink = new FrameList();
        var discarder = new MediaFrameDiscarder(Types, discardAudio: true, discardApplicationData: false) { Output = sink };
        discarder.Start();
        discarder.Write(MediaType(withApplicationData: true));
        discarder.Write(Frame(MajorFormat.Audio, 0));
        discarder.Write(Frame(MajorFormat.ApplicationData, 0));

        // The forwarded media type frame lists only video and application data, and the audio
        // frame is dropped.
        Assert.Equal(new[] { MajorFormat.Video, MajorFormat.ApplicationData }, Types.GetMediaTypes(sink[0]).Select(t => t.MajorFormat));
        Assert.Equal(new[] { MajorFormat.MediaType, MajorFormat.ApplicationData }, sink.Select(f => f.MajorFormat));
    }

    [Fact]
    public void AsynchronousFrameBufferHandsFramesOnInOrderFromItsOwnThread()
    {
        var sink = new ThreadRecordingList();
        // With capacity 2 and flush on stop, all 20 frames must reach the sink before Stop
        // returns.
        var buffer = new AsynchronousFrameBuffer(2, doFlushOnStop: true) { Output = sink };
        buffer.Start();
        for (int i = 0; i < 20; i++)
        {
            buffer.Write(Video(i));
        }
        buffer.Stop();

        Assert.Equal(Enumerable.Range(0, 20).Select(Video), sink);
        // No frame was delivered on the test's own thread, and the delivering thread's name ends
        // with the buffer's suffix.
        Assert.DoesNotContain(Environment.CurrentManagedThreadId, sink.Threads);
        Assert.EndsWith("_AsynchronousFrameBufferOutput", sink.ThreadName);
    }

    [Fact]
    public void LiveTimeAdjustmentMovesFramesAndMetadataTimesToNow()
    {
        var sink = new FrameList();
        var filter = new LiveTimeAdjustmentFilter { Output = sink };
        filter.Start();
        var before = DateTime.UtcNow;
        filter.Write(MediaType());
        filter.Write(Video(0));
        // The UtcTime attribute in this application data payload is expected to be rewritten to
        // the frame's adjusted time.
        filter.Write(Frame(MajorFormat.ApplicationData, 1, text: "<tt:Message UtcTime=\"2020-01-01T00:00:00Z\"/>"));
        filter.Write(new MediaFrame(MajorFormat.Video, FrameType.KeyFrame, false, T0.AddHours(1), new byte[1]));

        Assert.Equal(MediaType(), sink[0]);
        // The first media frame is moved into the span between before and now; the next keeps its
        // original 40 ms offset.
        Assert.InRange(sink[1].StartTime, before, DateTime.UtcNow);
        Assert.Equal(sink[1].StartTime.AddMilliseconds(40), sink[2].StartTime);
        Assert.Equal($"<tt:Message UtcTime=\"{sink[2].StartTime:O}\"/>", Encoding.UTF8.GetString(sink[2].GetData()));
        // The last frame, one hour after T0 in its original time, is expected only 20 ms after the
        // previous adjusted frame.
        Assert.Equal(sink[2].StartTime.AddMilliseconds(20), sink[3].StartTime);
    }

    [Fact]
    public void StartTimeWaitFilterHoldsAFrameUntilItsStartTime()
    {
        var sink = new FrameList();
        var filter = new MediaFrameStartTimeWaitFilter { Output = sink };
        filter.Start();
        var watch = Stopwatch.StartNew();
        filter.Write(Video(0));
        // Video(0)'s time is expected to pass through at once, within 100 ms.
        Assert.True(watch.ElapsedMilliseconds < 100);
        filter.Write(new MediaFrame(MajorFormat.Video, FrameType.KeyFrame, false, DateTime.UtcNow.AddMilliseconds(300), new byte[1]));

        // A frame 300 ms ahead of now holds Write until then; the check allows 250 ms.
        Assert.True(watch.ElapsedMilliseconds >= 250);
        Assert.Equal(2, sink.Count);
    }

    [Fact]
    public void StreamMetricsFilterLogsTheVideoFramesAndDurationOnStop()
    {
        var sink = new FrameList();
        var metrics = new StreamMetricsFilter { Output = sink };
        var log = new StringWriter();
        // The global log output and level are saved here and restored in finally, so capturing
        // Debug output doesn't change logging for other tests.
        var (output, level) = (Axis.Core.Logging.Log.Output, Axis.Core.Logging.Log.MinimumLevel);
        (Axis.Core.Logging.Log.Output, Axis.Core.Logging.Log.MinimumLevel) = (log, Axis.Core.Logging.LogLevel.Debug);
        try
        {
            metrics.Start();
            new[] { Video(0), Frame(MajorFormat.Audio, 1), Video(1), Video(2) }.ToList().ForEach(metrics.Write);
            metrics.Stop();
        }
        finally
        {
            (Axis.Core.Logging.Log.Output, Axis.Core.Logging.Log.MinimumLevel) = (output, level);
        }

        // Video frames at 0, 40 and 80 ms give an 80 ms duration from first start time to last;
        // the audio frame isn't counted but still passes on, making four in the sink.
        Assert.Contains("written 3 video frames with a duration of 00:00:00.0800000", log.ToString());
        Assert.Equal(4, sink.Count);
    }

    [Fact]
    public void FirstVideoFrameCallbackRunsOnce()
    {
        var seen = new List<MediaFrame>();
        var filter = new OnFirstVideoFrameWriteFilter { Output = new FrameList(), OnFirstVideoFrame = seen.Add };
        filter.Write(Frame(MajorFormat.Audio, 0));
        filter.Write(Video(1));
        filter.Write(Video(2));

        // The audio frame doesn't trigger the callback, and Video(2) doesn't trigger it again.
        Assert.Equal(new[] { Video(1) }, seen);
    }

    [Fact]
    public void DiagnosticFilterReportsFrameRatesAndStreamInformationEachInterval()
    {
        // The manual clock lets the test decide when the one-second interval has passed.
        var clock = new ManualClock { UtcNow = T0 };
        var sink = new FrameList();
        var filter = new DiagnosticFilter(clock, Types) { Output = sink, UpdateInterval = TimeSpan.FromSeconds(1) };
        var reports = new List<DiagnosticInfo>();
        filter.DiagnosticUpdate += (_, e) => reports.Add(e.Information);
        filter.Start();
        filter.Write(MediaType());
        clock.UtcNow = T0.AddSeconds(0.5);
        for (int i = 0; i < 5; i++)
        {
            filter.Write(Video(i));
        }
        // At 0.5 s the interval hasn't passed, so there is no report yet.
        Assert.Empty(reports);
        clock.UtcNow = T0.AddSeconds(1);
        // At exactly 1 s the sixth video frame triggers one report. It gives six video frames per
        // second, none for the media type and 25 expected fps from the media type's frame rate,
        // while all seven frames were forwarded.
        filter.Write(Video(5));

        var report = Assert.Single(reports);
        Assert.Equal(6, report.GetPerSecond(MajorFormat.Video));
        Assert.Equal(0, report.GetPerSecond(MajorFormat.MediaType));
        Assert.Equal(25, report.TryGetExpectedVideoFps());
        Assert.Contains("Video: 6.0", report.ToString());
        Assert.Equal(7, sink.Count);
    }

    [Fact]
    public void FileLoopingFilterReplaysTheSourceWithOneMediaTypeFrame()
    {
        var sources = new List<ListSource>();
        // Each factory call builds a new source of media type, video, audio and end of stream.
        var looping = new FileLoopingFilter(() =>
        {
            sources.Add(new ListSource(MediaType(), Video(0), Frame(MajorFormat.Audio, 1), MediaFrame.CreateEndOfStreamFrame(EndOfStreamDescription.EndOfFile)));
            return new FileLoopingFilters { ReadFilter = sources[^1], SourceFilter = sources[^1] };
        });
        looping.Start();

        var frames = Enumerable.Range(0, 6).Select(_ => looping.Read().MajorFormat).ToList();
        looping.EndStreaming();

        // Six reads trace as source 1: media type, video, audio. Its end of stream starts source
        // 2, whose media type is skipped: video, audio. Then source 3 gives video, so the media
        // type appears once and three sources are built.
        Assert.Equal(new[] { MajorFormat.MediaType, MajorFormat.Video, MajorFormat.Audio, MajorFormat.Video, MajorFormat.Audio, MajorFormat.Video }, frames);
        Assert.Equal(3, sources.Count);
        // Every source was started, and EndStreaming reached the current one.
        Assert.True(sources.All(s => s.Started) && sources[^1].Ended);
    }

    [Fact]
    public void StreamingEventTypesMapExceptionsAndResourceTexts()
    {
        Assert.Equal(StreamingEventType.Rtsp, new RtspMediaException("lost").GetStreamingEventType());
        Assert.Equal("HTTP", StreamingEventType.Http.GetEventTypeExtendedMessage());
        Assert.Equal(string.Empty, StreamingEventType.General.GetEventTypeExtendedMessage());
        Assert.Equal(string.Empty, StreamingEventType.EndOfMedia.GetEventTypeExtendedMessage());
        Assert.True(StreamingEventType.MissingMedia.IsWarningType());
        Assert.False(StreamingEventType.MissingMedia.IsExceptionType());
    }

    [Fact]
    public void TaskSchedulersRunTasksOnTheirOwnThreads()
    {
        var single = new SingleThreadTaskScheduler("worker-{0}");
        // Three tasks all report one thread name, in which the {0} placeholder of the pattern
        // became digits.
        var names = Enumerable.Range(0, 3).Select(_ => Task.Factory.StartNew(() => Thread.CurrentThread.Name, CancellationToken.None, TaskCreationOptions.None, single)).Select(t => t.Result).Distinct();
        Assert.Matches("^worker-[0-9]+$", Assert.Single(names));
        // DisposeAsync is waited on synchronously before the pool part runs.
        single.DisposeAsync().AsTask().Wait();

        using var pool = new StreamingTaskScheduler();
        var name = Task.Factory.StartNew(() => Thread.CurrentThread.Name, CancellationToken.None, TaskCreationOptions.None, pool).Result;
        Assert.EndsWith("_StreamPool", name);
    }

    [Fact]
    public async Task PushStreamContentSendsWhatIsWrittenToItsStream()
    {
        var content = new PushStreamContent(stream => stream.WriteAsync(Encoding.UTF8.GetBytes("pushed")).AsTask());
        // No content length is known before the delegate runs; the body is whatever it writes.
        Assert.Null(content.Headers.ContentLength);
        Assert.Equal("pushed", await content.ReadAsStringAsync());
    }

    /// <summary>Writes each byte array span to a stream.</summary>
    internal sealed class StreamWriteFilter(Stream stream) : IWriteFilter<ByteArraySpan>
    {
        /// <summary>
        /// The callback gets the data object, start and length; the data is cast to a byte array
        /// and both numbers to int for Stream.Write.
        /// </summary>
        public void Write(ByteArraySpan item) => item.WriteTo((data, index, length) => stream.Write((byte[])data, (int)index, (int)length));

        public void Start()
        {
        }

        public void Stop()
        {
        }

        public FilterInfo GetFilterInfo() => new(nameof(StreamWriteFilter), GetHashCode());
    }

    /// <summary>Reads spans of a stream, at most upstreamChunk bytes a call, as a network source may.</summary>
    internal sealed class StreamReadFilter(Stream stream, uint upstreamChunk = uint.MaxValue) : IDataSpanReadFilter
    {
        public DataSpan Read(uint length)
        {
            // At most upstreamChunk bytes are asked of the stream, and only the bytes actually
            // read are returned, so at end of stream the span is empty.
            var data = new byte[Math.Min(length, upstreamChunk)];
            return data.AsSpan(0, stream.Read(data, 0, data.Length)).ToArray();
        }

        public void Start()
        {
        }

        public FilterInfo GetFilterInfo() => new(nameof(StreamReadFilter), GetHashCode());
    }

    /// <summary>
    /// A sink list that also records the managed thread id of each Write and keeps the name of the
    /// last writing thread.
    /// </summary>
    internal sealed class ThreadRecordingList : List<MediaFrame>, IWriteFilter<MediaFrame>
    {
        public List<int> Threads { get; } = new();

        public string ThreadName { get; private set; }

        public void Write(MediaFrame item)
        {
            Add(item);
            Threads.Add(Environment.CurrentManagedThreadId);
            ThreadName = Thread.CurrentThread.Name;
        }

        public void Start()
        {
        }

        public void Stop()
        {
        }

        public FilterInfo GetFilterInfo() => new(nameof(ThreadRecordingList), GetHashCode());
    }

    /// <summary>
    /// A time source the test sets by hand: Now equals UtcNow in a UTC zone, and DelayAsync
    /// completes at once without waiting.
    /// </summary>
    internal sealed class ManualClock : ITimeSource
    {
        public TimeZoneInfo LocalTimeZoneInfo => TimeZoneInfo.Utc;

        public DateTime Now => UtcNow;

        public DateTime UtcNow { get; set; }

        public Task DelayAsync(TimeSpan dueTime, CancellationToken ct) => Task.CompletedTask;
    }

    /// <summary>A source that reads the given frames in turn.</summary>
    internal sealed class ListSource(params MediaFrame[] frames) : IMediaFrameReadFilter, ISourceFilter
    {
        /// <summary>
        /// Index of the next frame to return; once it passes the end, Read returns null.
        /// </summary>
        private int next;

        public bool Started { get; private set; }

        public bool Ended { get; private set; }

        public MediaFrame Read() => next < frames.Length ? frames[next++] : null;

        public void Start() => Started = true;

        public void EndStreaming() => Ended = true;

        /// <summary>
        /// Both ways of ending set the same flag.
        /// </summary>
        public void AbortStreaming() => Ended = true;

        public FilterInfo GetFilterInfo() => new(nameof(ListSource), GetHashCode());
    }
}
