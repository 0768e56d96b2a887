namespace Shared.VideoProcessing.MediaFileFormat;

using System;
using Axis.MediaStreaming;

/// <summary>
/// Writes frames across a series of files and raises events as files open, close and frames are
/// written.
/// </summary>
public interface IMultipleFileWriter : IFlushableMediaFrameWriteFilter
{
    /// <summary>
    /// Raised when a stream ends.
    /// </summary>
    event EventHandler<StreamClosedEventArgs> StreamClosed;

    /// <summary>
    /// Raised when a new file has been opened to write, ready for media frames
    /// </summary>
    event EventHandler<FileWritingStartedEventArgs> FileWritingStarted;

    event EventHandler<FileWritingStoppedEventArgs> FileWritingStopped;

    event EventHandler<FileClosedEventArgs> FileClosed;

    /// <summary>
    /// Raised when a media frame has been passed to the underlying writer including the
    /// initial media frame header written every new stream
    /// </summary>
    event EventHandler<FrameWritingBeginEventArgs> FrameWritingBegin;

    event EventHandler<EventArgs> FrameWritingEnd;

    /// <summary>
    /// Ends writing and frees the files.
    /// </summary>
    void Dispose();
}
