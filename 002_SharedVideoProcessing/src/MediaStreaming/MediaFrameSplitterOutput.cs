/*
 * Per-reader frame queue: the splitter's writing thread calls TryWrite and one reader drains it
 * with Read. A semaphore counts queued frames and is released on each enqueue. Read waits on it
 * together with a cancellation handle, with an optional timeout. An output whose media types
 * include video drops frames other than Metadata until it sees a video sync point. Disconnect
 * queues an end-of-stream frame and lets the reader drain. Abort makes Read return null, and an
 * overflow makes Read throw.
 */
using Axis.Core.Logging;
using Axis.MediaStreaming;
using MediaExceptions = Axis.MediaStreaming.MediaExceptions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Shared.VideoProcessing.MediaStreaming;

internal sealed class MediaFrameSplitterOutput : IMediaFrameSplitterOutput
{
    /// <summary>
    /// Shared empty list for the constructor that takes no initial frames.
    /// </summary>
    private static readonly IReadOnlyList<MediaFrame> NoInitialFrames = new MediaFrame[0];

    private readonly ILog log = Log.Create();
    private readonly IMediaFrameSplitter owner;
    private readonly bool waitUntilSyncPoint;
    private readonly object disposeLock = new ();
    private readonly TimeSpan? frameReadTimeout;
    private readonly MediaFrameSplitter.IsSplitterBufferOverflown isBufferOverflown;
    private readonly ConcurrentQueue<MediaFrame> frameQueue;

    private CancellationTokenSource cts;
    private Semaphore frameSemaphore;

    private bool hasSeenSyncFrame;
    private bool aborted;
    private bool disconnected;
    private bool isDisposed;
    private bool hasBufferOverflown;

    public MediaFrameSplitterOutput(
        IMediaFrameSplitter owner,
        MediaFrameSplitter.IsSplitterBufferOverflown isBufferOverflown,
        IReadOnlyList<AxisMediaType> mediaTypes,
        TimeSpan? frameReadTimeout = null)
        : this(owner, isBufferOverflown, NoInitialFrames, mediaTypes, frameReadTimeout)
    {
    }

    public MediaFrameSplitterOutput(
        IMediaFrameSplitter owner,
        MediaFrameSplitter.IsSplitterBufferOverflown isBufferOverflown,
        IReadOnlyList<MediaFrame> initialFrames,
        IReadOnlyList<AxisMediaType> mediaTypes,
        TimeSpan? frameReadTimeout = null)
    {
        this.owner = owner;
        this.isBufferOverflown = isBufferOverflown;
        this.frameReadTimeout = frameReadTimeout;

        // Only outputs whose media types include video wait for a sync point; others queue every
        // frame.
        waitUntilSyncPoint = mediaTypes.Any(t => t.MajorFormat == MajorFormat.Video);
        // If the initial frames already hold a video sync point, as pre-roll frames starting at
        // one do, no waiting is needed.
        hasSeenSyncFrame = initialFrames.Any(f => f.IsSyncPoint && f.MajorFormat == MajorFormat.Video);

        frameQueue = new ConcurrentQueue<MediaFrame>(initialFrames);
        // Starting the count at the number of initial frames lets Read return them without any
        // Release.
        frameSemaphore = new Semaphore(initialFrames.Count, int.MaxValue);
        cts = new CancellationTokenSource();
    }

    /// <summary>
    /// The total size of all frames in the output buffer.
    /// </summary>
    /// <remarks>
    /// This does not include the pre-roll frames.
    /// </remarks>
    public long FrameSize => frameQueue
        .Where(f => !f.PreRoll)
        .Sum(f => f.Data.Length);

    /// <summary>
    /// The number of frames in the output buffer.
    /// </summary>
    /// <remarks>
    /// This does not include the pre-roll frames.
    /// </remarks>
    public int FrameCount => frameQueue.Count(f => !f.PreRoll);

    public void Start()
    {
        log.Debug("Start");
    }

