using Axis.Core.Contracts;
using Axis.MediaStreaming;

namespace Shared.VideoProcessing.VapixMediaStreaming
{
	/// <summary>
	/// RTSP video encoding configuration.
	/// </summary>
	public class VideoEncodingConfiguration
	{
		
		/// <summary>
		/// Constructs an instance of the <see cref="VideoEncodingConfiguration"/> class.
		/// </summary>
		/// <param name="encoding">Video encoding. Defaults to Jpeg</param>
		/// <param name="resolution">Video resolution. Null means the camera's native resolution. 
		/// The string is a concatenation of the width and height e.g. 320x240.
		/// Example values: null, 800x600, WxH, and  1600x900
		/// </param>
		/// <param name="compression">Video compression value. Null means the camera's default compression value.</param>
		/// <param name="keyFrameInterval">Determines the interval between key frames. 
		/// Null means using the default gop length.
		/// </param>
		public VideoEncodingConfiguration(
			VideoEncoding encoding = VideoEncoding.Jpeg,
			string resolution = null,
			int? compression = null,
			int? keyFrameInterval = null)
		{
			// Unknown has no URL form, so it is refused at construction.
			Parameter.Requires(encoding != VideoEncoding.Unknown);

			if (compression != null)
			{
				// Compression is limited to the inclusive range 0 to 100; null leaves the camera
				// default.
				Parameter.Requires(compression.Value >= 0 && compression.Value <= 100);
			}

			if (keyFrameInterval != null)
			{
				// Zero is allowed and is passed through unchanged to the URL.
				Parameter.Requires(keyFrameInterval.Value >= 0);
			}

			Encoding = encoding;
			// Not validated; the string goes into the URL as is, so it must already be in "WxH"
			// form.
			Resolution = resolution;
			Compression = compression;
			KeyFrameInterval = keyFrameInterval;
		}

		/// <summary>
		/// Gets the video encoding.
		/// </summary>
		public VideoEncoding Encoding { get; private set; }

		/// <summary>
		/// Gets the video resolution. 
		/// </summary>
		/// <remarks>
		/// Null means the camera's native resolution.
		/// The resolution is defined as a string of the form width X height (see RFC 2396) 
		/// </remarks>
		public string Resolution { get; private set; }

		/// <summary>
		/// Gets the video compression value.
		/// </summary>
		/// <remarks>
		/// Null means the camera's default compression value.
		/// </remarks>
		public int? Compression { get; private set; }

		/// <summary>
		/// Gets the interval between key frames in number of frames.
		/// Null means using the default key frame interval.
		/// </summary>
		public int? KeyFrameInterval { get; private set; }
	}
}
