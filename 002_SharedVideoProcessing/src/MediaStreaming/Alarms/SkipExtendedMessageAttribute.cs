namespace Shared.VideoProcessing.MediaStreaming.Alarms;

/// <summary>
///  Prevents sending of alarm properties
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public sealed class SkipExtendedMessageAttribute : Attribute
{
}
