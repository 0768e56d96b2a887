/*
 * Checks VAPIX stream access to a camera: how RTSP and MJPEG URLs are built from a camera and a
 * stream configuration, streaming through filter threads into a FrameList, which requests are
 * refused, and the average-bitrate helper. Helpers build a camera, a 640x360 video configuration
 * and a filter-thread creator. Stream starts a thread, polls the sink until three frames of the
 * awaited kind arrive or the polling limit runs out, then stops the thread and returns a copy of
 * what was collected.
 */
using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;
using Axis.MediaStreaming.RtspClient.HttpConnection;
using Axis.MediaStreaming.TimeMapping;
using Shared.VideoProcessing.VapixMediaStreaming;
using Tests.Helpers;
using Xunit;
using static Tests.VideoProcessing.MediaStreamingTests;

namespace Tests.VideoProcessing;

public class VapixMediaStreamingTests
{
    /// <summary>
    /// The HTTP port is 8080 and the HTTPS port is 8443, and the schema chooses between them, as
    /// the MJPEG URLs show. The firmware generation defaults to 5; tests pass 2 or 4 to see how
    /// URLs and limits change.
    /// </summary>
    private static AxisCamera Camera(int? generation = 5, SchemaMode schema = SchemaMode.Http) =>
        new("camera.local", 0, 8080, 8443, generation, "root", "pass", null, schema);

    /// <summary>
    /// View 1 at 640x360 with compression 30. Frame rate, key-frame interval and overlay are added
    /// only when a test passes them.
    /// </summary>
    private static VideoConfiguration Video(VideoEncoding encoding, double? fps = null, int? keyFrameInterval = null, VideoOverlayConfiguration overlay = null) =>
        new(new VideoView(1), new VideoEncodingConfiguration(encoding, "640x360", 30, keyFrameInterval), fps, overlay);

    private static VapixFilterThreadCreator Creator() =>
        new(new HttpRtspClientInitializerService(), "client", TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(30), new ClockDriftSettings(TimeSpan.FromSeconds(1)), 50, 100);

    /// <summary>
    /// Polls up to 100 times every 20 ms, so it waits about two seconds at most. It stops once
    /// three frames of the awaited kind arrive, and the list is copied after Stop, so it won't
    /// change afterwards.
    /// </summary>
    private static List<MediaFrame> Stream(IFilterThread thread, FrameList sink, MajorFormat awaited = MajorFormat.Video)
    {
        thread.Start();
        for (int i = 0; i < 100 && sink.CountOf(awaited) < 3; i++)
        {
            Thread.Sleep(20);
        }
        thread.Stop();
        return sink.ToList();
    }

    [Fact]
    public void RtspUrlsCarryTheRequestedStream()
    {
        var live = new VapixMediaStreamConfiguration(Video(VideoEncoding.H264, 12.5, 32, new VideoOverlayConfiguration(showClock: true, showText: false)),
            audioChannel: 1, AudioRequest.AudioRequired, AnalyticsRequest.BoundingBox, isFailoverRecordingRequested: true, profile: "quality");

        // A frame rate of 12.5 is rounded to fps=13, and view 1 becomes camera=2. The clock and
        // text overlay flags become 1 and 0, audio channel 1 becomes audiochannel=2, and
        // BoundingBox becomes analytics=box. A failover recording request adds
        // failoverrecordinglength=0.
        Assert.Equal("rtsp://camera.local/axis-media/media.amp?streamprofile=quality&camera=2&videocodec=h264&fps=13&videokeyframeinterval=32&resolution=640x360&compression=30&clock=1&text=0&audio=1&audiochannel=2&analytics=box&failoverrecordinglength=0",
            VapixRtspUrlBuilder.GetLiveUrl(live, Camera()).OriginalString);
        // On generation 2, MPEG-4 uses the path form with the camera number in the path, not the
        // axis-media query.
        Assert.Equal("rtsp://camera.local/mpeg4/2/media.amp", VapixRtspUrlBuilder.GetLiveUrl(new VapixMediaStreamConfiguration(Video(VideoEncoding.Mpeg4), AudioRequest.NoAudio, false), Camera(2)).OriginalString);
        // With no frame rate, profile or overlay, only camera, codec, resolution, compression and
        // audio=0 are written.
        Assert.Equal("rtsp://camera.local/axis-media/media.amp?camera=2&videocodec=h264&resolution=640x360&compression=30&audio=0",
            VapixRtspUrlBuilder.GetLiveUrl(new VapixMediaStreamConfiguration(Video(VideoEncoding.H264), AudioRequest.NoAudio, false), Camera(4)).OriginalString);
        Assert.Equal("rtsp://camera.local/axis-media/media.amp?recordingid=rec-1&pull=1", VapixRtspUrlBuilder.GetPlaybackUrl("rec-1", Camera()).OriginalString);
        // Metadata URLs turn off video and audio, and the subscription filter text is appended to
        // the query as it is.
        Assert.Equal("rtsp://camera.local/axis-media/media.amp?video=0&audio=0&metadata=1&event=on&eventtopic=onvif:Device",
            VapixRtspUrlBuilder.GetMetadataUrl(new ApplicationDataConfiguration { SubscriptionFilters = "eventtopic=onvif:Device" }, Camera()).OriginalString);
    }

