/*
 * Holds the query parameter names and values that the RTSP URL builder writes into axis-media
 * URLs. Keeping them as read-only strings here means every part of a query is spelled in one
 * place.
 */
namespace Shared.VideoProcessing.VapixMediaStreaming.Private
{
	internal static class MediaUrlParameters
	{
		public static readonly string CameraParameter = "camera";
		public static readonly string FrameRateParameter = "fps";
		public static readonly string ResolutionParameter = "resolution";
		public static readonly string CompressionParameter = "compression";
		public static readonly string RotationParameter = "rotation";
		public static readonly string VideoCodecParameter = "videocodec";
		public static readonly string StreamProfileParameter = "streamprofile";

		/// <summary>
		/// Codec values written after videocodec=. The builder's encoding switch picks one for each
		/// VideoEncoding, and no codec part is written for Jpeg.
		/// </summary>
		public static readonly string MjpegVideoCodec = "jpeg";
		public static readonly string Mpeg4VideoCodec = "mpeg4";
		public static readonly string H264VideoCodec = "h264";
		public static readonly string H265VideoCodec = "h265";
		public static readonly string Av1VideoCodec = "av1";

		public static readonly string VideoKeyFrameIntervalParameter = "videokeyframeinterval";

		public static readonly string HasAudioParameter = "audio";
		public static readonly string AudioChannelParameter = "audiochannel";
		public static readonly string AnalyticsParameter = "analytics";
		public static readonly string BoundingBoxValue = "box";
		public static readonly string PolygonValue = "polygon";

		public static readonly string ShowClockParameter = "clock";
		public static readonly string ShowDateParameter = "date";
		public static readonly string ShowTextParameter = "text";
		public static readonly string ShowOverlayImageParameter = "overlayimage";
		/// <summary>
		/// Flag values for audio, video and overlay parts: off or false maps to 0, and on or true
		/// maps to 1.
		/// </summary>
		public static readonly string DisabledValue = "0";
		public static readonly string EnabledValue = "1";
	}
}
