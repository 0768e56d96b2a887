// Stand-in for the DirectX Media Object interop of the vendor library Axis.FrameDecoding (not
// served by any registry): the media object interface, media types, buffers and flags. Media
// objects here are this folder's plain stand-ins; no codec is run.
using System.Runtime.InteropServices;
using Axis.FrameDecoding.DirectXMediaObject.Flags;

namespace Axis.FrameDecoding.DirectXMediaObject.Flags
{
    [Flags]
    public enum DmoSetTypeFlags
    {
        None = 0,
        TestOnly = 1,
        Clear = 2,
    }

    [Flags]
    public enum DmoInputDataBufferFlags
    {
        None = 0,
        SyncPoint = 1,
        Time = 2,
        TimeLength = 4,
    }

    [Flags]
    public enum DmoProcessOutputFlags
    {
        None = 0,
        DiscardWhenNoBuffer = 1,
    }
}

namespace Axis.FrameDecoding.DirectXMediaObject
{
    public static class HResult
    {
        public const int Ok = 0;
        public const int False = 1;
        public const int NoMoreItems = unchecked((int)0x80040206);
        public const int TypeNotSet = unchecked((int)0x80040205);
        public const int InvalidType = unchecked((int)0x80040204);
        public const int BufferTooSmall = unchecked((int)0x8007007A);
    }

    public interface IMediaBuffer
    {
        int SetLength(uint length);

        int GetMaxLength(out uint maxLength);

        int GetBufferAndLength(out IntPtr buffer, out uint length);
    }

    public interface IMediaObject
    {
        int SetInputType(int inputStreamIndex, AmMediaType mediaType, DmoSetTypeFlags flags);

        int SetOutputType(int outputStreamIndex, AmMediaType mediaType, DmoSetTypeFlags flags);

        /// <summary>The output type at the index, or <see cref="HResult.NoMoreItems"/> past the last.</summary>
        int GetOutputType(int outputStreamIndex, int typeIndex, out AmMediaType mediaType);

        int GetOutputSizeInfo(int outputStreamIndex, out uint size, out uint alignment);

        /// <summary>Takes one input sample; the time is in 100 ns units.</summary>
        int ProcessInput(int inputStreamIndex, IMediaBuffer buffer, DmoInputDataBufferFlags flags, long time, long timeLength);

        /// <summary>Fills the output buffers; <see cref="HResult.False"/> when no input is pending.</summary>
        int ProcessOutput(DmoProcessOutputFlags flags, int outputBufferCount, DmoOutputDataBuffer[] outputBuffers, out int status);

        int FreeStreamingResources();
    }

    public struct DmoOutputDataBuffer
    {
        public IMediaBuffer buffer;
        public int status;
        public long timeStamp;
        public long timeLength;
    }

    /// <summary>A media type; its format block, if any, is unmanaged memory that Dispose frees.</summary>
    public class AmMediaType : IDisposable
    {
        internal static readonly Guid MajorTypeVideo = new("73646976-0000-0010-8000-00aa00389b71");
        internal static readonly Guid FormatTypeVideoSize = new("05589f80-c356-11ce-bf01-00aa0055595a");

        public Guid majorType;
        public Guid subType;
        public bool fixedSizeSamples;
        public bool temporalCompression;
        public int sampleSize;
        public Guid formatType;
        public IntPtr unknownPointer;
        public int formatSize;
        public IntPtr formatPointer;

        /// <summary>A video type whose format block is this stand-in's own: width and height as two ints.</summary>
        internal static AmMediaType CreateVideo(Guid subType, int width, int height)
        {
            var type = new AmMediaType { majorType = MajorTypeVideo, subType = subType, formatType = FormatTypeVideoSize, formatSize = 8 };
            type.formatPointer = Marshal.AllocCoTaskMem(8);
            Marshal.WriteInt32(type.formatPointer, width);
            Marshal.WriteInt32(type.formatPointer, 4, height);
            return type;
        }

        internal (int Width, int Height) GetVideoSize() =>
            formatType == FormatTypeVideoSize && formatSize >= 8
                ? (Marshal.ReadInt32(formatPointer), Marshal.ReadInt32(formatPointer, 4))
                : (0, 0);

