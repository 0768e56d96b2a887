/*
 * Carries whether anonymous data may be shared after a telemetry settings change.
 */
using System;

namespace CA.Core.Telemetering
{
    public class TelemetrySettingsChangedEventArgs : EventArgs
    {
        public TelemetrySettingsChangedEventArgs(bool mayShareAnonymousData)
        {
            MayShareAnonymousData = mayShareAnonymousData;
        }

        public bool MayShareAnonymousData { get; }
    }
}
