/*
 * Round-trip tests for the recording format. Frames go through a single-file writer into in-memory
 * media and index streams, or through a multiple-file writer into a RecordingStore that splits at
 * 1000 bytes. The matching readers then read them back. Shared builders give a fixed media type
 * (H264 640x480 at 25 fps plus AAC audio) and numbered video and audio frames. Their times, sizes
 * and key-frame pattern let each assertion trace a frame back to its index. Every reader is
 * started before ReadAll, which drains it through the end-of-stream frame.
 */
using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;
using Shared.VideoProcessing.MediaFileFormat;
using Shared.VideoProcessing.MediaFileFormat.Index;
using Shared.VideoProcessing.MediaFileFormat.Private;
using Tests.Helpers;
using Xunit;

namespace Tests.VideoProcessing;

public class MediaFileFormatTests
{
    /// <summary>
    /// Base time for every built frame; frame i is placed 40·i ms after it, so tests derive
    /// expected times from Video(i).StartTime rather than literals.
    /// </summary>
    private static readonly DateTime T0 = new(2026, 12, 25, 10, 0, 0, DateTimeKind.Utc);
    private readonly AxisMediaTypeService types = new();
    private readonly MediaFileFormatHandler handler;

    public MediaFileFormatTests()
    {
        // The one handler is shared by writers and readers, and wraps a stored-frame conversion
        // service over the same media type service the tests use.
        handler = new MediaFileFormatHandler(new StoredFrameConversionService(types));
    }

    /// <summary>
    /// The media type frame every recording starts with; both writer kinds get it before any media
    /// frame.
    /// </summary>
    internal MediaFrame MediaTypeFrame() => types.CreateMediaTypeFrame(new[]
    {
        new AxisMediaType(MajorFormat.Video, VideoEncoding.H264, Resolution: new Resolution(640, 480), FrameRate: 25),
        new AxisMediaType(MajorFormat.Audio, AudioEncoding: AudioEncoding.Aac),
    });

    /// <summary>
    /// Video frame i starts 40·i ms after T0, carries 100 + i zero bytes and is a key frame only
    /// when i is a multiple of 5, so Video(7) is a 107-byte non-key frame whose nearest earlier key
    /// frame is Video(5).
    /// </summary>
    internal static MediaFrame Video(int i) =>
        new(MajorFormat.Video, i % 5 == 0 ? FrameType.KeyFrame : FrameType.NonKeyFrame, false, T0.AddMilliseconds(40 * i), new byte[100 + i]);

    /// <summary>
    /// Audio frame i is always a 10-byte key frame 1 ms after Video(i), so writing Video(i) then
    /// Audio(i) keeps times rising.
    /// </summary>
    internal static MediaFrame Audio(int i) =>
        new(MajorFormat.Audio, FrameType.KeyFrame, false, T0.AddMilliseconds(40 * i + 1), new byte[10]);

    /// <summary>The frames read, ending with the end-of-stream frame.</summary>
    internal static List<MediaFrame> ReadAll(IMediaFrameReadFilter reader)
    {
        // The first Read happens before any check, and the loop stops only on an end-of-stream
        // frame, so a reader that returns null makes the MajorFormat access throw.
        var frames = new List<MediaFrame> { reader.Read() };
        while (frames[^1].MajorFormat != MajorFormat.EndOfStream)
        {
            frames.Add(reader.Read());
        }
        return frames;
    }

    /// <summary>Writes the media type and the frames through a writer that splits files at 1000 bytes.</summary>
    private RecordingStore Record(IEnumerable<MediaFrame> frames, Action<MultipleFileWriter> subscribe = null)
    {
        var store = new RecordingStore();
        var writer = new MultipleFileWriter(store, new FileSizeSplittingStrategy(1000, 100000), types, handler);
        // Handlers are attached before Start, so events raised from Start onward, including those
        // for the first file, reach them.
        subscribe?.Invoke(writer);
        writer.Start();
        writer.Write(MediaTypeFrame());
        foreach (var frame in frames)
        {
            writer.Write(frame);
        }
        writer.Stop();
        return store;
    }

