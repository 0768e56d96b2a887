/*
 * Serializable description of one redaction box, whose key frames, starting as an empty list,
 * place it over time; FrameProcessor passes its effect and end-point flag on.
 */
using System.Collections.ObjectModel;
using Newtonsoft.Json;

namespace Shared.VideoProcessing.FrameProcessing
{
    [JsonObject]
    public class BoundingBoxState
    {
        public BoundingBoxState()
        {
            KeyFrameStates = new Collection<KeyFrameState>();
        }

        [JsonProperty]
        public int Id { get; set; }

        [JsonProperty]
        public int MaskingEffect { get; set; }

        [JsonProperty]
        public bool HasEndPoint { get; set; }

        [JsonProperty]
        public Collection<KeyFrameState> KeyFrameStates { get; set; }
    }
}
