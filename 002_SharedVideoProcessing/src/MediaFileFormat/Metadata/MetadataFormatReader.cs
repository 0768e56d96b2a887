using System;
using System.Diagnostics;
using System.IO;
using Axis.Core.Contracts;
using Axis.Core.Logging;
using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;
using CA.Core.Extensions.System;

namespace Shared.VideoProcessing.MediaFileFormat.Metadata
{
    /// <summary>
    /// The MetadataFormatReader reads metadata from a stream and emits MediaFrame
    /// objects.
    /// </summary>
    public class MetadataFormatReader : IMetadataFormatReader
    {
        private readonly BinaryReader reader;

        private bool isInitialized;
        private uint formatVersion;
        private DateTime latestFrameTime = DateTime.MinValue;
        private DateTime targetFrameTime = DateTime.MinValue;

        /// <summary>
        /// Initializes a new instance of the <see cref="MetadataFormatReader"/> class.
        /// </summary>
        /// <param name="reader">The reader.</param>
        public MetadataFormatReader(BinaryReader reader)
        {
            Parameter.RequiresNotNull(reader);
            Parameter.Requires(reader.BaseStream.CanSeek);
            this.reader = reader;
        }

        /// <summary>
        /// Gets the position of the underlying stream.
        /// </summary>
        /// <value>The position of the underlying stream.</value>
        public long Position
        {
            get
            {
                InitializeIfNecessary();
                return reader.BaseStream.Position;
            }

            set
            {
                InitializeIfNecessary();
                reader.BaseStream.Position = value;
            }
        }

        /// <summary>
        /// Reads and returns the next video frame from the stream.
        /// </summary>
        /// <returns>A video frame.</returns>
        /// <exception cref="MediaException">This exception is thrown if there is an error while
        /// reading from the stream, such as an unexpected end of stream. The inner exception
        /// can be used to determine the underlying cause.</exception>
        public MediaFrame GetFrame()
        {
            // The four-byte version is read on the first call and decides how every later frame is
            // read.
            InitializeIfNecessary();
            try
            {
                MediaFrame frame;
                // Skips frames older than the target time. For example, with the target at
                // 12:00:03 and frames at 12:00:01, :02 and :04, it returns the :04 frame.
                do
                {
                    frame = MetadataFileFormatHandler.ReadMetadataFrame(reader, formatVersion);
                    latestFrameTime = frame.StartTime;
                } while (latestFrameTime < targetFrameTime);

                // Moving the target to this frame means later calls skip any frame that is older.
                targetFrameTime = frame.StartTime;

                return frame;
            }
            catch (MediaException ex)
            {
                // Running out of data in the middle of a frame is reported as a ReadError
                // end-of-stream frame; other media errors reach the caller.
                if (ex.InnerException is EndOfStreamException)
                {
                    return MediaFrame.CreateEndOfStreamFrame(EndOfStreamDescription.ReadError);
                }

                throw;
            }
        }

        /// <summary>
        /// Store the start time for the metadata file.
        /// </summary>
        public void SetStartTime(DateTime startTime)
        {
            Log.Debug("Set start time {0}", startTime.ToDetailedString());
            targetFrameTime = startTime;
        }

        private void InitializeIfNecessary()
        {
            if (!isInitialized)
            {
                Initialize();
            }
        }

        /// <summary>
        /// Initializes this instance by reading the format version.
        /// </summary>
        private void Initialize()
        {
            try
            {
                formatVersion = reader.ReadUInt32();
            }
            catch (IOException ex)
            {
                throw new ReadMediaException("Could not read format version.", ex);
            }
            catch (OperationCanceledException ex)
            {
                throw new GeneralMediaException("Could not read format version.", ex);
            }

            Log.Debug($"Found media file version {formatVersion}");
            isInitialized = true;
        }
    }
}
