/*
 * Carries the writer id and stop time of a file that has stopped.
 */
using System;

namespace Shared.VideoProcessing.MediaFileFormat
{
	public class FileWritingStoppedEventArgs : EventArgs
	{
		public FileWritingStoppedEventArgs(FileWriterId fileWriterId, DateTime stopTime)
		{
			FileWriterId = fileWriterId;
			StopTime = stopTime;
		}

		public FileWriterId FileWriterId { get; }

		public DateTime StopTime { get; }
	}
}
