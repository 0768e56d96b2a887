// Stand-in for the vendor video codec library Axis.FrameDecoding (not served by any registry). A
// codec is not rebuilt: the decoder gives a plain grey RGB32 picture of the stream's resolution for
// each frame from the first key frame on, and the encoder gives a minimal H.264 access unit (NAL
// headers for SPS, PPS and slice; a key frame every 30 frames) or a JPEG between its start and end
// markers, each carrying the run lengths of the picture's pixels instead of compressed data.
using System.Runtime.InteropServices;
using Axis.FrameDecoding.DirectXMediaObject;
using Axis.FrameDecoding.DirectXMediaObject.Flags;
using Axis.MediaStreaming;
using Axis.MediaStreaming.Codecs.Av1.Obu;
using Axis.MediaStreaming.MediaExceptions;

namespace Axis.FrameDecoding
{
    public static class MediaSubtypes
    {
        public static readonly Guid Rgb32 = new("e436eb7e-524f-11ce-9f53-0020af0ba770");
        public static readonly Guid H264 = new("34363248-0000-0010-8000-00aa00389b71");
        public static readonly Guid MJPEG = new("47504a4d-0000-0010-8000-00aa00389b71");
    }

    public enum MatrixCoefficient
    {
        Unspecified,
        Bt601,
        Bt709,
    }

    /// <summary>A buffer in unmanaged memory, as media objects read and fill.</summary>
    public sealed class MediaBuffer : IMediaBuffer, IDisposable
    {
        private readonly uint maxLength;
        private IntPtr pointer;
        private uint length;

        public MediaBuffer(uint maxLength)
        {
            this.maxLength = maxLength;
            pointer = Marshal.AllocHGlobal((int)Math.Max(maxLength, 1));
        }

        public int SetLength(uint newLength)
        {
            if (newLength > maxLength)
            {
                return HResult.BufferTooSmall;
            }
            length = newLength;
            return HResult.Ok;
        }

        public int GetMaxLength(out uint max)
        {
            max = maxLength;
            return HResult.Ok;
        }

        public int GetBufferAndLength(out IntPtr buffer, out uint bufferLength)
        {
            ObjectDisposedException.ThrowIf(pointer == IntPtr.Zero, this);
            buffer = pointer;
            bufferLength = length;
            return HResult.Ok;
        }

        public void Dispose()
        {
            Marshal.FreeHGlobal(pointer);
            pointer = IntPtr.Zero;
        }
    }

    public static class MediaObjectUtility
    {
        /// <summary>Hands the buffer to the media object as one sample with the frame's time and sync point.</summary>
        public static void ProcessDmoInput(IMediaObject mediaObject, IMediaBuffer inputBuffer, MediaFrame mediaFrame)
        {
            var flags = DmoInputDataBufferFlags.Time | (mediaFrame.IsSyncPoint ? DmoInputDataBufferFlags.SyncPoint : DmoInputDataBufferFlags.None);
            ThrowOnFailure(mediaObject.ProcessInput(0, inputBuffer, flags, mediaFrame.StartTime.Ticks, 0), "Failed processing input");
        }

        /// <summary>The first output type of the media object with the subtype.</summary>
        public static AmMediaType GetMatchingOutputMediaType(IMediaObject mediaObject, Guid subtype)
        {
            for (int i = 0; ; i++)
            {
                int result = mediaObject.GetOutputType(0, i, out var type);
                if (result == HResult.NoMoreItems)
                {
                    throw new GeneralMediaException($"No output type with subtype {subtype}.");
                }
                ThrowOnFailure(result, "Failed to get output type");
                if (type.subType == subtype)
                {
                    return type;
                }
                type.Dispose();
            }
        }

        internal static void ThrowOnFailure(int result, string message)
        {
            if (Marshal.GetExceptionForHR(result) is { } exception)
            {
                throw new GeneralMediaException(message, exception);
            }
        }
    }

    public sealed class FrameDecoder : IDisposable
    {
        private static readonly VideoEncoding[] Decodable = { VideoEncoding.H264, VideoEncoding.H265, VideoEncoding.Jpeg, VideoEncoding.MJpeg, VideoEncoding.Av1 };

        private Resolution resolution;
        private MediaBuffer outputBuffer;
        private bool hasKeyFrame;
        private DateTime? pendingTime;

