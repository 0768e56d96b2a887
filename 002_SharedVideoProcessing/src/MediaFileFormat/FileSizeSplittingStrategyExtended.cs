/*
 * Reports whether a writer has reached a soft or a hard size limit by comparing its current
 * position with two limits fixed at construction.
 */
namespace Shared.VideoProcessing.MediaFileFormat
{
    public class FileSizeSplittingStrategyExtended : IFileSplittingStrategyExtended
    {
		private readonly long desiredMaxFileSize;
        private readonly long requiredMaxFileSize;

        public FileSizeSplittingStrategyExtended(long desiredMaxFileSize, long requiredMaxFileSize)
        {
            this.desiredMaxFileSize = desiredMaxFileSize;
			this.requiredMaxFileSize = requiredMaxFileSize;
        }

        public bool ShouldSplitFile(IMediaFormatWriter writer)
        {
            return writer.CurrentPosition >= desiredMaxFileSize;
        }

        public bool MustSplitFile(IMediaFormatWriter writer)
        {
            // The check is inclusive: with a limit of 100, a position of exactly 100 already
            // returns true.
            return writer.CurrentPosition >= requiredMaxFileSize;
        }
    }
}
