/*
 * One telemetry event: its category, name and properties.
 */
using System.Collections.Generic;

namespace CA.Core.Telemetering.Models
{
    public class TelemetryRecord
    {
        public TelemetryCategory Category { get; set; }

        public string Name { get; set; }

        public IDictionary<TelemetryProperty, object> Properties { get; set; } = new Dictionary<TelemetryProperty, object>();
    }
}
