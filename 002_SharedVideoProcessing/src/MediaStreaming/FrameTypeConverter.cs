/*
 * Maps a key-frame flag to an I-frame, and any other frame to a P-frame.
 */
using Axis.MediaStreaming;

namespace Shared.VideoProcessing.MediaStreaming
{
	internal static class FrameTypeConverter
	{
		public static FrameType GetFrameType(this bool keyFrame)
		{
			return keyFrame ? FrameType.IFrame : FrameType.PFrame;
		}
	}
}
