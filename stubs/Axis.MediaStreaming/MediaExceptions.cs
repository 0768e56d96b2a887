// Stand-in for the vendor media framework Axis.MediaStreaming (not served by any registry):
// the media exception family: the base type and the kinds of failure.
namespace Axis.MediaStreaming
{
    public abstract class MediaException : Exception
    {
        protected MediaException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}

namespace Axis.MediaStreaming.MediaExceptions
{
    public class GeneralMediaException(string message, Exception innerException = null) : MediaException(message, innerException);

    public class ParseMediaException(string message, Exception innerException = null) : MediaException(message, innerException);

    public class ByteSerializationMediaException(string message, Exception innerException = null) : MediaException(message, innerException);

    public class UnsupportedVersionMediaException(string message, Exception innerException = null) : MediaException(message, innerException);

    public class WriteMediaException(string message, Exception innerException = null) : MediaException(message, innerException);

    public class ReadMediaException(string message, Exception innerException = null) : MediaException(message, innerException);

    public class UnauthorizedAccessMediaException(string message, Exception innerException = null) : MediaException(message, innerException);

    public class NetworkMediaException(string message, Exception innerException = null) : MediaException(message, innerException);

    public class TimeMediaException(string message, Exception innerException = null) : MediaException(message, innerException);

    public class CodeErrorMediaException(string message, Exception innerException = null) : MediaException(message, innerException);

    public class HttpMediaException(string message, Exception innerException = null) : MediaException(message, innerException);

    public class AuthenticationMediaException(string message, Exception innerException = null) : MediaException(message, innerException);

    public class ContactMediaException(string message, Exception innerException = null) : MediaException(message, innerException);

    public class EbmlSerializationMediaException(string message, Exception innerException = null) : MediaException(message, innerException);

    public class EndOfMediaException(string message, Exception innerException = null) : MediaException(message, innerException);

    public class InterleaverQueueExceededMediaException(string message, Exception innerException = null) : MediaException(message, innerException);

    public class MissingDataMediaException(string message, Exception innerException = null) : MediaException(message, innerException);

    public class RtpMediaException(string message, Exception innerException = null) : MediaException(message, innerException);

    public class RtspMediaException(string message, Exception innerException = null) : MediaException(message, innerException);

    public class SdpMediaException(string message, Exception innerException = null) : MediaException(message, innerException);

    public class ServerMediaException(string message, Exception innerException = null) : MediaException(message, innerException);

    public class AsfWriteMediaException(string message, Exception innerException = null) : MediaException(message, innerException);

    public class UnsupportedVideoCodecMediaException(string message, Exception innerException = null) : MediaException(message, innerException);

    public class UnsupportedAudioCodecMediaException(string message, Exception innerException = null) : MediaException(message, innerException);

    public class ClientApiMediaException(string message, Exception innerException = null) : MediaException(message, innerException);

    public class FfmpegMediaException(string message, Exception innerException = null) : MediaException(message, innerException);
}
