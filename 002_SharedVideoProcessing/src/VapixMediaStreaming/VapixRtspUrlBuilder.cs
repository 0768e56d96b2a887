/*
 * Builds RTSP URLs for an Axis camera for live streaming, recording playback and metadata
 * streaming. For live streams, generation 2 firmware gets the fixed mpeg4 path. Other cameras get
 * an axis-media URL whose query is built in a UrlQueryParts from the stream profile, video, audio,
 * analytics and failover settings, in that order. Playback and metadata use fixed query strings
 * placed into the same axis-media template. Enum values outside the handled cases, and unsupported
 * encoding choices, throw instead of being skipped.
 */
using System;
using System.Globalization;
using System.Text;
using Axis.Core.Contracts;
using Axis.Core.Logging;
using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;
using Shared.VideoProcessing.VapixMediaStreaming.Private;
using static Shared.VideoProcessing.VapixMediaStreaming.Private.MediaUrlParameters;

namespace Shared.VideoProcessing.VapixMediaStreaming
{
	public static class VapixRtspUrlBuilder
	{
		/// <summary>
		/// Firmware generation that is routed to the mpeg4 path URL instead of axis-media.
		/// </summary>
		private const short VapixTwoCameraGeneration = 2;

		/// <summary>
		/// {0} is the camera address. {1} is the one-based view number in the mpeg4 format and the
		/// whole query string in the axis-media format.
		/// </summary>
		private static readonly CompositeFormat Mpeg4UrlFormat = CompositeFormat.Parse("rtsp://{0}/mpeg4/{1}/media.amp");
		private static readonly CompositeFormat AxisMediaUrlFormat = CompositeFormat.Parse("rtsp://{0}/axis-media/media.amp?{1}");

		/// <summary>
		///     Gets the RTSP URL used for live streaming.
		/// </summary>
		/// <param name="configuration">RTSP media configuration. Cannot be null.</param>
		/// <param name="camera">Camera to connect to. Cannot be null.</param>
		/// <returns> The RTSP URL used for live streaming</returns>
		public static Uri GetLiveUrl(VapixMediaStreamConfiguration configuration, AxisCamera camera)
		{
			Parameter.RequiresNotNull(configuration, nameof(configuration));
			Parameter.RequiresNotNull(camera, nameof(camera));

			if (!SupportsAxisMediaUrl(camera))
			{
				return GetMpeg4Url(camera, configuration.VideoConfiguration);
			}

			return GetAxisMediaUrl(configuration, camera);
		}

		/// <summary>
		///     Gets the RTSP URL used for recording playback.
		/// </summary>
		/// <param name="recordingId">The AXIS recordingId. Cannot be null.</param>
		/// <param name="camera">Camera to connect to. Cannot be null. </param>
		/// <returns> The RTSP URL used for recording playback </returns>
		public static Uri GetPlaybackUrl(string recordingId, AxisCamera camera)
		{
			// For recording id abc the query becomes recordingid=abc&pull=1, with the id placed as
			// given.
			var queryString = string.Format(CultureInfo.InvariantCulture, "recordingid={0}&pull=1", recordingId);
			return GetAxisMediaUrl(camera, queryString);
		}

		/// <summary>
		///     Gets the RTSP URL used for metadata streaming.
		/// </summary>
		/// <param name="applicationDataConfiguration">RTSP application data configuration</param>
		/// <param name="camera">Camera to connect to. Cannot be null. </param>
		/// <returns> The RTSP URL used for metadata streaming </returns>
		/// <exception cref="ArgumentException">
		///     Thrown if the specified <see cref="ApplicationDataConfiguration.ApplicationDataFormat" />
		///     is not supported.
		/// </exception>
		public static Uri GetMetadataUrl(ApplicationDataConfiguration applicationDataConfiguration, AxisCamera camera)
		{
			// Only the metadata format is accepted, and any other format throws before a URL is
			// built.
			if (applicationDataConfiguration.ApplicationDataFormat != ApplicationDataFormat.MetadataFormat)
			{
				throw new ArgumentException(
					string.Format(CultureInfo.InvariantCulture,
						"Format {0} is not supported. The Metadata URL can only be used by the metadata format.",
						ApplicationDataFormatConverter.ToText(applicationDataConfiguration.ApplicationDataFormat)), nameof(applicationDataConfiguration));
			}

			// Video and audio are turned off, and metadata and events are turned on. The
			// subscription filters are appended as they are after the fixed parts.
			var queryString = "video=0&audio=0&metadata=1&event=on&" + applicationDataConfiguration.SubscriptionFilters;
			return GetAxisMediaUrl(camera, queryString);
		}

		private static bool SupportsAxisMediaUrl(AxisCamera camera)
		{
			// An unknown generation is logged and treated as supporting axis-media, so only a
			// known generation 2 falls back to the mpeg4 URL.
			if (camera.FirmwareGeneration == null)
			{
				Log.Warn("Unknown firmware version");
				return true;
			}
			return camera.FirmwareGeneration != VapixTwoCameraGeneration;
		}

