/*
 * Runs each queued task on a new background thread of its own. QueueTask puts the task in a shared
 * queue and starts a thread that takes one task off it. After Dispose, newly queued tasks are
 * dropped and never run.
 */
using System.Collections.Concurrent;
using Axis.Core.Contracts;

namespace Shared.VideoProcessing.MediaStreaming;

internal sealed class StreamingTaskScheduler : TaskScheduler, IDisposable
{
    private const string PoolName = "StreamPool";
    private readonly ConcurrentQueue<Task> queuedTasks = new();
    private readonly object syncRoot = new();
    private bool isDisposed;

    public void Dispose()
    {
        lock (syncRoot)
        {
            if (isDisposed)
            {
                return;
            }

            isDisposed = true;
        }
    }

    protected override void QueueTask(Task task)
    {
        lock (syncRoot)
        {
            if (isDisposed)
            {
                return;
            }
        }

        queuedTasks.Enqueue(task);

        StartThread();
    }

    /// <summary>
    /// Inline execution is always refused, so tasks run only on these worker threads.
    /// </summary>
    protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
    {
        return false;
    }

    protected override IEnumerable<Task> GetScheduledTasks()
    {
        lock (syncRoot)
        {
            return queuedTasks.ToArray();
        }
    }

    private void StartThread()
    {
        Thread streamWriterThread = new Thread(WorkerThread) { IsBackground = true };
        streamWriterThread.Name = $"{streamWriterThread.ManagedThreadId}_{PoolName}";
        streamWriterThread.Start();
    }

    /// <summary>
    /// Runs the task it was started for even when Dispose came in between, since that task was
    /// queued before Dispose and would otherwise never complete.
    /// </summary>
    private void WorkerThread()
    {
        // Each thread is started after its enqueue, so the queue always holds a task for it,
        // though threads may dequeue in a different order from the order they started.
        Asserter.Requires(queuedTasks.TryDequeue(out var task));
        TryExecuteTask(task);
    }
}
