/*
 * JSON-bound transcoding settings: the redaction options and the target video encoding, serialized
 * as its enum name.
 */
namespace Shared.VideoProcessing.Transcoding;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Shared.VideoProcessing.FrameProcessing;

[JsonObject]
public class TranscodingConfiguration
{
    [JsonProperty]
    public VideoRedactionConfiguration VideoRedactionConfiguration { get; set; }

    [JsonProperty]
    [JsonConverter(typeof(StringEnumConverter))]
    public TranscodingVideoEncodingFormat VideoEncodingFormat { get; set; }
}
