/*
 * Fans one incoming stream of media frames out to any number of reader outputs. After Start, Write
 * keeps Metadata and PrivateData frames as initialization frames, at most one per major format.
 * Every other frame needs a Metadata initialization frame already present, and the first video
 * frame after Start must be a sync point; these frames are added to the pre-roll buffer. Every
 * frame is then offered to each attached output, and an output that refuses it is aborted and
 * dropped. GetSplitterOutput seeds a new output with the initialization frames and, optionally,
 * the pre-roll frames. The output list, initialization frames and buffer are touched under
 * syncObject.
 */
using Axis.Core.Contracts;
using Axis.Core.Logging;
using Axis.MediaStreaming;
using MediaExceptions = Axis.MediaStreaming.MediaExceptions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Shared.VideoProcessing.MediaStreaming;

public class MediaFrameSplitter : IMediaFrameSplitter
{
    /// <summary>
    /// Called by an output before it queues a frame, with its queued non-pre-roll frame count and
    /// the byte total including the new frame; returning true makes the output refuse the frame, so
    /// the splitter removes it.
    /// </summary>
    public delegate bool IsSplitterBufferOverflown(
        uint numberOfFrames,
        ulong dataSize
        );

    private readonly IAxisMediaTypeService axisMediaTypeService;
    private readonly ILog log = Log.Create();
    /// <summary>
    /// Attached outputs, changed under syncObject; an output leaves only when its TryWrite returns
    /// false.
    /// </summary>
    private readonly List<MediaFrameSplitterOutput> outputs = new ();
    private readonly IPreRollBuffer preRollBuffer;
    /// <summary>
    /// At most one frame per major format; Start does not clear it, so a repeated Metadata frame
    /// throws even in a later run.
    /// </summary>
    private readonly List<MediaFrame> initializationFrames = new ();
    private readonly object syncObject = new ();

    /// <summary>
    /// Cleared by Start, so the sync-point rule for the first video frame applies again on every
    /// run.
    /// </summary>
    private bool isVideoReceived;

    private bool started;

    private bool disposed;

    public MediaFrameSplitter(
        IAxisMediaTypeService axisMediaTypeService,
        IPreRollBuffer preRollBuffer)
    {
        this.axisMediaTypeService = axisMediaTypeService;
        this.preRollBuffer = preRollBuffer;
        log.Debug("Creating instance");
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    public void Start()
    {
        log.Debug("Start splitter");
        isVideoReceived = false;
        started = true;
    }

    public void Stop()
    {
        log.Debug("Stop splitter");
        // Disconnect lets each output hand out the frames it already queued and then an
        // end-of-stream frame, unlike Dispose, which aborts them.
        started = false;

        lock (syncObject)
        {
            foreach (var output in outputs)
            {
                output.Disconnect();
            }
        }
    }

    public void Write(MediaFrame mediaItem)
    {
        // Writing before Start fails this precondition.
        Asserter.Requires(started);

        log.Trace("Write {0}", mediaItem);
        lock (syncObject)
        {
            if (IsInitializationFrame(mediaItem))
            {
                AddInitializationFrame(mediaItem);
            }
            else
            {
                // Both checks throw before buffering or broadcasting, so a rejected frame reaches
                // no output.
                EnsureInitializationFrameExists();
                EnsureFirstVideoFrameIsSyncPoint(mediaItem);

                preRollBuffer.AddFrame(mediaItem);
            }

            // Initialization frames are broadcast too; outputs attached later get them through
            // their initial frames instead.
            BroadcastFrame(mediaItem);
        }
    }

    public IMediaFrameSplitterOutput GetSplitterOutput(
        bool doIncludePreRollFrames,
        TimeSpan? availableFrameTimeout,
        IsSplitterBufferOverflown isBufferOverflown
        )
    {
        log.Debug(
            $"Attach output, include pre-roll frames: {doIncludePreRollFrames}");

        // Taking the snapshot and registering the output under the same lock as Write means the
        // new output misses no frame and gets none twice.
        lock (syncObject)
        {
            var mediaTypes = GetMediaTypes();
            var initialFrames = GetInitialFrames(doIncludePreRollFrames);
            var output = new MediaFrameSplitterOutput(
                this,
                isBufferOverflown,
                initialFrames,
                mediaTypes,
                availableFrameTimeout
            );
            outputs.Add(output);
            return output;
        }
    }

    public FilterInfo GetFilterInfo()
    {
         return new FilterInfo(nameof(MediaFrameSplitter), GetHashCode());
    }

    /// <summary>
    /// Aborting wakes blocked readers, which then get null, or an exception if their output
    /// overflowed.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposed)
        {
            if (disposing)
            {
                log.Debug("Disposing");
                lock (syncObject)
                {
                    foreach (var output in outputs)
                    {
                        output.Abort();
                    }
                }
            }

            disposed = true;
        }
    }

