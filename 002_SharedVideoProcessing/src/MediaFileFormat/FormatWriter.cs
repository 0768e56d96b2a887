using System;
using System.IO;
using Axis.MediaStreaming.MediaExceptions;

namespace Shared.VideoProcessing.MediaFileFormat
{
	/// <summary>
	/// Base class for writers over a BinaryWriter. It maps stream failures during Flush to media
	/// exceptions.
	/// </summary>
	public abstract class FormatWriter
	{
		protected FormatWriter(BinaryWriter writer)
		{
			Writer = writer;
		}

		protected BinaryWriter Writer { get; }

		/// <summary>
		/// Persists all written contents to the underlying stream.
		/// </summary>
		/// <exception cref="WriteMediaException">
		/// If unable to flush data to stream.
		/// </exception>
		public void Flush()
		{
			try
			{
				Writer.Flush();
			}
			catch (IOException e)
			{
				throw new WriteMediaException("Could not flush data to output stream.", e);
			}
			catch (ObjectDisposedException e)
			{
				throw new GeneralMediaException($"Could not flush data to output stream.", e);
			}
		}
	}
}
