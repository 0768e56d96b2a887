/*
 * Tests of the streaming filters' rules and failure paths: which input they reject, which
 * exception type each misuse gets, and how outputs and schedulers end. T0, Types, MediaType,
 * Frame, Video and the helper filters come from MediaStreamingTests through a static import. Frame
 * times and key-frame spacing therefore match that file. Each test builds fresh filters, so no
 * state carries from one assertion to the next. Two private helpers supply a media exception type
 * with no event type tagged to it and a write filter that always fails.
 */
using System.Text;
using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;
using CA.Core.Security.Cryptography;
using Shared.VideoProcessing.MediaStreaming;
using Shared.VideoProcessing.MediaStreaming.Alarms;
using Tests.Helpers;
using Xunit;
using static Tests.VideoProcessing.MediaStreamingTests;

namespace Tests.VideoProcessing;

public class MediaStreamingRulesTests
{
    /// <summary>
    /// A metadata frame at T0 whose payload is the default media type's bytes; the splitter needs
    /// it before any media frame.
    /// </summary>
    private static readonly MediaFrame Metadata = new(MajorFormat.Metadata, FrameType.Unknown, false, T0, MediaType().Data);

    private static MediaFrameSplitter StartedSplitter(bool withMetadata = true)
    {
        // Each call builds a new splitter with its own pre-roll buffer, so the Assert.Throws cases
        // share no state.
        var splitter = new MediaFrameSplitter(Types, new PreRollBuffer());
        splitter.Start();
        if (withMetadata)
        {
            splitter.Write(Metadata);
        }
        return splitter;
    }

    [Fact]
    public void SplitterRejectsFramesOutOfOrder()
    {
        // Writing before Start fails with InvalidOperationException. After Start, three cases fail
        // with GeneralMediaException: video before metadata, a second metadata frame, and the
        // non-key Video(1) as the first media frame.
        Assert.Throws<InvalidOperationException>(() => new MediaFrameSplitter(Types, new PreRollBuffer()).Write(Metadata));
        Assert.Throws<GeneralMediaException>(() => StartedSplitter(withMetadata: false).Write(Video(0)));
        Assert.Throws<GeneralMediaException>(() => StartedSplitter().Write(Metadata));
        Assert.Throws<GeneralMediaException>(() => StartedSplitter().Write(Video(1)));
    }

    [Fact]
    public void SplitterOutputsWaitForASyncPointAndReportOverflowAndTimeout()
    {
        var splitter = StartedSplitter();
        splitter.Write(Video(0));
        splitter.Write(Video(1));
        // The late output can never overflow but times out after 50 ms; the small output overflows
        // once it holds one frame. Both are created after Video(0) and Video(1) were written.
        using var late = splitter.GetSplitterOutput(false, TimeSpan.FromMilliseconds(50), (count, size) => false);
        using var small = splitter.GetSplitterOutput(false, null, (count, size) => count >= 1);
        for (int i = 2; i <= 5; i++)
        {
            splitter.Write(Video(i));
        }

        // Video(2) to Video(4) aren't key frames, so right after the metadata, late gets Video(5),
        // the first key frame after it was created.
        Assert.Equal(Metadata, late.Read());
        Assert.Equal(Video(5), late.Read());
        // No further frames arrive, so late's third Read is expected to fail after its 50 ms
        // timeout; small fails because frames went past its one-frame limit.
        Assert.Throws<GeneralMediaException>(() => late.Read());
        Assert.Throws<GeneralMediaException>(() => small.Read());
    }

    [Fact]
    public void PreRollBufferKeepsTheFramesSinceTheLastKeyFrame()
    {
        var buffer = new PreRollBuffer();
        // Video(1) is not a key frame and nothing came before it, so there is nothing to pre-roll
        // yet.
        buffer.AddFrame(Video(1));
        Assert.Empty(buffer.GetPreRollFrames());
        for (int i = 3; i <= 7; i++)
        {
            buffer.AddFrame(Video(i));
            buffer.AddFrame(Frame(MajorFormat.Audio, i));
        }

        // The key frame Video(5) restarts the buffer. Exactly three frames starting at Video(5)'s
        // time are kept, though audio was added between them. Only the last of them is not flagged
        // PreRoll.
        Assert.Equal(new[] { 5, 6, 7 }.Select(i => Video(i).StartTime), buffer.GetPreRollFrames().Select(f => f.StartTime));
        Assert.Equal(new[] { true, true, false }, buffer.GetPreRollFrames().Select(f => f.PreRoll));
    }

