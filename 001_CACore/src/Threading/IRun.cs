using System;
using System.Threading;
using System.Threading.Tasks;

namespace CA.Core.Threading
{
    /// <summary>
    /// Invokes a function with the same thread. No events are triggered.
    /// </summary>
    public interface IRun
    {
        /// <summary>
        /// Used to delay running the given function a given time
        /// </summary>
        /// <param name="timeSpan">The delay in the time that scheduledFunction must be executed after</param>
        /// <param name="scheduledFunction">The function that will be executed when timeSpan has passed</param>
        void Delayed(TimeSpan timeSpan, Action scheduledFunction);

        /// <summary>
        /// Runs the given delayed.
        /// </summary>
        /// <param name="timeSpan">The time span indicating how long to wait before scheduling the call</param>
        /// <param name="scheduledFunction">The function to schedule</param>
        void Delayed(TimeSpan timeSpan, Func<Task> scheduledFunction);

        /// <summary>
        /// Invokes the function a given time 
        /// </summary>
        /// <param name="timeSpan">The delay in the time that function must be executed after</param>
        /// <param name="ct">Used to abort the delayed</param>
        /// <param name="scheduledFunction">The function that will be executed when timeSpan has passed</param>
        void Delayed(TimeSpan timeSpan, CancellationToken ct, Action scheduledFunction);

        /// <summary>
        /// Runs the given delayed.
        /// </summary>
        /// <param name="timeSpan">The time span indicating how long to wait before scheduling the call</param>
        /// <param name="ct">Cancellation Token that will be used to cancel wait/delay</param>
        /// <param name="scheduledFunction">The function to schedule</param>
        void Delayed(TimeSpan timeSpan, CancellationToken ct, Func<Task> scheduledFunction);

        /// <summary>
        /// Runs the given delayed. The returned task will not complete until the
        /// delayed operation has completed.
        /// </summary>
        /// <param name="timeSpan">The time span indicating how long to wait before scheduling the call</param>
        /// <param name="scheduledFunction">The function to schedule</param>
        Task DelayedAsync(TimeSpan timeSpan, Func<Task> scheduledFunction);

        /// <summary>
        /// Runs the given delayed. The returned task will not complete until the
        /// delayed operation has completed.
        /// </summary>
        /// <param name="timeSpan">The time span indicating how long to wait before scheduling the call</param>
        /// <param name="ct">Cancellation Token that will be used to cancel wait/delay</param>
        /// <param name="scheduledFunction">The function to schedule</param>
        Task DelayedAsync(TimeSpan timeSpan, CancellationToken ct, Func<Task> scheduledFunction);
    }
}
