/*
 * Builds a filter thread that pulls media from a camera and pushes frames through a chain of
 * filters into the caller's write filter. In every chain the stage just before the caller's filter
 * is an AsynchronousFrameBuffer sized by maxNumberBufferedFrames. Live M-JPEG is fetched over
 * multipart HTTP, with its parsers wired here. Live H.264/H.265 and audio-only streams go over
 * RTSP, where the initializer service attaches the thread to the chain's head filter. Playback of
 * a stored failover recording also uses RTSP, with a start time. Settings given to the constructor
 * are shared by every thread one instance creates.
 */
namespace Shared.VideoProcessing.VapixMediaStreaming;

using Axis.Core.Contracts;

using Axis.Core.Logging;
using Axis.MediaStreaming;
using Axis.MediaStreaming.HttpMjpegClient;
using Axis.MediaStreaming.Protocols.Rtsp;
using Axis.MediaStreaming.RtspClient;
using Axis.MediaStreaming.RtspClient.HttpConnection;
using Axis.MediaStreaming.TimeMapping;
using Shared.VideoProcessing.MediaStreaming;
using System;
using System.Collections.Generic;
using System.Net;

using System.Globalization;
using System.Threading;

public class VapixFilterThreadCreator : IVapixFilterThreadCreator {
    private readonly IHttpRtspClientInitializerService httpRtspClientInitializerService;
    private readonly string userAgentName;
    private readonly TimeSpan connectTimeout;
    private readonly TimeSpan keepConnectionTimeout;
    private readonly ClockDriftSettings clockDriftSettings;
    private readonly int maxNumberBufferedFrames;
    private readonly int maxRtpSequenceNumberGap;
    private readonly bool allowBasicAuthentication;

    /// <summary>
    /// Handed to the NonSyncPointLimiter that heads every live RTSP chain. The M-JPEG and playback
    /// chains don't use it.
    /// </summary>
    private readonly int maxNonSyncPointFrames = 1000; // Maximum of 1000 frames between sync points, this is currently used to avoid deadlocks for H.264 parser

    /// <summary>
    /// allowBasicAuthentication defaults to true. It is passed to the RTSP session parameters, the
    /// HTTP connection configuration and the M-JPEG connector alike.
    /// </summary>
    public VapixFilterThreadCreator(
        IHttpRtspClientInitializerService httpRtspClientInitializerService,
        string userAgentName,
        TimeSpan connectTimeout,
        TimeSpan keepConnectionTimeout,
        ClockDriftSettings clockDriftSettings,
        int maxNumberBufferedFrames,
        int maxRtpSequenceNumberGap,
        bool allowBasicAuthentication = true) {
        this.httpRtspClientInitializerService = httpRtspClientInitializerService;
        this.userAgentName = userAgentName;
        this.connectTimeout = connectTimeout;
        this.keepConnectionTimeout = keepConnectionTimeout;
        this.clockDriftSettings = clockDriftSettings;
        this.maxNumberBufferedFrames = maxNumberBufferedFrames;
        this.maxRtpSequenceNumberGap = maxRtpSequenceNumberGap;
        this.allowBasicAuthentication = allowBasicAuthentication;
    }

    /// <summary>
    /// Convenience overload that passes null for both the stream-parameter and the time-mapping
    /// callbacks.
    /// </summary>
    public IFilterThread Create(IWriteFilter<MediaFrame> mediaFrameWriteFilter, AxisCamera camera, VapixMediaStreamConfiguration configuration) {
        return this.Create(mediaFrameWriteFilter, camera, configuration, null, null);
    }

