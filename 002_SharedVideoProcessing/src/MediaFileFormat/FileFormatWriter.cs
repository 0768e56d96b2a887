/*
 * Writes media frames to a media file and an index file in step, under one lock. Start opens an
 * index section and Stop closes it, and Write is only allowed between them. The first frame must
 * be MediaType and is written at once; VideoInfo frames only update a property, AccessUnit and
 * ApplicationData frames are dropped, and audio is dropped until the first video frame, which must
 * be a sync point. Each written frame goes to the media writer first, and the file offset it
 * returns is stored in that frame's index entry.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using Axis.Core.Contracts;
using Axis.Core.Logging;
using Axis.MediaStreaming;
using Shared.VideoProcessing.MediaFileFormat.Index;

namespace Shared.VideoProcessing.MediaFileFormat
{
	public class FileFormatWriter
	{
		private readonly ILog log = Log.Create();
		private readonly IMediaFormatWriter mediaFormatWriter;
		private readonly IIndexFormatWriter indexFormatWriter;
		/// <summary>
		/// Guards state and all frame-tracking fields; the events are raised while it is held, so
		/// handlers run inside the lock.
		/// </summary>
		private readonly object writerLock = new();
		private State state;
		/// <summary>
		/// Set by the first accepted frame and never cleared by Start, so a writer instance accepts
		/// a MediaType frame only once.
		/// </summary>
		private MediaFrame mediaTypeFrame;
		private DateTime? startTime;
		private MediaFrame lastVideoAudioFrame;
		/// <summary>
		/// Stays null until the first video frame is prepared, which is how WriteArgumentChecks
		/// knows a video frame must be a sync point.
		/// </summary>
		private DateTime? lastVideoTime;

		/// <summary>
		/// Uses the default FileWriterId, whose id is 0.
		/// </summary>
		public FileFormatWriter(IMediaFormatWriter mediaFormatWriter, IIndexFormatWriter indexFormatWriter)
			: this(default, mediaFormatWriter, indexFormatWriter)
		{
		}

		public FileFormatWriter(FileWriterId fileWriterId, IMediaFormatWriter mediaFormatWriter,
			IIndexFormatWriter indexFormatWriter)
		{
			log.Debug("Constructing");

			FileWriterId = fileWriterId;
			this.mediaFormatWriter = mediaFormatWriter;
			this.indexFormatWriter = indexFormatWriter;
			// These empty handlers keep the events non-null, so FileWritingStarted,
			// FrameWritingBegin and FrameWritingEnd are invoked without a null check.
			FileWritingStarted += (d, e) => { };
			FileWritingStopped += (d, e) => { };
			FrameWritingBegin += (d, e) => { };
			FrameWritingEnd += (d, e) => { };
			state = State.Stopped;
		}

		public event EventHandler<FileWritingEventArgs> FileWritingStarted;
		public event EventHandler<FileWritingEventArgs> FileWritingStopped;
		public event EventHandler<FrameWritingBeginEventArgs> FrameWritingBegin;
		public event EventHandler<EventArgs> FrameWritingEnd;

		public DateTime? StartTime
		{
			get
			{
				lock (writerLock)
				{
					return startTime;
				}
			}
		}

		/// <summary>
		/// This is the start time of the latest accepted video or audio frame, not the end of its
		/// data; it is null until the first video frame.
		/// </summary>
		public DateTime? StopTime
		{
			get
			{
				lock (writerLock)
				{
					return lastVideoAudioFrame?.StartTime;
				}
			}
		}

		public int VideoFrameCounter { get; private set; }

		/// <summary>
		/// Returns VideoInfo that was most recent when the first VideoAudio frame was rececieved.
		/// First update of VideoInfo is guaranteed to be set before first VideoAudio frame.
		/// </summary>
		public VideoInfo VideoInfo { get; private set; }
		public FileWriterId FileWriterId { get; }

		public void Write(MediaFrame mediaFrame)
		{
			lock (writerLock)
			{
				if (state != State.Started)
				{
					throw new InvalidOperationException("Cannot write frame when state is " + state);
				}

				log.Trace("Write {0}", mediaFrame);
				// Runs before the AccessUnit/ApplicationData filter, so for example an
				// ApplicationData frame arriving before MediaType still throws.
				WriteArgumentChecks(mediaFrame);


				if (mediaFrame.MajorFormat == MajorFormat.AccessUnit
					|| mediaFrame.MajorFormat == MajorFormat.ApplicationData
					)
				{
					// Take AccessUnit and ApplicationData out of the picture
					return;
				}
				// Replaces the property on every VideoInfo frame; nothing is written to either
				// file.
				if (mediaFrame.MajorFormat == MajorFormat.VideoInfo)
				{
					VideoInfo = VideoInfo.FromMediaFrame(mediaFrame);
					return;
				}
				// The MediaType frame skips PrepareWritingVideoAudioFrame, so it is written
				// without touching the start time or counters.
				if (mediaTypeFrame == null)
				{
					mediaTypeFrame = mediaFrame;
				}
				else
				{
					if (lastVideoAudioFrame == null && mediaFrame.MajorFormat == MajorFormat.Audio)
					{
						log.Info("Ignoring audio sample until a video sample has been received");

						// Until first video sample is received, then we cannot write anything 
						// that belongs to the first section
						return;
					}

					PrepareWritingVideoAudioFrame(mediaFrame);
				}

				WriteToFiles(mediaFrame);
			}

			log.Trace($"Wrote {mediaFrame.MajorFormat}");
		}

		public void Start()
		{
			log.Debug("Start");

			lock (writerLock)
			{
				// Calling Start twice keeps the current section and counters.
				if (state == State.Started)
				{
					log.Debug("Already started");
					return;
				}
				state = State.Started;
				startTime = null;
				lastVideoAudioFrame = null;
				lastVideoTime = null;
				VideoFrameCounter = 0;
				// Each Start opens a new index section, after startTime, counters and last frames
				// are cleared.
				indexFormatWriter.StartSection();
			}

			log.Debug("Started");
		}

		public void Stop()
		{
			log.Debug("Stop");

			lock (writerLock)
			{
				if (state == State.Stopped)
				{
					log.Debug("Already stopped");
					return;
				}
				// State changes before CloseSection, so the writer ends Stopped even when closing
				// the section fails and is only logged.
				state = State.Stopped;
				try
				{
					indexFormatWriter.CloseSection();
				}
				catch (MediaException e)
				{
					log.Warn("Could not close index file section. {0}", e);
				}

				// The stopped event is only raised if at least one video frame was written since
				// Start.
				if (lastVideoAudioFrame != null)
				{
					FileWritingEventArgs eventArgs = new(lastVideoAudioFrame.StartTime);
					FileWritingStopped?.Invoke(this, eventArgs);
				}
			}

			log.Debug("Stopped");
		}

		/// <summary>
		/// Persists all media contents and index data to file.
		/// The file is guaranteed to be usable in case of application (or system) crash or power failure.
		/// </summary>
		/// <remarks>
		/// Doing this too often is bad for performance and will also prevent optimal file fragmentation behavior on NTFS and other file systems.
		/// </remarks>
		/// <exception cref="MediaException">
		/// If unable to flush data to disk. Hardware errors, media errors, or the like.
		/// </exception>
		public void Flush()
		{
			log.Debug("Flush initiated");

			lock (writerLock)
			{
				// Flushing while stopped returns quietly instead of throwing.
				if (state != State.Started)
				{
					log.Debug("Cannot flush when state is {0}", state);
					return;
				}

				// Media data is flushed before the index, so flushed index entries point at data
				// already on disk.
				mediaFormatWriter.Flush();
				indexFormatWriter.Flush();
			}

			log.Debug("Flush complete");
		}

		private void PrepareWritingVideoAudioFrame(MediaFrame mediaFrame)
		{
			// Only Audio or Video reach this check in sequence; any other format after MediaType
			// throws here.
			if (mediaFrame.MajorFormat != MajorFormat.Audio && mediaFrame.MajorFormat != MajorFormat.Video)
			{
				string message = string.Format(CultureInfo.InvariantCulture, "Invalid MajorFormat: {0}", mediaFrame.MajorFormat);
				throw new ArgumentException(message, nameof(mediaFrame));
			}

			if (lastVideoAudioFrame == null)
			{
				if (mediaFrame.MajorFormat != MajorFormat.Video)
				{
					string message =
						string.Format(CultureInfo.InvariantCulture, "Expected video as first frame. Found: {0}", mediaFrame.MajorFormat);
					throw new InvalidOperationException(message);
				}

				// The first video frame fixes StartTime and raises FileWritingStarted with it.
				startTime = mediaFrame.StartTime;
				FileWritingEventArgs eventArgs = new(startTime.Value);
				FileWritingStarted(this, eventArgs);
			}

			lastVideoAudioFrame = mediaFrame;
			if (mediaFrame.MajorFormat == MajorFormat.Video)
			{
				VideoFrameCounter++;
				lastVideoTime = mediaFrame.StartTime;
			}
		}
		
		private void WriteToFiles(MediaFrame mediaFrame)
		{
			FrameWritingBegin(this, new FrameWritingBeginEventArgs(mediaFrame.Data.Length));

			// The returned offset is where this frame begins in the media file, for example 4 for
			// the first frame after the version header.
			long writtenAtFilePosition = mediaFormatWriter.AddMediaFrame(mediaFrame);

			// MediaSize casts the data length to uint, and Index stores the media file offset used
			// to find the frame later.
			IndexFrameHeader indexFrameHeader = new()
			{
				Time = mediaFrame.StartTime,
				MajorFormat = mediaFrame.MajorFormat,
				IsSyncPoint = mediaFrame.IsSyncPoint,
				MediaSize = (uint)mediaFrame.Data.Length,
				Index = writtenAtFilePosition
			};
			indexFormatWriter.AddFrame(indexFrameHeader);

			FrameWritingEnd(this, new EventArgs());
		}

		private void WriteArgumentChecks(MediaFrame mediaFrame)
		{
			ArgumentNullException.ThrowIfNull(mediaFrame, nameof(mediaFrame));

			// Take AccessUnit out of the picture
			if (mediaFrame.MajorFormat == MajorFormat.AccessUnit)
			{
				return;
			}

			// Before a MediaType frame is seen, any other format is rejected.
			if (mediaTypeFrame == null && mediaFrame.MajorFormat != MajorFormat.MediaType)
			{
				string message = "MajorFormat of first frame in section must be MediaType. Found " + mediaFrame.MajorFormat;
				throw new ArgumentException(message, nameof(mediaFrame));
			}

			if (mediaTypeFrame != null && mediaFrame.MajorFormat == MajorFormat.MediaType)
			{
				throw new ArgumentException("MediaType has already been received.", nameof(mediaFrame));
			}

			// Only the first video since Start is checked, because lastVideoTime is set once a
			// video frame is prepared.
			if (mediaFrame.MajorFormat == MajorFormat.Video && !lastVideoTime.HasValue && !mediaFrame.IsSyncPoint)
			{
				throw new ArgumentException("First video frame must be sync point.", nameof(mediaFrame));
			}

			// DateTime.MinValue is exempt from the UTC rule; any other start time must have Kind
			// Utc.
			if (mediaFrame.StartTime != DateTime.MinValue)
			{
				if (mediaFrame.StartTime.Kind != DateTimeKind.Utc)
				{
					throw new ArgumentException("When StartTime is greater than DateTime.MinValue, StartTime.Kind must be DateTimeKind.Utc, found: " +
						mediaFrame.StartTime.Kind,
						nameof(mediaFrame));
				}
			}
		}

		private enum State { Stopped, Started }
	}
}
