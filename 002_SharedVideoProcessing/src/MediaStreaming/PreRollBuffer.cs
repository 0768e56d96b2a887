/*
 * Keeps the video frames since the latest video sync point, so a new output can start decoding
 * right away. Frames of other formats are ignored, and non-sync video frames before any sync point
 * are dropped. GetPreRollFrames returns every frame but the newest as a copy marked pre-roll: with
 * S, P1, P2 stored it returns marked S and P1, then P2 unchanged.
 */
using Axis.MediaStreaming;
using System.Collections.Generic;
using System.Linq;

namespace Shared.VideoProcessing.MediaStreaming;

internal class PreRollBuffer : IPreRollBuffer
{
    private readonly List<MediaFrame> mediaFrames;

    public PreRollBuffer()
    {
        mediaFrames = new List<MediaFrame>();
    }

    public uint Count => (uint)mediaFrames.Count;

    public void AddFrame(MediaFrame frame)
    {
        if (frame.MajorFormat == MajorFormat.Video)
        {
            if (frame.IsSyncPoint)
            {
                // A sync point starts a new group, discarding the frames kept before it.
                mediaFrames.Clear();
            }
            else if (mediaFrames.Count == 0)
            {
                return;
            }

            mediaFrames.Add(frame);
        }
    }

    public IReadOnlyList<MediaFrame> GetPreRollFrames()
    {
        // With no frames kept, Take(-1) gives an empty list and LastOrDefault gives null, so the
        // result is empty.
        var resultFrames = mediaFrames
            .Take(mediaFrames.Count - 1)
            .Select(GetAsPreRollFrame)
            .ToList();

        var latestFrame = mediaFrames.LastOrDefault();
        if (latestFrame != null)
        {
            resultFrames.Add(latestFrame);
        }

        return resultFrames;
    }

    private static MediaFrame GetAsPreRollFrame(MediaFrame frame)
    {
        if (frame.MajorFormat == MajorFormat.Video)
        {
            return new MediaFrame(
                frame.MajorFormat, frame.FrameType, true, frame.StartTime, frame.Data);
        }
        return frame;
    }
}
