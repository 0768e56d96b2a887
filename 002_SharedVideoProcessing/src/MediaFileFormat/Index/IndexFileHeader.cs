/*
 * Serializes the fixed index file header, a single 64-bit offset of the first section, which the
 * writer places right after the leading uint format version. Reading accepts versions 0 and 1,
 * which share this layout, and turns any other version into an unsupported-version exception.
 */
using System;
using System.IO;
using Axis.MediaStreaming.MediaExceptions;

namespace Shared.VideoProcessing.MediaFileFormat.Index
{
    internal class IndexFileHeader
    {
        /// <summary>
        /// Eight bytes, matching the single Int64 that Write emits and Read consumes.
        /// </summary>
        public static long Size
        {
            get
            {
                return sizeof(long);
            }
        }

        public long FirstSectionOffset { get; set; }

        public void Write(BinaryWriter writer)
        {
            ArgumentNullException.ThrowIfNull(writer);

            try
            {
                writer.Write(FirstSectionOffset);
            }
            catch (IOException ex)
            {
                throw new WriteMediaException($"Could not write index file header.", ex);
            }
        }

        public void Read(BinaryReader reader, uint version)
        {
            ArgumentNullException.ThrowIfNull(reader);
            if (version == 0 || version == 1)
            {
                try
                {
                    FirstSectionOffset = reader.ReadInt64();
                }
                catch (IOException ex)
                {
                    throw new NetworkMediaException($"Could not read index file header.", ex);
                }
            }
            else
            {
                throw IndexFileFormatHandler.CreateUnsupportedVersionMediaException(version);
            }
        }
    }
}
