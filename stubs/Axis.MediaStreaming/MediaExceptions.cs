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
}
