using Axis.MediaStreaming;

namespace Shared.VideoProcessing.MediaStreaming
{
	/// <summary>
	/// Model set of filters
	/// </summary>
	public class FileLoopingFilters
	{
		/// <summary>
		/// Sets filter for reading source
		/// </summary>
		public IMediaFrameReadFilter ReadFilter { get; set; }

		/// <summary>
		/// Sets source filter
		/// </summary>
		public ISourceFilter SourceFilter { get; set; }
	}
}
