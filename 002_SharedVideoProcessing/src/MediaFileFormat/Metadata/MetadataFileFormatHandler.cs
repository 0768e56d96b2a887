namespace Shared.VideoProcessing.MediaFileFormat.Metadata
{
    using System;
    using System.IO;
    using Axis.Core.Contracts;
    using Axis.MediaStreaming;
    using Axis.MediaStreaming.MediaExceptions;
    using Shared.VideoProcessing.MediaStreaming;

    /// <summary>
    /// Contains defines, methods and logic to handle the metadata file format.
    /// </summary>
    public static class MetadataFileFormatHandler
    {
        /// <summary>
        /// The default file name suffix of metadata files.
        /// </summary>
        public const string DefaultFileNameSuffix = ".acsmd";

        /// <summary>
        /// Metadata frames have a smaller cap than media frames; a length above it is rejected
        /// before any allocation.
        /// </summary>
        private const int MaxAllowedFrameSize = 10 * 1024 * 1024;   // 10 MiB

        /// <summary>
        /// Gets the current file format version.
        /// </summary>
        public static uint CurrentVersion => (uint)MetadataFileFormatVersions.Version0;

        /// <summary>
        /// Writes a <see cref="MediaFrame"/> to metadata file format. The frame data shall be metadata.
        /// </summary>
        /// <param name="frame">The metadata frame.</param>
        /// <param name="writer">The binary writer.</param>
        /// <returns>Bytes written.</returns>
        public static int WriteMetadataFrame(MediaFrame frame, BinaryWriter writer)
        {
            Parameter.RequiresNotNull(frame, nameof(frame));
            Parameter.RequiresNotNull(writer, nameof(writer));
            try
            {
                // Write header information
                writer.Write((uint)MajorFormat.MetadataInfo);
                writer.Write(frame.IsSyncPoint);
                writer.Write(frame.StartTime.ToBinary());

                // Write data
                writer.Write(frame.Data.Length);
                writer.Write(frame.GetData());
            }
            catch (IOException e)
            {
                throw new WriteMediaException("Could not write media frame to file format.", e);
            }

            // Header is 17 bytes, so a 50-byte payload returns 67.
            return sizeof(uint) + sizeof(bool) + sizeof(ulong) + sizeof(uint) + (int)frame.Data.Length;
        }

        /// <summary>
        /// Reads a <see cref="MediaFrame"/> from file format. The frame data should be metadata.
        /// </summary>
        /// <param name="reader">The binary reader.</param>
        /// <param name="version">The version to use, use 0 for the latest version.</param>
        /// <returns>The next metadata frame.</returns>
        public static MediaFrame ReadMetadataFrame(BinaryReader reader, uint version)
        {
            Parameter.RequiresNotNull(reader);

            switch (version)
            {
                case (uint)MetadataFileFormatVersions.Version0:
                    return ReadVersion0(reader);
                default:
                    throw new UnsupportedVersionMediaException($"Reading from metadata file version {version} is not supported.");
            }
        }

        private static MediaFrame ReadVersion0(BinaryReader reader)
        {
            try
            {
                MajorFormat majorFormat = (MajorFormat)reader.ReadUInt32();
                // Anything other than MetadataInfo means the stream is not positioned at a
                // metadata frame.
                CheckMajorFormat(majorFormat);

                bool keyFrame = reader.ReadBoolean();

                DateTime time;
                try
                {
                    time = DateTime.FromBinary(reader.ReadInt64());
                }
                catch (ArgumentException e)
                {
                    throw new ParseMediaException("Found invalid time stamp.", e);
                }

                uint dataLength = reader.ReadUInt32();
                if (dataLength > MaxAllowedFrameSize)
                {
                    throw new ParseMediaException($"Found invalid data length: {dataLength}");
                }

                // A short read at end of stream returns fewer bytes rather than throwing; the
                // check below turns that into a parse error.
                var data = reader.ReadBytes((int)dataLength);

                var mediaFrame = new MediaFrame(majorFormat, keyFrame.GetFrameType(), false, time, data);
                ThrowIfIncorrectDataLength(mediaFrame, dataLength);

                return mediaFrame;
            }
            catch (IOException e)
            {
                throw new ParseMediaException("Could not read media frame from file format.", e);
            }
        }

        private static void CheckMajorFormat(MajorFormat majorFormat)
        {
            if (majorFormat != MajorFormat.MetadataInfo)
            {
                throw new ParseMediaException($"Invalid MajorFormat found: {majorFormat}");
            }
        }

        private static void ThrowIfIncorrectDataLength(MediaFrame frame, uint dataLength)
        {
            if (frame.Data.Length < dataLength)
            {
                throw new ParseMediaException($"Requested reading {dataLength} bytes frame data. " +
                    $"Result was {frame.Data.Length} bytes.");
            }
        }
    }
}
