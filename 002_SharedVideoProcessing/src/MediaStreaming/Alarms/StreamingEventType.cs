using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;

namespace Shared.VideoProcessing.MediaStreaming.Alarms
{
    /// <summary>
    /// Mapping between alarm types and media exceptions
    /// </summary>
    public enum StreamingEventType
    {
        /// <summary>
        /// Maps the <see cref="GeneralMediaException"></see> to an <see cref="StreamingEventType" />
        /// </summary>
        [StreamingEventTypeException(typeof(GeneralMediaException))]
        [SkipExtendedMessage]
        General = 0,

        /// <summary>
        /// Maps the <see cref="HttpMediaException"></see> to an <see cref="StreamingEventType" />
        /// </summary>
        [StreamingEventTypeException(typeof(HttpMediaException))]
        [StreamingEventTypeResource(resourceTextId: "StreamAlarmType_Http")]
        Http,

        /// <summary>
        /// Maps the <see cref="AuthenticationMediaException"></see> to an <see cref="StreamingEventType" />
        /// </summary>
        [StreamingEventTypeException(typeof(AuthenticationMediaException))]
        [StreamingEventTypeResource(resourceTextId: "StreamAlarmType_Authentication")]
        Authentication,

        /// <summary>
        /// Maps the <see cref="ByteSerializationMediaException"></see> to an <see cref="StreamingEventType" />
        /// </summary>
        [StreamingEventTypeException(typeof(ByteSerializationMediaException))]
        [SkipExtendedMessage]
        ByteSerialization,

        /// <summary>
        /// Maps the <see cref="CodeErrorMediaException"></see> to an <see cref="StreamingEventType" />
        /// </summary>
        [StreamingEventTypeException(typeof(CodeErrorMediaException))]
        [SkipExtendedMessage]
        CodeError,

        /// <summary>
        /// Maps the <see cref="ContactMediaException"></see> to an <see cref="StreamingEventType" />
        /// </summary>
        [StreamingEventTypeException(typeof(ContactMediaException))]
        [StreamingEventTypeResource(resourceTextId: "StreamAlarmType_Network")]
        Contact,

        /// <summary>
        /// Maps the <see cref="EbmlSerializationMediaException"></see> to an <see cref="StreamingEventType" />
        /// </summary>
        [StreamingEventTypeException(typeof(EbmlSerializationMediaException))]
        [SkipExtendedMessage]
        EbmlSerialization,

        /// <summary>
        /// Maps the <see cref="EndOfMediaException"></see> to an <see cref="StreamingEventType" />
        /// </summary>
        [StreamingEventTypeException(typeof(EndOfMediaException))]
        [AlwaysIgnoreSendEvent]
        EndOfMedia,

        /// <summary>
        /// Maps the <see cref="InterleaverQueueExceededMediaException"></see> to an <see cref="StreamingEventType" />
        /// </summary>
        [StreamingEventTypeException(typeof(InterleaverQueueExceededMediaException))]
        [SkipExtendedMessage]
        InterleaverQueueExceeded,

        /// <summary>
        /// Maps the <see cref="MissingDataMediaException"></see> to an <see cref="StreamingEventType" />
        /// </summary>
        [StreamingEventTypeException(typeof(MissingDataMediaException))]
        [SkipExtendedMessage]
        MissingData,

        /// <summary>
        /// Maps the <see cref="NetworkMediaException"></see> to an <see cref="StreamingEventType" />
        /// </summary>
        [StreamingEventTypeException(typeof(NetworkMediaException))]
        [StreamingEventTypeResource(resourceTextId: "StreamAlarmType_Network")]
        Network,

        /// <summary>
        /// Maps the <see cref="ParseMediaException"></see> to an <see cref="StreamingEventType" />
        /// </summary>
        [StreamingEventTypeException(typeof(ParseMediaException))]
        [SkipExtendedMessage]
        Parse,

        /// <summary>
        /// Maps the <see cref="RtpMediaException"></see> to an <see cref="StreamingEventType" />
        /// </summary>
        [StreamingEventTypeException(typeof(RtpMediaException))]
        [SkipExtendedMessage]
        Rtp,

