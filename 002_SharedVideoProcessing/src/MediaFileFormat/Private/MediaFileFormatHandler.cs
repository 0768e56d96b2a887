/*
 * Converts media frames to and from a checksummed stored form and reads or writes that form as
 * binary, one frame at a time. ToStoredMediaFrame stamps a frame with CurrentVersion and a
 * checksum, and WriteFrame always emits the Version5 layout: major format (uint32), frame type
 * (byte), time (Int64 from ToBinary), checksum (uint32), data length, then the data. ReadFrame
 * picks a per-version reader from a version the caller supplies, since frames carry no version
 * field of their own. ToMediaFrame then verifies the checksum and, for frames from older versions,
 * lets the injected conversion service repair media-type frames or strip AAC-HBR header bytes.
 */
namespace Shared.VideoProcessing.MediaFileFormat.Private
{
    using System;
    using System.IO;
    using Axis.Core.Contracts;
    using Axis.Core.Logging;
    using Axis.MediaStreaming;
    using Axis.MediaStreaming.MediaExceptions;
    using Shared.VideoProcessing.MediaStreaming;

    internal class MediaFileFormatHandler : IMediaFileFormatHandler
    {
        /// <summary>
        /// Upper bound of 100 MiB on frame data. It is checked before writing, and checked against
        /// the length prefix before any bytes are read, so a corrupt length cannot force a huge
        /// read.
        /// </summary>
        private static readonly int MaxAllowedFrameSize = 100 * 1024 * 1024;

        private readonly IStoredFrameConversionService storedFrameConversionService;

        public MediaFileFormatHandler(IStoredFrameConversionService storedFrameConversionService)
        {
            this.storedFrameConversionService = storedFrameConversionService;
        }

        private readonly ILog log = Log.Create();

        /// <summary>
        /// Every frame built by ToStoredMediaFrame gets this version, while WriteFrame writes the
        /// Version5 layout whatever the frame's own Version is.
        /// </summary>
        public MediaFileFormatVersion CurrentVersion { get; } = MediaFileFormatVersion.Version5;

        public MediaFrame ToMediaFrame(StoredMediaFrame storedMediaFrame, VideoEncoding videoEncoding, AudioEncoding audioEncoding)
        {
            var data = storedMediaFrame.Data;

            // The checksum is verified against the data as stored, before either conversion below
            // changes it.
            ThrowIfInvalidChecksum(storedMediaFrame, data);

            // Media-type frames from Version3 or earlier are rebuilt entirely by the conversion
            // service and returned at once, skipping the construction at the end.
            if (storedMediaFrame.Version <= MediaFileFormatVersion.Version3 && storedMediaFrame.MajorFormat == MajorFormat.MediaType)
            {
                return this.storedFrameConversionService.GetRepairedMediaTypeFrame(storedMediaFrame.Data);
            }

            // For Version2 or earlier audio, when the caller says the stream is AacHbr, the data
            // is replaced by a copy without its leading AU header bytes; format, frame type and
            // time stay as stored.
            if (storedMediaFrame.Version <= MediaFileFormatVersion.Version2 && storedMediaFrame.MajorFormat == MajorFormat.Audio && audioEncoding == AudioEncoding.AacHbr)
            {
                data = this.storedFrameConversionService.GetFrameDataWithoutAacHbrAuHeaderBytes(storedMediaFrame.Data);
            }

            return new MediaFrame(storedMediaFrame.MajorFormat, storedMediaFrame.FrameType, false, storedMediaFrame.Time, data);
        }

        public StoredMediaFrame ToStoredMediaFrame(MediaFrame frame)
        {
            // The checksum is computed from the whole frame here and later checked by
            // ThrowIfInvalidChecksum against the data and time.
            var signature = SimpleChecksumDigitalSignature.CalculateDigitalSignature(frame);
            return new StoredMediaFrame(this.CurrentVersion, frame.MajorFormat, frame.FrameType, frame.StartTime, signature, frame.GetData());
        }

