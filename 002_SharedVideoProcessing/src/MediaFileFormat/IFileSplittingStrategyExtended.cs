/*
 * Contract separating an advisable file split from a required one, both judged from a writer.
 */
namespace Shared.VideoProcessing.MediaFileFormat
{
    public interface IFileSplittingStrategyExtended
    {
        bool ShouldSplitFile(IMediaFormatWriter writer);

        bool MustSplitFile(IMediaFormatWriter writer);
    }
}