    [Fact]
    public void MjpegUrlFollowsTheFirmwareGenerationAndSchema()
    {
        // With HTTPS and generation 2, MaxTargetFrameRate becomes req_fps=1000 and showlength=1 is
        // added.
        Assert.Equal("https://camera.local:8443/axis-cgi/mjpg/video.cgi?camera=2&req_fps=1000&resolution=640x360&compression=30&showlength=1",
            VapixMjpegUrlBuilder.GetUrl(Camera(2, SchemaMode.Https), Video(VideoEncoding.MJpeg, VideoConfiguration.MaxTargetFrameRate)).OriginalString);
        // On generation 5 over HTTP, 7.2 frames per second is rounded up to fps=8.
        Assert.Equal("http://camera.local:8080/axis-cgi/mjpg/video.cgi?camera=2&fps=8&resolution=640x360&compression=30",
            VapixMjpegUrlBuilder.GetUrl(Camera(), Video(VideoEncoding.MJpeg, 7.2)).OriginalString);
    }

    [Fact]
    public void FilterThreadStreamsH264FromTheCameraStandInIntoTheFilter()
    {
        var sink = new FrameList();
        // Audio is Unessential, and the header asserted below holds only the video type.
        var frames = Stream(Creator().Create(sink, Camera(), new VapixMediaStreamConfiguration(Video(VideoEncoding.H264, 25), AudioRequest.Unessential, false)), sink);

        var video = Assert.Single(Types.GetMediaTypes(frames[0]));
        Assert.Equal((VideoEncoding.H264, new Resolution(640, 360), (double?)25), (video.VideoEncoding, video.Resolution, video.FrameRate));
        Assert.True(frames[1].IsSyncPoint);
        // The header plus at least three samples, matching the count Stream waits for.
        Assert.True(frames.Skip(1).Count() >= 3);
    }

