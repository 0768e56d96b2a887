/*
 * The lifecycle of a status monitor; NotStarted is the zero default.
 */
namespace CA.Core.StatusMonitor
{
    /// <summary>
    /// State of the status monitor
    /// </summary>
    public enum MonitorState
    {
        NotStarted,
        Running,
        Stopping
    }
}
