/*
 * Reads frames from a seekable media file whose first four bytes hold a format version. The
 * version is read lazily the first time Position or GetFrame is used, and every frame read passes
 * that version to the format handler.
 */
using System;
using System.IO;
using Axis.Core.Contracts;
using Axis.Core.Logging;
using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;

namespace Shared.VideoProcessing.MediaFileFormat
{
	/// <summary>
	/// Not thread safe.
	/// </summary>
	public class MediaFormatReader : IMediaFormatReader
	{
		private readonly IMediaFileFormatHandler mediaFileFormatHandler;
		private readonly BinaryReader reader;
		private bool isInitialized;
		private MediaFileFormatVersion formatVersion;

		public MediaFormatReader(IMediaFileFormatHandler mediaFileFormatHandler, BinaryReader reader)
		{
			Parameter.RequiresNotNull(mediaFileFormatHandler);
			Parameter.RequiresNotNull(reader);

			// Seeking is required because GetFrame(offset) and the Position setter move the
			// stream.
			if (!reader.BaseStream.CanSeek)
			{
				throw new ArgumentException("Input stream must be seekable.", nameof(reader));
			}
			this.mediaFileFormatHandler = mediaFileFormatHandler;
			this.reader = reader;
		}

		/// <summary>
		/// Reading Position first reads the version, so on a stream at 0 the first value returned
		/// is 4.
		/// </summary>
		public long Position
		{
			get
			{
				InitializeIfNecessary();
				return reader.BaseStream.Position;
			}
			set
			{
				// The version is read before the new position is applied, so setting Position
				// never skips the header.
				InitializeIfNecessary();
				reader.BaseStream.Position = value;
			}
		}

		public StoredMediaFrame GetFrame(long offset)
		{
			InitializeIfNecessary();
			reader.BaseStream.Seek(offset, SeekOrigin.Begin);
			return mediaFileFormatHandler.ReadFrame(reader, formatVersion);
		}

		public StoredMediaFrame GetFrame()
		{
			InitializeIfNecessary();
			return mediaFileFormatHandler.ReadFrame(reader, formatVersion);
		}

		private void InitializeIfNecessary()
		{
			if (!isInitialized)
			{
				Initialize();
			}
		}

		/// <summary>
		/// Reads from the current stream position, so the stream must sit at the file start when
		/// first used; an empty file throws EndOfStreamException, an IOException, which is rethrown
		/// as GeneralMediaException.
		/// </summary>
		private void Initialize()
		{
			try
			{
				formatVersion = (MediaFileFormatVersion)reader.ReadUInt32();
			}
			catch (Exception e) when (e is IOException || e is OperationCanceledException)
			{
				throw new GeneralMediaException("Could not read format version.", e);
			}
			Log.Debug($"Found media file version {formatVersion}");
			isInitialized = true;
		}
	}
}
