using Axis.Core.Contracts;
using Axis.Core.Logging;
using Axis.MediaStreaming;

namespace Shared.VideoProcessing.MediaFileFormat.Metadata
{
    /// <summary>
    /// Splits media frames into separate sinks for metadata and other media frames.
    /// </summary>
    public class MetadataSplitter : IFlushableMediaFrameWriteFilter
    {
        private readonly IFlushableMediaFrameWriteFilter mediaSink;
        private readonly IFlushableMediaFrameWriteFilter metadataSink;

        /// <summary>
        /// Initializes a new instance of the <see cref="MetadataSplitter"/> class.
        /// </summary>
        /// <param name="mediaSink">An IMediaFrameWriteFilter to which all media frames that are not metadata are written. </param>
        /// <param name="metadataSink">An IMediaFrameWriteFilter to which all metadata frames are written.</param>
        public MetadataSplitter(
            IFlushableMediaFrameWriteFilter mediaSink,
            IFlushableMediaFrameWriteFilter metadataSink)
        {
            this.mediaSink = mediaSink;
            this.metadataSink = metadataSink;
        }

        /// <summary>
        /// Writes a media frame.
        /// </summary>
        public void Write(MediaFrame mediaItem)
        {
            // The write filters see only ApplicationData as metadata; video, audio and image go to
            // the media sink.
            switch (mediaItem.MajorFormat)
            {
                case MajorFormat.ApplicationData:
                    metadataSink.Write(mediaItem);
                    break;

                case MajorFormat.Video:
                case MajorFormat.Audio:
                case MajorFormat.Image:
                    mediaSink.Write(mediaItem);
                    break;

                default:
                    // Control frames such as StartOfStream and EndOfStream go to both sinks, so
                    // both open and close their files together.
                    mediaSink.Write(mediaItem);
                    metadataSink.Write(mediaItem);
                    break;
            }
        }

        public void Flush()
        {
            mediaSink.Flush();
            metadataSink.Flush();
        }

        public void Start()
        {
            Log.Debug("Start");

            // Starts and stops the media sink first. If it throws, the metadata sink is not
            // reached.
            mediaSink.Start();
            metadataSink.Start();
        }

        public void Stop()
        {
            Log.Debug("Stop");

            mediaSink.Stop();
            metadataSink.Stop();
        }

        public FilterInfo GetFilterInfo()
        {
            return new FilterInfo("MetadataSplitter", GetHashCode(), metadataSink.GetFilterInfo(), mediaSink.GetFilterInfo());
        }
    }
}
