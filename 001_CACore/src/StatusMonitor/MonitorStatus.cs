/*
 * The result of monitoring; Unknown is the zero default and counts as neither Ok nor Error.
 */
namespace CA.Core.StatusMonitor
{
    /// <summary>
    /// Status of the monitored item
    /// </summary>
    public enum MonitorStatus
    {
        Unknown,
        Ok,
        Error
    }
}