		private static Uri GetMpeg4Url(AxisCamera camera, VideoConfiguration videoConfiguration)
		{
			// The mpeg4 path carries only the address and view number, so it is built only for
			// Mpeg4 video. A null video configuration or any other encoding throws.
			if (videoConfiguration != null && videoConfiguration.EncodingConfiguration.Encoding == VideoEncoding.Mpeg4)
			{
				return new Uri(string.Format(CultureInfo.InvariantCulture, Mpeg4UrlFormat,
					camera.Address, videoConfiguration.Source.VideoViewIndex + 1));
			}

			throw new GeneralMediaException("The Vapix 2 RTSP URL type can only be used with MPEG-4");
		}

		private static Uri GetAxisMediaUrl(VapixMediaStreamConfiguration configuration, AxisCamera camera)
		{
			var queryParts = new UrlQueryParts();
			// When a stream profile is set, it is the first query part, ahead of all video parts.
			if (configuration.Profile != null)
			{
				queryParts.Add(StreamProfileParameter, configuration.Profile);
			}

			// A video part is always added, either video=0 or at least camera=N, so the list is
			// never empty when it is joined. Example: view 0, H264, 15 fps and 640x480 with
			// Unessential audio and no analytics gives
			// camera=1&videocodec=h264&fps=15&resolution=640x480.
			AddVideoParameters(queryParts, configuration.VideoConfiguration);
			AddAudioParameters(queryParts, configuration.AudioRequest, configuration.AudioChannel);
			AddAnalyticsParameters(queryParts, configuration.AnalyticsRequest);
			if (configuration.IsFailoverRecordingRequested)
			{
				AddFailoverParameter(queryParts);
			}
			return GetAxisMediaUrl(camera, queryParts.ToString());
		}

		private static void AddAudioParameters(UrlQueryParts queryParts, AudioRequest audioRequest, int? audioChannel)
		{
			switch (audioRequest)
			{
				// AudioRequired writes audio=1 plus an optional channel. NoAudio writes audio=0,
				// Unessential writes nothing, and any other value throws.
				case AudioRequest.AudioRequired:
					queryParts.Add(HasAudioParameter, EnabledValue);
					AddAudioChannelParameters(queryParts, audioChannel);
					break;
				case AudioRequest.NoAudio:
					queryParts.Add(HasAudioParameter, DisabledValue);
					break;
				case AudioRequest.Unessential:
					break;
				default:
					throw Asserter.FailException("Invalid audio request: {0}", audioRequest);
			}
		}

		private static void AddAudioChannelParameters(UrlQueryParts queryParts, int? audioChannel)
		{
			if (audioChannel != null)
			{
				// Channels are zero-based in the configuration and one-based in the URL, so
				// channel 0 becomes audiochannel=1.
				queryParts.Add(AudioChannelParameter, audioChannel.Value + 1);
			}
		}

		private static void AddAnalyticsParameters(UrlQueryParts queryParts, AnalyticsRequest analyticsRequest)
		{
			// BoundingBox maps to analytics=box and Polygon to analytics=polygon. NoAnalytics adds
			// nothing, and any other value throws.
			switch (analyticsRequest)
			{
				case AnalyticsRequest.BoundingBox:
					queryParts.Add(AnalyticsParameter, BoundingBoxValue);
					break;
				case AnalyticsRequest.Polygon:
					queryParts.Add(AnalyticsParameter, PolygonValue);
					break;
				case AnalyticsRequest.NoAnalytics:
					break; 
				default:
					throw Asserter.FailException("Invalid analytics request: {0}", analyticsRequest);
			}
		}
		
		private static void AddVideoParameters(UrlQueryParts queryParts, VideoConfiguration videoConfiguration)
		{
			// A null video configuration turns video off explicitly with video=0 rather than
			// leaving the part out.
			if (videoConfiguration == null)
			{
				queryParts.Add("video", DisabledValue);
			}
			else
			{
				AddVideoEnabledParameters(queryParts, videoConfiguration);
			}
		}

		private static void AddVideoEnabledParameters(
			UrlQueryParts queryParts,
			VideoConfiguration videoConfiguration)
		{
			Parameter.RequiresNotNull(videoConfiguration);

			// View indexes start at 0 but the camera parameter starts at 1, so view 0 becomes
			// camera=1.
			queryParts.Add(
				CameraParameter,
				videoConfiguration.Source.VideoViewIndex + 1);

			// Mpeg4 gets only the codec part, with no fps, key frame, resolution or compression
			// parts. This also keeps it away from the key frame check that rejects Mpeg4.
			if (videoConfiguration.EncodingConfiguration.Encoding == VideoEncoding.Mpeg4)
			{
				queryParts.Add(VideoCodecParameter, GetVideoFormatString(VideoEncoding.Mpeg4));
			}
			else
			{
				AddVideoConfigParameters(queryParts, videoConfiguration);
			}
			
			// Overlay parts come after all encoding parts and are written for every encoding,
			// Mpeg4 included.
			if (videoConfiguration.OverlayConfiguration != null)
			{
				AddOverlayParameters(queryParts, videoConfiguration.OverlayConfiguration);
			}
		}

