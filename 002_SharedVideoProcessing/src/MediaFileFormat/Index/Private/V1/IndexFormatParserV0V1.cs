/*
 * Reads a media index file of format version 0 or 1, whose section headers form a chain of offsets
 * and whose frame headers are fixed-size records. Initialize must run first: it follows the chain,
 * keeps every section header, reads the first frame header as the media type header and rewinds.
 * Seek places the reader on a sync point for a requested time. Read returns frame headers one by
 * one and enters the next section after a finished section's last frame. The reader, current
 * section, running offset and cache of recent sync points are shared mutable state.
 */
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Axis.Core.Logging;
using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;

namespace Shared.VideoProcessing.MediaFileFormat.Index.Private.V1
{
    internal class IndexFormatParserV0V1 : IIndexFormatParser
    {
        /// <summary>
        /// Frame header sizes in bytes. Version 0 holds 8 tick bytes, a 4-byte format, a 1-byte
        /// sync flag and an 8-byte index, 21 in all; version 1 adds a 4-byte media size, giving 25.
        /// </summary>
        private const long FrameHeaderSizeV0 = 21;
        private const long FrameHeaderSizeV1 = 25;

        private readonly BinaryReader reader;
        private IReadOnlyList<IndexSectionHeader> allSectionHeaders;
        private IndexSectionHeader currentSectionHeader;
        /// <summary>
        /// Latest sync-point frame header read for each major format. It is cleared when a seek
        /// starts scanning or the reader enters another section, and reused only within the current
        /// section.
        /// </summary>
        private readonly Dictionary<MajorFormat, IndexFrameHeader> lastKnownGopPosition = new();
        /// <summary>
        /// Offset of the next frame header. It is kept in step with the stream by GoTo and by
        /// adding the fixed header size on each read, rather than by asking the stream.
        /// </summary>
        private long position;
        private bool isInitialized;

        public IndexFormatParserV0V1(BinaryReader reader, uint version)
        {
            this.reader = reader;
            FormatVersion = version;

            // The stream must already stand at the offset of the first section, which Initialize
            // reads from here.
            position = reader.BaseStream.Position;
        }

        /// <summary>
        /// A new array is made on each access, so callers cannot change the supported list.
        /// </summary>
        public uint[] SupportedFormatVersions => new uint[] { 0, 1 };

        public uint FormatVersion { get; }

        /// <summary>
        /// Needs Initialize; before it runs, the section list is still null and this throws.
        /// </summary>
        public DateTime StartTime => allSectionHeaders.First().StartTime;

        public DateTime? StopTime
        {
            get
            {
                var lastSectionHeader = allSectionHeaders.Last();
                // A dirty last section gives no stop time, so null is returned.
                if (lastSectionHeader.IsDirty)
                {
                    return null;
                }

                return lastSectionHeader.StopTime;
            }
        }

        public IndexFrameHeader MediaTypeIndexHeader { get; private set; }

        public void Initialize()
        {
            //the indexing can't be shared between different threads and need to only done once.
            if (isInitialized)
            {
                return;
            }

            List<IndexSectionHeader> allSectionHeaders = new();
            // An offset of zero or below ends the chain. A file whose first offset is zero
            // therefore has no sections and throws below.
            long nextSectionOffset = reader.ReadInt64();
            while (nextSectionOffset > 0)  //end of chain is at offset = 0.
            {
                GoTo(nextSectionOffset);
                var sectionHeader = new IndexSectionHeader();
                sectionHeader.Read(reader, FormatVersion);
                allSectionHeaders.Add(sectionHeader);
                nextSectionOffset = sectionHeader.NextSectionOffset;
            }

            if (allSectionHeaders.Count == 0)
            {
                throw new ParseMediaException("Index file was empty");
            }

            this.allSectionHeaders = allSectionHeaders;
            currentSectionHeader = allSectionHeaders.First();
            GoTo(currentSectionHeader.FrameHeadersOffset);
            isInitialized = true;

            // The first frame header becomes the media type header; the stream is then rewound, so
            // Read starts again from that same header.
            MediaTypeIndexHeader = InternalRead();
            GoTo(currentSectionHeader.FrameHeadersOffset);
        }