        public FrameDecoder(IAxisMediaTypeService axisMediaTypeService, IObuService obuService)
        {
        }

        public void Initialize(AxisMediaType videoType, MatrixCoefficient matrixCoefficient)
        {
            if (!Decodable.Contains(videoType.VideoEncoding))
            {
                throw new UnsupportedVideoCodecMediaException($"Cannot decode {videoType.VideoEncoding}.");
            }
            if (videoType.Resolution.Width == 0 || videoType.Resolution.Height == 0)
            {
                throw new GeneralMediaException("The video type has no resolution.");
            }
            resolution = videoType.Resolution;
            var picture = Enumerable.Repeat((byte)0x80, (int)(resolution.Width * resolution.Height * 4)).ToArray();
            outputBuffer = new MediaBuffer((uint)picture.Length);
            outputBuffer.GetBufferAndLength(out var pointer, out _);
            Marshal.Copy(picture, 0, pointer, picture.Length);
            outputBuffer.SetLength((uint)picture.Length);
        }

        /// <summary>The stand-in has one speed.</summary>
        public void SetToLowCpuUsage()
        {
        }

        public AmMediaType GetMatchingOutputMediaType(Guid subtype)
        {
            if (subtype != MediaSubtypes.Rgb32 || outputBuffer == null)
            {
                throw new GeneralMediaException($"No decoder output type with subtype {subtype}.");
            }
            return AmMediaType.CreateVideo(subtype, (int)resolution.Width, (int)resolution.Height);
        }

        /// <summary>Frames before the first key frame cannot be decoded and give no picture.</summary>
        public void ProcessFrame(MediaFrame mediaFrame)
        {
            if (outputBuffer == null)
            {
                throw new GeneralMediaException("The decoder is not initialized.");
            }
            hasKeyFrame |= mediaFrame.IsSyncPoint;
            pendingTime = hasKeyFrame ? mediaFrame.StartTime : null;
        }

        public bool TryReceiveBuffer(out IMediaBuffer mediaBuffer, out DateTime decodedTime)
        {
            mediaBuffer = outputBuffer;
            decodedTime = pendingTime ?? default;
            if (pendingTime == null)
            {
                return false;
            }
            pendingTime = null;
            return true;
        }

        public void Dispose() => outputBuffer?.Dispose();
    }

    /// <summary>The video encoder media object: RGB32 in, H.264 or MJPEG out.</summary>
    public sealed class VideoEncoder : StandInMediaObject
    {
        private int frameCount;

        protected override IReadOnlyList<Guid> OutputSubtypes { get; } = new[] { MediaSubtypes.H264, MediaSubtypes.MJPEG };

        protected override byte[] Transform(byte[] input)
        {
            if (OutputSubtype == MediaSubtypes.MJPEG)
            {
                return new byte[] { 0xFF, 0xD8 }.Concat(RunLengths(input)).Concat(new byte[] { 0xFF, 0xD9 }).ToArray();
            }
            bool key = frameCount++ % 30 == 0;
            var header = key
                ? new byte[] { 0, 0, 0, 1, 0x67, 0x42, 0, 0x1F, 0, 0, 0, 1, 0x68, 0xCE, 0, 0, 1, 0x65, 0x88 }
                : new byte[] { 0, 0, 1, 0x41, 0x9A };
            return header.Concat(RunLengths(input)).ToArray();
        }

        /// <summary>
        /// The picture in short form: the run lengths of its RGB32 pixels as ASCII text
        /// ("count*pixel," in hexadecimal), which holds no start code and no JPEG marker.
        /// </summary>
        private static byte[] RunLengths(byte[] picture)
        {
            var text = new System.Text.StringBuilder();
            for (int i = 0; i + 4 <= picture.Length;)
            {
                uint pixel = BitConverter.ToUInt32(picture, i);
                int count = 0;
                for (; i + 4 <= picture.Length && BitConverter.ToUInt32(picture, i) == pixel; i += 4)
                {
                    count++;
                }
                text.Append(count).Append('*').Append(pixel.ToString("X", System.Globalization.CultureInfo.InvariantCulture)).Append(',');
            }
            return System.Text.Encoding.ASCII.GetBytes(text.ToString());
        }
    }
}
