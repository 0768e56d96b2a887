/*
 * Passes media frames through to Output and, when a TranscodingConfiguration is given, re-encodes
 * video. With a configuration, a media-type frame builds a decoder, a processor applying the
 * redaction settings, and an H.264 or MJPEG encoder. Each later video frame then goes decoder,
 * processor, encoder, Output. The new stream's media-type frame is written only just before the
 * first encoded frame, since for H.264 it is built from that frame's parameter sets. Audio is
 * dropped until a media-type frame has gone out. Media errors during setup or transcoding are
 * logged and the frame is dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Axis.Core.Contracts;
using Axis.Core.Logging;
using Axis.FrameDecoding;
using Axis.FrameDecoding.DirectXMediaObject;
using Axis.MediaStreaming;
using Axis.MediaStreaming.Codecs;
using Axis.MediaStreaming.Codecs.Av1.Obu;
using Axis.MediaStreaming.Codecs.H264;
using Axis.MediaStreaming.MediaExceptions;
using Shared.VideoProcessing.FrameEncoding;
using Shared.VideoProcessing.FrameProcessing;
using Shared.VideoProcessing.MediaStreaming;

namespace Shared.VideoProcessing.Transcoding;

[System.Diagnostics.CodeAnalysis.SuppressMessage("", "CA1711", Justification =
    "The class is not intended to be inherited. It is only inheriting the IWriteFilter<T> interface to conform to a generic filter interface.")]
public class MediaFrameTranscodingFilter : IWriteFilter<MediaFrame>
{
    /// <summary>
    /// Cutoff time: audio with an earlier StartTime, and transcoded video whose decoded time is
    /// earlier, are not written.
    /// </summary>
    private readonly DateTime startTime;
    private readonly ILog log = Log.Create();
    private readonly IAxisMediaTypeService axisMediaTypeService;
    private readonly IObuService obuService;
    private readonly TranscodingConfiguration transcodingConfiguration;
    private FrameDecoder frameDecoder;
    private FrameEncoder frameEncoder;
    private FrameProcessor frameProcessor;
    private IWriteFilter<MediaFrame> output;
    /// <summary>
    /// Chosen in InitializeVideoProcessing. It decides how the media-type frame is built and
    /// whether IDR detection runs.
    /// </summary>
    private Guid outputMediaSubType;
    /// <summary>
    /// Taken from the input media-type frame so the rebuilt media-type frame still announces the
    /// audio track. It is null when TryGetAudioType finds none.
    /// </summary>
    private AxisMediaType audioType;
    private VideoInformation videoInfo;
    /// <summary>
    /// Set once a media-type frame has gone to Output. It gates audio and the one-time header
    /// written before the first transcoded frame.
    /// </summary>
    private bool isMediaTypeSent = false;

    public MediaFrameTranscodingFilter(IAxisMediaTypeService axisMediaTypeService, IObuService obuService, DateTime startTime, TranscodingConfiguration transcodingConfiguration)
    {
        log.Debug("Constructing");
        this.axisMediaTypeService = axisMediaTypeService;
        this.obuService = obuService;
        this.startTime = startTime;
        this.transcodingConfiguration = transcodingConfiguration;
    }

    /// <inheritdoc />
    public IWriteFilter<MediaFrame> Output
    {
        get
        {
            return this.output;
        }

        set
        {
            Parameter.RequiresNotNull(value);
            Asserter.Requires(this.output == null, "Output filter already set.");

            this.output = value;
        }
    }

    /// <inheritdoc />
    public void Start()
    {
        this.log.Debug("Start");
        // Only Output is started here; the coders are created later, when a media-type frame
        // arrives.
        this.output.Start();
    }

    /// <inheritdoc />
    public void Stop()
    {
        this.log.Debug("Stop");
        this.output.Stop();

        // Releases the decoder, processor and encoder that InitializeVideoProcessing created.
        this.DisposeCoders();
    }

    /// <inheritdoc />  
    public void Write(MediaFrame mediaItem)
    {
        Parameter.RequiresNotNull(mediaItem);
        Asserter.Requires(this.output != null, "Output has not been set.");

        this.log.Trace(mediaItem);

        switch (mediaItem.MajorFormat)
        {
            case MajorFormat.MediaType:
                {
                    // With transcoding, the incoming media-type frame is consumed rather than
                    // forwarded. A replacement is written later by
                    // WriteMediaTypeFrameIfNotWritten.
                    if (this.transcodingConfiguration != null)
                    {
                        this.InitializeVideoProcessing(mediaItem);
                    }
                    else
                    {
                        this.output.Write(mediaItem);
                        // In passthrough the header goes out unchanged, so audio may follow at
                        // once.
                        this.isMediaTypeSent = true;
                    }

                    break;
                }

            case MajorFormat.Video:
                {
                    if (this.transcodingConfiguration != null)
                    {
                        this.TranscodeAndWriteFrame(mediaItem);
                    }
                    else
                    {
                        this.output.Write(mediaItem);
                    }
                    break;
                }
            case MajorFormat.Audio:
                // Audio earlier than startTime is skipped silently. With transcoding, later audio
                // is still dropped until the first encoded video frame has sent the header.
                if(mediaItem.StartTime >= this.startTime)
                {
                    if(!this.isMediaTypeSent)
                    {
                        this.log.Warn("Audio frame arrived before header and was dropped.");
                        break;
                    }
                    this.output.Write(mediaItem);
                }
                break;
            // Formats other than media type, video and audio pass straight through.
            default:
                {
                    this.output.Write(mediaItem);
                    break;
                }
        }
    }

    /// <inheritdoc />
    public FilterInfo GetFilterInfo()
    {
        return new FilterInfo(nameof(MediaFrameTranscodingFilter), this.GetHashCode(), new FilterInfo[] { this.Output.GetFilterInfo() });
    }

    private void InitializeVideoProcessing(MediaFrame mediaFrame)
    {
        try
        {
            var data = mediaFrame.GetData();

            IReadOnlyList<AxisMediaType> mediaTypes = this.axisMediaTypeService.GetMediaTypes(data);
            AxisMediaType videoType = this.axisMediaTypeService.TryGetVideoType(mediaTypes);
            this.audioType = this.axisMediaTypeService.TryGetAudioType(mediaTypes);

            // This throw happens before DisposeCoders, so the coders from an earlier media-type
            // frame remain.
            if (videoType == null)
            {
                throw new GeneralMediaException("This stream should have video.");
            }

            // A later media type frame replaces the coders of the earlier one.
            this.DisposeCoders();
            this.frameDecoder = new FrameDecoder(this.axisMediaTypeService, this.obuService);
            this.frameDecoder.Initialize(videoType, MatrixCoefficient.Unspecified);
            this.frameDecoder.SetToLowCpuUsage();

            this.videoInfo = this.axisMediaTypeService.GetVideoInformation(videoType);

            // The decoder is asked for an RGB32 output type. The processor and the encoder are
            // both built on that type, so all three agree on the pixel layout. The type object is
            // disposed once both are constructed.
            using (AmMediaType tryOutputMediaType = this.frameDecoder.GetMatchingOutputMediaType(MediaSubtypes.Rgb32))
            {
                this.frameProcessor = new FrameProcessor(tryOutputMediaType, this.videoInfo.Resolution, this.transcodingConfiguration.VideoRedactionConfiguration);

                // For example, Automatic with an MJPEG source gives MJPEG, and any other source
                // gives H.264.
                this.outputMediaSubType = GetOutputMediaSubType(this.transcodingConfiguration.VideoEncodingFormat, this.videoInfo.DirectShowMediaSubtype);
                this.frameEncoder = new FrameEncoder(tryOutputMediaType, this.outputMediaSubType);
            }
        }
        catch (MediaException ex)
        {
            // Only logged: the media-type frame is dropped, and video frames then fail with
            // "Transcoding is not set up" until a decoder exists.
            Log.Warn("Unable to setup transcoding. {0}", ex);
        }
    }

    private void DisposeCoders()
    {
        this.frameDecoder?.Dispose();
        this.frameProcessor?.Dispose();
        this.frameEncoder?.Dispose();
    }

    private void TranscodeAndWriteFrame(MediaFrame mediaFrame)
    {
        Parameter.Requires(mediaFrame.MajorFormat == MajorFormat.Video);

        try
        {
            if (this.frameDecoder == null)
            {
                throw new GeneralMediaException("Transcoding is not set up.");
            }

            this.frameDecoder.ProcessFrame(mediaFrame);

            // The decoder may need more input before it yields a picture. In that case nothing is
            // written for this frame.
            if (!this.frameDecoder.TryReceiveBuffer(out IMediaBuffer mediaBuffer, out DateTime decodedTime))
            {
                return;
            }

            // The decoded timestamp, not the input frame's, is compared with startTime.
            if(decodedTime < this.startTime)
            {
                return;
            }

            var outFrame = this.EncodeBuffer(mediaFrame, mediaBuffer, decodedTime);
            // Called before the frame is written, so the header precedes it on Output.
            this.WriteMediaTypeFrameIfNotWritten(outFrame);

            this.output.Write(outFrame);
        }
        catch (MediaException ex)
        {
            Log.Warn("Unable to write transcoded video frame. {0}", ex);
        }
    }

    private void WriteMediaTypeFrameIfNotWritten(MediaFrame frame)
    {
        if(this.isMediaTypeSent)
            return;
        
        AxisMediaType videoType = null;
        if (this.outputMediaSubType == MediaSubtypes.H264)
        {
            // For H.264 the video type is built from the SPS and PPS units found in this encoded
            // frame's bytes.
            videoType = this.GetVideoType(frame.Data.ToByteArray(), this.videoInfo.PictureAspectRatio, this.videoInfo.FrameRate);
        }

        if (this.outputMediaSubType == MediaSubtypes.MJPEG)
        {
            videoType = this.axisMediaTypeService.CreateMjpegVideoTypeWithPictureAspectRatio(
                this.videoInfo.Resolution,
                this.videoInfo.PictureAspectRatio,
                this.videoInfo.FrameRate);
        }

        // When no type can be built, isMediaTypeSent stays false, so the next encoded frame tries
        // again. The current frame is still written.
        if(videoType == null) {
            return;
        }

        MediaFrame mediaTypeFrame;
        if (this.audioType != null)
        {
            // Video is listed first, then audio.
            var mediaTypes = new[] { videoType, this.audioType };
            mediaTypeFrame = this.axisMediaTypeService.CreateMediaTypeFrame(mediaTypes);
        }
        else
        {
            mediaTypeFrame = this.axisMediaTypeService.CreateMediaTypeFrame(videoType);
        }

        this.output.Write(mediaTypeFrame);
        this.isMediaTypeSent = true;
    }

    private MediaFrame EncodeBuffer(MediaFrame mediaFrame, IMediaBuffer outputBuffer, DateTime decodedTime)
    {
        // The processor applies redaction to the decoded buffer, and the encoder compresses the
        // result.
        var transcodedBuffer = this.frameProcessor.Process(mediaFrame, outputBuffer);

        this.frameEncoder
            .Encode(mediaFrame, transcodedBuffer)
            .GetBufferAndLength(out IntPtr bufferPointer, out uint bufferLength);
        byte[] outputByteArray = new byte[bufferLength];
        // Copies the encoder's native buffer into a managed array, so the new frame owns its
        // bytes.
        Marshal.Copy(bufferPointer, outputByteArray, 0, (int)bufferLength);

        // Every MJPEG frame counts as a key frame. An H.264 frame counts as one only if it
        // contains an IDR NAL unit.
        var isIdrPicture = this.outputMediaSubType != MediaSubtypes.H264 || IsIdrPicture(outputByteArray);

        // Keeps the input frame's PreRoll but stamps the decoded time.
        return new MediaFrame(mediaFrame.MajorFormat, FrameTypeConverter.GetFrameType(isIdrPicture), mediaFrame.PreRoll, decodedTime, outputByteArray);
    }

    private static Guid GetOutputMediaSubType(TranscodingVideoEncodingFormat videoEncodingFormat, DirectShowMediaSubtype directShowMediaSubtype)
    {
        switch(videoEncodingFormat)
        {
            case TranscodingVideoEncodingFormat.Automatic:
                {
                    // Automatic, like the default case, keeps MJPEG sources as MJPEG and converts
                    // every other codec to H.264.
                    var isCodecMjpeg = directShowMediaSubtype == DirectShowMediaSubtype.Mjpg;
                    return isCodecMjpeg ? MediaSubtypes.MJPEG : MediaSubtypes.H264;
                }
            case TranscodingVideoEncodingFormat.H264:
                return MediaSubtypes.H264;
            case TranscodingVideoEncodingFormat.Mjpeg:
                return MediaSubtypes.MJPEG;
            default:
                {
                    var isCodecMjpeg = directShowMediaSubtype == DirectShowMediaSubtype.Mjpg;
                    return isCodecMjpeg ? MediaSubtypes.MJPEG : MediaSubtypes.H264;
                }
        }
    }

    private static bool IsIdrPicture(byte[] byteArray)
    {
        // Splits the bytes into NAL units at their start-code prefixes and reads each unit's type
        // from its first header byte.
        return NalUnitPrefixService.TryGetNalUnits(byteArray, NalUnitPrefixFormat.ThreeByteEmulationPreventionBytes)
            .Select(u => H264NalUnitUtility.GetNalUnitTypeFromNalUnitHeader(u[0]))
            .Contains(H264NalUnitType.IdrPicture);
    }

    /// <summary>
    /// Gets the video type of the given byte array.
    /// </summary>
    /// <param name="byteArray">The byte array with media type informations.</param>
    /// <param name="overrideAspectRatio">Override video aspect ratio with this.</param>
    /// <param name="frameRate">Frame rate.</param>
    /// <returns>a video type.</returns>
    private AxisMediaType GetVideoType(byte[] byteArray, AspectRatio overrideAspectRatio, double? frameRate)
    {
        IReadOnlyList<DataSpan> nalUnitList = NalUnitPrefixService.TryGetNalUnits(
            byteArray,
            NalUnitPrefixFormat.ThreeByteEmulationPreventionBytes);

        IEnumerable<DataSpan> listWithSps = nalUnitList.Where(u => H264NalUnitUtility.GetNalUnitTypeFromNalUnitHeader(u[0]) == H264NalUnitType.SequenceParameterSet);
        IEnumerable<DataSpan> listWithPps = nalUnitList.Where(u => H264NalUnitUtility.GetNalUnitTypeFromNalUnitHeader(u[0]) == H264NalUnitType.PictureParameterSet);

        // SPS units come before PPS units, whatever their order in the stream.
        IEnumerable<DataSpan> spsAndPpsList = listWithSps.Concat(listWithPps);

        DataSpan[] spsAndPpsArray = spsAndPpsList.ToArray();

        // The frame rate and aspect ratio come from the source's videoInfo, so the rebuilt type
        // keeps them.
        return this.axisMediaTypeService.CreateH264VideoType(
            spsAndPpsArray,
            frameRate,
            DirectShowMediaSubtype.H264,
            overrideAspectRatio);
    }
}
