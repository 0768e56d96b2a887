/*
 * Describes export metadata as JSON lists of duration events and pulse events; a list left null is
 * omitted when serialized.
 */
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using Shared.VideoProcessing.Export.MetadataJson;

namespace Shared.VideoProcessing.Export;

[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public class ExportMetadata
{
    [JsonProperty]
    public Collection<DurationEvent> DurationEvents { get; set; }

    [JsonProperty]
    public Collection<PulseEvent> PulseEvents { get; set; }
}
