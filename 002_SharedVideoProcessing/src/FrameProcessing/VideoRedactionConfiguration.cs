/*
 * Serializable redaction setup read by FrameProcessor. The box list starts empty, so an untouched
 * configuration adds no boxes and sets only the background effect.
 */
using System.Collections.ObjectModel;
using Newtonsoft.Json;

namespace Shared.VideoProcessing.FrameProcessing
{
    [JsonObject]
    public class VideoRedactionConfiguration
    {
        public VideoRedactionConfiguration()
        {
            BoundingBoxStates = new Collection<BoundingBoxState>();
        }

        [JsonProperty]
        public int BackgroundMaskingEffect { get; set; }

        [JsonProperty]
        public Collection<BoundingBoxState> BoundingBoxStates { get; set; }
    }
}
