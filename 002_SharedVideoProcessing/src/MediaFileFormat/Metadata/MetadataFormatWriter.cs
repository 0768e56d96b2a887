using System;
using System.IO;
using Axis.Core.Contracts;
using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;

namespace Shared.VideoProcessing.MediaFileFormat.Metadata
{
    /// <summary>
    /// Writes metadata to a format compatible with <see cref="MetadataFormatReader"/>.
    /// </summary>
    public class MetadataFormatWriter : FormatWriter, IMetadataFormatWriter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MetadataFormatWriter"/> class.
        /// </summary>
        /// <param name="writer">Used to write the media file.</param>
        public MetadataFormatWriter(BinaryWriter writer)
            : base(writer)
        {
            Parameter.RequiresNotNull(writer);

            long position;
            try
            {
                position = writer.BaseStream.Position;
            }
            catch (IOException ex)
            {
                throw new WriteMediaException("Stream position could not be read.", ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new UnauthorizedAccessMediaException("Stream position could not be read.", ex);
            }
            // The version header is written on the first frame and assumes the stream starts
            // empty.
            if (position != 0)
            {
                throw new ArgumentException("Position of base stream must be 0.", nameof(writer));
            }

            var currentVersion = MetadataFileFormatHandler.CurrentVersion;
            Asserter.Requires(currentVersion >= 0);
        }

        /// <summary>
        /// Gets the last media frame's start time. Only set if at least one
        /// media frame has been written.
        /// </summary>
        public DateTime LastMediaFrameStartTime { get; private set; }

        /// <summary>
        /// Gets the current position in the underlying stream.
        /// </summary>
        public long CurrentPosition { get; private set; }

        /// <summary>
        /// Writes a video frame to the underlying stream.
        /// </summary>
        /// <param name="mediaFrame">The video frame to write.</param>
        /// <returns>The offset in bytes to the location in the underlying file where the frame was written.</returns>
        /// <exception cref="MediaException">If a media exception has occurred while the frame was being written.</exception>
        public long AddMetadataFrame(MediaFrame mediaFrame)
        {
            // A position of zero means nothing has been written yet, so the version header goes
            // first and takes 4 bytes. The first frame therefore starts at offset 4.
            if (CurrentPosition == 0)
            {
                // File format version.
                try
                {
                    this.Writer.Write(MetadataFileFormatHandler.CurrentVersion);
                    this.Writer.Flush();
                }
                catch (IOException ex)
                {
                    throw new WriteMediaException("Could not write version number.", ex);
                }

                this.CurrentPosition = 4;
            }

            var positionBeforeWrite = CurrentPosition;
            LastMediaFrameStartTime = mediaFrame.StartTime;
            // CurrentPosition counts bytes written through this writer, not the stream position,
            // which is only read once in the constructor.
            CurrentPosition += MetadataFileFormatHandler.WriteMetadataFrame(mediaFrame, Writer);
            return positionBeforeWrite;
        }

        private void RaiseEvent<T>(EventHandler<T> handler, T e) where T : EventArgs
        {
            handler?.Invoke(this, e);
        }
    }
}
