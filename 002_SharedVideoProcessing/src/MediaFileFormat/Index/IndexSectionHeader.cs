using Axis.MediaStreaming.MediaExceptions;
using System;
using System.IO;

namespace Shared.VideoProcessing.MediaFileFormat.Index
{
    /// <summary>
    /// On disk the header is five fields in a fixed order with no padding, so Write and
    /// ReadVersion0And1 must keep the same order.
    /// </summary>
    public class IndexSectionHeader
    {
        private DateTime startTime;
        private DateTime stopTime;
        private bool isDirty;
        private long frameHeadersOffset;
        private long nextSectionOffset;

        /// <summary> Gets the size of the index section header. </summary>
        public static long Size => 33; // Header minimum size in bytes.

        /// <summary> Gets or sets the start time of the section. </summary>
        public DateTime StartTime
        {
            get => startTime;
            set => startTime = value;
        }

        /// <summary> Gets or sets the stop time of the section. </summary>
        public DateTime StopTime
        {
            get => stopTime;
            set => stopTime = value;
        }

        /// <summary> Gets or sets a value indicating whether the header is dirty. </summary>
        public bool IsDirty
        {
            get => isDirty;
            set => isDirty = value;
        }

        /// <summary> Gets or sets the offset of the first index frame header. </summary>
        public long FrameHeadersOffset
        {
            get => frameHeadersOffset;
            set => frameHeadersOffset = value;
        }

        /// <summary> Gets or sets the offset of the next index section header. </summary>
        public long NextSectionOffset
        {
            get => nextSectionOffset;
            set => nextSectionOffset = value;
        }

        /// <summary>
        /// Writes to the specified writer.
        /// </summary>
        /// <param name="writer">The writer.</param>
        /// <exception cref="WriteMediaException">Could not write index section header.</exception>
        public void Write(BinaryWriter writer)
        {
            ArgumentNullException.ThrowIfNull(writer, nameof(writer));
            try
            {
                // The header takes 33 bytes, matching Size: two Int64 tick counts (16), a bool
                // written as one byte (1) and two Int64 offsets (16).
                writer.Write(startTime.Ticks);
                writer.Write(stopTime.Ticks);
                writer.Write(isDirty);
                writer.Write(frameHeadersOffset);
                writer.Write(nextSectionOffset);
            }
            catch (IOException e)
            {
                // Only IOException is wrapped; other exceptions from the writer pass through
                // unchanged.
                throw new WriteMediaException("Could not write index section header.", e);
            }
        }

        /// <summary>
        /// Reads from the specified reader.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="version">The version.</param>
        /// <exception cref="ParseMediaException">Could not read index section header.</exception>
        /// <exception cref="UnsupportedVersionMediaException">The version {version} of the instance is not yet supported.</exception>
        public void Read(BinaryReader reader, uint version)
        {
            ArgumentNullException.ThrowIfNull(reader, nameof(reader));

            // Versions 0 and 1 share one layout; any higher version throws instead of being read
            // with it.
            if (version <= 1) // 0 is placeholder and 1 is the first version.
            {
                ReadVersion0And1(reader);
                return;
            }

            throw IndexFileFormatHandler.CreateUnsupportedVersionMediaException(version);
        }

        private void ReadVersion0And1(BinaryReader reader)
        {
            try
            {
                // Only ticks are stored, so the value read back has Unspecified kind whatever kind
                // was written.
                startTime = new DateTime(reader.ReadInt64());
                stopTime = new DateTime(reader.ReadInt64());
                isDirty = reader.ReadBoolean();
                frameHeadersOffset = reader.ReadInt64();
                nextSectionOffset = reader.ReadInt64();
            }
            catch (IOException e)
            {
                // A truncated stream raises EndOfStreamException, which is an IOException, so it
                // also ends here; fields read before the failure stay overwritten.
                throw new ParseMediaException("Could not read index section header.", e);
            }
        }
    }
}
