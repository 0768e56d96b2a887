// Stand-in for the vendor media framework Axis.MediaStreaming (not served by any registry):
// media types, the information read from them, and the service that turns them into the data of a
// MediaType frame and back. The byte layout is this stand-in's own: a count, then for each type its
// major format, encoding, width, height, frame rate, sequence header and picture aspect ratio.
namespace Axis.MediaStreaming
{
    using System.Text;
    using Axis.MediaStreaming.MediaExceptions;

    public readonly record struct Resolution(uint Width, uint Height);

    public sealed record AxisMediaType(
        MajorFormat MajorFormat,
        VideoEncoding VideoEncoding = VideoEncoding.None,
        AudioEncoding AudioEncoding = AudioEncoding.None,
        Resolution Resolution = default,
        double? FrameRate = null,
        byte[] SequenceHeader = null,
        AspectRatio PictureAspectRatio = default);

    /// <summary>The shape of a picture as shown, such as 16:9.</summary>
    public readonly record struct AspectRatio(uint Width, uint Height);

    public enum DirectShowMediaSubtype
    {
        Unknown,
        H264,
        Mjpg,
        NV12,
        Yuy2,
    }

    public record VideoInformation
    {
        public VideoEncoding VideoEncoding { get; init; }

        public Resolution Resolution { get; init; }

        public double? FrameRate { get; init; }

        public DirectShowMediaSubtype DirectShowMediaSubtype { get; init; }

        public AspectRatio PictureAspectRatio { get; init; }

        public override string ToString() => $"Video: {VideoEncoding} {Resolution.Width}x{Resolution.Height} {FrameRate} fps";
    }

    public record AudioInformation
    {
        public AudioEncoding AudioEncoding { get; init; }

        public override string ToString() => $"Audio: {AudioEncoding}";
    }

    public record ApplicationDataInformation
    {
        public int StreamCount { get; init; }

        public override string ToString() => $"Application data: {StreamCount} streams";
    }

    public class MediaInformation
    {
        public VideoInformation Video { get; init; }

        public AudioInformation Audio { get; init; }
    }

    public interface IAxisMediaTypeService
    {
        IReadOnlyList<AxisMediaType> GetMediaTypes(IReadOnlyList<byte> data);

        IReadOnlyList<AxisMediaType> GetMediaTypes(MediaFrame mediaTypeFrame);

        MediaFrame CreateMediaTypeFrame(IReadOnlyList<AxisMediaType> mediaTypes);

        AxisMediaType GetVideoTypeWithRepairedSequenceHeader(AxisMediaType videoType);

        MediaInformation GetMediaInformation(MediaFrame mediaTypeFrame);

        VideoInformation TryGetVideoInformation(IReadOnlyList<AxisMediaType> mediaTypes);

        AudioInformation TryGetAudioInformation(IReadOnlyList<AxisMediaType> mediaTypes);

        ApplicationDataInformation TryGetApplicationDataInformation(IReadOnlyList<AxisMediaType> mediaTypes);

        AxisMediaType TryGetVideoType(IReadOnlyList<AxisMediaType> mediaTypes);

        AxisMediaType TryGetAudioType(IReadOnlyList<AxisMediaType> mediaTypes);

        VideoInformation GetVideoInformation(AxisMediaType videoType);

        MediaFrame CreateMediaTypeFrame(AxisMediaType mediaType);

        AxisMediaType CreateMjpegVideoTypeWithPictureAspectRatio(Resolution resolution, AspectRatio pictureAspectRatio, double? frameRate);

        /// <summary>An H.264 type whose sequence header holds the given parameter sets, each after a start code.</summary>
        AxisMediaType CreateH264VideoType(DataSpan[] parameterSets, double? frameRate, DirectShowMediaSubtype subtype, AspectRatio pictureAspectRatio);
    }

    public class AxisMediaTypeService : IAxisMediaTypeService
    {
        private static readonly byte[] StartCode = { 0, 0, 0, 1 };

        public IReadOnlyList<AxisMediaType> GetMediaTypes(IReadOnlyList<byte> data)
        {
            var bytes = data as byte[] ?? data.ToArray();
            try
            {
                using var reader = new BinaryReader(new MemoryStream(bytes), Encoding.UTF8);
                var count = reader.ReadInt32();
                var types = new List<AxisMediaType>();
                for (var i = 0; i < count; i++)
                {
                    var majorFormat = (MajorFormat)reader.ReadUInt32();
                    var encoding = reader.ReadInt32();
                    var resolution = new Resolution(reader.ReadUInt32(), reader.ReadUInt32());
                    var frameRate = reader.ReadDouble();
                    var header = reader.ReadBytes(reader.ReadInt32());
                    var aspectRatio = new AspectRatio(reader.ReadUInt32(), reader.ReadUInt32());
                    types.Add(new AxisMediaType(
                        majorFormat,
                        majorFormat == MajorFormat.Video ? (VideoEncoding)encoding : VideoEncoding.None,
                        majorFormat == MajorFormat.Audio ? (AudioEncoding)encoding : AudioEncoding.None,
                        resolution,
                        double.IsNaN(frameRate) ? null : frameRate,
                        header,
                        aspectRatio));
                }
                return types;
            }
            catch (Exception e) when (e is IOException or ArgumentException)
            {
                throw new ParseMediaException("Could not parse media types.", e);
            }
        }

        public IReadOnlyList<AxisMediaType> GetMediaTypes(MediaFrame mediaTypeFrame) => GetMediaTypes(mediaTypeFrame.GetData());

