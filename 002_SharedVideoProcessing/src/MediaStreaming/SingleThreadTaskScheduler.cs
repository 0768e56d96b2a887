/*
 * Task scheduler that runs every queued task, one after another, on one dedicated background
 * thread. QueueTask adds to a blocking collection, and the thread's loop drains it until adding is
 * completed. DisposeAsync stops new work, then waits until the loop has run the remaining tasks. A
 * task runs inline only when the caller is already on that thread.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.VideoProcessing.MediaStreaming;

public sealed class SingleThreadTaskScheduler : TaskScheduler, IAsyncDisposable
{
    private readonly Thread thread;
    private readonly BlockingCollection<Task> tasks = new BlockingCollection<Task>();
    /// <summary>
    /// Continuations run asynchronously, so code awaiting DisposeAsync does not resume on the
    /// scheduler thread before the collection is disposed.
    /// </summary>
    private readonly TaskCompletionSource<object> disposedCompletedTcs =
        new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);

    public SingleThreadTaskScheduler(string threadName, ThreadPriority priority = ThreadPriority.Normal)
    {
        thread = new Thread(Run) { IsBackground = true, Priority = priority };
        // threadName is a format string; {0} becomes the managed thread id, so "Decoder-{0}" gives
        // "Decoder-12".
        thread.Name = string.Format(
            CultureInfo.InvariantCulture, threadName, thread.ManagedThreadId);
        thread.Start(this);
    }

    public override int MaximumConcurrencyLevel => 1;

    public async ValueTask DisposeAsync()
    {
        // After this, queueing a task throws InvalidOperationException from
        // BlockingCollection.Add.
        tasks.CompleteAdding();
        await disposedCompletedTcs.Task;
    }

    protected override void QueueTask(Task task)
    {
        tasks.Add(task);
    }

    protected override IEnumerable<Task> GetScheduledTasks()
    {
        return tasks.ToArray();
    }

    protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
    {
        // Returning false off the scheduler thread leaves the task queued, keeping every task on
        // the one thread.
        return Thread.CurrentThread == thread && TryExecuteTask(task);
    }

    private static void Run(object? parameter)
    {
        var taskScheduler = (SingleThreadTaskScheduler)parameter!;

        foreach (var task in taskScheduler.tasks.GetConsumingEnumerable())
        {
            taskScheduler.TryExecuteTask(task);
        }
        // Reached only after adding is completed and the queue is empty.
        taskScheduler.disposedCompletedTcs.SetResult(null!);
        taskScheduler.tasks.Dispose();
    }
}
