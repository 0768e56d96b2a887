/*
 * Pushes sample frames through the transcoding filter and through the decoder, processor and
 * encoder it is built from, then checks what comes out. A helper writes a media-type frame, then
 * the given frames, into a MediaFrameTranscodingFilter and returns the FrameList it feeds. The
 * tests look at the rebuilt header, frame kinds, start times, redacted bytes and single pixels.
 * They also check JSON binding, how decoding or encoding failures surface as exceptions, and use
 * of a disposed encoder.
 */
using System.Runtime.InteropServices;
using Axis.FrameDecoding;
using Axis.FrameDecoding.DirectXMediaObject;
using Axis.MediaStreaming;
using Axis.MediaStreaming.Codecs.Av1.Obu;
using Axis.MediaStreaming.MediaExceptions;
using Newtonsoft.Json;
using Shared.VideoProcessing.FrameEncoding;
using Shared.VideoProcessing.FrameProcessing;
using Shared.VideoProcessing.Transcoding;
using Tests.Helpers;
using Xunit;
using static Tests.VideoProcessing.MediaStreamingTests;

namespace Tests.VideoProcessing;

public class TranscodingTests
{
    /// <summary>
    /// Runs one whole filter session. Start comes first, the media-type frame is written before any
    /// sample so the filter knows the source format, and Stop ends the session before the sink is
    /// returned.
    /// </summary>
    private static FrameList Transcode(TranscodingConfiguration configuration, MediaFrame mediaType, params MediaFrame[] frames)
    {
        var sink = new FrameList();
        var filter = new MediaFrameTranscodingFilter(Types, new ObuService(), T0.AddMilliseconds(80), configuration) { Output = sink };
        filter.Start();
        filter.Write(mediaType);
        foreach (var frame in frames)
        {
            filter.Write(frame);
        }
        filter.Stop();
        return sink;
    }

    /// <summary>
    /// Audio sample with index i, the audio counterpart to the Video helper used alongside it.
    /// </summary>
    private static MediaFrame Audio(int i) => Frame(MajorFormat.Audio, i);

    [Fact]
    public void TranscodingToH264WritesAHeaderWithTheEncodedParameterSetsBeforeTheFirstFrame()
    {
        // Video(0), Audio(1) and Video(1) leave no trace in the output, which begins with Video(2)
        // and Audio(2), so the first output video frame must come out as a key frame.
        var output = Transcode(new TranscodingConfiguration { VideoEncodingFormat = TranscodingVideoEncodingFormat.H264, VideoRedactionConfiguration = new() },
            MediaType(), Video(0), Audio(1), Video(1), Video(2), Audio(2), Video(3));

        Assert.Equal(new[] { MajorFormat.MediaType, MajorFormat.Video, MajorFormat.Audio, MajorFormat.Video }, output.Select(f => f.MajorFormat));
        // The rebuilt header frame lists the video type first and the audio type second.
        var types = Types.GetMediaTypes(output[0]);
        // The audio type must become AAC; its sequence header is cleared before comparing, so the
        // test doesn't depend on its exact bytes.
        Assert.Equal(new AxisMediaType(MajorFormat.Audio, AudioEncoding: AudioEncoding.Aac), types[1] with { SequenceHeader = null });
        Assert.Equal((VideoEncoding.H264, 25.0, new AspectRatio(4, 3)), (types[0].VideoEncoding, types[0].FrameRate, types[0].PictureAspectRatio));
        // The encoded parameter sets must appear in the video type's sequence header, each
        // prefixed by a 0,0,0,1 start code.
        Assert.Equal(new byte[] { 0, 0, 0, 1, 0x67, 0x42, 0, 0x1F, 0, 0, 0, 1, 0x68, 0xCE }, types[0].SequenceHeader);
        Assert.Equal(new[] { FrameType.KeyFrame, FrameType.NonKeyFrame }, new[] { output[1], output[3] }.Select(f => f.FrameType));
        Assert.Equal(new[] { Video(2).StartTime, Video(3).StartTime }, new[] { output[1], output[3] }.Select(f => f.StartTime));
    }

    [Fact]
    public void RedactionReachesTheTranscodedOutputFromTheBoxKeyFrameOn()
    {
        // The box has only one key frame, placed at the start time of Video(4), so redaction can
        // only show from that frame on.
        var box = new BoundingBoxState { KeyFrameStates = { new KeyFrameState { TimeStamp = Video(4).StartTime, PositionX = 0.25, PositionY = 0.25, SizeX = 0.5, SizeY = 0.5 } } };
        FrameList Output(VideoRedactionConfiguration redaction) => Transcode(
            new TranscodingConfiguration { VideoEncodingFormat = TranscodingVideoEncodingFormat.H264, VideoRedactionConfiguration = redaction },
            MediaType(withAudio: false), Video(0), Video(2), Video(3), Video(4), Video(5));

        var plain = Output(new VideoRedactionConfiguration());
        var redacted = Output(new VideoRedactionConfiguration { BoundingBoxStates = { box } });

        // The header is skipped and the outputs are compared frame by frame: Video(2) and Video(3)
        // match the plain run, while Video(4) and Video(5) differ.
        Assert.Equal(new[] { true, true, false, false }, plain.Skip(1).Zip(redacted.Skip(1), (a, b) => a.GetData().SequenceEqual(b.GetData())));
    }

