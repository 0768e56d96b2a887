/*
 * Runs decoded video frames through an image processor configured for redaction. The constructor
 * sizes the processor to the resolution, sets its input type and an RGB32 output type, allocates
 * one output buffer and then loads the redaction configuration. Process feeds one frame at a time
 * and returns that shared buffer. One COM object serves as both the DirectX Media Object and the
 * redaction controller, and Dispose releases the buffer and that object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Axis.Core.Contracts;
using Axis.Core.Logging;
using Axis.FrameDecoding;
using Axis.FrameDecoding.DirectXMediaObject;
using Axis.MediaStreaming;
using CA.Core.Text;
using Axis.FrameDecoding.DirectXMediaObject.Flags;
using Shared.VideoProcessing.FrameDecoding;
using AxisImageProcessorLib;

namespace Shared.VideoProcessing.FrameProcessing
{
    public class FrameProcessor : IDisposable
    {
        private readonly Axis.FrameDecoding.DirectXMediaObject.IMediaObject axisImageProcessor;
        private readonly ILog log = Log.Create();

        private bool isDisposed;
        private MediaBuffer outputBuffer;
        public FrameProcessor(AmMediaType inputMediaType, Resolution resolution, VideoRedactionConfiguration videoRedactionConfiguration)
        {
            Parameter.RequiresNotNull(inputMediaType);

            // Both interface casts below view this one COM object, so settings made through the
            // controller are held by the same object that processes frames.
            ImageProcessor imageProcessorClass = new ImageProcessorClass();
            imageProcessorClass.InitializeRedacting((int)resolution.Width, (int)resolution.Height);
            var axisImageProcessorController = imageProcessorClass as IRedactionController;

            this.axisImageProcessor = imageProcessorClass as Axis.FrameDecoding.DirectXMediaObject.IMediaObject;
            FrameDecoding.Utility.ThrowExceptionForHResult(
                this.axisImageProcessor.SetInputType(
                0,
                inputMediaType,
                0),
             "Failed to set image processor input type");


            // The output is the first type the processor offers with the RGB32 subtype, matched
            // only after the input type has been set.
            using (AmMediaType inputBufferAmMediaType = MediaObjectUtility.GetMatchingOutputMediaType(this.axisImageProcessor, MediaSubtypes.Rgb32))
            {
                FrameDecoding.Utility.ThrowExceptionForHResult(
                    this.axisImageProcessor.SetOutputType(
                    0,
                    inputBufferAmMediaType,
                    0),
                    "Failed to set image processor output type");
            }

            // Sized from the processor's reported minimum once both types are set.
            InitializeOutputBuffer();

            axisImageProcessorController.BackgroundMaskingEffect = videoRedactionConfiguration.BackgroundMaskingEffect;
            foreach (BoundingBoxState boundingBoxState in videoRedactionConfiguration.BoundingBoxStates)
            {
                // Each configured box gets a fresh id from the controller; BoundingBoxState.Id is
                // never passed on, and key frames attach to the returned id.
                var id = axisImageProcessorController.CreateBoundingBox(boundingBoxState.MaskingEffect);
                // The end-point flag crosses as an int, 1 for true and 0 for false.
                axisImageProcessorController.SetBoundingBoxHasEndPoint(id, boundingBoxState.HasEndPoint ? 1 : 0);
                foreach (KeyFrameState keyFrameState in boundingBoxState.KeyFrameStates)
                {
                    // Key frame time is passed as DateTime ticks of 100 nanoseconds each. Position
                    // and size are narrowed from double to float, which keeps only about seven
                    // significant digits.
                    axisImageProcessorController.AddOrReplaceKeyFrame(
                        id,
                        keyFrameState.TimeStamp.Ticks,
                        (float)keyFrameState.PositionX,
                        (float)keyFrameState.PositionY,
                        (float)keyFrameState.SizeX,
                        (float)keyFrameState.SizeY);
                }
            }
        }


        /// <summary>
        /// Returns the processor's only output buffer, so each call overwrites what the last call
        /// returned. A null frame throws, and so does any call after Dispose.
        /// </summary>
        public IMediaBuffer Process(MediaFrame mediaFrame, IMediaBuffer inputBuffer)
        {
            Parameter.RequiresNotNull(mediaFrame, nameof(mediaFrame));
            ThrowIfDisposed();

            MediaObjectUtility.ProcessDmoInput(
                this.axisImageProcessor,
                inputBuffer,
                mediaFrame);

            // One buffer serves the processor's single output stream and is requested with no
            // flags. The returned status is ignored; only a failing HRESULT throws.
            var outputDataBufferStructures = new DmoOutputDataBuffer[1];
            outputDataBufferStructures[0].buffer = this.outputBuffer;
            FrameDecoding.Utility.ThrowExceptionForHResult(
                this.axisImageProcessor.ProcessOutput(
                    0,
                    1,
                    outputDataBufferStructures,
                    out _),
            "Failed processing output");

            return this.outputBuffer;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #region Invokes

        /// <summary>
        /// Repeated calls return at once. The COM object is released even when disposing is false,
        /// but the managed buffer only when it is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (this.isDisposed)
                return;

            if (disposing)
            {
                DisposeManagedResources();
            }

            DisposeUnmanagedResources();
            this.isDisposed = true;
        }

        #endregion

        #region Implementations

        /// <summary>
        /// Allocates the one output buffer at the minimum size the processor reports for its
        /// current output type, and logs that size in readable units.
        /// </summary>
        private void InitializeOutputBuffer()
        {
            FrameDecoding.Utility.ThrowExceptionForHResult(
                this.axisImageProcessor.GetOutputSizeInfo(
                    0, // output id
                    out uint minimumOutputBufferSize,
                    out _),
            "Failed to allocate output buffer");
            log.Debug($"Minimum output buffer size: {DataSizeToString.GetByteSizeText(minimumOutputBufferSize)}");

            this.outputBuffer = new MediaBuffer(minimumOutputBufferSize);
        }

        private void DisposeManagedResources()
        {
            if (this.outputBuffer != null)
            {
                this.outputBuffer.Dispose();
                this.outputBuffer = null;
            }
        }

        private void DisposeUnmanagedResources()
        {
            // Releases the wrapper only for a COM object, since ReleaseComObject throws for any
            // other object.
            if (Marshal.IsComObject(this.axisImageProcessor))
            {
                Marshal.ReleaseComObject(this.axisImageProcessor);
            }
        }

        #endregion

        private void ThrowIfDisposed()
        {
            ObjectDisposedException.ThrowIf(this.isDisposed, this);
        }

        /// <summary>
        /// Reads the same packed 64-byte header as the encoder's converter. It then copies
        /// formatSize bytes of format block into newly allocated task memory, which the returned
        /// type points to.
        /// </summary>
        private static AmMediaType ConvertToAmMediaType(IReadOnlyList<byte> videoMediaTypeData)
        {
            AmMediaType amMediaType = new AmMediaType();
            using (var reader = new BinaryReader(new MemoryStream(videoMediaTypeData.ToArray())))
            {
                amMediaType.majorType = new Guid(reader.ReadBytes(16));
                amMediaType.subType = new Guid(reader.ReadBytes(16));
                amMediaType.fixedSizeSamples = reader.ReadInt32() > 0;
                amMediaType.temporalCompression = reader.ReadInt32() > 0;
                amMediaType.sampleSize = reader.ReadInt32();

                amMediaType.formatType = new Guid(reader.ReadBytes(16));
                amMediaType.unknownPointer = IntPtr.Zero;
                amMediaType.formatSize = reader.ReadInt32();

                // Zero or negative sizes skip the allocation, leaving formatPointer at its
                // default.
                if (amMediaType.formatSize > 0)
                {
                    amMediaType.formatPointer = Marshal.AllocCoTaskMem(amMediaType.formatSize);
                    Marshal.Copy(reader.ReadBytes(amMediaType.formatSize), 0, amMediaType.formatPointer, amMediaType.formatSize);
                }
            }

            return amMediaType;
        }

    }
}
