/*
 * Writes an index file on a seekable stream as a chain of sections, each a section header followed
 * by appended frame headers. Calls must go StartSection, any number of AddFrame, then
 * CloseSection, and the private State throws InvalidOperationException on any other order. The
 * first section this instance starts also writes the format version and the file header. Each
 * later section patches the previous section's header so that its NextSectionOffset points at the
 * new one. A section header is rewritten in place when the start time becomes known and again on
 * close, after which the stream returns to the end.
 */
using System;
using System.IO;
using Axis.Core.Logging;
using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;

namespace Shared.VideoProcessing.MediaFileFormat.Index
{
    public class IndexFormatWriter : FormatWriter, IIndexFormatWriter
    {
        private readonly ILog log = Log.Create();

        private State state;
        private bool isMediaTypeReceived;
        private bool isSectionStartTimeReceived;
        private IndexSectionHeader? currentSection;
        /// <summary>
        /// Stream positions of the open section's header and of the last closed one.
        /// lastSectionOffset stays NoMoreSectionOffset until a section is closed, which is how
        /// StartSection recognises the first section.
        /// </summary>
        private long currentSectionOffset;
        private IndexSectionHeader? lastSection;
        private long lastSectionOffset;

        public IndexFormatWriter(BinaryWriter writer) : base(writer)
        {
            log.Debug("Constructing");
            ArgumentNullException.ThrowIfNull(writer);

            if (!writer.BaseStream.CanSeek)
            {
                throw new ArgumentException("Output stream must be seekable.", nameof(writer));
            }

            state = State.WaitingForSection;
            lastSectionOffset = IndexFileFormatHandler.NoMoreSectionOffset;
        }