        public MediaFrame CreateMediaTypeFrame(IReadOnlyList<AxisMediaType> mediaTypes)
        {
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write(mediaTypes.Count);
                foreach (var type in mediaTypes)
                {
                    writer.Write((uint)type.MajorFormat);
                    writer.Write(type.MajorFormat == MajorFormat.Audio ? (int)type.AudioEncoding : (int)type.VideoEncoding);
                    writer.Write(type.Resolution.Width);
                    writer.Write(type.Resolution.Height);
                    writer.Write(type.FrameRate ?? double.NaN);
                    var header = type.SequenceHeader ?? Array.Empty<byte>();
                    writer.Write(header.Length);
                    writer.Write(header);
                    writer.Write(type.PictureAspectRatio.Width);
                    writer.Write(type.PictureAspectRatio.Height);
                }
            }
            return new MediaFrame(MajorFormat.MediaType, FrameType.Unknown, false, DateTime.MinValue, stream.ToArray());
        }

        /// <summary>A sequence header without a leading start code gets one.</summary>
        public AxisMediaType GetVideoTypeWithRepairedSequenceHeader(AxisMediaType videoType)
        {
            var header = videoType.SequenceHeader ?? Array.Empty<byte>();
            if (header.Length == 0 || header.AsSpan().StartsWith(StartCode))
            {
                return videoType;
            }
            return videoType with { SequenceHeader = StartCode.Concat(header).ToArray() };
        }

        public MediaInformation GetMediaInformation(MediaFrame mediaTypeFrame)
        {
            var types = GetMediaTypes(mediaTypeFrame);
            return new MediaInformation { Video = TryGetVideoInformation(types), Audio = TryGetAudioInformation(types) };
        }

        public VideoInformation TryGetVideoInformation(IReadOnlyList<AxisMediaType> mediaTypes) =>
            TryGetVideoType(mediaTypes) is { } video ? GetVideoInformation(video) : null;

        public AxisMediaType TryGetVideoType(IReadOnlyList<AxisMediaType> mediaTypes) => mediaTypes.FirstOrDefault(t => t.MajorFormat == MajorFormat.Video);

        public AxisMediaType TryGetAudioType(IReadOnlyList<AxisMediaType> mediaTypes) => mediaTypes.FirstOrDefault(t => t.MajorFormat == MajorFormat.Audio);

        /// <summary>Without a stored aspect ratio, the picture is taken to have square pixels.</summary>
        public VideoInformation GetVideoInformation(AxisMediaType videoType) => new()
        {
            VideoEncoding = videoType.VideoEncoding,
            Resolution = videoType.Resolution,
            FrameRate = videoType.FrameRate,
            DirectShowMediaSubtype = videoType.VideoEncoding switch
            {
                VideoEncoding.H264 => DirectShowMediaSubtype.H264,
                VideoEncoding.Jpeg or VideoEncoding.MJpeg => DirectShowMediaSubtype.Mjpg,
                _ => DirectShowMediaSubtype.Unknown,
            },
            PictureAspectRatio = videoType.PictureAspectRatio != default ? videoType.PictureAspectRatio : Reduce(videoType.Resolution),
        };

        public MediaFrame CreateMediaTypeFrame(AxisMediaType mediaType) => CreateMediaTypeFrame(new[] { mediaType });

        public AxisMediaType CreateMjpegVideoTypeWithPictureAspectRatio(Resolution resolution, AspectRatio pictureAspectRatio, double? frameRate) =>
            new(MajorFormat.Video, VideoEncoding.MJpeg, Resolution: resolution, FrameRate: frameRate, PictureAspectRatio: pictureAspectRatio);

        public AxisMediaType CreateH264VideoType(DataSpan[] parameterSets, double? frameRate, DirectShowMediaSubtype subtype, AspectRatio pictureAspectRatio) =>
            new(MajorFormat.Video, VideoEncoding.H264, FrameRate: frameRate,
                SequenceHeader: parameterSets.SelectMany(set => StartCode.Concat(set.ToByteArray())).ToArray(), PictureAspectRatio: pictureAspectRatio);

        private static AspectRatio Reduce(Resolution resolution)
        {
            uint a = resolution.Width, b = resolution.Height;
            while (b != 0)
            {
                (a, b) = (b, a % b);
            }
            return a == 0 ? default : new AspectRatio(resolution.Width / a, resolution.Height / a);
        }

        public AudioInformation TryGetAudioInformation(IReadOnlyList<AxisMediaType> mediaTypes) =>
            mediaTypes.FirstOrDefault(t => t.MajorFormat == MajorFormat.Audio) is { } audio
                ? new AudioInformation { AudioEncoding = audio.AudioEncoding }
                : null;

        public ApplicationDataInformation TryGetApplicationDataInformation(IReadOnlyList<AxisMediaType> mediaTypes) =>
            mediaTypes.Count(t => t.MajorFormat == MajorFormat.ApplicationData) is var count and > 0
                ? new ApplicationDataInformation { StreamCount = count }
                : null;
    }

    /// <summary>An affine transformation: x' = M11 x + M21 y + OffsetX, y' = M12 x + M22 y + OffsetY.</summary>
    public sealed record TransformationMatrix(double M11, double M12, double M21, double M22, double OffsetX, double OffsetY);

    /// <summary>Video information carried by a VideoInfo frame: the six values of the metadata-to-video transformation.</summary>
    public class VideoInfo
    {
        public TransformationMatrix TransformMetadataToVideo { get; init; }

        public static VideoInfo FromMediaFrame(MediaFrame frame)
        {
            var data = frame.GetData();
            if (data.Length < 6 * sizeof(double))
            {
                throw new ParseMediaException($"VideoInfo frame holds {data.Length} bytes, expected {6 * sizeof(double)}.");
            }
            double At(int i) => BitConverter.ToDouble(data, i * sizeof(double));
            return new VideoInfo { TransformMetadataToVideo = new TransformationMatrix(At(0), At(1), At(2), At(3), At(4), At(5)) };
        }
    }
}
