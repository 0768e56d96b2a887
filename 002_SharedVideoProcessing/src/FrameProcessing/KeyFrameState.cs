/*
 * Serializable key frame for a redaction box: when it applies, plus the box position and size,
 * stored as double and narrowed to float by FrameProcessor.
 */
using System;
using Newtonsoft.Json;

namespace Shared.VideoProcessing.FrameProcessing
{
    [JsonObject]
    public class KeyFrameState
    {
        [JsonProperty]
        public DateTime TimeStamp { get; set; }

        [JsonProperty]
        public double PositionX { get; set; }

        [JsonProperty]
        public double PositionY { get; set; }

        [JsonProperty]
        public double SizeX { get; set; }

        [JsonProperty]
        public double SizeY { get; set; }
    }
}