    [Fact]
    public void FilterThreadStreamsMjpegOverMultipartHttp()
    {
        var sink = new FrameList();
        var frames = Stream(Creator().Create(sink, Camera(), new VapixMediaStreamConfiguration(Video(VideoEncoding.MJpeg, 30), AudioRequest.NoAudio, false)), sink);

        Assert.Equal(VideoEncoding.MJpeg, Types.GetMediaTypes(frames[0])[0].VideoEncoding);
        // Every MJPEG sample after the header carries exactly these four bytes.
        Assert.All(frames.Skip(1), f => Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 }, f.GetData()));
    }

    [Fact]
    public void AudioOnlyStreamAsksForNoVideoAndGivesOnlyAudio()
    {
        var audioOnly = new VapixMediaStreamConfiguration(null, AudioRequest.AudioRequired, false);
        var sink = new FrameList();
        // Waits for audio frames, since no video will ever arrive.
        var frames = Stream(Creator().Create(sink, Camera(), audioOnly), sink, MajorFormat.Audio);

        Assert.Contains("video=0", VapixRtspUrlBuilder.GetLiveUrl(audioOnly, Camera()).Query);
        Assert.Equal(MajorFormat.Audio, Assert.Single(Types.GetMediaTypes(frames[0])).MajorFormat);
        // The header plus at least three audio frames.
        Assert.True(frames.Count >= 4);
        Assert.All(frames.Skip(1), f => Assert.Equal(MajorFormat.Audio, f.MajorFormat));
    }

    [Fact]
    public void FilterThreadPlaysARecordingBackFromItsStartTime()
    {
        var sink = new FrameList();
        // The playback overload takes a recording id and a start time in place of a stream
        // configuration.
        var frames = Stream(Creator().Create(sink, Camera(), "rec-1", T0), sink);

        Assert.Equal(T0, frames.First(f => f.MajorFormat == MajorFormat.Video).StartTime);
    }

    [Fact]
    public void StreamRequestsThatCannotBeMadeAreRefused()
    {
        var creator = Creator();
        // Each row is one request that can't be made. In order: neither video nor audio, AV1, a
        // single string containing a space, a negative frame rate, a key-frame interval with
        // MJPEG, H.264 on generation 2, an H.264 configuration given to the MJPEG URL builder, the
        // EventFormat metadata format, compression 101, and view -1.
        Assert.Throws<ArgumentException>(() => creator.Create(new FrameList(), Camera(), new VapixMediaStreamConfiguration(null, AudioRequest.NoAudio, false)));
        Assert.Throws<ArgumentException>(() => creator.Create(new FrameList(), Camera(), new VapixMediaStreamConfiguration(Video(VideoEncoding.Av1), AudioRequest.NoAudio, false)));
        Assert.Throws<GeneralMediaException>(() => new VapixMediaStreamConfiguration("two words"));
        Assert.Throws<GeneralMediaException>(() => VapixRtspUrlBuilder.GetLiveUrl(new VapixMediaStreamConfiguration(Video(VideoEncoding.H264, -1), AudioRequest.NoAudio, false), Camera()));
        Assert.Throws<GeneralMediaException>(() => VapixRtspUrlBuilder.GetLiveUrl(new VapixMediaStreamConfiguration(Video(VideoEncoding.MJpeg, keyFrameInterval: 10), AudioRequest.NoAudio, false), Camera()));
        Assert.Throws<GeneralMediaException>(() => VapixRtspUrlBuilder.GetLiveUrl(new VapixMediaStreamConfiguration(Video(VideoEncoding.H264), AudioRequest.NoAudio, false), Camera(2)));
        Assert.Throws<GeneralMediaException>(() => VapixMjpegUrlBuilder.GetUrl(Camera(), Video(VideoEncoding.H264)));
        Assert.Throws<ArgumentException>(() => VapixRtspUrlBuilder.GetMetadataUrl(new ApplicationDataConfiguration { ApplicationDataFormat = ApplicationDataFormat.EventFormat }, Camera()));
        Assert.Throws<ArgumentException>(() => new VideoEncodingConfiguration(VideoEncoding.H264, compression: 101));
        Assert.Throws<ArgumentException>(() => new VideoView(-1));
    }

    [Fact]
    public void AverageBitrateIsCappedByStorageAndTheDefaultMaximum()
    {
        // 100 with no explicit cap over 30 days gives 323.
        Assert.Equal(323, AverageBitrateHelper.CalculateAverageBitrate(100, null, TimeSpan.FromDays(30)));
        // An explicit 200 caps the result at 200.
        Assert.Equal(200, AverageBitrateHelper.CalculateAverageBitrate(100, 200, TimeSpan.FromDays(30)));
        // Over one hour, 100_000 gives 100_000.
        Assert.Equal(100_000, AverageBitrateHelper.CalculateAverageBitrate(100_000, null, TimeSpan.FromHours(1)));
        // Going back from 323 over 30 days gives 99, not 100, so the round trip loses one unit.
        Assert.Equal(99, AverageBitrateHelper.CalculateMaxStorageSpace(323, TimeSpan.FromDays(30)));
        // A retention of 10_000 days is clamped to 3652 days.
        Assert.Equal(TimeSpan.FromDays(3652), AverageBitrateHelper.EnsureValidRetentionTime(TimeSpan.FromDays(10_000)));
    }
}
