/*
 * Supplies the session and user identifiers used for telemetry.
 */
namespace CA.Core.Telemetering
{
    public interface ITelemetryIdentityProvider
    {
        string GetSessionId();
        string GetUserId();
    }
}
