/*
 * Filters the frames of an index reader by the requested media kinds, both enabled by default, and
 * returns frame positions from their Index values.
 */
using System;
using System.Collections.Generic;
using Axis.MediaStreaming;

namespace Shared.VideoProcessing.MediaFileFormat.Index
{
    internal class IndexNavigator
    {
        private readonly IIndexFormatReader indexFormatReader;

        public IndexNavigator(IIndexFormatReader indexFormatReader)
        {
            this.indexFormatReader = indexFormatReader;
            IsVideoRequested = true;
            IsAudioRequested = true;
        }

        public bool IsVideoRequested { get; set; }

        public bool IsAudioRequested { get; set; }

        /// <summary>
        /// Reads forward until it finds a Video frame with video requested or an Audio frame with
        /// audio requested, then returns its Index. MediaType frames and unrequested frames are
        /// skipped.
        /// </summary>
        public long GetNextFrameIndex()
        {
            IndexFrameHeader? frame;
            do
            {
                frame = indexFormatReader.Read();
                if (IsVideoRequested && (frame.MajorFormat == MajorFormat.Video))
                {
                    return frame.Index;
                }
            } while (!IsAudioRequested || frame.MajorFormat != MajorFormat.Audio);

            return frame.Index;
        }

        public long GetMediaTypeFrameIndex()
        {
            return indexFormatReader.MediaTypeIndexHeader.Index;
        }

        /// <summary>
        /// Passes only the requested formats to the reader's Seek, listing Audio before Video when
        /// both are set.
        /// </summary>
        internal bool Seek(DateTime time, StartPosition startPosition)
        {
            List<MajorFormat> formatsToInclude = new List<MajorFormat>();
            if (IsAudioRequested)
            {
                formatsToInclude.Add(MajorFormat.Audio);
            }

            if (IsVideoRequested)
            {
                formatsToInclude.Add(MajorFormat.Video);
            }

            return indexFormatReader.Seek(time, startPosition, formatsToInclude.ToArray());
        }
    }
}
