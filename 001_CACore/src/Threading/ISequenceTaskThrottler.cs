/*
 * Declares a throttler that runs asynchronous work one piece at a time. RunAsync takes a task
 * factory and returns a task that covers both waiting for earlier work and running this piece.
 */
using System;
using System.Threading.Tasks;

namespace CA.Core.Threading
{
    public interface ISequenceTaskThrottler
    {
        /// <summary>
        /// Runs the task throttled, where only one activity is executed 
        /// at a time.
        /// </summary>
        /// <param name="taskFunction">Provides a task that will (should) complete. Task must be completed or faulted</param>
        /// <returns>A task representing the whole throttle + execution step. Task must be completed or faulted</returns>
        Task RunAsync(Func<Task> taskFunction);
    }
}
