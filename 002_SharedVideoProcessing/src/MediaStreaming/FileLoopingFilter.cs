/*
 * Turns a finite source into an endless one: each time the inner reader reports end of stream, a
 * fresh pair of source and read filters is obtained from the provider and started, and reading
 * continues. The first frame returned must be a media-type frame; after that, only video, audio
 * and application-data frames are passed on, and other formats, including media-type frames from
 * later restarts, are dropped. Reading stops only after EndStreaming or AbortStreaming cancels the
 * token, and a normal end-of-stream frame is then returned.
 */
using System;
using System.Threading;
using Axis.Core.Logging;
using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;

namespace Shared.VideoProcessing.MediaStreaming
{
	public class FileLoopingFilter : IMediaFrameReadFilter, ISourceFilter
	{
		private readonly Func<FileLoopingFilters> readFilterProvider;
		private readonly CancellationTokenSource cts = new CancellationTokenSource();
		private IMediaFrameReadFilter readFilter;
		private ISourceFilter sourceReadFilter;
		private bool hasSentMediaType;

		public FileLoopingFilter(Func<FileLoopingFilters> readFilterProvider)
		{
			this.readFilterProvider = readFilterProvider;
		}

		/// <inheritdoc />
		public void Start()
		{
			Log.Debug("Start");
			
			InternalStart();
		}

		/// <inheritdoc />
		public FilterInfo GetFilterInfo()
		{
			return readFilter == null
				? new FilterInfo(nameof(FileLoopingFilter), GetHashCode())
				: new FilterInfo(nameof(FileLoopingFilter), GetHashCode(), readFilter.GetFilterInfo());
		}

		/// <summary>
		/// Reads the next media frame from the stream.
		/// </summary>
		public MediaFrame Read()
		{
			return hasSentMediaType ? ReadMediaFrame() : ReadMediaTypeFrame();
		}

		/// <inheritdoc />
		public void EndStreaming()
		{
			cts.Cancel();
			sourceReadFilter?.EndStreaming();
		}

		/// <inheritdoc />
		public void AbortStreaming()
		{
			cts.Cancel();
			sourceReadFilter?.AbortStreaming();
		}

		private void InternalStart()
		{
			// The provider is called again on every end of stream, and both references are
			// replaced by the new pair.
			var filters = readFilterProvider();
			sourceReadFilter = filters.SourceFilter;
			readFilter = filters.ReadFilter;
			
			sourceReadFilter.Start();
			readFilter.Start();
		}

		private MediaFrame ReadMediaTypeFrame()
		{
			var mediaFrame = readFilter.Read();
			
			if (mediaFrame.MajorFormat != MajorFormat.MediaType)
			{
				throw new GeneralMediaException("First frame is not media type");
			}
			
			hasSentMediaType = true;
			return mediaFrame;
		}
		
		private MediaFrame ReadMediaFrame()
		{
			// This is a filter, if the next filter pulls one frame we MUST pull at least
			// one as well and can only return when we get that frame.
			do
			{
				if (TryGetMediaFrame(out var mediaFrame))
				{
					return mediaFrame;
				}
			} while (!cts.IsCancellationRequested);

			return MediaFrame.CreateEndOfStreamFrame(EndOfStreamDescription.Normal);
		}
		
		private bool TryGetMediaFrame(out MediaFrame mediaFrame)
		{
			mediaFrame = readFilter.Read();

			switch (mediaFrame.MajorFormat)
			{
				case MajorFormat.EndOfStream:
					Log.Trace("Encountered EOS, performing internal restart");
					InternalStart();
					break;
				case MajorFormat.Video:
				case MajorFormat.Audio:
				case MajorFormat.ApplicationData:
					return true;
			}

			mediaFrame = null;
			return false;
		}
	}
}
