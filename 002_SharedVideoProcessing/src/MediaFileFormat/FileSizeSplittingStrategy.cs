/*
 * Decides file splitting by comparing the media writer's current byte position against two limits.
 */
namespace Shared.VideoProcessing.MediaFileFormat
{
	public class FileSizeSplittingStrategy : IFileSplittingStrategy
	{
		public FileSizeSplittingStrategy(long desiredMaxFileSize, long requiredMaxFileSize)
		{
			DesiredFileSizeLimit = desiredMaxFileSize;
			RequiredMaxFileSize = requiredMaxFileSize;
		}

		public long DesiredFileSizeLimit { get; }
		private long RequiredMaxFileSize { get; }

		public bool ShouldSplitFile(IMediaFormatWriter writer)
		{
			return writer.CurrentPosition >= DesiredFileSizeLimit;
		}

		/// <summary>
		/// Both checks use &gt;=, so with limits 100 and 120, position 110 should split but need
		/// not.
		/// </summary>
		public bool MustSplitFile(IMediaFormatWriter writer)
		{
			return writer.CurrentPosition >= RequiredMaxFileSize;
		}
	}
}
