/*
 * Property values of one telemetry record, keyed by property.
 */
namespace CA.Core.Telemetering;

public class TelemetryProperties : Dictionary<TelemetryProperty, string>
{
}