        public void StartSection()
        {
            log.Debug("Start section");
            if (state != State.WaitingForSection)
            {
                throw new InvalidOperationException($"Cannot start new section when state is {state}");
            }

            long offset;

            try
            {
                // A new section is appended at the current end of the stream, whatever the
                // position was before.
                offset = Writer.BaseStream.Seek(0, SeekOrigin.End);
            }
            catch (IOException ex)
            {
                throw new WriteMediaException($"Could not start index section.", ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new UnauthorizedAccessMediaException($"Could not start index section.", ex);
            }

            if (lastSectionOffset == IndexFileFormatHandler.NoMoreSectionOffset)
            {
                // Current section is the first section in this index
                try
                {
                    Writer.Write(IndexFileFormatHandler.CurrentVersion);
                }
                catch (IOException ex)
                {
                    throw new WriteMediaException($"Could not start index section.", ex);
                }

                // With an empty stream the version takes bytes 0–3, so offset becomes 4. The file
                // header occupies bytes 4–11 and records FirstSectionOffset 12, and offset ends at
                // 12, where the section header goes.
                offset += sizeof(uint);
                IndexFileHeader indexFileHeader = new IndexFileHeader
                {
                    FirstSectionOffset = offset + IndexFileHeader.Size
                };
                indexFileHeader.Write(Writer);
                offset += IndexFileHeader.Size;
            }
            else
            {
                // Since this is not the first section, update the previous
                // section's offset to the next section since this is the one
                // we are about to add. Update the previous section header on
                // disk and return to the end.
                lastSection!.NextSectionOffset = offset;
                // Rewriting the previous header links the chain. Seeking to NextSectionOffset,
                // which is the old end, puts the stream back where the new section header must go
                // and yields that same offset.
                try
                {
                    Writer.BaseStream.Seek(lastSectionOffset, SeekOrigin.Begin);
                    lastSection.Write(Writer);
                    offset = Writer.BaseStream.Seek(lastSection.NextSectionOffset, SeekOrigin.Begin);
                }
                catch (IOException ex)
                {
                    throw new WriteMediaException($"Could not start index section.", ex);
                }
                catch (UnauthorizedAccessException ex)
                {
                    throw new UnauthorizedAccessMediaException($"Could not start index section.", ex);
                }
            }

            // The new header is written at once with IsDirty true and no next section, so the
            // chain on disk stays terminated while frames are appended. FrameHeadersOffset is the
            // position just past this header.
            currentSectionOffset = offset;
            currentSection = new IndexSectionHeader();
            currentSection.IsDirty = true;
            currentSection.FrameHeadersOffset = currentSectionOffset + IndexSectionHeader.Size;
            currentSection.NextSectionOffset = IndexFileFormatHandler.NoMoreSectionOffset;
            currentSection.Write(Writer);
            state = State.WritingToSection;
            // These flags are reset per section, so each section must again begin with its own
            // MediaType frame.
            isSectionStartTimeReceived = false;
            isMediaTypeReceived = false;
        }

        public void AddFrame(IndexFrameHeader frame)
        {
            AddFrameChecks(frame);

            if (frame.MajorFormat == MajorFormat.MediaType)
            {
                isMediaTypeReceived = true;
            }

            // The section start time comes from the first Video or Audio frame, not from the
            // MediaType frame. The header is rewritten in place and the write position restored so
            // that the next frame header still lands at the end.
            if (!isSectionStartTimeReceived)
            {
                if (frame.MajorFormat == MajorFormat.Video || frame.MajorFormat == MajorFormat.Audio)
                {
                    currentSection!.StartTime = frame.Time;
                    try
                    {
                        long position = Writer.BaseStream.Position;
                        Writer.BaseStream.Seek(currentSectionOffset, SeekOrigin.Begin);
                        currentSection.Write(Writer);
                        Writer.BaseStream.Seek(position, SeekOrigin.Begin);
                    }
                    catch (IOException ex)
                    {
                        throw new WriteMediaException($"Could not add frame header to index format.", ex);
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        throw new UnauthorizedAccessMediaException($"Could not add frame header to index format.", ex);
                    }

                    isSectionStartTimeReceived = true;
                }
            }

            // StopTime is updated only in memory here and reaches the file when CloseSection
            // rewrites the header.
            frame.Write(Writer);
            currentSection!.StopTime = frame.Time;
        }

        public void CloseSection()
        {
            log.Debug("Close section");
            if (state != State.WritingToSection)
            {
                throw new InvalidOperationException($"Cannot close section when state is {state}");
            }

            // The header written on close is the only one that carries IsDirty false. The seek to
            // the end afterwards leaves the stream positioned for the next section.
            currentSection!.IsDirty = false;
            try
            {
                Writer.BaseStream.Seek(currentSectionOffset, SeekOrigin.Begin);
                currentSection.Write(Writer);
                Writer.BaseStream.Seek(0, SeekOrigin.End);
            }
            catch (IOException ex)
            {
                throw new WriteMediaException($"Could not close index section.", ex);
            }
            catch (ObjectDisposedException ex)
            {
                throw new GeneralMediaException($"Could not close index section.", ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new UnauthorizedAccessMediaException($"Could not close index section.", ex);
            }

            // The closed section becomes the one that StartSection patches when it links the next
            // section.
            lastSectionOffset = currentSectionOffset;
            lastSection = currentSection;
            state = State.WaitingForSection;
        }

        private void AddFrameChecks(IndexFrameHeader frame)
        {
            if (state != State.WritingToSection)
            {
                throw new InvalidOperationException($"Cannot write frame when state is {state}");
            }

            // Until the MediaType frame arrives, any other format is rejected; after it, a second
            // MediaType is rejected.
            if (!isMediaTypeReceived)
            {
                if (frame.MajorFormat != MajorFormat.MediaType)
                {
                    throw new GeneralMediaException($"MajorFormat of first frame in section must be MediaType. " +
                                                    $"Found {frame.MajorFormat}");
                }
            }
            else
            {
                if (frame.MajorFormat == MajorFormat.MediaType)
                {
                    throw new GeneralMediaException($"MediaType can only be added once.");
                }
            }
        }

        private enum State
        {
            WaitingForSection,
            WritingToSection
        }
    }
}
