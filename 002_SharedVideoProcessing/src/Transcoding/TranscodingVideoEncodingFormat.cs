/*
 * Names the video encoding choices for transcoding.
 */
namespace Shared.VideoProcessing.Transcoding
{
    public enum TranscodingVideoEncodingFormat
    {
        /// <summary>
        /// Being first, this is zero and the enum's default value.
        /// </summary>
        Automatic,
        H264,
        Mjpeg
    }
}