        public bool Seek(DateTime time, StartPosition startPosition, MajorFormat[] formatsToInclude)
        {
            // A dirty section matches any time at or after its start. With no match, the current
            // section is kept and the bounds check below decides.
            IndexSectionHeader sectionHeader = TryFindSectionHeaderForTime(time);
            if (sectionHeader != null)
            {
                // Inside the current section, a cached sync point earlier than the time lets the
                // scan resume from that header rather than from the section start. Otherwise the
                // reader jumps to the matching section's first frame.
                if (sectionHeader == currentSectionHeader && TryGetLatestKnownGopFrameHeader(formatsToInclude, out var gopFrameHeader) && time > gopFrameHeader.Time)
                {
                    // Start search from latest know GOP time, to speed up reading
                    GoToFrame(gopFrameHeader.PreviousFrameOffset);
                }
                else
                {
                    SetCurrentSectionHeader(sectionHeader);
                }
            }

            // Fails without scanning when the time is before the section start, or after its stop
            // time unless the section is dirty.
            if (time < currentSectionHeader.StartTime || (time > currentSectionHeader.StopTime && !currentSectionHeader.IsDirty))
            {
                Log.Debug($"The search time {time:O} was outside the section interval (dirty = {currentSectionHeader.IsDirty}) {currentSectionHeader.StartTime:O} - {currentSectionHeader.StopTime:O}");
                return false;
            }

            lastKnownGopPosition.Clear();

            IndexFrameHeader? foundHeader = null;
            var foundSyncPoint = false;
            // When video is among the formats, only video sync points can become the start point,
            // though audio sync points still end the scan in the rules below.
            var indexVideoMediaFormat = formatsToInclude.Contains(MajorFormat.Video);
            try
            {
                while (true)
                {
                    // No frame of the asked kind lies at or after the time: land on the sync point
                    // found before it instead of reading past the end.
                    if (startPosition == StartPosition.BeforeOrAtStartTime && foundHeader != null && position >= reader.BaseStream.Length)
                    {
                        GoToFrame(foundHeader.PreviousFrameOffset);
                        break;
                    }

                    // Reading past the end throws from InternalRead as ParseMediaException,
                    // because BinaryReader reports end of stream with an IOException subtype; the
                    // catch below logs and rethrows it.
                    IndexFrameHeader indexFrameHeader = Read();
                    if (formatsToInclude.Contains(indexFrameHeader.MajorFormat))
                    {
                        if (indexFrameHeader.IsSyncPoint)
                        {
                            lastKnownGopPosition[indexFrameHeader.MajorFormat] = indexFrameHeader;

                            // Outside BeforeOrAtStartTime, the scan lands on the first sync point
                            // met after a frame at or past the time. With sync points at 10 s and
                            // 20 s and a search for 12 s, a frame at 13 s sets the flag and the
                            // reader rewinds onto the 20 s header.
                            if (foundSyncPoint)
                            {
                                GoToFrame(indexFrameHeader.PreviousFrameOffset);
                                break;
                            }

                            if (foundHeader == null && indexFrameHeader.Time > time)
                            {
                                //we've passed the requested time and have only found frames after the requested time. We return false so the stream is played smoothly.
                                Log.Trace("Found first frame header with time after search time");

                                return false;
                            }

                            if (indexFrameHeader.Time <= time)
                            {
                                // The video format has priority over audio, so if search is for video format and audio is on the same time, video should win
                                if (indexVideoMediaFormat)
                                {
                                    if (indexFrameHeader.MajorFormat == MajorFormat.Video)
                                    {
                                        foundHeader = indexFrameHeader;
                                    }
                                }
                                else
                                {
                                    foundHeader = indexFrameHeader;
                                }
                            }
                        }

                        if (indexFrameHeader.Time >= time)
                        {
                            // In BeforeOrAtStartTime, the reader rewinds to the last qualifying
                            // sync point at or before the time, or to this frame when none was
                            // found. With a sync at 10 s and frames at 11 s and 13 s, a search for
                            // 12 s rewinds onto the 10 s header.
                            if (startPosition == StartPosition.BeforeOrAtStartTime)
                            {
                                GoToFrame(foundHeader?.PreviousFrameOffset ?? indexFrameHeader.PreviousFrameOffset);
                                break;
                            }

                            foundSyncPoint = true;
                        }
                    }
                }

                return true;
            }
            catch (Exception ex) when (ex.IsNotFatal())
            {
                Log.Debug($"Failed to seek for time {time:O} in section interval (dirty = {currentSectionHeader.IsDirty}) {currentSectionHeader.StartTime:O} - {currentSectionHeader.StopTime:O}");
                throw;
            }
        }

        public IndexFrameHeader Read()
        {
            // Has the same effects as InternalRead, including the move into the next section.
            return InternalRead();
        }

