namespace Shared.VideoProcessing.MediaStreaming;

using Axis.MediaStreaming;

/// <summary>
/// One reader of the frames fed to an <see cref="IMediaFrameSplitter"/>.
/// </summary>
public interface IMediaFrameSplitterOutput : IMediaFrameReader
{
}