        public void Dispose()
        {
            if (formatPointer != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(formatPointer);
                formatPointer = IntPtr.Zero;
                formatSize = 0;
            }
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// The common part of this folder's stand-in media objects: one input and one output stream of
    /// video, the last input sample kept until it is processed into the output buffer.
    /// </summary>
    public abstract class StandInMediaObject : IMediaObject
    {
        private byte[] pendingInput;

        protected int Width { get; private set; }

        protected int Height { get; private set; }

        protected Guid OutputSubtype { get; private set; }

        protected long PendingTime { get; private set; }

        protected bool PendingSyncPoint { get; private set; }

        protected abstract IReadOnlyList<Guid> OutputSubtypes { get; }

        /// <summary>The output sample made from an input sample.</summary>
        protected abstract byte[] Transform(byte[] input);

        /// <summary>
        /// The flags are ignored here: a real DMO given TestOnly only checks the type and keeps its
        /// current one, and given Clear drops the type, while this stub stores the type in both
        /// cases. A null type with Clear throws here instead of clearing.
        /// </summary>
        public int SetInputType(int inputStreamIndex, AmMediaType mediaType, DmoSetTypeFlags flags)
        {
            var (width, height) = mediaType.GetVideoSize();
            if (mediaType.majorType != AmMediaType.MajorTypeVideo || width <= 0 || height <= 0)
            {
                return HResult.InvalidType;
            }
            (Width, Height) = (width, height);
            return HResult.Ok;
        }

        /// <summary>
        /// TestOnly and Clear are ignored here as well. Any listed subtype is stored even when no
        /// input type is set.
        /// </summary>
        public int SetOutputType(int outputStreamIndex, AmMediaType mediaType, DmoSetTypeFlags flags)
        {
            if (!OutputSubtypes.Contains(mediaType.subType))
            {
                return HResult.InvalidType;
            }
            OutputSubtype = mediaType.subType;
            return HResult.Ok;
        }

        public int GetOutputType(int outputStreamIndex, int typeIndex, out AmMediaType mediaType)
        {
            mediaType = null;
            if (Width == 0)
            {
                return HResult.TypeNotSet;
            }
            if (typeIndex >= OutputSubtypes.Count)
            {
                return HResult.NoMoreItems;
            }
            mediaType = AmMediaType.CreateVideo(OutputSubtypes[typeIndex], Width, Height);
            return HResult.Ok;
        }

        public int GetOutputSizeInfo(int outputStreamIndex, out uint size, out uint alignment)
        {
            size = (uint)(Width * Height * 4);
            alignment = 1;
            return Width == 0 || OutputSubtype == Guid.Empty ? HResult.TypeNotSet : HResult.Ok;
        }

        /// <summary>
        /// This stub replaces any sample still pending, where a real DMO can refuse input with
        /// DMO_E_NOTACCEPTING until its output is taken. It also keeps the time even when the Time
        /// flag is absent.
        /// </summary>
        public int ProcessInput(int inputStreamIndex, IMediaBuffer buffer, DmoInputDataBufferFlags flags, long time, long timeLength)
        {
            if (OutputSubtype == Guid.Empty)
            {
                return HResult.TypeNotSet;
            }
            buffer.GetBufferAndLength(out var pointer, out var length);
            pendingInput = new byte[length];
            Marshal.Copy(pointer, pendingInput, 0, (int)length);
            PendingTime = time;
            PendingSyncPoint = flags.HasFlag(DmoInputDataBufferFlags.SyncPoint);
            return HResult.Ok;
        }

        /// <summary>
        /// Only the first buffer is filled, and only its time stamp is set. Unlike a real DMO, it
        /// leaves the status field without the sync point, time or incomplete flags.
        /// </summary>
        public int ProcessOutput(DmoProcessOutputFlags flags, int outputBufferCount, DmoOutputDataBuffer[] outputBuffers, out int status)
        {
            status = 0;
            if (pendingInput == null)
            {
                return HResult.False;
            }
            var output = Transform(pendingInput);
            pendingInput = null;
            var buffer = outputBuffers[0].buffer;
            buffer.GetMaxLength(out var maxLength);
            if (output.Length > maxLength)
            {
                return HResult.BufferTooSmall;
            }
            buffer.GetBufferAndLength(out var pointer, out _);
            Marshal.Copy(output, 0, pointer, output.Length);
            buffer.SetLength((uint)output.Length);
            outputBuffers[0].timeStamp = PendingTime;
            return HResult.Ok;
        }

        public int FreeStreamingResources()
        {
            pendingInput = null;
            return HResult.Ok;
        }
    }
}
