/*
 * Declares writing index frame headers in sections that are started and closed, and flushing them.
 */
namespace Shared.VideoProcessing.MediaFileFormat.Index;

public interface IIndexFormatWriter
{
    void AddFrame(IndexFrameHeader frame);

    void CloseSection();

    void StartSection();

    void Flush();
}
