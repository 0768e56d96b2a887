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
    private static readonly DateTime T0 = new(2026, 12, 25, 10, 0, 0, DateTimeKind.Utc);
    private readonly AxisMediaTypeService types = new();
    private readonly MediaFileFormatHandler handler;

    public MediaFileFormatTests()
    {
        handler = new MediaFileFormatHandler(new StoredFrameConversionService(types));
    }

    internal MediaFrame MediaTypeFrame() => types.CreateMediaTypeFrame(new[]
    {
        new AxisMediaType(MajorFormat.Video, VideoEncoding.H264, Resolution: new Resolution(640, 480), FrameRate: 25),
        new AxisMediaType(MajorFormat.Audio, AudioEncoding: AudioEncoding.Aac),
    });

    internal static MediaFrame Video(int i) =>
        new(MajorFormat.Video, i % 5 == 0 ? FrameType.KeyFrame : FrameType.NonKeyFrame, false, T0.AddMilliseconds(40 * i), new byte[100 + i]);

    internal static MediaFrame Audio(int i) =>
        new(MajorFormat.Audio, FrameType.KeyFrame, false, T0.AddMilliseconds(40 * i + 1), new byte[10]);

    private static List<MediaFrame> ReadAll(IMediaFrameReadFilter reader)
    {
        var frames = new List<MediaFrame>();
        for (var frame = reader.Read(); frame != null && frame.MajorFormat != MajorFormat.EndOfStream; frame = reader.Read())
        {
            frames.Add(frame);
        }
        return frames;
    }

    internal (MemoryStream Media, MemoryStream Index) WriteRecording(int videoFrames)
    {
        var media = new MemoryStream();
        var index = new MemoryStream();
        var writer = new FileFormatWriter(new MediaFormatWriter(handler, new BinaryWriter(media)), new IndexFormatWriter(new BinaryWriter(index)));
        writer.Start();
        writer.Write(MediaTypeFrame());
        for (int i = 0; i < videoFrames; i++)
        {
            writer.Write(Video(i));
            writer.Write(Audio(i));
        }
        writer.Stop();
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
        Assert.Equal(20, frames.Count - 1);
        Assert.Equal(Video(3).StartTime, frames[7].StartTime);
        Assert.Equal(103, frames[7].Data.Length);
        Assert.Equal(FrameType.NonKeyFrame, frames[7].FrameType);
    }

    [Fact]
    public void MultipleFileWriterSplitsFilesThatMultipleFileReaderReadsInOrder()
    {
        var store = new RecordingStore();
        var writer = new MultipleFileWriter(store, new FileSizeSplittingStrategy(1000, 100000), types, handler);
        var started = new List<FileWritingStartedEventArgs>();
        writer.FileWritingStarted += (_, e) => started.Add(e);
        writer.Start();
        writer.Write(MediaTypeFrame());
        for (int i = 0; i < 30; i++)
        {
            writer.Write(Video(i));
        }
        writer.Stop();

        Assert.True(store.FileCount > 1);
        Assert.Equal(store.FileCount, started.Count);
        Assert.True(started[0].IsFirstFile);
        Assert.Equal((640, 480, VideoEncoding.H264), (started[1].VideoWidth, started[1].VideoHeight, started[1].VideoEncoding));

        var reader = new MultipleFileReader(store, types, handler);
        reader.SetTimeInterval(T0, null);
        reader.Start();
        var frames = ReadAll(reader);

        Assert.Equal(MajorFormat.MediaType, frames[0].MajorFormat);
        var video = frames.Where(f => f.MajorFormat == MajorFormat.Video && !f.PreRoll).Select(f => f.StartTime).ToList();
        Assert.Equal(Enumerable.Range(0, 30).Select(i => Video(i).StartTime), video);
    }

    [Fact]
    public void EachRecordingFileCarriesTheVideoTransformation()
    {
        var store = new RecordingStore();
        var writer = new MultipleFileWriter(store, new FileSizeSplittingStrategy(1000, 100000), types, handler);
        var matrices = new List<TransformationMatrix>();
        writer.FileWritingStarted += (_, e) => matrices.Add(e.TransformationMatrix);
        double[] values = { 2, 0, 0, 2, 10, 20 };
        writer.Start();
        writer.Write(MediaTypeFrame());
        writer.Write(new MediaFrame(MajorFormat.VideoInfo, FrameType.Unknown, false, T0, values.SelectMany(BitConverter.GetBytes).ToArray()));
        for (int i = 0; i < 30; i++)
        {
            writer.Write(Video(i));
        }
        writer.Stop();

        Assert.Equal(3, store.FileCount);
        Assert.All(matrices, m => Assert.Equal(new TransformationMatrix(2, 0, 0, 2, 10, 20), m));
        Assert.Equal(3, matrices.Count);
    }
}
