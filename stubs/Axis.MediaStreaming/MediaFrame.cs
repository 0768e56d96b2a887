// Stand-in for the vendor media framework Axis.MediaStreaming (not served by any registry):
// the media frame with its format, type, time and data, and the enumerations it carries.
namespace Axis.MediaStreaming
{
    public enum MajorFormat : uint
    {
        Video,
        Audio,
        MediaType,
        EndOfStream,
        ApplicationData,
        MetadataInfo,
        AccessUnit,
        VideoInformation,
        // One format under two names: the writers test for either.
        VideoInfo = VideoInformation,
        Text,
        StartOfStream,
        SectionEnd,
        ROI,
        MetadataRtp,
        Metadata,
        Image,
        ClientMetadata,
        Binary,
        EosSignal,
        PrivateData,
        String,
        Textstream,
        Xml,
    }

    public enum FrameType : byte
    {
        Unknown = 0,
        KeyFrame = 1,
        NonKeyFrame = 2,
        SyncPoint = KeyFrame,
        IFrame = KeyFrame,
        PFrame = NonKeyFrame,
    }

    public enum DigitalSignatureResult
    {
        Ok,
        NotFound,
        Modified,
        Invalid,
    }

    public enum EndOfStreamDescription : byte
    {
        Normal,
        EndOfStream,
        EndOfFile,
        EndOfTimeInterval,
        ReadError,
        FinalizedWhenNotOpenedWaitResponseTimeout,
        NoDataFound,
        StopTimeReached,
        Finalized,
    }

    public enum VideoEncoding
    {
        None,
        Unknown,
        Jpeg,
        MJpeg,
        Mjpeg = MJpeg,
        Mpeg4,
        H264,
        H265,
        Av1,
        H264_SVC,
        H265_SVC,
    }

    public enum AudioEncoding
    {
        None,
        Unknown,
        G711,
        G726,
        Aac,
        AacHbr,
        LinearPcm,
    }

    public static class MajorFormatDescription
    {
        public static string GetDescription(MajorFormat majorFormat) => majorFormat.ToString();
    }

    /// <summary>A read-only view of a byte array.</summary>
    public readonly struct DataSpan
    {
        private readonly byte[] array;

        public DataSpan(byte[] array)
        {
            this.array = array ?? Array.Empty<byte>();
        }

        public int Length => array?.Length ?? 0;

        public byte this[int index] => array[index];

        public byte[] ToByteArray() => (byte[])(array ?? Array.Empty<byte>()).Clone();

        public static implicit operator DataSpan(byte[] array) => new(array);

        public ByteArraySpan ToByteArraySpan() => new(array ?? Array.Empty<byte>(), 0, (uint)Length);

        /// <summary>Hands the data, as byte array spans, to the writer.</summary>
        public void WriteTo(Action<ByteArraySpan> writer) => writer(ToByteArraySpan());
    }

    /// <summary>Receives one segment of a span: its array, the segment's start in it and its length.</summary>
    public delegate void WriteByteArraySegment(IReadOnlyList<byte> data, uint index, uint length);

    /// <summary>A part of a byte array, handed on without copying.</summary>
    public readonly struct ByteArraySpan(byte[] array, uint index, uint length)
    {
        public uint Length => length;

        public void WriteTo(WriteByteArraySegment writer) => writer(array, index, length);

        internal byte[] ToArray() => array.AsSpan((int)index, (int)length).ToArray();

        public static implicit operator ByteArraySpan(byte[] array) => new(array, 0, (uint)array.Length);
    }

    public class MediaFrame
    {
        public MediaFrame(MajorFormat majorFormat, FrameType frameType, bool preRoll, DateTime startTime, DataSpan data,
            DigitalSignatureResult digitalSignatureValidity = DigitalSignatureResult.NotFound)
        {
            MajorFormat = majorFormat;
            FrameType = frameType;
            PreRoll = preRoll;
            StartTime = startTime;
            Data = data;
            DigitalSignatureValidity = digitalSignatureValidity;
        }

        public MajorFormat MajorFormat { get; }

        public FrameType FrameType { get; }

        public bool IsSyncPoint => FrameType == FrameType.SyncPoint;

        public bool PreRoll { get; }

        public DateTime StartTime { get; }

        public DataSpan Data { get; }

        public DigitalSignatureResult DigitalSignatureValidity { get; }

        /// <summary>An end-of-stream frame; its one data byte tells why the stream ended.</summary>
        public static MediaFrame CreateEndOfStreamFrame(EndOfStreamDescription description) =>
            new(MajorFormat.EndOfStream, FrameType.Unknown, false, DateTime.MinValue, new[] { (byte)description });

        public byte[] GetData() => Data.ToByteArray();

        /// <summary>Frames are equal when their format, type, flags, time and data are.</summary>
        public override bool Equals(object obj) =>
            obj is MediaFrame other && MajorFormat == other.MajorFormat && FrameType == other.FrameType && PreRoll == other.PreRoll &&
            StartTime == other.StartTime && GetData().AsSpan().SequenceEqual(other.GetData());

        public override int GetHashCode() => HashCode.Combine(MajorFormat, FrameType, StartTime, Data.Length);

        public override string ToString() => $"{MajorFormat} {FrameType} {StartTime:O} ({Data.Length} bytes)";
    }
}