        /// <summary>
        /// Maps the <see cref="RtspMediaException"></see> to an <see cref="StreamingEventType" />
        /// </summary>
        [StreamingEventTypeException(typeof(RtspMediaException))]
        [SkipExtendedMessage]
        Rtsp,

        /// <summary>
        /// Maps the <see cref="SdpMediaException"></see> to an <see cref="StreamingEventType" />
        /// </summary>
        [StreamingEventTypeException(typeof(SdpMediaException))]
        [SkipExtendedMessage]
        Sdp,

        /// <summary>
        /// Maps the <see cref="ServerMediaException"></see> to an <see cref="StreamingEventType" />
        /// </summary>
        [StreamingEventTypeException(typeof(ServerMediaException))]
        [SkipExtendedMessage]
        Server,

        /// <summary>
        /// Maps the <see cref="TimeMediaException"></see> to an <see cref="StreamingEventType" />
        /// </summary>
        [StreamingEventTypeException(typeof(TimeMediaException))]
        [StreamingEventTypeResource(resourceTextId: "StreamAlarmType_Time")]
        Time,

        /// <summary>
        /// Maps the <see cref="UnauthorizedAccessMediaException"></see> to an <see cref="StreamingEventType" />
        /// </summary>
        [StreamingEventTypeException(typeof(UnauthorizedAccessMediaException))]
        [StreamingEventTypeResource(resourceTextId: "StreamAlarmType_UnauthorizedAccess")]
        UnauthorizedAccess,

        /// <summary>
        /// Maps the <see cref="AsfWriteMediaException"></see> to an <see cref="StreamingEventType" />
        /// </summary>
        [StreamingEventTypeException(typeof(AsfWriteMediaException))]
        [StreamingEventTypeResource(resourceTextId: "StreamAlarmType_Write")]
        AsfWrite,

        /// <summary>
        /// Maps the <see cref="UnsupportedVersionMediaException"></see> to an <see cref="StreamingEventType" />
        /// </summary>
        [StreamingEventTypeException(typeof(UnsupportedVersionMediaException))]
        [SkipExtendedMessage]
        UnsupportedVersion,

        /// <summary>
        /// Maps the <see cref="UnsupportedVideoCodecMediaException"></see> to an <see cref="StreamingEventType" />
        /// </summary>
        [StreamingEventTypeException(typeof(UnsupportedVideoCodecMediaException))]
        [SkipExtendedMessage]
        UnsupportedVideoCodec,

        /// <summary>
        /// Maps the <see cref="UnsupportedAudioCodecMediaException"></see> to an <see cref="StreamingEventType" />
        /// </summary>
        [StreamingEventTypeException(typeof(UnsupportedAudioCodecMediaException))]
        [SkipExtendedMessage]
        UnsupportedAudioCodec,

        /// <summary>
        /// Maps the <see cref="WriteMediaException"></see> to an <see cref="StreamingEventType" />
        /// </summary>
        [StreamingEventTypeException(typeof(WriteMediaException))]
        [StreamingEventTypeResource(resourceTextId: "StreamAlarmType_Write")]
        Write,

        /// <summary>
        /// Maps the <see cref="ReadMediaException"></see> to an <see cref="StreamingEventType" />
        /// </summary>
        [StreamingEventTypeException(typeof(ReadMediaException))]
        [SkipExtendedMessage]
        Read,

        /// <summary>
        /// Used for removing MediaFrameInterleaverBuffer
        /// </summary>
        [StreamingEventTypeWarning]
        [SkipExtendedMessage]
        MediaFrameInterleaverBufferRemoved,

        /// <summary>
        /// Used for missing media stream
        /// </summary>
        [StreamingEventTypeWarning]
        [SkipExtendedMessage]
        MissingMedia,

        /// <summary>
        /// Maps the <see cref="ClientApiMediaException"></see> to an <see cref="StreamingEventType" />
        /// </summary>
        [StreamingEventTypeException(typeof(ClientApiMediaException))]
        [AlwaysIgnoreSendEvent]
        ClientApi,

        /// <summary>
        /// Maps the <see cref="FfmpegMediaException"></see> to an <see cref="StreamingEventType" />
        /// </summary>
        [StreamingEventTypeException(typeof(FfmpegMediaException))]
        [SkipExtendedMessage]
        Ffmpeg,
    }
}
