/*
 * Declares a queue of parameterless Job delegates. Start turns processing on and Stop turns it
 * off, and processing can be started again after Stop.
 */
namespace CA.Core.Threading.JobProcessing
{
    public interface IJobProcessor
    {
        /// <summary>
        /// Starts the job processor
        /// </summary>
        void Start();

        /// <summary>
        /// Stops the job processor (Can be restarted)
        /// </summary>
        void Stop();

        /// <summary>
        /// Enqueues a job
        /// </summary>
        /// <param name="job">Job to perform</param>
        void Enqueue(Job job);
    }
}
