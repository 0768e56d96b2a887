/*
 * Pairs a media stream with its index stream so both can be handed around together; it neither
 * disposes nor checks them.
 */
using System.IO;

namespace Shared.VideoProcessing.MediaFileFormat
{
    public class RecordingStreamPair
    {
        private readonly Stream mediaStream;
        private readonly Stream indexStream;
        public RecordingStreamPair(Stream mediaStream, Stream indexStream)
        {
            this.mediaStream = mediaStream;
            this.indexStream = indexStream;
        }

        public Stream MediaStream => mediaStream;

        public Stream IndexStream => indexStream;
    }
}
