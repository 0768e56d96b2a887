namespace Shared.VideoProcessing.MediaStreaming;

/// <summary>
/// Contains constant keywords, parameter names and parameter values
/// used in AXIS media streaming URIs.
/// </summary>
public static class MediaStreamingUriConstants
{
    #region Parameters

    /// <summary>
    /// Values accepted by the mode parameter.
    /// </summary>
    public const string LiveViewMode = "liveview";
    public const string PlaybackMode = "playback";
    public const string AnalyticsMode = "analytics";
    public const string AudioTransmitMode = "audiotransmit";

    /// <summary>
    /// Streaming mode. For example active live view mode or playback mode.
    /// </summary>
    public const string ModeParameter = "mode";

    /// <summary>
    /// Session ID used to demultiplex sessions sharing a same TCP connection.
    /// </summary>
    public const string SessionParameter = "session";

    /// <summary>
    /// Token value for authentication and authorization.
    /// </summary>
    public const string TokenParameter = "token";

    /// <summary>
    /// Playback start position.
    /// </summary>
    public const string PositionParameter = "position";

    /// <summary>
    /// Playback duration.
    /// </summary>
    public const string DurationParameter = "duration";

    /// <summary>
    /// Camera ID for data source.
    /// </summary>
    public const string CameraIdParameter = "camera";

    /// <summary>
    /// Quality level of the stream.
    /// </summary>
    public const string QualityLevelParameter = "quality";

    /// <summary>
    /// Flag to select whether audio frames should be included in live view (true or false).
    /// </summary>
    public const string UseAudioIfAvailableParameter = "audio";

    /// <summary>
    /// The start sequence number for streaming. If parameter is not specified, the streaming starts
    /// from the last frame in buffer.
    /// </summary>
    public const string SequenceParameter = "sequence";

    /// <summary>
    /// Start time for Playback, for instance: 2012-10-28-140116-616992Z.
    /// </summary>
    public const string StartTimeParameter = "start";

    /// <summary>
    /// End time for playback, for instance: 2012-10-28-140516-616992Z.
    /// </summary>
    public const string EndTimeParameter = "end";

    /// <summary>
    /// Playback camera frame prerolling parameter (true or false).
    /// </summary>
    public const string UseFramePrerollingParameter = "prerolling";

    /// <summary>
    /// Recorded Playback rate. The value 1000 means 1x. The value 5000 will provide Playback rate at 5 times "normal speed".
    /// </summary>
    public const string RateParameter = "rate";

    /// <summary>
    /// Enable / Disable datarate limiting.
    /// </summary>
    public const string DataRateLimitParameter = "dataRateLimit";

    /// <summary>
    /// Frame rate limit in fps.
    /// </summary>
    public const string FrameRateLimitParameter = "frameRateLimit";

    /// <summary>
    /// Recording ID for the video source when streaming remote multisensor recording.
    /// </summary>
    public const string RecordingIdParameter = "recordingId";

    /// <summary>
    /// An Analytics parameter begins with a X_AXIS_ prefix.
    /// </summary>
    public const string XAxisParameterBeginning = "X_AXIS_";

    #endregion Parameters

    /// <summary>
    /// Format for start and end parameters, for example 2012-10-28-140116-616992Z; the six-digit
    /// fraction keeps microsecond precision and Z is written as-is, so times should be UTC.
    /// </summary>
    public const string DateFormat = "yyyy-MM-dd-HHmmss-ffffffZ";

    /// <summary>
    /// Typical Quality Levels supported by LiveView / PlayBack used for controlling bandwidth used by
    /// the streaming session.
    /// </summary>
    public const string QualityLevelHighValue = "high";

    /// <summary>
    /// Further fixed quality levels, alongside high.
    /// </summary>
    public const string QualityLevelMediumValue = "medium";
    public const string QualityLevelLowValue = "low";

    /// <summary>
    /// Quality level for the highest quality level bitrate the server has currently available.
    /// </summary>
    public const string QualityLevelHighestAvailableValue = "highestavailable";

    /// <summary>
    /// Quality level for the lowest quality level bitrate the server has currently available.
    /// </summary>
    public const string QualityLevelLowestAvailableValue = "lowestavailable";

    /// <summary>
    /// Quality level for the plugin manager for external streaming.
    /// </summary>
    public const string QualityLevelExternal = "external";

    /// <summary>
    /// Parameter name selecting whether metadata should be included.
    /// </summary>
    public const string UseMetadataIfAvailable = "metadata";

    /// <summary>
    /// Whether to show rendered overlays.
    /// </summary>
    public const string ShowOverlaysParameter = "showoverlays";

    /// <summary>
    /// Parameter name for discarding unused overlay layers.
    /// </summary>
    public const string DiscardUnusedRovlLayerParameter = "discardunusedrovllayer";
}