        public int WriteFrame(StoredMediaFrame frame, BinaryWriter writer)
        {
            Parameter.RequiresNotNull(frame);
            Parameter.RequiresNotNull(writer);
            // Checksum.Value is written unconditionally below, so a frame without a checksum is
            // rejected up front.
            Parameter.Requires(frame.Checksum.HasValue);

            // Size and format are checked before anything is written, so a rejected frame leaves
            // the stream untouched.
            ThrowIfWriteMoreThanAllowedFrameSize(frame.Data);
            // Only MediaType, Video and Audio pass, so Text or Metadata frames read from Version3
            // or earlier files cannot be written back.
            CheckMajorFormat(frame.MajorFormat);

            this.log.Trace("Write frame");

            try
            {
                // Field order and widths must match ReadVersion5 exactly.
                writer.Write((uint)frame.MajorFormat);
                // Versions 2 to 4 store a boolean key-frame flag in this position instead.
                writer.Write((byte)frame.FrameType);       // Version == 5
                writer.Write(frame.Time.ToBinary());
                writer.Write(frame.Checksum.Value);
                writer.Write(frame.Data.Length);
                writer.Write(frame.Data);
            }
            catch (Exception e)
            {
                // Non-fatal failures are wrapped in a media exception; fatal ones are rethrown
                // unchanged.
                if (e.IsNotFatal())
                {
                    throw new GeneralMediaException("Could not write media frame to file format.", e);
                }

                throw;
            }

            // Byte count of the record: 4 + 1 + 8 + 4 + 4 + N, so a 100-byte payload gives 121.
            // The length prefix is counted as an int because Data.Length is written as Int32.
            return sizeof(uint) + sizeof(byte) + sizeof(long) + sizeof(uint) + sizeof(int) + frame.Data.Length;
        }

        /// <summary>
        /// Any version other than 2 to 5 throws, including the current version's predecessors 0 and
        /// 1.
        /// </summary>
        public StoredMediaFrame ReadFrame(BinaryReader reader, MediaFileFormatVersion version)
        {
            Parameter.RequiresNotNull(reader);

            switch (version)
            {
                case MediaFileFormatVersion.Version2:
                    return ReadVersion2(reader);
                case MediaFileFormatVersion.Version3:
                    return ReadVersion3(reader);
                case MediaFileFormatVersion.Version4:
                    return ReadVersion4(reader);
                case MediaFileFormatVersion.Version5:
                    return ReadVersion5(reader);
                default:
                    throw new UnsupportedVersionMediaException($"Reading from media file version {version} is not supported.");
            }
        }

        /// <summary>
        /// Versions 2 and 3 share one layout and differ only in the version stamped on the result;
        /// both also accept Text and Metadata frames.
        /// </summary>
        private static StoredMediaFrame ReadVersion2(BinaryReader reader)
        {
            MajorFormat majorFormat;
            bool isKeyFrame;
            DateTime startTime;
            uint checksum;
            uint dataLength;
            byte[] data;
            try
            {
                // A stream ending mid-record makes the reader throw EndOfStreamException, an
                // IOException, which the catch below turns into a ParseMediaException.
                majorFormat = (MajorFormat)reader.ReadUInt32();
                CheckMajorFormatVersion3AndEarlier(majorFormat);
                isKeyFrame = reader.ReadBoolean();

                try
                {
                    // FromBinary throws ArgumentException for values outside the DateTime range;
                    // this is rethrown as a parse error.
                    startTime = DateTime.FromBinary(reader.ReadInt64());
                }
                catch (ArgumentException e)
                {
                    throw new ParseMediaException("Found invalid time stamp.", e);
                }

                checksum = reader.ReadUInt32();
                dataLength = reader.ReadUInt32();
                // The limit is checked before reading, so a length of, say, 200 MiB is rejected
                // without reading it, and the int cast below cannot overflow.
                if (dataLength > MaxAllowedFrameSize)
                {
                    throw new ParseMediaException($"Found invalid data length: {dataLength}");
                }

                // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so a
                // short read is caught only by the length check after construction.
                data = reader.ReadBytes((int)dataLength);
            }
            catch (IOException e)
            {
                throw new ParseMediaException("Could not read media frame from file format.", e);
            }

            var mediaFrame = new StoredMediaFrame(MediaFileFormatVersion.Version2, majorFormat, FrameTypeConverter.GetFrameType(isKeyFrame), startTime, checksum, data);
            // This check is outside the IOException handler, so its exception reaches the caller
            // unwrapped.
            ThrowIfIncorrectDataLength(data, dataLength);

            return mediaFrame;
        }