    private List<MediaFrame> ReadInterval(RecordingStore store, DateTime start, DateTime? stop, bool audio = true)
    {
        // IsAudioRequested is set before SetTimeInterval and Start; with false the reader is
        // expected to return only video between the media type and end-of-stream frames.
        var reader = new MultipleFileReader(store, types, handler) { IsAudioRequested = audio };
        reader.SetTimeInterval(start, stop);
        reader.Start();
        return ReadAll(reader);
    }

    internal (MemoryStream Media, MemoryStream Index) WriteRecording(int videoFrames)
    {
        var media = new MemoryStream();
        var index = new MemoryStream();
        // Each frame goes through the one FileFormatWriter, which feeds the media writer and the
        // index writer together.
        var writer = new FileFormatWriter(new MediaFormatWriter(handler, new BinaryWriter(media)), new IndexFormatWriter(new BinaryWriter(index)));
        writer.Start();
        writer.Write(MediaTypeFrame());
        for (int i = 0; i < videoFrames; i++)
        {
            writer.Write(Video(i));
            writer.Write(Audio(i));
        }
        writer.Stop();
        // New streams over copies of the written bytes start at position 0, so readers see the
        // whole recording independently of the writer's streams.
        return (new MemoryStream(media.ToArray()), new MemoryStream(index.ToArray()));
    }

    [Fact]
    public void FramesWrittenToARecordingAreReadBack()
    {
        var (media, index) = WriteRecording(10);
        var reader = new FileFormatReader(new MediaFormatReader(handler, new BinaryReader(media)), new IndexFormatReader(new BinaryReader(index)), types, handler);
        reader.Start();

        var frames = ReadAll(reader);

        Assert.Equal(MajorFormat.MediaType, frames[0].MajorFormat);
        Assert.Equal(VideoEncoding.H264, types.GetMediaInformation(frames[0]).Video.VideoEncoding);
        // Ten video and ten audio frames are expected between the media type frame and the
        // end-of-stream frame.
        Assert.Equal(20, frames.Count - 2);
        // Frames interleave as media type, V0, A0, V1, A1, V2, A2, V3, so index 7 is Video(3): 103
        // bytes and not a key frame.
        Assert.Equal(Video(3).StartTime, frames[7].StartTime);
        Assert.Equal(103, frames[7].Data.Length);
        Assert.Equal(FrameType.NonKeyFrame, frames[7].FrameType);
    }

    [Fact]
    public void MultipleFileWriterSplitsFilesThatMultipleFileReaderReadsInOrder()
    {
        var started = new List<FileWritingStartedEventArgs>();
        // Thirty video frames of 100 to 129 bytes, 3435 bytes of payload, must exceed the
        // 1000-byte split; one FileWritingStarted event is expected per stored file.
        var store = Record(Enumerable.Range(0, 30).Select(Video), writer => writer.FileWritingStarted += (_, e) => started.Add(e));

        Assert.True(store.FileCount > 1);
        Assert.Equal(store.FileCount, started.Count);
        Assert.True(started[0].IsFirstFile);
        // The second file's event is expected to repeat the video details of the media type frame
        // written once at the start.
        Assert.Equal((640, 480, VideoEncoding.H264), (started[1].VideoWidth, started[1].VideoHeight, started[1].VideoEncoding));

        var frames = ReadInterval(store, T0, null);

        Assert.Equal(MajorFormat.MediaType, frames[0].MajorFormat);
        // Pre-roll frames are left out, so each of the 30 video start times must appear exactly
        // once and in order across the files.
        var video = frames.Where(f => f.MajorFormat == MajorFormat.Video && !f.PreRoll).Select(f => f.StartTime).ToList();
        Assert.Equal(Enumerable.Range(0, 30).Select(i => Video(i).StartTime), video);
    }

