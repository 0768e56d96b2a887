namespace Shared.VideoProcessing.VapixMediaStreaming
{
    /// <summary>
    /// Instructs VapixMediaStream abstraction if to include or ignore analytics metadata
    /// </summary>
    public enum AnalyticsRequest
    {
        /// <summary>
        /// Analytics data is not needed
        /// </summary>
        NoAnalytics,
        /// <summary>
        /// Object analytics data is required in bounding box format
        /// </summary>
        BoundingBox,
        /// <summary>
        /// Object analytics data is required in polygon format
        /// </summary>
        Polygon
    }
}
