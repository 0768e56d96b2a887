namespace Shared.VideoProcessing.MediaStreaming.Alarms;

/// <summary>
/// Marker attribute to mark an StreamingServiceStatusEventType enum as a warning.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public sealed class StreamingEventTypeWarningAttribute : Attribute
{
}