    public bool TryWrite(MediaFrame frame)
    {
        var frameCount = (uint)FrameCount;

        if (aborted || disconnected)
        {
            return false;
        }

        // The count excludes the new frame but the size includes it: 10 queued frames of 5000
        // bytes plus a 200-byte frame pass (10, 5200).
        if (isBufferOverflown.Invoke(frameCount, (ulong)FrameSize + (ulong)frame.Data.Length))
        {
            // The flag stays set, so every later Read throws even while frames are still queued.
            hasBufferOverflown = true;
            return false;
        }

        // if output is waiting for video sync point - then wait
        if (waitUntilSyncPoint &&
            !hasSeenSyncFrame &&
            frame.MajorFormat != MajorFormat.Metadata)
        {
            if (frame.MajorFormat == MajorFormat.Video && frame.IsSyncPoint)
            {
                hasSeenSyncFrame = true;
            }
            else
            {
                // Returning true keeps this output attached while the frame is dropped.
                return true;
            }
        }

        frameQueue.Enqueue(frame);
        // Shares the lock with Dispose; once Dispose nulls the semaphore, the release is skipped.
        lock (disposeLock)
        {
            frameSemaphore?.Release();
        }
        return true;
    }

    #region Reading signal

    public MediaFrame Read()
    {
        // Overflow is reported before any queued frame is returned.
        ThrowOnBufferOverflown();

        if (aborted)
        {
            return null;
        }
        // After Disconnect the reader first gets the queued frames and the end-of-stream frame,
        // then null.
        if (disconnected && frameQueue.IsEmpty)
        {
            log.Debug("Tried to read new frame from disconnected splitter output");
            return null;
        }

        // A successful wait consumes one semaphore count, which matches the one frame dequeued
        // here.
        if (WaitForNextMediaFrame())
        {
            frameQueue.TryDequeue(out var frame);
            return frame;
        }
        return null;
    }

    public void EndStreaming()
    {
        log.Debug("End streaming");
        Abort();
    }

    public void AbortStreaming()
    {
        log.Debug("Abort streaming");
        Abort();
    }

    #endregion

    public FilterInfo GetFilterInfo()
    {
        return new FilterInfo(
            nameof(MediaFrameSplitterOutput),
            GetHashCode(),
            new[] { owner.GetFilterInfo() });
    }

    /// <summary>
    /// Stop by terminating the read stream. Will allow all already written frames to be
    /// read from this output.
    /// </summary>
    public void Disconnect()
    {
        lock (disposeLock)
        {
            if (aborted)
            {
                return;
            }

            log.Debug("Stopping splitter output");
            disconnected = true;
            // The end-of-stream frame is counted by the semaphore like any other frame, so a
            // blocked Read wakes and returns it.
            frameQueue.Enqueue(MediaFrame.CreateEndOfStreamFrame(EndOfStreamDescription.EndOfStream));
            frameSemaphore?.Release();
        }
    }

    /// <summary>
    /// Stop by aborting the read stream. Will not allow any more frames from this output.
    /// </summary>
    public void Abort()
    {
        log.Debug("Closing splitter output");
        lock (disposeLock)
        {
            aborted = true;
            // Cancelling signals the token's wait handle, which wakes a Read blocked in
            // WaitForNextMediaFrame.
            cts?.Cancel();
        }
    }

    public void Dispose()
    {
        log.Debug("Disposing");
        lock (disposeLock)
        {
            if (!isDisposed)
            {
                // Dispose also counts as aborted, so Read returns null from then on.
                aborted = true;
                    frameSemaphore?.Dispose();
                frameSemaphore = null;
                cts?.Dispose();
                cts = null;
                isDisposed = true;
            }
        }
    }

    private bool WaitForNextMediaFrame()
    {
        if (frameSemaphore == null || cts.IsCancellationRequested)
        {
            log.Debug("Waiting for new frame was cancelled");
            return false;
        }

        // With no timeout set, the wait has no limit.
        var readTimeout = frameReadTimeout.GetValueOrDefault(Timeout.InfiniteTimeSpan);
        // When both handles are signalled, WaitAny returns the lowest index, so the semaphore wins
        // over cancellation.
        var result = WaitHandle.WaitAny(new WaitHandle[]
        {
            frameSemaphore,
            cts.Token.WaitHandle
        }, readTimeout);

        if (result == 0)
        {
            return true;
        }
        else if (result == 1 || cts.IsCancellationRequested)
        {
            log.Debug("Waiting for new frame was cancelled");
            ThrowOnBufferOverflown();
            return false;
        }
        else if (result == WaitHandle.WaitTimeout)
        {
            // A timeout throws, so the caller can tell it apart from the null returned on abort.
            throw new MediaExceptions.GeneralMediaException(
                $"Waiting for new frame timed out after {frameReadTimeout}");
        }
         return false;
    }

    private void ThrowOnBufferOverflown()
    {
        if (hasBufferOverflown)
        {
            throw new MediaExceptions.GeneralMediaException("Splitter buffer overflown");
        }
    }
}
