namespace Shared.VideoProcessing.MediaStreaming.Alarms;

/// <summary>
///  Prevents sending of alarm
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public sealed class AlwaysIgnoreSendEventAttribute : Attribute;
