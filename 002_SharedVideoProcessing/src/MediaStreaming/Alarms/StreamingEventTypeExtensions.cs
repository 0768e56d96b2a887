using System.Reflection;
using System.Runtime.CompilerServices;
using Axis.Core.Logging;
using Axis.MediaStreaming;
using JetBrains.Annotations;
using Shared.VideoProcessing.Properties;
using NotNullAttribute = System.Diagnostics.CodeAnalysis.NotNullAttribute;

namespace Shared.VideoProcessing.MediaStreaming.Alarms;

/// <summary>
/// Reads per-value metadata from attributes on the StreamingEventType enum fields through
/// reflection.
/// </summary>
public static class StreamingEventTypeExtensions
{
    /// <summary>
    /// Gets extended message string of StreamingServiceStatusEventType enum.
    /// </summary>
    /// <param name="value">This StreamingServiceStatusEventType enum.</param>
    /// <returns>Resource string or empty string is enum is missing resource.</returns>
    public static string GetEventTypeExtendedMessage(this StreamingEventType value)
    {
        // SkipExtendedMessage is checked first, so a value carrying both attributes returns empty
        // without logging the warning.
        if (value.SkipExtendedMessage())
        {
            return string.Empty;
        }

        if (value.AlwaysIgnoreSendEvent())
        {
            Log.Warn($"Stream alarm type '{value}' should not send an alarm");
            return string.Empty;
        }

        var attribute = value.GetEventTypeResourceAttribute();
        return attribute?.GetResourceString() ?? string.Empty;
    }

    /// <summary>
    /// Gets the StreamingServiceErrorEventType attribute from the associated StreamingServiceStatusEventType value.
    /// </summary>
    /// <param name="value">This StreamingServiceStatusEventType enum.</param>
    /// <returns>The attribute if found otherwise null.</returns>
    [CanBeNull]
    public static StreamingEventTypeResourceAttribute GetEventTypeResourceAttribute(this StreamingEventType value)
    {
        // Values that are not named members, such as undefined numbers or combined flags, have no
        // matching field, and null is returned.
        FieldInfo fieldInfo = typeof(StreamingEventType).GetField(value.ToString());
        if (fieldInfo == null)
        {
            return null;
        }

        return fieldInfo.GetCustomAttribute<StreamingEventTypeResourceAttribute>(false);
    }

    /// <summary>
    /// Tests if a StreamingServiceStatusEventType enum value is an exception type.
    /// </summary>
    /// <param name="value">This StreamingServiceStatusEventType enum.</param>
    /// <returns><c>True</c> if the value in enum is tagged as exception type, otherwise <c>False</c></returns>
    public static bool IsExceptionType(this StreamingEventType value)
    {
        // Unlike the other lookups, there is no null check on the field, so a value without a
        // named member throws here.
        StreamingEventTypeExceptionAttribute exceptionAttribute =
            typeof(StreamingEventType)
                .GetField(value.ToString())
                .GetCustomAttribute<StreamingEventTypeExceptionAttribute>(false);

        return exceptionAttribute != null;
    }

    /// <summary>
    /// Tests if a StreamingServiceStatusEventType enum value is a warning type.
    /// </summary>
    /// <param name="value">This StreamingServiceStatusEventType enum.</param>
    /// <returns><c>True</c> if the value in enum is tagged as warning type, otherwise <c>False</c></returns>
    public static bool IsWarningType(this StreamingEventType value)
    {
        StreamingEventTypeWarningAttribute warningAttribute =
            typeof(StreamingEventType)
                .GetField(value.ToString())
                .GetCustomAttribute<StreamingEventTypeWarningAttribute>(false);

        return warningAttribute != null;
    }

    /// <summary>
    ///  Gets the StreamingEventType of this MediaException exception.
    /// </summary>
    /// <param name="mediaException">This MediaException exception.</param>
    /// <returns>The associated StreamingEventType value.</returns>
    public static StreamingEventType GetStreamingEventType([NotNull] this MediaException mediaException)
    {
        return GetStreamingEventType(mediaException.GetType());
    }

    /// <summary>
    /// Gets the StreamingEventType enum of the associated MediaException exception type.
    /// </summary>
    /// <param name="mediaExceptionType">The MediaException exception type.</param>
    /// <returns>The associated StreamingEventType value.</returns>
    public static StreamingEventType GetStreamingEventType([NotNull] Type mediaExceptionType)
    {
        // SingleOrDefault throws if two enum fields map to the same exception type. The match is
        // on the exact type, so a subclass of a mapped exception does not match.
        var fieldInfo = typeof(StreamingEventType).GetFields().SingleOrDefault(fi =>
            fi.GetCustomAttribute<StreamingEventTypeExceptionAttribute>(false)?.ExceptionType == mediaExceptionType);

        if (fieldInfo != null && Enum.TryParse(fieldInfo.Name, out StreamingEventType eventType))
        {
            return eventType;
        }

        // Every MediaException type passed in must have exactly one tagged enum field, otherwise
        // this throws.
        throw new ArgumentException($"{nameof(StreamingEventType)} is missing for media exception: {mediaExceptionType}", nameof(mediaExceptionType));
    }

    /// <summary>
    ///  Should this StreamingEventType error be ignored.
    /// </summary>
    /// <param name="value">This StreamingEventType error.</param>
    /// <returns><c>True</c> if the value is tagged with <see cref="AlwaysIgnoreSendEventAttribute"/>.</returns>
    public static bool AlwaysIgnoreSendEvent(this StreamingEventType value)
    {
        // The null-conditional makes an unnamed value count as not ignored instead of throwing.
        AlwaysIgnoreSendEventAttribute always = typeof(StreamingEventType)
       .GetField(value.ToString())
       ?.GetCustomAttribute<AlwaysIgnoreSendEventAttribute>(false);

        if (always == null)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    ///  Should this StreamingEventType properties be included in the message.
    /// </summary>
    /// <param name="value">This StreamingEventType error.</param>
    /// <returns><c>True</c> if the value is tagged with <see cref="SkipExtendedMessageAttribute"/>.</returns>
    public static bool SkipExtendedMessage(this StreamingEventType value)
    {
        SkipExtendedMessageAttribute skip = typeof(StreamingEventType)
           .GetField(value.ToString())
           ?.GetCustomAttribute<SkipExtendedMessageAttribute>(false);

        if (skip == null)
        {
            return false;
        }

        return true;
    }
}
