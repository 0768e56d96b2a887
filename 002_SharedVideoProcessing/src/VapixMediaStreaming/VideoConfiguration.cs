using Axis.Core.Contracts;
using Axis.MediaStreaming;

namespace Shared.VideoProcessing.VapixMediaStreaming
{
	/// <summary>
	/// RTSP video streaming configuration.
	/// </summary>
	public class VideoConfiguration
	{
		/// <summary>
		/// Constructs an instance of the <see cref="VideoConfiguration"/> class.
		/// </summary>
		/// <param name="source">Source configuration</param>
		/// <param name="encodingConfiguration">Encoding configuration</param>
		/// <param name="targetFrameRate">Target frame rate</param>
		/// <param name="overlayConfiguration">Overlay configuration</param>
		public VideoConfiguration(VideoView source, VideoEncodingConfiguration encodingConfiguration, double? targetFrameRate = null, VideoOverlayConfiguration overlayConfiguration = null)
		{
			Parameter.RequiresNotNull(source, nameof(source));
			Parameter.RequiresNotNull(encodingConfiguration, nameof(encodingConfiguration));

			Source = source;
			EncodingConfiguration = encodingConfiguration;
			TargetFrameRate = targetFrameRate;
			OverlayConfiguration = overlayConfiguration;
		}
		
		/// <summary>
		/// Zero is a sentinel meaning "as fast as the camera can", not zero frames per second.
		/// </summary>
		public static double MaxTargetFrameRate => 0d;

		/// <summary>
		/// Gets the source configuration
		/// </summary>
		public VideoView Source { get; private set; }

		/// <summary>
		/// Gets the encoding configuration
		/// </summary>
		public VideoEncodingConfiguration EncodingConfiguration { get; private set; }

		/// <summary>
		/// Gets the target frame rate.
		/// </summary>
		/// <remarks>
		/// Null means that the camera sets the frame rate.
		/// <see cref="MaxTargetFrameRate"/> frames per second means the same as null but explicitly stating it to the camera.
		/// Any other positive value gives the specific frame rate.
		/// </remarks>
		public double? TargetFrameRate { get; private set; }

		/// <summary>
		/// Gets the overlay configuration.
		/// </summary>
		public VideoOverlayConfiguration OverlayConfiguration { get; private set; }
	}
}