    #region | Init frames |

    /// <summary>
    /// Only Metadata frames supply media types; PrivateData frames are skipped and the per-frame
    /// results are joined into one list.
    /// </summary>
    private List<AxisMediaType> GetMediaTypes()
    {
        return initializationFrames
            .Where(frame => frame.MajorFormat == MajorFormat.Metadata)
            .Select(frame => axisMediaTypeService.GetMediaTypes(frame))
            .Flatten()
            .ToList();
    }

    #endregion

    #region | Frame Pre-roll buffer |

    private List<MediaFrame> GetInitialFrames(bool doIncludePreRollFrames)
    {
        // Initialization frames come first, so a reader sees them before any pre-roll frame.
        var preRollFrames = new List<MediaFrame>(initializationFrames);
        if (doIncludePreRollFrames)
        {
            preRollFrames.AddRange(preRollBuffer.GetPreRollFrames());
        }

        return preRollFrames;
    }

    private void EnsureInitializationFrameExists()
    {
        if (!initializationFrames.Exists(frame => frame.MajorFormat == MajorFormat.Metadata))
        {
            throw new MediaExceptions.GeneralMediaException(
                "No MediaType frame received.");
        }
    }

    private void AddInitializationFrame(MediaFrame mediaItem)
    {
        if (initializationFrames.Exists(frame => frame.MajorFormat == mediaItem.MajorFormat))
        {
            throw new MediaExceptions.GeneralMediaException(
                "The major format, "
                + MajorFormatDescription.GetDescription(mediaItem.MajorFormat)
                + ", of this frame is already added.");
        }
        initializationFrames.Add(mediaItem);
    }

    private void BroadcastFrame(MediaFrame mediaItem)
    {
        int removedOutputs = 0;
        // Walking backwards keeps RemoveAt from shifting unvisited entries: with outputs A, B, C
        // and B failing at index 1, index 0 still holds A.
        for (int i = outputs.Count - 1; i >= 0; --i)
        {
            if (!outputs[i].TryWrite(mediaItem))
            {
                // Abort cancels the output's wait handle so a reader blocked on it wakes up.
                outputs[i].Abort();
                outputs.RemoveAt(i);
                ++removedOutputs;
            }
        }
        if (removedOutputs > 0)
        {
            log.Warn($"Removed {removedOutputs} splitter output(s) due to buffer overflow. {outputs.Count} outputs left.");
        }
    }

    #endregion

    #region | Private members |

    private void EnsureFirstVideoFrameIsSyncPoint(MediaFrame mediaFrame)
    {
        // Non-video frames, and every video frame after the first accepted one, pass without a
        // check.
        if (mediaFrame.MajorFormat != MajorFormat.Video || isVideoReceived)
        {
            return;
        }

        if (mediaFrame.IsSyncPoint)
        {
            isVideoReceived = true;
        }
        else
        {
            // isVideoReceived stays false, so the next video frame is checked again.
            throw new MediaExceptions.GeneralMediaException(
                $"First video frame must be a sync point: {mediaFrame}");
        }
    }

    private static bool IsInitializationFrame(MediaFrame mediaFrame)
    {
        return
            mediaFrame.MajorFormat == MajorFormat.Metadata ||
            mediaFrame.MajorFormat == MajorFormat.PrivateData;
    }

    #endregion
}
