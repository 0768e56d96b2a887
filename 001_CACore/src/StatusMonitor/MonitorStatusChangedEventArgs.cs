/*
 * Carries the status a monitor changed to.
 */
using System;

namespace CA.Core.StatusMonitor
{
    public class MonitorStatusChangedEventArgs : EventArgs
    {
        public MonitorStatusChangedEventArgs(MonitorStatus status)
        {
            Status = status;
        }

        public MonitorStatus Status { get; }
    }
}
