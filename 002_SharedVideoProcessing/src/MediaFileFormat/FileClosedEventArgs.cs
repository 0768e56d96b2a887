using System;

namespace Shared.VideoProcessing.MediaFileFormat;

/// <summary>
///    Event args for file closed event
/// </summary>
public class FileClosedEventArgs : EventArgs
{
    /// <summary>
    ///    Construct file closed event
    /// </summary>
    /// <param name="fileWriterId">
    ///    The file writer id for the file closed
    /// </param>
    public FileClosedEventArgs(FileWriterId fileWriterId)
    {
        FileWriterId = fileWriterId;
    }

    /// <summary>
    ///    Gets the file writer id for the file closed
    /// </summary>
    public FileWriterId FileWriterId { get; }
}
