using Axis.Core.Contracts;

namespace Shared.VideoProcessing.VapixMediaStreaming
{
	/// <summary>
	/// Video configuration for a single video view.
	/// </summary>
	public class VideoView
	{
		/// <summary>
		/// Constructor for <see cref="VideoView"/>
		/// </summary>
		/// <param name="videoViewIndex">The index of the video view. Default is the first video view 0.</param>
		public VideoView(int videoViewIndex = 0)
		{
			// Negative indices are refused because the URL uses index + 1, which must be at least
			// 1.
			Parameter.Requires(videoViewIndex >= 0);
			VideoViewIndex = videoViewIndex;
		}

		/// <summary>
		/// Gets the index of the video view. Default is the first video view 0.
		/// </summary>
		public int VideoViewIndex { get; private set; }
	}
}
