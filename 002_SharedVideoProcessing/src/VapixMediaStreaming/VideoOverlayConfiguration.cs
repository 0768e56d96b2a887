namespace Shared.VideoProcessing.VapixMediaStreaming
{
	/// <summary>
	/// Video overlay options.
	/// </summary>
	public class VideoOverlayConfiguration
	{
		/// <summary>
		/// Constructs an instance of the <see cref="VideoOverlayConfiguration"/> class.
		/// </summary>
		/// <param name="showClock">Show clock in the video. True means show the clock overlay.</param>
		/// <param name="showDate">Show date in the video. True means show the date overlay.</param>
		/// <param name="showText">Show text in the video. True means show the text overlay.</param>
		/// <param name="showImage">Show image in the video. True means show the image overlay.</param>
		public VideoOverlayConfiguration(
			bool? showClock = null,
			bool? showDate = null,
			bool? showText = null,
			bool? showImage = null
			)
		{
			// Each flag is three-state: null sends nothing and keeps the camera setting, true
			// sends "1", false sends "0".
			ShowClock = showClock;
			ShowDate = showDate;
			ShowText = showText;
			ShowImage = showImage;
		}

		/// <summary>
		/// Gets the show clock.
		/// </summary>
		public bool? ShowClock { get; private set; }

		/// <summary>
		/// Gets the show date.
		/// </summary>
		public bool? ShowDate { get; private set; }

		/// <summary>
		/// Gets the show text.
		/// </summary>
		public bool? ShowText { get; private set; }

		/// <summary>
		/// Gets whether to show an image overlay.
		/// </summary>
		public bool? ShowImage { get; private set; }
	}
}