    /// <summary>
    /// For live streams the chain runs source → format verifier → frame buffer → caller's filter,
    /// and the RTSP path adds filters in front of the verifier. Throws ArgumentException when
    /// neither video nor audio is requested or the video encoding isn't supported.
    /// </summary>
    public IFilterThread Create(
        IWriteFilter<MediaFrame> mediaFrameWriteFilter,
        AxisCamera camera,
        VapixMediaStreamConfiguration configuration,
        StreamParameterReceivedAction streamParameterReceived,
        MediaTimeMappingUpdated mediaTimeMappingUpdated) {
        Parameter.RequiresNotNull(mediaFrameWriteFilter, "mediaFrameWriteFilter");
        Parameter.RequiresNotNull(camera, "camera");
        Parameter.RequiresNotNull(configuration, "configuration");

        // The thread starts unconnected; the build methods below attach its source and first
        // filter.
        var filterThread = new ByteFilterThread(ThreadPriority.AboveNormal, 8192);
        var asynchronousFrameBuffer = new AsynchronousFrameBuffer(this.maxNumberBufferedFrames) {
            Output = mediaFrameWriteFilter
        };

        // Computed once because both the audio-only and the video branch pass the same list to the
        // format verifier.
        var acceptedEncodings = GetAcceptedAudioEncodings(configuration.AudioRequest);

        var videoConfiguration = configuration.VideoConfiguration;
        // A null video configuration means audio only. The thread is then named after the address
        // alone, and NoAudio is rejected because nothing would be requested.
        if (videoConfiguration is null) {
            filterThread.ThreadName = camera.Address;

            if (configuration.AudioRequest == AudioRequest.NoAudio) {
                throw new ArgumentException("Either video or audio must be requested.", nameof(configuration));
            }

            // VideoEncoding.Unknown is the video encoding handed to the verifier in the audio-only
            // case.
            var mediaFormatVerifier = new MediaFormatVerifier(VideoEncoding.Unknown, acceptedEncodings) {
                Output = asynchronousFrameBuffer
            };

            this.BuildRtspFilters(
                filterThread,
                camera,
                configuration,
                mediaFormatVerifier,
                streamParameterReceived,
                mediaTimeMappingUpdated);
        }
        else {
            // Named as the camera address, then "/", then the zero-based view index, e.g.
            // "<address>/1" for view 1.
            filterThread.ThreadName = camera.Address + "/" + videoConfiguration.Source.VideoViewIndex.ToString();

            var videoEncoding = videoConfiguration.EncodingConfiguration.Encoding;
            var mediaFormatVerifier = new MediaFormatVerifier(videoEncoding, acceptedEncodings) {
                Output = asynchronousFrameBuffer
            };

            // M-JPEG goes over multipart HTTP, the four H.264/H.265 variants over RTSP, and any
            // other encoding (such as Mpeg4) throws.
            switch (videoEncoding) {
                case VideoEncoding.MJpeg:
                    this.BuildMultipartHttpMjpegFilters(
                        filterThread,
                        camera,
                        videoConfiguration,
                        mediaFormatVerifier);
                    break;

                case VideoEncoding.H264:
                case VideoEncoding.H264_SVC:
                case VideoEncoding.H265:
                case VideoEncoding.H265_SVC:
                    this.BuildRtspFilters(
                        filterThread,
                        camera,
                        configuration,
                        mediaFormatVerifier,
                        streamParameterReceived,
                        mediaTimeMappingUpdated);
                    break;

                default:
                    throw new ArgumentException(
                        string.Format(CultureInfo.InvariantCulture, "VideoEncoding {0} is not supported.", videoEncoding),
                        nameof(configuration));
            }
        }

        return filterThread;
    }

    /// <summary>
    /// Playback overload: no format verifier is inserted, so frames go from the sync-point filter
    /// straight into the buffer. The thread name uses camera.VideoSource rather than a view index.
    /// </summary>
    public IFilterThread Create(
        IWriteFilter<MediaFrame> mediaFrameWriteFilter,
        AxisCamera camera,
        string vapixRecordingId,
        DateTime mediaStartTime) {
        Log.Debug("Create filter thread to fetch the failover recording with VAPIX ID: {0}", vapixRecordingId);

        Parameter.RequiresNotNull(mediaFrameWriteFilter, "mediaFrameWriteFilter");
        Parameter.RequiresNotNull(camera, "camera");

        var filterThread = new ByteFilterThread(ThreadPriority.AboveNormal, 8192);
        filterThread.ThreadName = camera.Address + "/" + camera.VideoSource;

        var asynchronousFrameBuffer = new AsynchronousFrameBuffer(this.maxNumberBufferedFrames) { Output = mediaFrameWriteFilter };

        this.BuildLocalStorageRtspFilters(filterThread, camera, vapixRecordingId, mediaStartTime, asynchronousFrameBuffer);

        return filterThread;
    }

