/*
 * Decouples callers from a downstream write filter by queuing media frames in a bounded buffer
 * that a separate dispatcher drains. Start creates an AsynchronousFrameBufferDispatcher, which
 * starts Output and writes each queued frame to it one at a time, in order. Write blocks the
 * caller while the buffer is full, for up to the configured timeout. Stop completes the
 * dispatcher, which stops Output, and then clears it so Start can run again. Output must be set
 * before Start, and the dispatcher reference is only read or replaced under syncRoot.
 */
namespace Shared.VideoProcessing.MediaStreaming;

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Axis.Core.Contracts;
using Axis.Core.Logging;
using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;
using JetBrains.Annotations;

public class AsynchronousFrameBuffer : IWriteFilter<MediaFrame>
{
    /// <summary>
    /// Used when the constructor gets no timeout. It bounds how long Write waits for room in a full
    /// buffer.
    /// </summary>
    private static readonly TimeSpan FrameBufferTimeoutDefault = TimeSpan.FromSeconds(60);
    private readonly ILog log = Log.Create();

    /// <summary>
    /// Guards only reads and swaps of currentDispatcher. The blocking stop and enqueue waits run
    /// outside the lock, so one slow call does not hold up the others.
    /// </summary>
    private readonly object syncRoot = new object();

    /// <summary>
    /// Becomes the dispatcher's BoundedCapacity. For example, with 3, a fourth Write waits until
    /// one queued frame has been written to Output.
    /// </summary>
    private readonly int maxNumberFrames;
    /// <summary>
    /// When false, stopping cancels the dispatcher, so frames still queued are discarded instead of
    /// written.
    /// </summary>
    private readonly bool doFlushOnStop;
    private readonly bool useSingleThreadingPolicy;
    private readonly TimeSpan frameBufferTimeout;

    /// <summary>
    /// Null while stopped. A non-null value means Start ran and Stop has not yet cleared it.
    /// </summary>
    [CanBeNull] private AsynchronousFrameBufferDispatcher currentDispatcher;

    private IWriteFilter<MediaFrame> output;

    public AsynchronousFrameBuffer(int maxNumberFrames, TimeSpan? frameBufferTimeout = null, bool doFlushOnStop = false, bool useSingleThreadingPolicy = true)
    {
        if (maxNumberFrames <= 0)
        { throw new ArgumentOutOfRangeException(nameof(maxNumberFrames), maxNumberFrames, "Value must be greater than 0."); }

        this.log.Debug("Using max number of frames: {0}", maxNumberFrames);
        this.maxNumberFrames = maxNumberFrames;
        this.frameBufferTimeout = frameBufferTimeout ?? FrameBufferTimeoutDefault;
        this.doFlushOnStop = doFlushOnStop;
        this.useSingleThreadingPolicy = useSingleThreadingPolicy;
    }

    public IWriteFilter<MediaFrame> Output
    {
        get
        {
            return this.output;
        }

        set
        {
            // Once a non-null filter is set, any later assignment throws.
            if (this.output != null)
            {
                throw new InvalidOperationException("Output filter already set.");
            }

            this.output = value;
        }
    }

    public void Start()
    {
        this.log.Debug("Start");

        lock (this.syncRoot)
        {
            // The throw after the lock is reached only when a dispatcher already exists, so a
            // second Start fails.
            if (this.currentDispatcher == null)
            {
                // The dispatcher starts Output itself and rejects a null Output, so Output must be
                // assigned first.
                this.currentDispatcher = AsynchronousFrameBufferDispatcher.Start(this.log,
                    this.maxNumberFrames,
                    this.output,
                    this.doFlushOnStop,
                    this.useSingleThreadingPolicy);

                return;
            }
        }

        throw new InvalidOperationException("The filter is already started.");
    }

    public void Stop()
    {
        this.log.Debug("Stop");

        AsynchronousFrameBufferDispatcher currentDispatcher;
        lock (this.syncRoot)
        {
            // Stop while not started returns without touching Output.
            currentDispatcher = this.currentDispatcher;
            if (currentDispatcher == null)
            { return; }
        }

        try
        {
            // Blocks until the queue has drained or been cancelled and Output.Stop has run. Any
            // failure is swallowed, so Stop does not throw from here.
            currentDispatcher.StopAsync().GetAwaiter().GetResult();
        }
        catch (Exception)
        {
            // It's unlikely that someone would be interested if this failed.
        }

        lock (this.syncRoot)
        {
            // A concurrent Stop and Start may have replaced the dispatcher during the wait. Only
            // the dispatcher this call stopped is cleared and disposed.
            if (ReferenceEquals(this.currentDispatcher, currentDispatcher))
            {
                    this.currentDispatcher = null;
                    currentDispatcher.Dispose();
            }
        }
    }

    public void Write(MediaFrame mediaItem)
    {
        this.log.Trace("EnqueueFrameOrWait {0}", mediaItem);

        AsynchronousFrameBufferDispatcher currentDispatcher;
        lock (this.syncRoot)
        {
            // Captured under the lock, so a concurrent Stop that clears the field cannot leave
            // this call holding null.
            currentDispatcher = this.currentDispatcher;
            if (currentDispatcher == null)
            {
                throw new GeneralMediaException("Filter is not started", new InvalidOperationException());
            }
        }

        try
        {
            // Completes once the frame is queued, waiting while maxNumberFrames frames are
            // pending. It throws Output's exception if the dispatcher's block has faulted.
            var task = currentDispatcher.EnqueueFrameOrWaitAsync(mediaItem);

            try
            {
                if (!task.Wait(this.frameBufferTimeout))
                {
                    throw new TimeoutException("Timeout enqueuing MediaFrame");
                }
            }
            catch (AggregateException)
            {
                // Wait wraps a fault in AggregateException. Awaiting the task again rethrows the
                // inner exception itself, so the typed catches below see it.
                task.GetAwaiter().GetResult();
            }
        }
        catch (TimeoutException e)
        {
            throw new GeneralMediaException("Timed out waiting to enqueue frame in AsynchronousFrameBuffer.", e);
        }
        catch (MediaException e)
        {
            throw new GeneralMediaException("Exception occurred in output thread.", e);
        }
        catch (OperationCanceledException)
        {
            // No need to inform output since filter should be told to stop shortly
        }
    }

    [SuppressMessage("", "CA1308", Justification = "int.ToString()")]
    public FilterInfo GetFilterInfo()
    {
        Dictionary<string, string> properties = new Dictionary<string, string>
        {
            {nameof(this.maxNumberFrames), $"{this.maxNumberFrames}"},
            {nameof(this.frameBufferTimeout), $"{this.frameBufferTimeout}"},
            {nameof(this.doFlushOnStop), $"{this.doFlushOnStop}"}
        };

        // Nests Output's own info in the result, so Output must be set.
        FilterInfo[] inputInfos = { this.Output.GetFilterInfo() };

        return new FilterInfo(nameof(AsynchronousFrameBuffer),
            this.GetHashCode(),
            properties,
            inputInfos);
    }
}
