/*
 * Carries the byte length of a frame's data, raised before that frame is written.
 */
using System;

namespace Shared.VideoProcessing.MediaFileFormat
{
	public class FrameWritingBeginEventArgs : EventArgs
	{
		private readonly int dataSize;

		public FrameWritingBeginEventArgs(int dataSize)
		{
			this.dataSize = dataSize;
		}

		public int DataSize
		{
			get { return dataSize; }
		}
	}
}
