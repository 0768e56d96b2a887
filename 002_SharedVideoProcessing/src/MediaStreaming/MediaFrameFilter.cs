/*
 * Enforces and narrows the stream's format. The stream must begin with a MediaType frame, and each
 * MediaType frame must list every accepted format, or a GeneralMediaException is thrown. After
 * that check, frames whose major format is not in the accepted list are dropped silently. The
 * receivedFirstFrame flag carries the first-frame rule across calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Axis.Core.Logging;
using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;

namespace Shared.VideoProcessing.MediaStreaming
{
    public class MediaFrameFilter : IWriteFilter<MediaFrame>
    {
        private readonly ILog log;
        /// <summary>
        /// Drives both the required-format check and the forwarding decision; an empty list makes
        /// every valid frame be discarded.
        /// </summary>
        private readonly IList<MajorFormat> acceptedFormats;
        private readonly IAxisMediaTypeService axisMediaTypeService;

        private IWriteFilter<MediaFrame> output;
        /// <summary>
        /// Becomes true only after a frame passes validation, so a rejected first MediaType frame
        /// leaves it false.
        /// </summary>
        private bool receivedFirstFrame = false;
        
        public MediaFrameFilter(IList<MajorFormat> acceptedFormats, IAxisMediaTypeService axisMediaTypeService)
        {
            log = Log.Create();
            this.acceptedFormats = acceptedFormats;
            this.axisMediaTypeService = axisMediaTypeService;
        }

        public IWriteFilter<MediaFrame> Output
        {
            get => output;
            set
            {
                if (output is not null)
                {
                    throw new InvalidOperationException("Output filter already set.");
                }

                output = value;
            }
        }

        public void Start()
        {
            if (output is null)
            {
                throw new InvalidOperationException("Missing output filter.");
            }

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

            // Only the first frame is checked for being MediaType; later frames may have any
            // format.
            if (!FirstFrameIsMediaType(mediaItem))
            {
                throw new GeneralMediaException(
                    $"MajorFormat of first frame must be MediaType. Found {mediaItem.MajorFormat}");
            }

            if (mediaItem.MajorFormat == MajorFormat.MediaType)
            {
                var axisMediaTypes = axisMediaTypeService.GetMediaTypes(mediaItem);

                // Throws if any accepted format is missing from the advertised types. Example:
                // accepted [Video, Audio] with only Video advertised gives "This stream should
                // have Video, Audio."
                if (acceptedFormats.Any(x => !axisMediaTypes.Any(m => m.MajorFormat == x)))
                {
                    throw new GeneralMediaException(
                        "This stream should have " + string.Join(", ", acceptedFormats) + ".");
                }
            }

            receivedFirstFrame = true;
            // A MediaType frame is itself forwarded only when MediaType is in the accepted list.
            if (!acceptedFormats.Contains(mediaItem.MajorFormat))
            {
                log.Trace($"Discarding frame of type: {mediaItem.MajorFormat}");
                return;
            }

            output.Write(mediaItem);
        }

        public FilterInfo GetFilterInfo()
        {
            return new FilterInfo(
                nameof(MediaFrameFilter),
                GetHashCode(),
                new Dictionary<string, string>
                {
                    { "acceptedFormats", string.Join(", ", acceptedFormats) }
                },
                new[] { Output.GetFilterInfo() });
        }

        /// <summary>
        /// True once a frame has passed, or when the current frame is MediaType, so only the first
        /// frame is constrained.
        /// </summary>
        private bool FirstFrameIsMediaType(MediaFrame mediaFrame)
        {
            return receivedFirstFrame || mediaFrame.MajorFormat == MajorFormat.MediaType;
        }
    }
}