    [Fact]
    public void TranscodingConfigurationFromJsonChoosesMjpegWithTheSourcePictureShape()
    {
        // The encoding format is written as the enum name, and the nested redaction object binds
        // into VideoRedactionConfiguration.
        var configuration = JsonConvert.DeserializeObject<TranscodingConfiguration>("{\"VideoEncodingFormat\":\"Mjpeg\",\"VideoRedactionConfiguration\":{\"BackgroundMaskingEffect\":1}}");
        var output = Transcode(configuration, MediaType(withAudio: false), Video(0), Video(2), Video(3));

        var video = Assert.Single(Types.GetMediaTypes(output[0]));
        Assert.Equal((VideoEncoding.MJpeg, new Resolution(640, 480), new AspectRatio(4, 3)), (video.VideoEncoding, video.Resolution, video.PictureAspectRatio));
        // Every MJPEG output frame is a sync point, so any of them can be decoded on its own.
        Assert.All(output.Skip(1), f => Assert.True(f.IsSyncPoint));
        // The header plus two pictures: of the three source frames written, one does not reach the
        // output.
        Assert.Equal(3, output.Count);
    }

    [Fact]
    public void FrameProcessorRedactsTheBoundingBoxesOfTheConfiguration()
    {
        using var decoder = new FrameDecoder(Types, new ObuService());
        // A 4x2 picture keeps the pixel check below small, with 8 pixels in all.
        decoder.Initialize(new AxisMediaType(MajorFormat.Video, VideoEncoding.H264, Resolution: new Resolution(4, 2)), MatrixCoefficient.Unspecified);
        decoder.ProcessFrame(Video(0));
        Assert.True(decoder.TryReceiveBuffer(out var picture, out _));
        // Box key frame at T0, the time of the Video(0) frame being processed.
        var box = new BoundingBoxState { KeyFrameStates = { new KeyFrameState { TimeStamp = T0, PositionX = 0.5, PositionY = 0.5, SizeX = 0.5, SizeY = 0.5 } } };
        using var rgb = decoder.GetMatchingOutputMediaType(MediaSubtypes.Rgb32);
        using var processor = new FrameProcessor(rgb, new Resolution(4, 2), new VideoRedactionConfiguration { BoundingBoxStates = { box } });

        // The processed buffer is native memory, so it is copied into a managed array before the
        // asserts.
        processor.Process(Video(0), picture).GetBufferAndLength(out var pointer, out var length);
        var pixels = new byte[length];
        Marshal.Copy(pointer, pixels, 0, pixels.Length);

        // Keeps the first byte of each 4-byte pixel. In row order the pixels are 0 to 3, then 4 to
        // 7, so the two zeros are pixels 6 and 7, the right half of the bottom row, and the other
        // six keep 0x80.
        Assert.Equal(new[] { 0x80, 0x80, 0x80, 0x80, 0x80, 0x80, 0, 0 }, pixels.Where((_, i) => i % 4 == 0).Select(b => (int)b));
    }

    [Fact]
    public void TranscodingFilterPassesEverythingWithoutAConfigurationAndDropsVideoItCannotDecode()
    {
        // With no configuration at all, frames go through unchanged and in order, even audio.
        var passed = Transcode(null, MediaType(), Video(0), Audio(3));
        Assert.Equal(new[] { MediaType(), Video(0), Audio(3) }, passed);

        // An empty configuration on an MPEG-4 source gives no output at all, not even a header.
        var mpeg4 = Transcode(new TranscodingConfiguration(), Types.CreateMediaTypeFrame(new AxisMediaType(MajorFormat.Video, VideoEncoding.Mpeg4, Resolution: new Resolution(640, 480))), Video(0), Video(2));
        Assert.Empty(mpeg4);

        // A source type with no video entry also gives empty output, even though video samples are
        // written.
        var noVideo = Transcode(new TranscodingConfiguration(), Types.CreateMediaTypeFrame(new AxisMediaType(MajorFormat.Audio, AudioEncoding: AudioEncoding.Aac)), Video(0), Video(2));
        Assert.Empty(noVideo);
    }

    [Fact]
    public void AutomaticEncodingKeepsMjpegAndHResultFailuresBecomeMediaExceptions()
    {
        var mjpeg = Types.CreateMediaTypeFrame(new AxisMediaType(MajorFormat.Video, VideoEncoding.MJpeg, Resolution: new Resolution(640, 360)));
        // No output format is set here. The MJPEG source stays MJPEG, and 640x360 gives a 16:9
        // aspect ratio.
        var output = Transcode(new TranscodingConfiguration { VideoRedactionConfiguration = new() }, mjpeg, Video(0), Video(2));
        Assert.Equal(new AspectRatio(16, 9), Types.GetMediaTypes(output[0])[0].PictureAspectRatio);
        Assert.Equal(VideoEncoding.MJpeg, Types.GetMediaTypes(output[0])[0].VideoEncoding);

        // HResult.False counts as success, so this call must return normally.
        Shared.VideoProcessing.FrameDecoding.Utility.ThrowExceptionForHResult(HResult.False, "not thrown");
        // A failing HRESULT is turned into a GeneralMediaException that wraps the COMException.
        var failure = Assert.Throws<GeneralMediaException>(() => Shared.VideoProcessing.FrameDecoding.Utility.ThrowExceptionForHResult(HResult.InvalidType, "failed"));
        Assert.IsType<COMException>(failure.InnerException);

        // The decoder is built with no ObuService here; it is only used to get a matching RGB32
        // output type for the encoder.
        var decoder = new FrameDecoder(Types, null);
        decoder.Initialize(new AxisMediaType(MajorFormat.Video, VideoEncoding.H264, Resolution: new Resolution(4, 2)), MatrixCoefficient.Unspecified);
        using var rgb = decoder.GetMatchingOutputMediaType(MediaSubtypes.Rgb32);
        var encoder = new FrameEncoder(rgb, MediaSubtypes.H264);
        encoder.Dispose();
        // Encode on a disposed encoder throws ObjectDisposedException.
        Assert.Throws<ObjectDisposedException>(() => encoder.Encode(Video(0), null));
    }
}
