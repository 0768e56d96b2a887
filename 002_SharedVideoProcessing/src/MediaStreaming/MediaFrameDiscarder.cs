/*
 * Removes audio and/or application data from a stream, chosen at construction. Data frames of a
 * discarded format are dropped. Each MediaType frame is decoded and rebuilt so it only advertises
 * the formats that still flow, which keeps the stream description consistent with the frames that
 * follow it. Video is always kept, and frames of any other format are forwarded as they are.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Axis.Core.Logging;
using Axis.MediaStreaming;

namespace Shared.VideoProcessing.MediaStreaming
{
    public class MediaFrameDiscarder : IWriteFilter<MediaFrame>
    {
        private readonly ILog log;
        private readonly IAxisMediaTypeService axisMediaTypeService;
        private readonly bool discardAudio;
        private readonly bool discardApplicationData;

        private IWriteFilter<MediaFrame> output;

        /// <summary>
        /// The two flags are fixed for the filter's lifetime; Write and the media type rewrite both
        /// read them.
        /// </summary>
        public MediaFrameDiscarder(
            IAxisMediaTypeService axisMediaTypeService,
            bool discardAudio,
            bool discardApplicationData)
        {
            log = Log.Create();
            this.discardAudio = discardAudio;
            this.discardApplicationData = discardApplicationData;
            this.axisMediaTypeService = axisMediaTypeService;

            log.Debug("Discarding audio: {0}", discardAudio);
            log.Debug("Discarding application data: {0}", discardApplicationData);
        }

        public IWriteFilter<MediaFrame> Output
        {
            get => output;
            set
            {
                // The output can be set only once; unlike the sibling filters, a null value is not
                // rejected here.
                if (output is not null)
                {
                    throw new InvalidOperationException("Output filter already set.");
                }

                output = value;
            }
        }

        public void Start()
        {
            log.Debug("Start");
            output.Start();
        }

        public void Stop()
        {
            log.Debug("Stop");
            output.Stop();
        }

        public void Write(MediaFrame mediaItem)
        {
            log.Trace("Write: {0}", mediaItem);
            // MediaType frames are never dropped; they are replaced by a filtered copy.
            if (mediaItem.MajorFormat == MajorFormat.MediaType)
            {
                output.Write(GetFilteredMediaTypeFrame(mediaItem));
                return;
            }

            if (discardAudio && mediaItem.MajorFormat == MajorFormat.Audio)
            {
                return;
            }

            if (discardApplicationData && mediaItem.MajorFormat == MajorFormat.ApplicationData)
            {
                return;
            }

            // Video, and any format not covered by the two flags, reaches this line and is
            // forwarded.
            output.Write(mediaItem);
        }

        public FilterInfo GetFilterInfo()
        {
            return new FilterInfo(
                nameof(MediaFrameDiscarder),
                GetHashCode(),
                new Dictionary<string, string>
                {
                    { "discardAudio", $"{discardAudio}" },
                    { "discardApplicationData", $"{discardApplicationData}" }
                },
                new[] { Output.GetFilterInfo() });
        }

        /// <summary>
        /// The frame is decoded into its media types, reduced, and then encoded into a new frame by
        /// the same service.
        /// </summary>
        private MediaFrame GetFilteredMediaTypeFrame(MediaFrame originalMediaTypeFrame)
        {
            var mediaTypes = axisMediaTypeService.GetMediaTypes(originalMediaTypeFrame);
            var allowedMediaTypes = GetAllowedMediaTypes(mediaTypes);
            return axisMediaTypeService.CreateMediaTypeFrame(allowedMediaTypes);
        }

        /// <summary>
        /// Builds the list grouped by format, video first, then audio, then application data, so
        /// the original order across formats is not kept. Media types of any other major format are
        /// left out. Example: with discardAudio set, [Audio, Video, ApplicationData] becomes
        /// [Video, ApplicationData].
        /// </summary>
        private List<AxisMediaType> GetAllowedMediaTypes(IReadOnlyList<AxisMediaType> mediaTypes)
        {
            var allowedMediaTypes = new List<AxisMediaType>();

            allowedMediaTypes.AddRange(mediaTypes.Where(type => type.MajorFormat == MajorFormat.Video));

            if (!discardAudio)
            {
                allowedMediaTypes.AddRange(mediaTypes.Where(type => type.MajorFormat == MajorFormat.Audio));
            }

            if (!discardApplicationData)
            {
                allowedMediaTypes.AddRange(mediaTypes.Where(type => type.MajorFormat == MajorFormat.ApplicationData));
            }

            return allowedMediaTypes;
        }
    }
}
