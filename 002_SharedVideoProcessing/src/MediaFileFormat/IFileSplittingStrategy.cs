namespace Shared.VideoProcessing.MediaFileFormat;

/// <summary>
/// Decides when a recording writer should move to a new file, with a soft and a hard size rule.
/// </summary>
public interface IFileSplittingStrategy
{
    /// <summary>
    /// File size, in bytes, the strategy aims to stay within.
    /// </summary>
    long DesiredFileSizeLimit { get; }

    /// <summary>
    /// Query if the current writer should be split into a new one because it is
    /// becoming too large.
    /// </summary>
    /// <param name="writer">writer.</param>
    /// <returns>true if it should be split.</returns>
    bool ShouldSplitFile(IMediaFormatWriter writer);

    /// <summary>
    /// Query if the current writer must be split into a new one because it is too large.
    /// </summary>
    /// <param name="writer">writer.</param>
    /// <returns>true if it must be split.</returns>
    bool MustSplitFile(IMediaFormatWriter writer);
}
