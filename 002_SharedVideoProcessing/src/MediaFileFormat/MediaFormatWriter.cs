/*
 * Writes the format version as a uint header at the start of a fresh stream, then appends frames
 * through the format handler while tracking the byte position itself.
 */
using System;
using System.IO;
using Axis.Core.Contracts;
using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;

namespace Shared.VideoProcessing.MediaFileFormat
{
	public class MediaFormatWriter : FormatWriter, IMediaFormatWriter
	{
		private readonly IMediaFileFormatHandler mediaFileFormatHandler;

		public MediaFormatWriter(IMediaFileFormatHandler mediaFileFormatHandler, BinaryWriter writer)
			: base(writer)
		{
			Parameter.RequiresNotNull(mediaFileFormatHandler);
			Parameter.RequiresNotNull(writer);
			long position;
			try
			{
				position = writer.BaseStream.Position;
			}
			catch (IOException e)
			{
				throw new WriteMediaException($"Stream position could not be read.", e);
			}
			catch (UnauthorizedAccessException e)
			{
				throw new UnauthorizedAccessMediaException($"Stream position could not be read.", e);
			}
			// The header must be at offset 0, because readers take the first four bytes as the
			// version.
			if (position != 0)
			{
				throw new ArgumentException("Position of base stream must be 0.", nameof(writer));
			}
			this.mediaFileFormatHandler = mediaFileFormatHandler;
			try
			{
				writer.Write((uint)mediaFileFormatHandler.CurrentVersion);
				writer.Flush();
			}
			catch (IOException e)
			{
				throw new WriteMediaException("Could not write version number.", e);
			}
			// Four bytes for the uint version; positions are counted here rather than read back
			// from the stream.
			CurrentPosition = 4;
		}

		public DateTime LastMediaFrameStartTime { get; private set; }

		public long CurrentPosition { get; private set; }

		/// <summary>
		/// Returns the offset where the frame starts; if the handler reports 100 bytes for the
		/// first frame, it returns 4 and the next frame starts at 104.
		/// </summary>
		public long AddMediaFrame(MediaFrame mediaFrame)
		{
			long startPosition = CurrentPosition;
			LastMediaFrameStartTime = mediaFrame.StartTime;
			StoredMediaFrame storedMediaFrame = mediaFileFormatHandler.ToStoredMediaFrame(mediaFrame);
			CurrentPosition += mediaFileFormatHandler.WriteFrame(storedMediaFrame, Writer);
			return startPosition;
		}
	}
}
