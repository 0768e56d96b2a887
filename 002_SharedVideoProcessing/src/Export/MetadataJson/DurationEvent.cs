namespace Shared.VideoProcessing.Export.MetadataJson;

using System;
using Newtonsoft.Json;

/// <summary>
/// An event that lasts from its start time to its stop time within the export.
/// </summary>
[JsonObject]
public class DurationEvent
{
    [JsonProperty]
    public string Name { get; set; }

    [JsonProperty]
    public DateTime StartTime { get; set; }

    [JsonProperty]
    public DateTime StopTime { get; set; }
}
