/*
 * Telemetry consent settings: two anonymous-sharing flags, Enable and Disable switches, a change
 * event and an InitializeSettings step.
 */
using System;

namespace CA.Core.Telemetering
{
    public interface ITelemetryConfigurationService
    {
        event EventHandler<TelemetrySettingsChangedEventArgs> TelemetrySettingsChanged;

        bool CanShareAnonymousData { get; } 

        bool MayShareAnonymousData { get; } 

        void InitializeSettings();

        void Enable();

        void Disable();
    }
}