    [Fact]
    public void MediaFrameFilterRequiresAMediaTypeWithEachAcceptedFormat()
    {
        // Video and application data are accepted, so a media type without application data is
        // rejected, as is any frame before a media type.
        var filter = new MediaFrameFilter(new[] { MajorFormat.Video, MajorFormat.ApplicationData }, Types) { Output = new FrameList() };
        Assert.Throws<GeneralMediaException>(() => filter.Write(Video(0)));
        Assert.Throws<GeneralMediaException>(() => filter.Write(MediaType()));
        filter.Write(MediaType(withApplicationData: true));
        filter.Write(Video(0));
    }

    [Fact]
    public void EncryptionFiltersPassFramesWithoutAKeyAndRejectAWrongKey()
    {
        var aes = new AesEncryptionService();
        var plain = new FrameList();
        // With a null key the filter passes the frame on unchanged.
        new MediaFrameEncryptionFilter(aes, null) { Output = plain }.Write(Video(0));
        Assert.Equal(Video(0), Assert.Single(plain));

        var encrypted = new FrameList();
        new MediaFrameEncryptionFilter(aes, new EncryptionKey(new byte[32], new byte[16])) { Output = encrypted }.Write(Video(0));
        var wrongKey = new EncryptionKey(Enumerable.Repeat((byte)7, 32).ToArray(), new byte[16]);
        // Decrypting with a key other than the one used to encrypt is expected to throw.
        Assert.Throws<GeneralMediaException>(() => new MediaFrameDecryptionFilter(aes, wrongKey) { Output = new FrameList() }.Write(encrypted[0]));
    }

    [Fact]
    public void ByteArrayDecryptionEndsOnAShortHeaderAndRejectsANegativeBlockLength()
    {
        var aes = new AesEncryptionService();
        ByteArrayDecryptionFilter Decryption(params byte[] data) =>
            new(aes, aes.GenerateEncryptionKey()) { Input = new StreamReadFilter(new MemoryStream(data)) };

        // Two bytes of input are expected to end reading with 0 bytes read, while the four-byte
        // input is expected to throw.
        Assert.Equal(0, Decryption(1, 0).Read(new byte[4], 0, 4));
        Assert.Throws<GeneralMediaException>(() => Decryption(0, 0, 0, 0x80).Read(new byte[4], 0, 4));
    }

    [Fact]
    public void AsynchronousFrameBufferReportsMisuseAndOutputFailures()
    {
        // A capacity of 0 is rejected at construction; Write before Start and a second Start are
        // rejected too.
        Assert.Throws<ArgumentOutOfRangeException>(() => new AsynchronousFrameBuffer(0));
        var buffer = new AsynchronousFrameBuffer(1) { Output = new FailingFilter() };
        Assert.Throws<GeneralMediaException>(() => buffer.Write(Video(0)));
        buffer.Start();
        Assert.Throws<InvalidOperationException>(() => buffer.Start());

        // The output runs on another thread, so its failure surfaces on a later Write. The loop
        // writes every 10 ms for up to about 10 seconds until that happens. The reported exception
        // wraps the output's WriteMediaException.
        var failure = Assert.Throws<GeneralMediaException>(() =>
        {
            for (int i = 0; i < 1000; i++)
            {
                buffer.Write(Video(i));
                Thread.Sleep(10);
            }
        });
        Assert.IsType<WriteMediaException>(failure.InnerException);
        buffer.Stop();
    }

    [Fact]
    public void FileLoopingFilterRequiresAMediaTypeFrameFirst()
    {
        // The read filter yields Video(0) first instead of a media type frame, so the first Read
        // is expected to throw.
        var looping = new FileLoopingFilter(() => new FileLoopingFilters { ReadFilter = new ListSource(Video(0)), SourceFilter = new ListSource() });
        looping.Start();
        Assert.Throws<GeneralMediaException>(() => looping.Read());
    }

    [Fact]
    public void EachTaggedStreamingEventTypeMapsBackFromItsException()
    {
        // For each value IsExceptionType accepts, reflection reads the exception type from the
        // single StreamingEventTypeExceptionAttribute on its enum field. The reverse lookup must
        // return the same value.
        foreach (var value in Enum.GetValues<StreamingEventType>().Where(v => v.IsExceptionType()))
        {
            var exceptionType = typeof(StreamingEventType).GetField(value.ToString())
                .GetCustomAttributes(typeof(StreamingEventTypeExceptionAttribute), false).Cast<StreamingEventTypeExceptionAttribute>().Single().ExceptionType;
            Assert.Equal(value, StreamingEventTypeExtensions.GetStreamingEventType(exceptionType));
        }

        // An exception type no value is tagged with, and an attribute naming the base
        // MediaException, are both rejected with ArgumentException; a value cast from 999 gets an
        // empty message.
        Assert.Throws<ArgumentException>(() => StreamingEventTypeExtensions.GetStreamingEventType(typeof(UnmappedMediaException)));
        Assert.Throws<ArgumentException>(() => new StreamingEventTypeExceptionAttribute(typeof(MediaException)));
        Assert.Equal(string.Empty, ((StreamingEventType)999).GetEventTypeExtendedMessage());
    }

