using Axis.Core.Contracts;
using Axis.MediaStreaming;

namespace Shared.VideoProcessing.MediaStreaming.Alarms;

/// <summary>
/// Identifies the connected MediaException static property exception type.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public sealed class StreamingEventTypeExceptionAttribute : Attribute
{
    /// <summary>
    /// Constructs a StreamingEventTypeException attribute. </summary>
    /// <param name="exceptionType">The type of the connected exception.</param>
    /// <exception cref="ArgumentNullException"><paramref name="exceptionType"/> is null.</exception>
    /// <exception cref="ArgumentException">The <paramref name="exceptionType"/> must be a subclass of <see cref="MediaException"/>.</exception>
    public StreamingEventTypeExceptionAttribute(Type exceptionType)
    {
        Parameter.RequiresNotNull(exceptionType);
        // Only strict subclasses are accepted; passing MediaException itself fails, because
        // IsSubclassOf is false for the type itself.
        Parameter.Requires(exceptionType.IsSubclassOf(typeof(MediaException)));

        // GetStreamingEventType looks fields up by this type, so each exception type should be
        // tagged on at most one enum field.
        ExceptionType = exceptionType;
    }

    /// <summary>
    /// Gets the Type of the connected MediaException type.
    /// </summary>
    public Type ExceptionType { get; }
}
