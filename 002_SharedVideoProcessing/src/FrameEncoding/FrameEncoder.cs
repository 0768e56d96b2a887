/*
 * Wraps a DirectX Media Object video encoder that encodes one raw frame per call. The constructor
 * fixes the encoder's input and output types, then sizes a single output buffer from them. Each
 * Encode call feeds a frame, pulls the encoded output into that same buffer and returns it.
 * Dispose releases the buffer and the COM encoder, and any later Encode throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Axis.Core.Contracts;
using Axis.Core.Logging;
using Axis.FrameDecoding.DirectXMediaObject;
using Axis.FrameDecoding.DirectXMediaObject.Flags;
using Axis.FrameDecoding;
using Axis.MediaStreaming;
using CA.Core.Text;

namespace Shared.VideoProcessing.FrameEncoding
{
    public class FrameEncoder : IDisposable
    {
        private readonly ILog log;
        private readonly Axis.FrameDecoding.DirectXMediaObject.IMediaObject axisVideoEncoder;

        private bool isDisposed;
        private MediaBuffer outputBuffer;

        /// <summary>
        /// Sets up an encoder from the given input type to the first output type with the given
        /// subtype.
        /// </summary>
        public FrameEncoder(AmMediaType inputMediaType, Guid outputMediaSubType)
        {
            Parameter.RequiresNotNull(inputMediaType);

            this.log = Log.Create();
            this.axisVideoEncoder = new VideoEncoder();
            // The input type is set first because a DMO generally lists its output types according
            // to the input type it has.
            FrameDecoding.Utility.ThrowExceptionForHResult(this.axisVideoEncoder.SetInputType(0, inputMediaType, 0), "Failed to set encoder input type");

            // Picks the first output type the encoder offers with the requested subtype; the using
            // block disposes that type once it has been handed to SetOutputType.
            using (AmMediaType outputMediaType = MediaObjectUtility.GetMatchingOutputMediaType(this.axisVideoEncoder, outputMediaSubType))
            {
                FrameDecoding.Utility.ThrowExceptionForHResult(this.axisVideoEncoder.SetOutputType(0, outputMediaType, 0), "Failed to set encoder output type");
            }

            // Must follow both type settings, since the encoder reports its output size only for
            // the types it now has.
            InitializeOutputBuffer();
        }

        /// <summary>
        /// The returned buffer is the encoder's only output buffer. Its contents are replaced by
        /// the next Encode call, and it is no longer valid once the encoder is disposed.
        /// </summary>
        public IMediaBuffer Encode(MediaFrame mediaFrame, IMediaBuffer inputBuffer)
        {
            Parameter.RequiresNotNull(mediaFrame, nameof(mediaFrame));
            ThrowIfDisposed();

            MediaObjectUtility.ProcessDmoInput(
                this.axisVideoEncoder,
                inputBuffer,
                mediaFrame);

            // One output data buffer serves the encoder's single output stream. ProcessOutput is
            // called with no flags and a count of 1, the status it returns is discarded, and only
            // a failing HRESULT throws.
            var outputDataBufferStructures = new DmoOutputDataBuffer[1];
            outputDataBufferStructures[0].buffer = this.outputBuffer;
            FrameDecoding.Utility.ThrowExceptionForHResult(this.axisVideoEncoder.ProcessOutput(0, 1, outputDataBufferStructures, out _), "Failed processing output");

            return this.outputBuffer;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #region Invokes

        /// <summary>
        /// A second call returns at once. With disposing false, only the COM side is released and
        /// the managed output buffer is left alone.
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

        private void InitializeOutputBuffer()
        {
            FrameDecoding.Utility.ThrowExceptionForHResult(
                this.axisVideoEncoder.GetOutputSizeInfo(
                    0, // output id
                    out uint minimumOutputBufferSize,
                    out _), "Failed to allocate output buffer");
            log.Debug($"Minimum output buffer size: {DataSizeToString.GetByteSizeText(minimumOutputBufferSize)}");

            // Sized to the minimum the encoder reports for one output sample under its current
            // types.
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
            // Frees the encoder's streaming resources first; a failing HRESULT throws here.
            FrameDecoding.Utility.ThrowExceptionForHResult(this.axisVideoEncoder.FreeStreamingResources(), "Failed to free streaming resources");
            // Releases the wrapper's reference only when the encoder is a COM object, since
            // ReleaseComObject throws for any other object.
            if (Marshal.IsComObject(this.axisVideoEncoder))
            {
                Marshal.ReleaseComObject(this.axisVideoEncoder);
            }
        }

        #endregion

        private void ThrowIfDisposed()
        {
            // Throws ObjectDisposedException once Dispose has run.
            ObjectDisposedException.ThrowIf(this.isDisposed, this);
        }

        /// <summary>
        /// Builds a media type from a packed byte layout: 16-byte major type, 16-byte subtype, two
        /// 4-byte flags read as true when positive, a 4-byte sample size, a 16-byte format type and
        /// a 4-byte format size. That makes 64 bytes before the format block.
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

                // A format size of zero or less leaves the format pointer unset. Otherwise that
                // many bytes are copied into newly allocated task memory; if the data ends early,
                // ReadBytes returns fewer bytes and the copy throws.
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
