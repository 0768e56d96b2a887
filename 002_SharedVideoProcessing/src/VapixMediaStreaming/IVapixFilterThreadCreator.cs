using Axis.MediaStreaming;
using Axis.MediaStreaming.RtspClient.HttpConnection;
using Axis.MediaStreaming.TimeMapping;

namespace Shared.VideoProcessing.VapixMediaStreaming
{
    /// <summary>
    /// Create FilterThreads based on configuration
    /// </summary>
    public interface IVapixFilterThreadCreator
    {
        /// <summary>
        /// Create a <see cref="IFilterThread" /> based on given parameters
        /// </summary>
        /// <param name="mediaFrameWriteFilter">The media frame write filter.</param>
        /// <param name="camera">The camera instance.</param>
        /// <param name="configuration">The media stream capture settings.</param>
        /// <returns>A instance of a <see cref="IFilterThread" /></returns>
        IFilterThread Create(IWriteFilter<MediaFrame> mediaFrameWriteFilter, AxisCamera camera, VapixMediaStreamConfiguration configuration);

        /// <summary>
        /// Create a <see cref="IFilterThread" /> based on given parameters
        /// </summary>
        /// <param name="mediaFrameWriteFilter">The media frame write filter.</param>
        /// <param name="camera">The camera instance.</param>
        /// <param name="configuration">The media stream capture settings.</param>
        /// <param name="mediaTimeMappingUpdated">A callback for when a media time mapping is updated.</param>
        /// <returns>A instance of a <see cref="IFilterThread" /></returns>
        IFilterThread Create(IWriteFilter<MediaFrame> mediaFrameWriteFilter, AxisCamera camera, VapixMediaStreamConfiguration configuration, StreamParameterReceivedAction streamParameterReceived, MediaTimeMappingUpdated mediaTimeMappingUpdated = null);

        /// <summary>
        /// Create a <see cref="IFilterThread" /> for recording formatter, id based recording
        /// </summary>
        /// <param name="mediaFrameWriteFilter">The media frame write filter.</param>
        /// <param name="camera">The camera instance.</param>
        /// <param name="vapixRecordingId">The recordingToken</param>
        /// <param name="mediaStartTime">The media start time.</param>
        /// <returns>A instance of a <see cref="IFilterThread" /></returns>
        IFilterThread Create(IWriteFilter<MediaFrame> mediaFrameWriteFilter, AxisCamera camera, string vapixRecordingId, System.DateTime mediaStartTime);
    }
}
