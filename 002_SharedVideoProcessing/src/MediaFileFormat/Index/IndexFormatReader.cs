/*
 * Reads an index file through a seekable BinaryReader and parses nothing until the first property
 * or method call. That first call rewinds the stream, reads the leading uint format version,
 * builds the shared parser for versions 0 and 1 and lets it initialize. Every later member
 * forwards to that parser. Seek clamps the target time to the recorded stop time and turns
 * non-fatal failures into a false result, while Read passes through whatever the parser returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Axis.Core.Logging;
using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;
using Shared.VideoProcessing.MediaFileFormat.Index.Private.V1;

namespace Shared.VideoProcessing.MediaFileFormat.Index
{
    public class IndexFormatReader : IIndexFormatReader
    {
        private readonly BinaryReader reader;
        private IndexFormatParserV0V1 formatParser;
        private bool isInitialized;
        private uint formatVersion;

        public IndexFormatReader(BinaryReader reader)
        {
            ArgumentNullException.ThrowIfNull(reader);

            // Seekability is required because initialization rewinds the stream to offset 0 before
            // reading the version.
            if (!reader.BaseStream.CanSeek)
            {
                throw new ArgumentException("Input stream must be seekable.", nameof(reader));
            }

            this.reader = reader;
        }

        public uint FormatVersion
        {
            get
            {
                InitializeIfNecessary();
                return formatVersion;
            }
        }

        public IndexFrameHeader MediaTypeIndexHeader
        {
            get
            {
                InitializeIfNecessary();
                return formatParser.MediaTypeIndexHeader;
            }
        }

        public DateTime StartTime
        {
            get
            {
                InitializeIfNecessary();
                return formatParser.StartTime;
            }
        }

        public DateTime? StopTime
        {
            get
            {
                InitializeIfNecessary();
                return formatParser.StopTime;
            }
        }

        public bool Seek(DateTime time, StartPosition startPosition, MajorFormat[] formatsToInclude)
        {
            InitializeIfNecessary();
            try
            {
                // Comparing with a null StopTime yields false, so the clamp applies only when a
                // stop time is known. For example, a request at 12:00 against a stop time of 11:30
                // seeks to 11:30 instead.
                if (formatParser.StopTime < time)
                {
                    time = formatParser.StopTime.GetValueOrDefault(time);
                }

                return formatParser.Seek(time, startPosition, formatsToInclude);
            }
            catch (Exception ex) when (ex.IsNotFatal())
            {
                Log.Warn($"Failed to seek to {time:O} in index file: {ex}");
                return false;
            }
        }

        public IndexFrameHeader? Read()
        {
            InitializeIfNecessary();

            return formatParser.Read();
        }

        private void InitializeIfNecessary()
        {
            if (!isInitialized)
            {
                Initialize();
            }
        }

        /// <summary>
        /// isInitialized is set only after the parser has initialized, so if any step throws, the
        /// next member access retries from the start of the stream.
        /// </summary>
        private void Initialize()
        {
            try
            {
                reader.BaseStream.Seek(0, SeekOrigin.Begin);
                formatVersion = reader.ReadUInt32();
            }
            catch (IOException ex)
            {
                throw new NetworkMediaException("Could not read format version.", ex);
            }
            catch (OperationCanceledException ex)
            {
                throw new GeneralMediaException("Could not read format version.", ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new UnauthorizedAccessMediaException("Could not read format version.", ex);
            }

            Log.Debug($"Found index file version {formatVersion}");

            switch (formatVersion)
            {
                case 0:
                case 1:
                    formatParser = new IndexFormatParserV0V1(reader, formatVersion);
                    break;
                default:
                    throw new UnsupportedVersionMediaException($"Unsupported index version '{formatVersion}'");
            }

            formatParser.Initialize();

            isInitialized = true;
        }
    }
}
