/*
 * Writes exported media into an ASF file. Each call builds a new ASF writer for the target path
 * and puts in front of it a filter that converts NV12 frames to YUY2. The caller's download
 * delegate then pushes frames into that filter. The media type service and export attributes are
 * shared by every call, and the signature attributes may be null.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Axis.MediaStreaming;
using Shared.VideoProcessing.Export.Asf;

namespace Shared.VideoProcessing.Export
{
    public class AsfContainerWriter : IMediaContainerWriter
    {
        private readonly IAxisMediaTypeService axisMediaTypeService;
        private readonly AxisExportAttributes asfAttributes;
        private readonly AsfDigitalSignatureAttributes digitalSignatureAttributes;

        public AsfContainerWriter(IAxisMediaTypeService axisMediaTypeService, AxisExportAttributes asfAttributes, AsfDigitalSignatureAttributes digitalSignatureAttributes = null)
        {
            this.axisMediaTypeService = axisMediaTypeService;
            this.asfAttributes = asfAttributes;
            this.digitalSignatureAttributes = digitalSignatureAttributes;
        }

        public async Task WriteContainerAsync(string filePath, Func<IWriteFilter<MediaFrame>, CancellationToken, Task> downloadAction, CancellationToken ct)
        {
            var asfWriter = new AsfWriter(this.axisMediaTypeService, filePath, this.asfAttributes, this.digitalSignatureAttributes);
            // The conversion filter heads the chain and gets the ASF writer as its output before
            // any frame is pushed, so frames reach the file only after conversion.
            var mediaTypeFilter = new MediaTypeConversionFilter(inputFormat: DirectShowMediaSubtype.NV12, outputFormat: DirectShowMediaSubtype.Yuy2) { Output = asfWriter };
            await downloadAction(mediaTypeFilter, ct);
        }
    }
}