        private static StoredMediaFrame ReadVersion3(BinaryReader reader)
        {
            MajorFormat majorFormat;
            bool isKeyFrame;
            DateTime startTime;
            uint checksum;
            uint dataLength;
            byte[] data;
            try
            {
                majorFormat = (MajorFormat)reader.ReadUInt32();
                CheckMajorFormatVersion3AndEarlier(majorFormat);
                isKeyFrame = reader.ReadBoolean();

                try
                {
                    startTime = DateTime.FromBinary(reader.ReadInt64());
                }
                catch (ArgumentException e)
                {
                    throw new ParseMediaException("Found invalid time stamp.", e);
                }

                checksum = reader.ReadUInt32();
                dataLength = reader.ReadUInt32();
                if (dataLength > MaxAllowedFrameSize)
                {
                    throw new ParseMediaException($"Found invalid data length: {dataLength}");
                }

                data = reader.ReadBytes((int)dataLength);
            }
            catch (IOException e)
            {
                throw new ParseMediaException("Could not read media frame from file format.", e);
            }

            var mediaFrame = new StoredMediaFrame(MediaFileFormatVersion.Version3, majorFormat, FrameTypeConverter.GetFrameType(isKeyFrame), startTime, checksum, data);
            ThrowIfIncorrectDataLength(data, dataLength);

            return mediaFrame;
        }

        /// <summary>
        /// Same layout as Versions 2 and 3, but the major format is limited to MediaType, Video and
        /// Audio, and timestamp and length errors are ByteSerializationMediaException instead of
        /// ParseMediaException.
        /// </summary>
        private static StoredMediaFrame ReadVersion4(BinaryReader reader)
        {
            MajorFormat majorFormat;
            bool isKeyFrame;
            DateTime startTime;
            uint checksum;
            uint dataLength;
            byte[] data;
            try
            {
                majorFormat = (MajorFormat)reader.ReadUInt32();
                CheckMajorFormat(majorFormat);
                isKeyFrame = reader.ReadBoolean();

                try
                {
                    startTime = DateTime.FromBinary(reader.ReadInt64());
                }
                catch (ArgumentException e)
                {
                    throw new ByteSerializationMediaException("Found invalid time stamp.", e);
                }

                checksum = reader.ReadUInt32();
                dataLength = reader.ReadUInt32();
                if (dataLength > MaxAllowedFrameSize)
                {
                    throw new ByteSerializationMediaException($"Found invalid data length: {dataLength}");
                }

                data = reader.ReadBytes((int)dataLength);
            }
            catch (IOException e)
            {
                throw new ParseMediaException("Could not read media frame from file format.", e);
            }

            var mediaFrame = new StoredMediaFrame(MediaFileFormatVersion.Version4, majorFormat, FrameTypeConverter.GetFrameType(isKeyFrame), startTime, checksum, data);
            ThrowIfIncorrectDataLength(mediaFrame.Data, dataLength);

            return mediaFrame;
        }

