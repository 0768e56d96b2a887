namespace Shared.VideoProcessing.MediaStreaming;

#nullable enable

using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Axis.Core.Contracts;
using Axis.Core.Logging;
using Axis.MediaStreaming;

internal class AsynchronousFrameBufferDispatcher : IDisposable
{
    private readonly TaskScheduler taskScheduler;
    private readonly ILog log;
    private readonly bool doFlushOnStop;

    private readonly IWriteFilter<MediaFrame> output;

    private readonly ActionBlock<MediaFrame> actionBlock;
    private readonly Task completion;
    private readonly Action<object> actionWithHiddenScheduler;

    private readonly CancellationTokenSource stopCts = new CancellationTokenSource();

    private AsynchronousFrameBufferDispatcher(
        ILog log,
        int maxNumberFrames,
        IWriteFilter<MediaFrame> output,
        bool doFlushOnStop,
        bool useSingleThreadingPolicy)
    {
        Parameter.RequiresNotNull(output);

        this.log = log;
        this.output = output;
        this.doFlushOnStop = doFlushOnStop;

        this.log.Info("Starting output");
        this.output.Start();

        // Task delegate that writes to the output while hiding the block's scheduler from code the
        // output runs.
        this.actionWithHiddenScheduler = mediaFrame => output.Write((MediaFrame)mediaFrame!);

        Action<MediaFrame> action = this.CreateActionDelegate(useSingleThreadingPolicy);
        ExecutionDataflowBlockOptions options = CreateActionBlockOptions(maxNumberFrames, useSingleThreadingPolicy, this.stopCts.Token);

        this.taskScheduler = options.TaskScheduler;

        this.actionBlock = new ActionBlock<MediaFrame>(action, options);
        this.completion = this.DisposeSchedulerOnCompletionAsync(this.actionBlock);
    }

    public static AsynchronousFrameBufferDispatcher Start(ILog log, int maxNumberFrames, IWriteFilter<MediaFrame> output, bool doFlushOnStop, bool useSingleThreadingPolicy)
    {
        return new AsynchronousFrameBufferDispatcher(log, maxNumberFrames, output, doFlushOnStop, useSingleThreadingPolicy);
    }

    public async Task StopAsync()
    {
        try
        {
            // Completing first makes new sends fail, so writers stop adding frames before the
            // queue is drained or cancelled.
            this.actionBlock.Complete();

            // Without flushing, cancelling the block drops frames still queued; with it, the
            // queued frames are all written first.
            if (!this.doFlushOnStop)
            { await this.stopCts.CancelAsync(); }

            await this.completion;
        }
        finally
        {
            this.log.Info("Stopping output");
            // The output is stopped even when the block faulted or was cancelled.
            this.output.Stop();
        }
    }

    public async Task EnqueueFrameOrWaitAsync(MediaFrame mediaItem, CancellationToken ct = default)
    {
        Parameter.RequiresNotNull(mediaItem);

        // Fail if the receiving block has completed unsuccessfully
        this.ThrowIfOutputException();

        // Possibilities:
        // SendAsync() succeeds if we were able to enqueue the data item or else it will wait asynchronous until is able to do so.
        // - Success means that the data item was enqueued.
        // - Failure means that the data item was rejected as the block completed before it became able to enqueue our data item.
        var sendSuccessful = await DataflowBlock.SendAsync(this.actionBlock, mediaItem, ct).ConfigureAwait(false);

        if (!sendSuccessful)
        {
            // If send was not successful check if the failure was due to an exception
            this.ThrowIfOutputException();    
        }
    }

    public void Dispose()
    {
        this.stopCts.Dispose();
    }

    private void ThrowIfOutputException()
    {
        if (this.actionBlock.Completion.IsFaulted)
        { this.actionBlock.Completion.GetAwaiter().GetResult(); }
    }

    private Action<MediaFrame> CreateActionDelegate(bool useSingleThreadingPolicy)
    {
        if (useSingleThreadingPolicy)
        {
            // Write MediaFrame synchronously with a Task on a limited concurrency scheduler to avoid stackoverflow
            return mediaFrame =>
                   {
                       var task = new Task(this.actionWithHiddenScheduler,
                           mediaFrame,
                           TaskCreationOptions.HideScheduler);

                       // Block until task on SingleThreadTaskScheduler thread is completed
                       task.RunSynchronously();

                       // Rethrow underlying exception, if any (rethrowing is useful since we're inside an ActionBlock that propagates exceptions)
                       task.GetAwaiter().GetResult();
                   };
        }

        return this.output.Write;
    }

    private static ExecutionDataflowBlockOptions CreateActionBlockOptions(int maxNumberFrames, bool useSingleThreadingPolicy, CancellationToken ct)
    {
        var taskScheduler = useSingleThreadingPolicy
            ? (TaskScheduler) new SingleThreadTaskScheduler("{0}_AsynchronousFrameBufferOutput")
            : TaskScheduler.Default;

        // With the single thread scheduler one task keeps processing while messages remain; on the
        // default pool each task handles at most 10 frames before yielding.
        var maxMessagesPerTask = useSingleThreadingPolicy
            ? -1
            : 10;

        return new ExecutionDataflowBlockOptions
               {
                   MaxDegreeOfParallelism = 1,
                   EnsureOrdered = true,
                   BoundedCapacity = maxNumberFrames,
                   MaxMessagesPerTask = maxMessagesPerTask,
                   TaskScheduler = taskScheduler,
                   CancellationToken = ct
               };
    }

    private async Task DisposeSchedulerOnCompletionAsync([NotNull]IDataflowBlock dataflowBlock)
    {
        try { await dataflowBlock.Completion; }
        finally
        {
            // The single thread scheduler is disposed only after the block has finished, so no
            // frame is still running on its thread.
            if (this.taskScheduler is IAsyncDisposable disposable)
                { await disposable.DisposeAsync(); }
        }
    }

}