        /// <summary>
        /// Picks the cached sync point with the latest time among the given formats; on a tie the
        /// format listed first wins. Without any cached entry it returns false.
        /// </summary>
        private bool TryGetLatestKnownGopFrameHeader(MajorFormat[] formats, out IndexFrameHeader latestKnownGopFrameHeader)
        {
            IndexFrameHeader latest = null;
            foreach (var format in formats)
            {
                if (lastKnownGopPosition.TryGetValue(format, out var frameHeader))
                {
                    if (latest is null)
                    {
                        latest = frameHeader;
                    }
                    else
                    {
                        latest = frameHeader.Time > latest.Time ? frameHeader : latest;
                    }
                }
            }

            latestKnownGopFrameHeader = latest;
            return latest is not null;
        }

        private IndexFrameHeader InternalRead()
        {
            try
            {
                DateTime time = ReadHeaderTimestamp(reader);
                MajorFormat majorFormat = (MajorFormat)reader.ReadInt32();
                bool isSyncPoint = reader.ReadBoolean();
                uint size = 0;
                // The media size exists only in version 1, so in version 0 it stays 0. For a
                // version 1 header at offset 100, position ends at 125, with previous offset 100
                // and next offset 125.
                if (FormatVersion == 1)
                {
                    size = reader.ReadUInt32();
                }
                long index = reader.ReadInt64();
                if (FormatVersion == 1)
                {
                    position += FrameHeaderSizeV1;
                }
                else
                {
                    position += FrameHeaderSizeV0;
                }

                // The offsets are taken before any move to the next section, so they point at
                // this frame.
                var frameHeader = new IndexFrameHeader()
                {
                    Index = index,
                    IsSyncPoint = isSyncPoint,
                    MajorFormat = majorFormat,
                    MediaSize = size,
                    NextFrameOffset = position,
                    PreviousFrameOffset = position - (FormatVersion == 1 ? FrameHeaderSizeV1 : FrameHeaderSizeV0),
                    Time = time
                };

                // A time equal to a clean section's stop time marks that section's last frame, so
                // the reader enters the next section before returning.
                if (time == currentSectionHeader.StopTime && !currentSectionHeader.IsDirty)
                {
                    MoveToNextSectionHeader();
                }

                return frameHeader;
            }
            catch (IOException ex)
            {
                // Only IOException, which includes end of stream, is wrapped; the
                // TimeMediaException from a bad timestamp passes through unchanged.
                throw new ParseMediaException("Could not read index frame header.", ex);
            }
        }

        /// <summary>
        /// Moves the stream and the tracked offset together; every jump goes through here so the
        /// two stay equal.
        /// </summary>
        private void GoTo(long position)
        {
            reader.BaseStream.Position = position;
            this.position = position;
        }

        /// <summary>
        /// Rewinds to a frame header and makes the section that holds it current; sections lie in
        /// the file in chain order, so that is the last one whose frame headers start at or before
        /// the offset.
        /// </summary>
        private void GoToFrame(long frameOffset)
        {
            GoTo(frameOffset);
            // Last throws when the offset lies before every section's frame headers, so the offset
            // must lie within the indexed frame data.
            currentSectionHeader = allSectionHeaders.Last(header => header.FrameHeadersOffset <= frameOffset);
        }

        private void MoveToNextSectionHeader()
        {
            // A dirty section keeps the reader where it is.
            if (currentSectionHeader.IsDirty)
            {
                return;
            }

            this.lastKnownGopPosition.Clear();
            // The next section is the first in chain order that starts after this one stops. If no
            // section does, the reader stays past the current section's last frame.
            var sectionHeader = allSectionHeaders.FirstOrDefault(header => header.StartTime > currentSectionHeader.StopTime);

            if (sectionHeader != null)
            {
                SetCurrentSectionHeader(sectionHeader);
            }
        }

        private void SetCurrentSectionHeader([System.Diagnostics.CodeAnalysis.NotNull] IndexSectionHeader nextSectionHeader)
        {
            // Jumps to the section's first frame header before making it current.
            GoTo(nextSectionHeader.FrameHeadersOffset);
            currentSectionHeader = nextSectionHeader;
        }

        [CanBeNull]
        private IndexSectionHeader TryFindSectionHeaderForTime(DateTime time)
        {
            // Returns the first section in chain order whose interval holds the time; a dirty
            // section has an open end.
            return allSectionHeaders.FirstOrDefault(header => time >= header.StartTime && (time <= header.StopTime || header.IsDirty));
        }

        private static DateTime ReadHeaderTimestamp(BinaryReader reader)
        {
            long ticks = reader.ReadInt64();
            // Checked first because the DateTime constructor rejects ticks outside its range; -1
            // ticks, for example, raises TimeMediaException instead.
            if (ticks > DateTime.MaxValue.Ticks || ticks < DateTime.MinValue.Ticks)
            {
                throw new TimeMediaException($"Invalid timestamp in index frame header. Value = '{ticks}'");
            }
            return new DateTime(ticks);
        }
    }
}
