/*
 * Defines Job, the parameterless delegate with no result that IJobProcessor queues.
 */
namespace CA.Core.Threading.JobProcessing
{
    public delegate void Job();
}
