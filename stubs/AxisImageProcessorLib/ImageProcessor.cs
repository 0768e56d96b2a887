// Stand-in for the vendor COM library AxisImageProcessorLib (not served by any registry): the
// image processor media object that redacts RGB32 pictures. Masking effects are not drawn: a
// bounding box, placed by its latest key frame at or before the picture's time (position and size
// as fractions of the picture), is filled black; the background masking effect is kept only.
using Axis.FrameDecoding;
using Axis.FrameDecoding.DirectXMediaObject;

namespace AxisImageProcessorLib
{
    public interface ImageProcessor
    {
        void InitializeRedacting(int width, int height);
    }

    public interface IRedactionController
    {
        int BackgroundMaskingEffect { get; set; }

        int CreateBoundingBox(int maskingEffect);

        void SetBoundingBoxHasEndPoint(int id, int hasEndPoint);

        void AddOrReplaceKeyFrame(int id, long timeStamp, float positionX, float positionY, float sizeX, float sizeY);
    }

    public class ImageProcessorClass : StandInMediaObject, ImageProcessor, IRedactionController
    {
        private readonly List<(bool HasEndPoint, SortedList<long, (float X, float Y, float W, float H)> KeyFrames)> boxes = new();
        private int width;
        private int height;

        public int BackgroundMaskingEffect { get; set; }

        protected override IReadOnlyList<Guid> OutputSubtypes { get; } = new[] { MediaSubtypes.Rgb32 };

        public void InitializeRedacting(int width, int height) => (this.width, this.height) = (width, height);

        public int CreateBoundingBox(int maskingEffect)
        {
            boxes.Add((false, new()));
            return boxes.Count - 1;
        }

        public void SetBoundingBoxHasEndPoint(int id, int hasEndPoint) => boxes[id] = (hasEndPoint != 0, boxes[id].KeyFrames);

        public void AddOrReplaceKeyFrame(int id, long timeStamp, float positionX, float positionY, float sizeX, float sizeY) =>
            boxes[id].KeyFrames[timeStamp] = (positionX, positionY, sizeX, sizeY);

        /// <summary>A box with an end point is gone after its last key frame.</summary>
        protected override byte[] Transform(byte[] input)
        {
            var picture = (byte[])input.Clone();
            foreach (var (hasEndPoint, keyFrames) in boxes)
            {
                var at = keyFrames.Keys.LastOrDefault(t => t <= PendingTime, long.MinValue);
                if (at == long.MinValue || (hasEndPoint && at == keyFrames.Keys[^1] && PendingTime > at))
                {
                    continue;
                }
                var (x, y, w, h) = keyFrames[at];
                for (int row = Math.Max(0, (int)(y * height)); row < Math.Min(height, (int)((y + h) * height)); row++)
                {
                    int from = Math.Max(0, (int)(x * width)), to = Math.Min(width, (int)((x + w) * width));
                    Array.Clear(picture, (row * width + from) * 4, Math.Max(0, to - from) * 4);
                }
            }
            return picture;
        }
    }
}