    /// <summary>
    /// Required lists only the four real codecs, NoAudio lists only Unknown, and Unessential lists
    /// both. Unknown therefore appears exactly in the two cases where audio may be absent. Any
    /// other value throws the asserter's exception.
    /// </summary>
    private static List<AudioEncoding> GetAcceptedAudioEncodings(AudioRequest audioRequest) {
        switch (audioRequest) {
            case AudioRequest.AudioRequired:
                return new List<AudioEncoding> {
                    AudioEncoding.G711,
                    AudioEncoding.G726,
                    AudioEncoding.Aac,
                    AudioEncoding.LinearPcm
                };

            case AudioRequest.NoAudio:
                return new List<AudioEncoding> {
                    AudioEncoding.Unknown
                };

            case AudioRequest.Unessential:
                return new List<AudioEncoding> {
                    AudioEncoding.Unknown,
                    AudioEncoding.G711,
                    AudioEncoding.G726,
                    AudioEncoding.Aac,
                    AudioEncoding.LinearPcm
                };

            default:
                throw Asserter.FailException("Invalid audio request: {0}", audioRequest);
        }
    }

    /// <summary>
    /// Returns an empty list, not null, when no failover recording is requested.
    /// </summary>
    private static List<string> GetParameterNamesToGet(VapixMediaStreamConfiguration configuration) {
        var parameterNames = new List<string>();

        if (configuration.IsFailoverRecordingRequested) {
            parameterNames.Add(RtspParameter.FailoverRecordingParameterName);
        }

        return parameterNames;
    }

    private void BuildRtspFilters(
        ByteFilterThread filterThread,
        AxisCamera camera,
        VapixMediaStreamConfiguration configuration,
        IWriteFilter<MediaFrame> mediaFrameWriteFilter,
        StreamParameterReceivedAction streamParameterReceived,
        MediaTimeMappingUpdated mediaTimeMappingUpdated) {
        var rtspUri = VapixRtspUrlBuilder.GetLiveUrl(configuration, camera);

        // The HTTP connection settings are derived from the RTSP URL, so both share the same host
        // and path.
        var httpConnectionConfiguration = GetHttpConnectionConfiguration(camera, rtspUri);

        var parameterNamesToGet = GetParameterNamesToGet(configuration);

        // True only for firmware generation 4 with NoAudio; a null generation yields false.
        var allowExplorativeImageSetup = camera.FirmwareGeneration == 4 && configuration.AudioRequest == AudioRequest.NoAudio;

        var clientParameters = new RtspClientSessionParameters(
            rtspUri,
            this.userAgentName,
            parameterNamesToGet,
            allowExplorativeImageSetup,
            null,
            this.allowBasicAuthentication,
            null,
            mediaTimeMappingUpdated);

        var videoConfiguration = configuration.VideoConfiguration;

        // The chain is built back to front: each new stage takes the current head as its Output
        // and becomes the new head. The final order is limiter → sync-point filter (H264 and H265
        // only) → format verifier.
        IWriteFilter<MediaFrame> mediaFrameFilter;
        if (videoConfiguration != null) {
            var videoEncoding = videoConfiguration.EncodingConfiguration.Encoding;
            switch (videoEncoding) {
                case VideoEncoding.H264:
                // H264_SVC and H265_SVC reach this method too, but they fall to the default branch
                // and get no sync-point filter.
                case VideoEncoding.H265:
                    // In live streaming, each video part may have a delay, depending on the stream negotiation with the camera. This may create synchronization issues if streams from multiple cameras are merged. Wait until video sync point before emitting frames.
                    var initialVideoSyncPointFilter = new InitialVideoSyncPointFilter {
                        Output = mediaFrameWriteFilter,
                    };
                    mediaFrameFilter = initialVideoSyncPointFilter;
                    break;
                default:
                    mediaFrameFilter = mediaFrameWriteFilter;
                    break;
            }
        }
        else {
            mediaFrameFilter = mediaFrameWriteFilter;
        }

        // We limit the number of non sync frames for supported decoders.
        var nonSyncPointLimiter = new NonSyncPointLimiter(this.maxNonSyncPointFrames);
        nonSyncPointLimiter.Output = mediaFrameFilter;
        mediaFrameFilter = nonSyncPointLimiter;

        // No backchannel is expected. The stream-parameter callback, which may be null, is
        // forwarded here.
        var configurationHttpRtspClient = new HttpRtspClientConfiguration(
            clientParameters,
            httpConnectionConfiguration,
            this.clockDriftSettings,
            this.maxRtpSequenceNumberGap,
            streamParameterReceived: streamParameterReceived,
            expectsBackchannel: false);

        // The service connects the thread to the head of the chain, which is the
        // NonSyncPointLimiter.
        this.httpRtspClientInitializerService.InitializeHttpRtspClient(
            filterThread,
            mediaFrameFilter,
            configurationHttpRtspClient);
    }

