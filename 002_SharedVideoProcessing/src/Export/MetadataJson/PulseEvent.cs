namespace Shared.VideoProcessing.Export.MetadataJson;

using System;
using Newtonsoft.Json;

/// <summary>
/// An event that happens at one time within the export.
/// </summary>
[JsonObject]
public class PulseEvent
{
    [JsonProperty]
    public string Name { get; set; }

    [JsonProperty]
    public DateTime Time { get; set; }
}
