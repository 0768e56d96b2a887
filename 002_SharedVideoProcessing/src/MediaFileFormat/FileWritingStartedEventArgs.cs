/*
 * Carries the writer id, start time, encodings, dimensions, transform and first-file flag for a
 * file that has started.
 */
using System;
using Axis.MediaStreaming;

namespace Shared.VideoProcessing.MediaFileFormat
{
	public class FileWritingStartedEventArgs : EventArgs
	{
		/// <summary>
		/// isFirstFile sits between videoEncoding and videoWidth in the parameter list, so
		/// positional callers must keep that order.
		/// </summary>
		public FileWritingStartedEventArgs(
			FileWriterId fileWriterId,
			DateTime startTime,
			VideoEncoding videoEncoding,
			bool isFirstFile,
			int videoWidth,
			int videoHeight,
			AudioEncoding audioEncoding,
			TransformationMatrix transformationMatrix
			)
		{
			FileWriterId = fileWriterId;
			StartTime = startTime;
			VideoEncoding = videoEncoding;
			VideoWidth = videoWidth;
			VideoHeight = videoHeight;
			AudioEncoding = audioEncoding;
			TransformationMatrix = transformationMatrix;
			IsFirstFile = isFirstFile;
		}

		public FileWriterId FileWriterId { get; }

		public DateTime StartTime { get; }

		public bool IsFirstFile { get; }

		public VideoEncoding VideoEncoding { get; }
		public int VideoWidth { get; }
		public int VideoHeight { get; }

		public AudioEncoding AudioEncoding { get; }

		public TransformationMatrix TransformationMatrix { get; }
	}
}
