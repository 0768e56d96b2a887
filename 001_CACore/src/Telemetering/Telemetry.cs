/*
 * Collects telemetry events and exceptions as records. Records wait until they are taken by the
 * sender, which does so at once for records sent with sendNow.
 */
using CA.Core.Telemetering.Models;

namespace CA.Core.Telemetering;

public static class Telemetry
{
    private static readonly List<TelemetryRecord> PendingRecords = new();

    /// <summary>Raised for a record sent with sendNow, so a sender can take the records at once.</summary>
    public static event EventHandler? SendRequested;

    public static void Event(TelemetryCategory category, string name, TelemetryProperties properties, bool sendNow)
    {
        Add(new TelemetryRecord { Category = category, Name = name, Properties = properties.ToDictionary(p => p.Key, p => (object)p.Value) }, sendNow);
    }

    public static void Exception(TelemetryCategory category, Exception exception, TelemetryProperties properties, bool sendNow)
    {
        var record = new TelemetryRecord { Category = category, Name = exception.GetType().Name, Properties = properties.ToDictionary(p => p.Key, p => (object)p.Value) };
        record.Properties[TelemetryProperty.Message] = exception.Message;
        record.Properties[TelemetryProperty.StackTrace] = exception.StackTrace ?? string.Empty;
        Add(record, sendNow);
    }

    public static IReadOnlyList<TelemetryRecord> TakePendingRecords()
    {
        lock (PendingRecords)
        {
            var records = PendingRecords.ToList();
            PendingRecords.Clear();
            return records;
        }
    }

    private static void Add(TelemetryRecord record, bool sendNow)
    {
        lock (PendingRecords)
        {
            PendingRecords.Add(record);
        }

        if (sendNow)
        {
            SendRequested?.Invoke(null, EventArgs.Empty);
        }
    }
}
