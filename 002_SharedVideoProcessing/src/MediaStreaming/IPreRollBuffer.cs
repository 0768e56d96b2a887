/*
 * Declares adding frames and reading back the held pre-roll frames as a read-only list.
 */
namespace Shared.VideoProcessing.MediaStreaming;

using System.Collections.Generic;
using Axis.MediaStreaming;

public interface IPreRollBuffer
{
    void AddFrame(MediaFrame frame);

    IReadOnlyList<MediaFrame> GetPreRollFrames();
}
