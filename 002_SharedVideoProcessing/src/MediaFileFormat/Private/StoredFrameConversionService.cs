/*
 * Rewrites the content of frames stored by older format versions. Media-type frames are parsed
 * through the media-type service, their video types are rebuilt with repaired sequence headers,
 * and the frame is recreated. AAC-HBR audio data has its fixed-length AU header removed.
 */
namespace Shared.VideoProcessing.MediaFileFormat.Private
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Axis.MediaStreaming;

    internal class StoredFrameConversionService : IStoredFrameConversionService
    {
        private const int AacHbrAuHeaderLength = 4;

        private readonly IAxisMediaTypeService axisMediaTypeService;

        public StoredFrameConversionService(IAxisMediaTypeService axisMediaTypeService)
        {
            this.axisMediaTypeService = axisMediaTypeService;
        }

        /// <summary>
        /// The repaired video types come first, followed by the rest; Except has set semantics, so
        /// duplicate non-video types collapse to one.
        /// </summary>
        public MediaFrame GetRepairedMediaTypeFrame(IReadOnlyList<byte> data)
        {
            var header = this.axisMediaTypeService.GetMediaTypes(data);
            var videoHeaderTypes = header.Where(t => t.MajorFormat == MajorFormat.Video).ToArray();

            var repairedHeader = videoHeaderTypes
                .Select(t => this.axisMediaTypeService.GetVideoTypeWithRepairedSequenceHeader(t));

            var otherHeaderTypes = header.Except(videoHeaderTypes);

            IReadOnlyList<AxisMediaType> allHeadersExceptIndication
                = repairedHeader.Concat(otherHeaderTypes).ToArray();

            return this.axisMediaTypeService.CreateMediaTypeFrame(allHeadersExceptIndication);
        }

        public byte[] GetFrameDataWithoutAacHbrAuHeaderBytes(IReadOnlyList<byte> frameData)
        {
            // Copies everything after the 4-byte header; 10 bytes of input give 6. Input shorter
            // than 4 bytes gives a negative array size, which throws.
            var auFrameData = new byte[frameData.Count - AacHbrAuHeaderLength];
            Array.Copy(frameData.ToArray(), AacHbrAuHeaderLength, auFrameData, 0, auFrameData.Length);

            return auFrameData;
        }
    }
}
