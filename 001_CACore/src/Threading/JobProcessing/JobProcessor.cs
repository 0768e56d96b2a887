/*
 * Runs queued jobs in order on its own threads. Jobs queued while stopped wait until Start; Stop
 * lets the running job finish and keeps the rest queued.
 */
using Axis.Core.Logging;

namespace CA.Core.Threading.JobProcessing
{
    public class JobProcessor : IJobProcessor
    {
        /// <summary>
        /// Pending jobs, taken first in, first out. The queue is also the lock and the Monitor
        /// object for the whole class, so running and threads are read and changed only inside lock
        /// (jobs).
        /// </summary>
        private readonly Queue<Job> jobs = new();
        private readonly List<Thread> threads = new();
        private readonly int threadCount;
        private readonly ThreadPriority priority;
        private readonly string name;
        private readonly bool isBackground;
        private bool running;

        public JobProcessor(int threadCount, ThreadPriority priority, string name, bool isBackground)
        {
            this.threadCount = threadCount;
            this.priority = priority;
            this.name = name;
            this.isBackground = isBackground;
        }

        /// <summary>
        /// A Start while already running returns without adding threads. Each new thread is named
        /// from the processor name and its index, e.g. "example#0" for the first of "example".
        /// </summary>
        public void Start()
        {
            lock (jobs)
            {
                if (running)
                {
                    return;
                }

                running = true;
                for (var i = 0; i < threadCount; i++)
                {
                    var thread = new Thread(Run) { Priority = priority, Name = $"{name}#{i}", IsBackground = isBackground };
                    threads.Add(thread);
                    thread.Start();
                }
            }
        }

        /// <summary>
        /// PulseAll wakes every waiting worker so it sees running as false. The thread list is
        /// copied and cleared under the lock but joined outside it, because the workers need the
        /// lock to leave Run. The current thread is skipped, so a job that calls Stop does not wait
        /// on itself.
        /// </summary>
        public void Stop()
        {
            Thread[] stopping;
            lock (jobs)
            {
                running = false;
                Monitor.PulseAll(jobs);
                stopping = threads.ToArray();
                threads.Clear();
            }

            foreach (var thread in stopping.Where(t => t != Thread.CurrentThread))
            {
                thread.Join();
            }
        }

        public void Enqueue(Job job)
        {
            lock (jobs)
            {
                jobs.Enqueue(job);
                Monitor.Pulse(jobs);
            }
        }

        /// <summary>
        /// A worker sleeps while the queue is empty. It returns only when running is false after
        /// waking, even if jobs remain, so those jobs stay queued for the next Start.
        /// </summary>
        private void Run()
        {
            while (true)
            {
                Job job;
                lock (jobs)
                {
                    while (running && jobs.Count == 0)
                    {
                        Monitor.Wait(jobs);
                    }

                    if (!running)
                    {
                        return;
                    }

                    job = jobs.Dequeue();
                }

                // The job runs outside the lock, so Enqueue and the other workers are not held up
                // by it. An exception that IsNotFatal accepts is logged as a warning and the
                // worker goes on; any other exception leaves Run.
                try
                {
                    job();
                }
                catch (Exception e) when (e.IsNotFatal())
                {
                    Log.Warn($"Job on {name} failed. {e}");
                }
            }
        }
    }
}