		private static Uri GetAxisMediaUrl(AxisCamera camera, string queryString)
		{
			return new Uri(
					string.Format(CultureInfo.InvariantCulture, AxisMediaUrlFormat,
					camera.Address, queryString));
		}
		
		private static void AddVideoConfigParameters(UrlQueryParts queryParts, VideoConfiguration configuration)
		{
			Parameter.RequiresNotNull(configuration);

			var encodingConfiguration = configuration.EncodingConfiguration;

			// No videocodec part is written for Jpeg. Every other encoding is mapped through
			// GetVideoFormatString, which throws for encodings it does not list.
			if (encodingConfiguration.Encoding != VideoEncoding.Jpeg)
			{
				queryParts.Add(VideoCodecParameter, GetVideoFormatString(encodingConfiguration.Encoding));
			}

			if (configuration.TargetFrameRate != null)
			{
				int value;

				// MaxTargetFrameRate is 0, so a requested 0 is written as fps=0. Positive rates
				// are rounded up, so 12.5 becomes fps=13. Negative rates and NaN fail both tests
				// and throw.
				if (configuration.TargetFrameRate == VideoConfiguration.MaxTargetFrameRate)
				{
					value = 0;
				}
				else if (configuration.TargetFrameRate > 0)
				{
					value = (int)Math.Ceiling(configuration.TargetFrameRate.Value);
				}
				else
				{
					throw new GeneralMediaException($"Invalid target frame rate requested: {configuration.TargetFrameRate}");
				}

				queryParts.Add(FrameRateParameter, value);
			}

			SetVideoKeyFrameParameters(queryParts, encodingConfiguration);

			var resolution = encodingConfiguration.Resolution;
			// Key frame, resolution and compression parts follow fps in that order. An empty
			// resolution string is omitted just like null.
			if (!string.IsNullOrEmpty(resolution))
			{
				queryParts.Add(ResolutionParameter, resolution);
			}
			
			var compression = encodingConfiguration.Compression;
			if (compression.HasValue)
			{
				queryParts.Add(CompressionParameter, compression.Value);
			}

		}

		private static void SetVideoKeyFrameParameters(UrlQueryParts queryParts, VideoEncodingConfiguration encodingConfiguration)
		{
			// A null interval writes nothing for any encoding, so the encoding checks below apply
			// only when an interval is set.
			if (encodingConfiguration.KeyFrameInterval == null)
			{
				return;
			}

			switch (encodingConfiguration.Encoding)
			{
				case VideoEncoding.Mjpeg:
				case VideoEncoding.Mpeg4:
					throw new GeneralMediaException("Video key frame interval cannot be set for video encoding " +
					                                VideoEncodingConverter.ToText(encodingConfiguration.Encoding) + ". " +
					                                "Use VapixMediaConfiguration.DefaultVideoKeyFrameInterval.");
				case VideoEncoding.H264:
				case VideoEncoding.H265:
					// Example: H264 with interval 32 writes videokeyframeinterval=32. Mjpeg and
					// Mpeg4 throw, and so does any encoding not listed here, Av1 among them.
					queryParts.Add(VideoKeyFrameIntervalParameter, encodingConfiguration.KeyFrameInterval.Value);
					break;
				default:
					throw new GeneralMediaException($"Unknown video encoding: {encodingConfiguration.Encoding}");
			}
		}

		private static void AddOverlayParameters(UrlQueryParts queryParts, VideoOverlayConfiguration configuration)
		{
			// Each overlay flag is written only when it has a value: true becomes 1, false becomes
			// 0, and null omits the part.
			if (configuration.ShowClock.HasValue)
			{
				queryParts.Add(ShowClockParameter, GetEnabledOrDisabledValue(configuration.ShowClock.Value));
			}

			if (configuration.ShowDate.HasValue)
			{
				queryParts.Add(ShowDateParameter, GetEnabledOrDisabledValue(configuration.ShowDate.Value));
			}

			if (configuration.ShowText.HasValue)
			{
				queryParts.Add(ShowTextParameter, GetEnabledOrDisabledValue(configuration.ShowText.Value));
			}

			if (configuration.ShowImage.HasValue)
			{
				queryParts.Add(ShowOverlayImageParameter, GetEnabledOrDisabledValue(configuration.ShowImage.Value));
			}
		}

		private static void AddFailoverParameter(UrlQueryParts queryParts)
		{
			// Added only when failover recording is requested, always with the fixed value 0.
			queryParts.Add("failoverrecordinglength", 0);
		}

		private static string GetVideoFormatString(VideoEncoding encoding)
		{
			switch (encoding)
			{
				case VideoEncoding.Mjpeg:
					return MjpegVideoCodec;
				case VideoEncoding.Mpeg4:
					return Mpeg4VideoCodec;
				case VideoEncoding.H264:
					return H264VideoCodec;
				case VideoEncoding.H265:
					return H265VideoCodec;
				case VideoEncoding.Av1:
					return Av1VideoCodec;
				default:
					throw Asserter.FailException("Unsupported video encoding: {0}", encoding);
			}
		}

		private static string GetEnabledOrDisabledValue(bool value)
		{
			return value ? EnabledValue : DisabledValue;
		}
	}
}
