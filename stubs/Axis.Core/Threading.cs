// Stand-in for the vendor library Axis.Core.Threading (not served by any registry): task helpers.
namespace Axis.Core.Threading
{
    public static class TaskExtensions
    {
        /// <summary>Waits for the task, or throws OperationCanceledException once the token is cancelled.</summary>
        public static Task WithCancellation(this Task task, CancellationToken ct) => task.WaitAsync(ct);

        public static Task<T> WithCancellation<T>(this Task<T> task, CancellationToken ct) => task.WaitAsync(ct);
    }
}

namespace Axis.Core.Threading.CrashOnFaulted
{
    public static class CrashOnFaultedExtensions
    {
        /// <summary>Ends the process when the task faults, so a fire-and-forget fault is not lost.</summary>
        public static Task CrashOnFaulted(this Task task)
        {
            task.ContinueWith(
                t => Environment.FailFast("Task faulted", t.Exception),
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            return task;
        }
    }
}

namespace Axis.Core.Threading
{
    public static class LongRunningTask
    {
        /// <summary>Runs the function on its own thread rather than the thread pool.</summary>
        public static Task<T> Run<T>(Func<T> function) =>
            Task.Factory.StartNew(function, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);

        public static Task Run(Action action) =>
            Task.Factory.StartNew(action, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }
}