    [Fact]
    public void StreamingTaskSchedulerRunsWhatWasQueuedBeforeDisposeAndNothingAfter()
    {
        var pool = new StreamingTaskScheduler();
        pool.Dispose();
        // A task queued on an already disposed scheduler is expected never to run; the 200 ms wait
        // only bounds the check.
        var task = Task.Factory.StartNew(() => { }, CancellationToken.None, TaskCreationOptions.None, pool);
        Assert.False(task.Wait(200));

        var disposedSoon = new StreamingTaskScheduler();
        // The private syncRoot field is read by reflection so the test can hold the scheduler's
        // own lock.
        var syncRoot = typeof(StreamingTaskScheduler).GetField("syncRoot", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(disposedSoon);
        Task queued;
        lock (syncRoot)
        {
            // Its worker thread waits for this lock, so Dispose comes after the task is queued and before it runs.
            queued = Task.Factory.StartNew(() => { }, CancellationToken.None, TaskCreationOptions.None, disposedSoon);
            disposedSoon.Dispose();
        }
        // The task queued before Dispose must still run once the lock is released.
        Assert.True(queued.Wait(5000));
    }

    [Fact]
    public void UriTimesHaveTheDocumentedSixDigitFraction()
    {
        // 6,169,920 ticks of 100 ns are 0.616992 s, a whole number of microseconds. The six-digit
        // fraction in DateFormat holds it without loss, and parsing gives back the same ticks.
        var time = new DateTime(2012, 10, 28, 14, 1, 16, DateTimeKind.Utc).AddTicks(6169920);

        Assert.Equal("2012-10-28-140116-616992Z", time.ToString(MediaStreamingUriConstants.DateFormat, System.Globalization.CultureInfo.InvariantCulture));
        // DateTime equality compares ticks only, so the Kind of the parsed value doesn't affect
        // this check.
        Assert.Equal(time, DateTime.ParseExact("2012-10-28-140116-616992Z", MediaStreamingUriConstants.DateFormat, System.Globalization.CultureInfo.InvariantCulture));
    }

    [Fact]
    public async Task PushStreamContentEndsQuietlyOnCancellationOnly()
    {
        // A delegate throwing OperationCanceledException ends the content with an empty body,
        // while an IOException surfaces as the inner exception of what ReadAsStringAsync throws.
        Assert.Equal(string.Empty, await new PushStreamContent(_ => throw new OperationCanceledException()).ReadAsStringAsync());
        var failure = await Assert.ThrowsAnyAsync<Exception>(() => new PushStreamContent(_ => throw new IOException()).ReadAsStringAsync());
        Assert.IsType<IOException>(failure.InnerException);
    }

    [Fact]
    public void DataSizeTextUsesTheLargestUnitReached()
    {
        // The expected texts keep three significant digits in the largest unit reached: 512 B,
        // 1.50 KB, 10.5 GB and 150 MB.
        Assert.Equal("512 B", DataSize.GetByteSizeText(512));
        Assert.Equal("1.50 KB", DataSize.GetByteSizeText(1536));
        Assert.Equal("10.5 GB", DataSize.GetByteSizeText((long)(10.5 * DataSize.Gigabyte)));
        Assert.Equal("150 MB", DataSize.GetByteSizeText(150 * DataSize.Megabyte));
    }

    /// <summary>
    /// A media exception type that no StreamingEventType value is tagged with.
    /// </summary>
    private sealed class UnmappedMediaException() : MediaException("unmapped");

    /// <summary>
    /// A write filter whose every Write throws WriteMediaException; Start and Stop do nothing.
    /// </summary>
    private sealed class FailingFilter : IWriteFilter<MediaFrame>
    {
        public void Write(MediaFrame item) => throw new WriteMediaException("disk full");

        public void Start()
        {
        }

        public void Stop()
        {
        }

        public FilterInfo GetFilterInfo() => new(nameof(FailingFilter), GetHashCode());
    }
}