    /// <summary>
    /// Playback chain: the sync-point filter is applied whatever the encoding, and no
    /// non-sync-point limiter is added. mediaStartTime travels in the session parameters.
    /// </summary>
    private void BuildLocalStorageRtspFilters(
        ByteFilterThread filterThread,
        AxisCamera camera,
        string vapixRecordingId,
        DateTime mediaStartTime,
        IWriteFilter<MediaFrame> mediaFrameWriteFilter) {
        var initialVideoSyncPointFilter = new InitialVideoSyncPointFilter {
            Output = mediaFrameWriteFilter,
        };
        var rtspUri = VapixRtspUrlBuilder.GetPlaybackUrl(vapixRecordingId, camera); // The recording already carries its media stream parameters, so none are added to the URL.

        // No parameter names are requested and explorative image setup is off for playback.
        var clientParameters = new RtspClientSessionParameters(
            rtspUri,
            this.userAgentName,
            null,
            false,
            null,
            this.allowBasicAuthentication,
            mediaStartTime);

        var httpConnectionConfiguration = GetHttpConnectionConfiguration(camera, rtspUri);

        // Unlike the live path, no stream-parameter callback or backchannel flag is passed.
        var configurationHttpRtspClient = new HttpRtspClientConfiguration(
            clientParameters,
            httpConnectionConfiguration,
            this.clockDriftSettings,
            this.maxRtpSequenceNumberGap);

        this.httpRtspClientInitializerService.InitializeHttpRtspClient(
            filterThread,
            initialVideoSyncPointFilter,
            configurationHttpRtspClient);
    }

    private HttpConnectionConfiguration GetHttpConnectionConfiguration(AxisCamera camera, Uri rtspUrl) {
        var schemaValue = camera.GetSchemaValue();
        var uri = new UriBuilder(rtspUrl) {
            Scheme = schemaValue,
            Query = string.Empty,
            Fragment = string.Empty,
            Port = camera.Schema == SchemaMode.Http ? camera.HttpPort : camera.HttpsPort,
        }.Uri;
        var credentials = new NetworkCredential(camera.UserName, camera.Password);

        return new HttpConnectionConfiguration(
            uri,
            credentials,
            this.connectTimeout,
            this.keepConnectionTimeout,
            this.userAgentName,
            this.allowBasicAuthentication,
            camera.RemoteCertificateValidationCallback,
            camera.InterfaceId,
            proxy: camera.ProxyAddress);
    }

    /// <summary>
    /// The connector is both the thread's Source and Input. Its bytes flow to the multipart parser,
    /// then the JPEG frame parser, then the given filter, which is the format verifier.
    /// </summary>
    private void BuildMultipartHttpMjpegFilters(
        ByteFilterThread filterThread,
        AxisCamera camera,
        VideoConfiguration videoConfiguration,
        IWriteFilter<MediaFrame> mediaFrameWriteFilter) {
        var httpUrl = VapixMjpegUrlBuilder.GetUrl(camera, videoConfiguration);
        var credentials = new NetworkCredential(camera.UserName, camera.Password);

        var mjpegCameraConnector = new MjpegCameraConnector(
            new MjpegCameraConnectorParameters(
                httpUrl,
                credentials,
                this.connectTimeout,
                this.keepConnectionTimeout,
                this.userAgentName,
                this.allowBasicAuthentication,
                devInt: camera.InterfaceId,
                proxy: camera.ProxyAddress,
                remoteCertificateValidationCallback: camera.RemoteCertificateValidationCallback));
        var multipartMjpegParser = new MjpegMultipartParser();
        // Takes the keep-connection timeout and the clock-drift tolerance from this instance's
        // settings.
        var jpegFrameParser = new JpegFrameParser(this.keepConnectionTimeout, this.clockDriftSettings.Tolerance);

        filterThread.Source = mjpegCameraConnector;
        filterThread.Input = mjpegCameraConnector;
        filterThread.Output = multipartMjpegParser;
        multipartMjpegParser.Output = jpegFrameParser;
        jpegFrameParser.Output = mediaFrameWriteFilter;
    }
}
