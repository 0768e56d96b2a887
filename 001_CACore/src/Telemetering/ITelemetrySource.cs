/*
 * A source of telemetry records that are fetched asynchronously, with a flag asking for a final
 * send before closing.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using CA.Core.Telemetering.Models;

namespace CA.Core.Telemetering
{
    public interface ITelemetrySource
    {
        bool SendTelemetryBeforeClosing { get; }
        Task<IEnumerable<TelemetryRecord>> GetTelemetryAsync(CancellationToken ct);
    }

}
