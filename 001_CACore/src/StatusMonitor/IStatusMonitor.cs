using System;
using System.Threading;
using System.Threading.Tasks;

namespace CA.Core.StatusMonitor
{
    /// <summary>
    /// Interface for a status component
    /// </summary>
    public interface IStatusMonitor
    {
        /// <summary>
        /// True if the last round of checks yielded a change in status,
        /// or false if all checks reported the same status as in the last round.
        /// </summary>
        event EventHandler<MonitorStatusChangedEventArgs> StatusChanged;

        /// <summary>
        /// Get the current aggregated result of all checks.
        /// <para/>
        /// Do not use this to draw a display item like a green+check,
        /// as a change of result will not immediately be reported.
        /// The use should be to convert the enumeration to a boolean and then pass that
        /// around, as a snapshot of the status.
        /// </summary>
        MonitorStatus Status { get; }

        /// <summary>
        /// (Request refresh of monitor status in a best-effort scheme, may not finish immediately and may not refresh at all if refreshing is not applicable)
        /// </summary>
        void RequestRefresh();
        /// <summary>
        /// Reload all things associated with the checks, return the result (also accessible via Status)
        /// </summary>
        Task<MonitorStatus> RefreshAsync(CancellationToken ct);
        /// <summary>
        /// A helper function that will wait until the given monitors are all
        /// in the state MonitorStatus.Ok, raising an exception if the token is cancelled.
        /// </summary>
        Task WaitForOkAsync(CancellationToken ct);
    }
}
