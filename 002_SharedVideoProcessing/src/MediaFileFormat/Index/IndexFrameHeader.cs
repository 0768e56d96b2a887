/*
 * Describes one indexed frame: its timestamp, major format, sync-point flag, media size and Index,
 * which the generator fills with the frame's position in the media file. Write always emits the
 * version 1 layout, while Read picks the version 0 or version 1 layout from the number passed in.
 * Equality and hashing cover the five serialized fields only; NextFrameOffset and
 * PreviousFrameOffset are neither written nor compared.
 */
using System;
using System.Globalization;
using System.IO;
using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;

namespace Shared.VideoProcessing.MediaFileFormat.Index
{
    public class IndexFrameHeader
    {
        /// <summary>
        /// Value given to MediaSize when reading version 0 headers, which carry no size field.
        /// </summary>
        public static uint NoMediaSize { get; } = 0;

        /// <summary>
        /// Totals 25 bytes: 8 for ticks, 4 for the format, 1 for the boolean as BinaryWriter stores
        /// it, 4 for the size and 8 for Index. This matches the version 1 layout only; version 0
        /// omits the size and takes 21 bytes.
        /// </summary>
        public static long Size { get; } = sizeof(long) + // Time
                                               sizeof(int) + // MajorFormat
                                               sizeof(bool) + // IsSyncPoint
                                               sizeof(uint) + // MediaSize
                                               sizeof(long); // Index

        public DateTime Time { get; set; }

        public MajorFormat MajorFormat { get; set; }

        public bool IsSyncPoint { get; set; }

        public uint MediaSize { get; set; }

        public long Index { get; set; }

        public long NextFrameOffset { get; set; }

        public long PreviousFrameOffset { get; set; }

        public void Write(BinaryWriter writer)
        {
            ArgumentNullException.ThrowIfNull(writer);

            try
            {
                // Only Ticks are stored, so DateTimeKind is dropped and values read back have Kind
                // Unspecified.
                writer.Write(Time.Ticks);
                writer.Write((int)MajorFormat);
                writer.Write(IsSyncPoint);
                writer.Write(MediaSize);
                writer.Write(Index);
            }
            catch (IOException ex)
            {
                throw new WriteMediaException($"Could not write index frame header.", ex);
            }
        }

        public void Read(BinaryReader reader, uint version)
        {
            ArgumentNullException.ThrowIfNull(reader);

            switch (version)
            {
                case 0:
                    ReadVersion0(reader);
                    break;
                case 1:
                    ReadVersion1(reader);
                    break;
                default:
                    throw IndexFileFormatHandler.CreateUnsupportedVersionMediaException(version);
            }
        }

        public override string ToString()
        {
            // For example, a 10:15:30 video sync frame of 1200 bytes at position 4096 prints as
            // Time=10:15:30.0000000 Format=Video SyncPoint Size=1200 Offset=4096.
            return string.Format(CultureInfo.InvariantCulture, "Time={0:HH:mm:ss.fffffff} Format={1} {2}Size={3} Offset={4}", Time, MajorFormat, IsSyncPoint ? "SyncPoint " : string.Empty, MediaSize, Index);
        }

        public override bool Equals(object? obj)
        {
            if (obj is IndexFrameHeader other)
            {
                return Equals(other);
            }

            return false;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Time, (int)MajorFormat, IsSyncPoint, MediaSize, Index);
        }

        private bool Equals(IndexFrameHeader other)
        {
            // DateTime.Equals compares ticks only, so two headers whose times differ only in Kind
            // are equal.
            return Time.Equals(other.Time) &&
                MajorFormat == other.MajorFormat &&
                IsSyncPoint == other.IsSyncPoint &&
                MediaSize == other.MediaSize &&
                Index == other.Index;
        }

        private void ReadVersion0(BinaryReader reader)
        {
            try
            {
                Time = ReadHeaderTimestamp(reader);
                MajorFormat = (MajorFormat)reader.ReadInt32();
                IsSyncPoint = reader.ReadBoolean();
                MediaSize = NoMediaSize;
                Index = reader.ReadInt64();
            }
            catch (IOException ex)
            {
                throw new ParseMediaException("Could not read index frame header.", ex);
            }
        }

        private void ReadVersion1(BinaryReader reader)
        {
            try
            {
                Time = ReadHeaderTimestamp(reader);
                MajorFormat = (MajorFormat)reader.ReadInt32();
                IsSyncPoint = reader.ReadBoolean();
                MediaSize = reader.ReadUInt32();
                Index = reader.ReadInt64();
            }
            catch (IOException ex)
            {
                throw new ParseMediaException("Could not read index frame header.", ex);
            }
        }

        private static DateTime ReadHeaderTimestamp(BinaryReader reader)
        {
            long ticks = reader.ReadInt64();
            // Checking the range first turns an out-of-range tick count into a TimeMediaException
            // instead of the ArgumentOutOfRangeException that the DateTime constructor would
            // throw.
            if (ticks > DateTime.MaxValue.Ticks || ticks < DateTime.MinValue.Ticks)
            {
                throw new TimeMediaException($"Invalid timestamp in index frame header. Value = '{ticks}'");
            }

            return new DateTime(ticks);
        }
    }
}
