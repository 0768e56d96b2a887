/*
 * Carries one timestamp, used for file writing start and stop events.
 */
using System;

namespace Shared.VideoProcessing.MediaFileFormat
{
	public class FileWritingEventArgs : EventArgs
	{
		private readonly DateTime timestamp;

		public FileWritingEventArgs(DateTime timestamp)
		{
			this.timestamp = timestamp;
		}

		public DateTime Timestamp
		{
			get { return timestamp; }
		}
	}
}
