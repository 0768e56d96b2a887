using System;

namespace CA.Core.Threading.JobProcessing
{
    /// <summary>
    /// Runs the <see cref="Job"/> daily at a given time, each day. Only 
    /// operates when the Scheduler is activated.
    /// </summary>
    public interface IDailyJobScheduler : IDisposable
    {
        /// <summary>
        /// Activates the schedule causing the DailyJob to begin. The 
        /// DailyJob will be scheduled at the schedule time.
        /// </summary>
        void Activate();

        /// <summary>
        /// Deactivates the Scheduler causing the DailyJob to be halted
        /// </summary>
        void Deactivate();
    }
}
