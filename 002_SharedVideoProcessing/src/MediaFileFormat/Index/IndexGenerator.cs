/*
 * Builds a one-section index for a media stream by reading frames in order and appending a header
 * for each to a new IndexFormatWriter. Each header's Index is the media reader's position taken
 * before the frame is read, so it points at where that frame begins. The loop ends at the first
 * frame later than the optional stop limit, which is not indexed, or at the first MediaException
 * from reading or writing, which is logged. The section is then closed.
 */
using System;
using Axis.Core.Logging;
using System.IO;
using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;

namespace Shared.VideoProcessing.MediaFileFormat.Index
{
    public class IndexGenerator
    {
        private readonly IMediaFileFormatHandler mediaFileFormatHandler;

        public IndexGenerator(IMediaFileFormatHandler mediaFileFormatHandler)
        {
            this.mediaFileFormatHandler = mediaFileFormatHandler;
        }

        public void CreateIndex(BinaryWriter indexWriter, BinaryReader mediaReader, DateTime? dateTimeStopLimit = null)
        {
            IndexFormatWriter indexFormatWriter = new IndexFormatWriter(indexWriter);
            MediaFormatReader mediaFormatReader = new MediaFormatReader(mediaFileFormatHandler, mediaReader);
            indexFormatWriter.StartSection();

            while (true)
            {
                long position = mediaFormatReader.Position;
                StoredMediaFrame frame;

                try
                {
                    frame = mediaFormatReader.GetFrame();
                    // A frame exactly at the limit is still indexed, since only later times stop
                    // the loop.
                    if (dateTimeStopLimit.HasValue && frame.Time > dateTimeStopLimit.Value)
                    {
                        // We should stop reading now.
                        break;
                    }
                }
                catch (MediaException ex)
                {
                    Log.Warn("Could not read complete frame: {0}", ex);
                    break;
                }

                IndexFrameHeader indexFrame = new IndexFrameHeader
                {
                    Time = frame.Time,
                    MajorFormat = frame.MajorFormat,
                    IsSyncPoint = frame.IsSyncPoint,
                    MediaSize = (uint)frame.Data.Length,
                    Index = position
                };
                try
                {
                    indexFormatWriter.AddFrame(indexFrame);
                }
                catch (MediaException ex)
                {
                    Log.Warn("Could not write index frame: {0}", ex);
                    break;
                }
            }

            indexFormatWriter.CloseSection();
        }
    }
}
