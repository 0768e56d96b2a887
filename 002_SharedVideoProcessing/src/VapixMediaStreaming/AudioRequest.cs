namespace Shared.VideoProcessing.VapixMediaStreaming
{
    /// <summary>
    /// Instructs VapixMediaStream abstraction if to include or ignore audio data
    /// </summary>
    public enum AudioRequest
    {
        /// <summary>
        /// Audio data is required
        /// </summary>
        AudioRequired,
        /// <summary>
        /// Audio data is not needed
        /// </summary>
        NoAudio,
        /// <summary>
        /// Audio data is useful but not required
        /// </summary>
        Unessential
    }
}
