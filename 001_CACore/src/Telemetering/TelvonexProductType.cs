/*
 * The product whose telemetry values are kept.
 */
namespace CA.Core.Telemetering
{
    public enum TelvonexProductType
    {
        Unknown,
        Server,
        Client
    }
}