    [Fact]
    public void EachRecordingFileCarriesTheVideoTransformation()
    {
        var matrices = new List<TransformationMatrix>();
        double[] values = { 2, 0, 0, 2, 10, 20 };
        // Six doubles become 48 bytes through BitConverter, eight per value, as the payload of a
        // VideoInfo frame written ahead of the video.
        var videoInfo = new MediaFrame(MajorFormat.VideoInfo, FrameType.Unknown, false, T0, values.SelectMany(BitConverter.GetBytes).ToArray());

        var store = Record(Enumerable.Range(0, 30).Select(Video).Prepend(videoInfo), writer => writer.FileWritingStarted += (_, e) => matrices.Add(e.TransformationMatrix));

        Assert.Equal(3, store.FileCount);
        // Every file's start event, not only the first, is expected to carry the matrix built from
        // those six values.
        Assert.All(matrices, m => Assert.Equal(new TransformationMatrix(2, 0, 0, 2, 10, 20), m));
        Assert.Equal(3, matrices.Count);
    }

    [Fact]
    public void IntervalEndsAtItsStopTimeAndHoldsOnlyVideoWhenAudioIsNotRequested()
    {
        var store = Record(Enumerable.Range(0, 30).SelectMany(i => new[] { Video(i), Audio(i) }));

        var frames = ReadInterval(store, Video(7).StartTime, Video(22).StartTime, audio: false);

        // The end-of-stream frame's first data byte gives the reason reading ended.
        Assert.Equal(EndOfStreamDescription.StopTimeReached, (EndOfStreamDescription)frames[^1].Data[0]);
        Assert.Equal(Video(22).StartTime, frames[^2].StartTime);
        // Reading starts at Video(7)'s time, but the first frame after the media type is Video(5),
        // the last key frame at or before it. The last frame is Video(22), at the stop time
        // itself.
        Assert.Equal(Video(5).StartTime, frames[1].StartTime);
        Assert.All(frames.Skip(1).SkipLast(1), f => Assert.Equal(MajorFormat.Video, f.MajorFormat));
    }

    [Fact]
    public void SectionEndStartsANewSectionThatTheReaderReadsAcross()
    {
        var closed = new List<DateTime?>();
        // A SectionEnd at Video(4)'s time closes the first section; a fresh media type frame
        // follows before Video(10) to Video(14).
        var sectionEnd = new MediaFrame(MajorFormat.SectionEnd, FrameType.Unknown, false, Video(4).StartTime, Array.Empty<byte>());
        var frames = Enumerable.Range(0, 5).Select(Video).Append(sectionEnd).Append(MediaTypeFrame()).Concat(Enumerable.Range(10, 5).Select(Video));

        var store = Record(frames, writer => writer.StreamClosed += (_, e) => closed.Add(e.StopTime));

        Assert.Equal(2, store.FileCount);
        // StreamClosed is raised once per file: first with the SectionEnd time, then with the time
        // of the last frame written, Video(14).
        Assert.Equal(new DateTime?[] { Video(4).StartTime, Video(14).StartTime }, closed);
        Assert.Equal(Enumerable.Range(0, 5).Concat(Enumerable.Range(10, 5)).Select(i => Video(i).StartTime),
            ReadInterval(store, T0, null).Where(f => f.MajorFormat == MajorFormat.Video).Select(f => f.StartTime));
    }

    [Fact]
    public void FlushMakesWrittenFramesReadableBeforeStop()
    {
        var media = new MemoryStream();
        var index = new MemoryStream();
        // The 64 KiB buffers hold written bytes back from the memory streams until something
        // flushes them.
        var writer = new FileFormatWriter(new MediaFormatWriter(handler, new BinaryWriter(new BufferedStream(media, 1 << 16))),
            new IndexFormatWriter(new BinaryWriter(new BufferedStream(index, 1 << 16))));
        writer.Start();
        writer.Write(MediaTypeFrame());
        for (int i = 0; i < 5; i++)
        {
            writer.Write(Video(i));
        }
        long unflushed = media.Length;

        writer.Flush();
        var reader = new FileFormatReader(new MediaFormatReader(handler, new BinaryReader(new MemoryStream(media.ToArray()))),
            new IndexFormatReader(new BinaryReader(new MemoryStream(index.ToArray()))), types, handler);
        reader.Start();

        // Only 4 bytes are expected in the media stream before Flush, though five frames of 100 to
        // 104 bytes were written; after Flush, copies of both streams yield all five video frames.
        Assert.Equal(4, unflushed);
        Assert.Equal(5, ReadAll(reader).Count(f => f.MajorFormat == MajorFormat.Video));
    }
}