        private static StoredMediaFrame ReadVersion5(BinaryReader reader)
        {
            MajorFormat majorFormat;
            DateTime startTime;
            uint checksum;
            uint dataLength;
            byte[] data;
            FrameType frameType;
            try
            {
                majorFormat = (MajorFormat)reader.ReadUInt32();
                CheckMajorFormat(majorFormat);
                // Casting a byte to FrameType accepts any value, so CheckFrameType must reject
                // anything outside the three known types.
                frameType = (FrameType)reader.ReadByte();
                CheckFrameType(frameType);

                try
                {
                    startTime = DateTime.FromBinary(reader.ReadInt64());
                }
                catch (ArgumentException e)
                {
                    throw new ByteSerializationMediaException("Found invalid time stamp.", e);
                }

                checksum = reader.ReadUInt32();
                dataLength = reader.ReadUInt32();
                if (dataLength > MaxAllowedFrameSize)
                {
                    throw new ByteSerializationMediaException($"Found invalid data length: {dataLength}");
                }

                data = reader.ReadBytes((int)dataLength);
            }
            catch (IOException e)
            {
                throw new ParseMediaException("Could not read media frame from file format.", e);
            }

            var mediaFrame = new StoredMediaFrame(MediaFileFormatVersion.Version5, majorFormat, frameType, startTime, checksum, data);
            ThrowIfIncorrectDataLength(mediaFrame.Data, dataLength);

            return mediaFrame;
        }

        /// <summary>
        /// Throws GeneralMediaException, which the readers' IOException handlers do not catch, so
        /// it reaches the caller unwrapped.
        /// </summary>
        private static void CheckMajorFormat(MajorFormat majorFormat)
        {
            if (majorFormat != MajorFormat.MediaType &&
                majorFormat != MajorFormat.Video &&
                majorFormat != MajorFormat.Audio)
            {
                throw new GeneralMediaException($"Invalid MajorFormat found: {majorFormat}");
            }
        }

        private static void CheckFrameType(FrameType frameType)
        {
            if (frameType != FrameType.Unknown &&
                frameType != FrameType.NonKeyFrame &&
                frameType != FrameType.KeyFrame)
            {
                throw new GeneralMediaException($"Invalid frame type found: {frameType}");
            }
        }

        private static void CheckMajorFormatVersion3AndEarlier(MajorFormat majorFormat)
        {
            if (majorFormat != MajorFormat.MediaType &&
                majorFormat != MajorFormat.Text &&
                majorFormat != MajorFormat.Metadata &&
                majorFormat != MajorFormat.Video &&
                majorFormat != MajorFormat.Audio)
            {
                throw new GeneralMediaException($"Invalid MajorFormat found: {majorFormat}");
            }
        }

        /// <summary>
        /// ReadBytes never returns more than requested, so only a short result can occur; asking
        /// for 1000 bytes with 600 left throws.
        /// </summary>
        private static void ThrowIfIncorrectDataLength(byte[] frameData, uint dataLength)
        {
            if (frameData.Length < dataLength)
            {
                throw new ByteSerializationMediaException($"Requested reading {dataLength} bytes frame data. " +
                    $"Result was {frameData.Length} bytes.");
            }
        }

        private static void ThrowIfWriteMoreThanAllowedFrameSize(byte[] frameData)
        {
            if (frameData.Length > MaxAllowedFrameSize)
            {
                throw new ByteSerializationMediaException($"Tried to write frame of size {frameData.Length}. " +
                    $"Maximum allowed size is {MaxAllowedFrameSize}");
            }
        }

        /// <summary>
        /// Frames with no checksum pass unchecked, and only an Invalid result throws; any other
        /// result is accepted.
        /// </summary>
        private static void ThrowIfInvalidChecksum(StoredMediaFrame storedMediaFrame, byte[] data)
        {
            if (storedMediaFrame.Checksum.HasValue)
            {
                var checksumResult = SimpleChecksumDigitalSignature.VerifyDigitalSignature(data, storedMediaFrame.Time, storedMediaFrame.Checksum.Value);
                if (checksumResult == DigitalSignatureResult.Invalid)
                {
                    throw new GeneralMediaException("Found invalid digital signature.");
                }
            }
        }
    }
}
