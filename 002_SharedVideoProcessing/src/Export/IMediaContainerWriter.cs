namespace Shared.VideoProcessing.Export;

using System;
using System.Threading;
using System.Threading.Tasks;
using Axis.MediaStreaming;

/// <summary>
/// Interface for writing media content into container formats.
/// </summary>
public interface IMediaContainerWriter
{
    /// <summary>
    /// Writes the media content into a container format and saves to specified file path.
    /// </summary>
    /// <param name="filePath">Path to where the container should be saved.</param>
    /// <param name="downloadAction">Action to download the media content.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The task.</returns>
    Task WriteContainerAsync(string filePath, Func<IWriteFilter<MediaFrame>, CancellationToken, Task> downloadAction, CancellationToken ct);
}
