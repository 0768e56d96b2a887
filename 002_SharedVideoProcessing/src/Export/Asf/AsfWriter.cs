/*
 * Writes a stream of media frames to an ASF file through a COM file writer, holding frames back
 * until recording can begin. Start creates the COM writer and clears per-run state. Write
 * validates each frame and then either queues it or writes it. Stop ends the recording and
 * releases the COM object. Frames wait in a queue until the first video, audio or binary frame
 * fixes the stream start time, and each sample time is an offset from it. Every non-XML frame that
 * arrives before a media type frame is rejected, because the media type frame's data is what opens
 * the file.
 */
namespace Shared.VideoProcessing.Export.Asf;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using AXISFILEWRITERLib;
using Axis.Core.Contracts;
using Axis.Core.Logging;
using Axis.Core.Text;
using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;

/// <summary>
/// Provides a media frame writer capable of writing to ASF format. The ASF format is compatible
/// with Advanced Systems Format as described by Microsoft.
/// See: http://msdn.microsoft.com/en-us/library/windows/desktop/dd743690.aspx#_asf_asf_format
/// </summary>
/// <example>
/// Create an instance of the AsfWriter class using the AsfWriter constructor.
/// Call the Write method for any number of media frames.
/// Call the Stop method to finalize the ASF file on disk.
/// </example>
public class AsfWriter : IWriteFilter<MediaFrame>
{
    #region Fields

    /// <summary>
    /// UTC text with seven fractional second digits, so a DateTime keeps full tick precision; the Z
    /// is a literal and does not come from the value's Kind.
    /// </summary>
    private const string DateTimeFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffff'Z'";

    private readonly ILog log = Log.Create();
    private readonly string filePath;
    private readonly AxisExportAttributes exportAttributes;
    private readonly AsfDigitalSignatureAttributes digitalSignatureAttributes;
    /// <summary>
    /// Holds frames from the media type frame up to and including the first content frame; it is
    /// drained on the next Write once the start time exists, and cleared by Start.
    /// </summary>
    private readonly Queue<MediaFrame> frameQueue = new Queue<MediaFrame>();
    private readonly IAxisMediaTypeService axisMediaTypeService;

    /// <summary>
    /// Enforces call order: Start works only from Stopped, while Write and Stop act only when
    /// Started; a new instance begins in Stopped.
    /// </summary>
    private State state;

    /// <summary>
    /// Each Start creates a new COM instance, and Stop releases it.
    /// </summary>
    private AxisFileWriter axisFileWriter;

    // The start time of the first content frame
    private DateTime? firstFrameTime;

    /// <summary>
    /// The first media type frame of the run. Its presence tells validation that the header has
    /// arrived, and later media type frames must equal it.
    /// </summary>
    private MediaFrame mediaTypeFrame;

    // Video format information retrieved when a media type frame is received.
    private VideoInformation videoInformation;

    /// <summary>
    /// Null until the first video frame of the run is written; ThrowIfInvalidContentFrame uses this
    /// to require that frame to be a sync point.
    /// </summary>
    private DateTime? lastVideoTime;
    private DateTime? lastAudioTime;

    #endregion Fields

    #region Construction, destruction, initialization

    /// <summary>
    /// Initializes an instance of the AsfWriter class.
    /// </summary>
    /// <param name="axisMediaTypeService">The Axis Media Type Service to use.</param>
    /// <param name="filePath">Path of the file to write.</param>
    /// <param name="exportAttributes">Optional export file attributes.</param>
    /// <param name="digitalSignatureAttributes">Optional attributes for digital signature support.</param>
    public AsfWriter(IAxisMediaTypeService axisMediaTypeService, string filePath, AxisExportAttributes exportAttributes = null, AsfDigitalSignatureAttributes digitalSignatureAttributes = null)
    {
        log.Debug("Constructing");
        this.axisMediaTypeService = axisMediaTypeService;
        this.filePath = filePath;
        this.exportAttributes = exportAttributes;
        this.digitalSignatureAttributes = digitalSignatureAttributes;
        this.state = State.Stopped;
    }
    #endregion

    /// <summary>
    /// Queries if the Asf Writer is supported.
    /// </summary>
    /// <returns>True if supported.</returns>
    public static bool CheckRecordingCapability()
    {
        // A temporary COM instance used only for this query; it is released before returning so no
        // reference outlives the call.
        var axisFileWriter = new AxisFileWriterClass();
        var returnValue = axisFileWriter.CheckRecordingCapability();
        if (Marshal.IsComObject(axisFileWriter))
        {
            Marshal.FinalReleaseComObject(axisFileWriter);
        }
        return returnValue;
    }

    /// <inheritdoc/>
    public void Start()
    {
        log.Debug("Start");
        if (this.state != State.Stopped)
        {
            throw new InvalidOperationException("Cannot start when state is " + this.state);
        }

        this.state = State.Started;

        this.axisFileWriter = new AxisFileWriterClass();
        if (!this.axisFileWriter.CheckRecordingCapability())
        {
            throw new InvalidOperationException("Windows Media Format Runtime is not available.");
        }

        if (this.digitalSignatureAttributes != null)
        {
            // Signing is switched on whenever signature attributes are given, but a password is
            // assigned only when it is non-empty.
            this.axisFileWriter.AddSignature = true;
            if (!string.IsNullOrEmpty(this.digitalSignatureAttributes.Password))
            {
                this.axisFileWriter.SignaturePassword = this.digitalSignatureAttributes.Password;
            }
        }

        // Per-recording state is cleared so a writer can be started again after Stop; frames
        // queued by a run that stopped before its first content frame are dropped.
        this.frameQueue.Clear();
        this.firstFrameTime = null;
        this.mediaTypeFrame = null;
        this.lastVideoTime = null;
        this.lastAudioTime = null;
    }

    /// <inheritdoc/>
    public void Stop()
    {
        log.Debug("Stop");
        // A second Stop, or a Stop before Start, only logs.
        if (this.state != State.Started)
        {
            this.log.Debug("Ignoring stop because state is {0}", this.state);
            return;
        }

        // The state changes first, so any Write during or after finalization is ignored.
        this.state = State.Stopped;
        log.Debug("FileWriter end record");
        try
        {
            // A failure to finalize is logged rather than thrown, so the COM release below still
            // runs.
            this.axisFileWriter.EndRecording();
        }
        catch (COMException e)
        {
            this.log.Warn("Error when finalizing file. {0}", e);
        }

        if (Marshal.IsComObject(this.axisFileWriter))
        {
            Marshal.FinalReleaseComObject(this.axisFileWriter);
        }
    }

    /// <inheritdoc/>
    public void Write(MediaFrame mediaItem)
    {
        Parameter.RequiresNotNull(mediaItem);
        log.Trace(mediaItem);

        if (state != State.Started)
        {
            this.log.Debug("Ignoring write because state is {0}", this.state);
            return;
        }

        // Validation runs before anything is stored or queued, so a frame that throws leaves the
        // queue and the start time unchanged.
        ThrowIfInvalidMediaType(mediaItem);
        // Every media type frame, queued or not, refreshes videoInformation, which
        // TrySetAttributes reads for resolution and frame rate.
        RetrieveMediaTypeInformation(mediaItem);

        if (IsStreamStartTimeSet())
        {
            // New frames that should be written to the file are written after the frames
            // that were in the queue have been written
            WriteFrameQueue();
            WriteMediaFrame(mediaItem);
        }
        else
        {
            // The content frame that sets the start time is queued as well, so it is written
            // together with the earlier frames on the next Write, not on this one.
            AddToFrameQueue(mediaItem);

            // Only video, audio and binary frames fix the start time; media type, XML and other
            // frames just wait in the queue.
            if (IsContentFrame(mediaItem))
            {
                SetStreamStartTime(mediaItem);
                // Attributes are set once per run, at this point, before the queued media type
                // frame has reached BeginRecord.
                this.TrySetAttributes(this.exportAttributes, this.axisFileWriter);
            }
        }
    }

    /// <inheritdoc/>
    public FilterInfo GetFilterInfo()
    {
        // The hash code serves as the instance id, and the output path is the only extra detail.
        return new FilterInfo(
            "AsfWriter",
            this.GetHashCode(),
            new Dictionary<string, string>
            {
                { "filePath", this.filePath ?? string.Empty },
            });
    }

    private void WriteMediaFrame(MediaFrame mediaFrame)
    {
        // Checked for every frame, including frames drained from the queue.
        ThrowIfInvalidContentFrame(mediaFrame);
        switch (mediaFrame.MajorFormat)
        {
            case MajorFormat.MediaType:
                // Validation puts the media type frame ahead of every video or audio frame, so
                // BeginRecord opens the file before any sample is written.
                WriteMediaType(mediaFrame);
                break;

            case MajorFormat.Video:
                WriteVideo(mediaFrame);
                break;

            case MajorFormat.Audio:
                WriteAudio(mediaFrame);
                break;

            // These formats are accepted but not stored in the file. Binary frames count as
            // content frames for the start time.
            case MajorFormat.Binary:
            case MajorFormat.String:
            case MajorFormat.Textstream:
            case MajorFormat.Xml:
            case MajorFormat.EosSignal:
                break;

            // Any major format not listed above stops the write with an exception.
            default:
                throw new AsfWriteMediaException("Unexpected major format in file: " + MajorFormatDescription.GetDescription(mediaFrame.MajorFormat));
        }
    }

    private void TrySetAttributes(AxisExportAttributes attributes, AxisFileWriter fileWriter)
    {
        // Does nothing without export attributes; the field checked is the same object that Write
        // passes in.
        if (this.exportAttributes == null)
        {
            return;
        }

        // Resolution and frame rate come from the media type information gathered in Write.
        var resolution = this.videoInformation.Resolution;
        var attributeStore = fileWriter.AttributeStore;
        // The start time is the first content frame's time, and it must be UTC because
        // FormatUtcDateTime requires it.
        attributeStore.Set("Axis/StartTime", FormatUtcDateTime(this.firstFrameTime));

        // Set common attributes
        attributeStore.Set("WM/ToolName", "AXIS Camera Station");
        attributeStore.Set("Axis/CameraId", attributes.CameraId);
        attributeStore.Set("Axis/CameraName", attributes.CameraName);
        // A null StopTime is written as an empty string, not skipped.
        attributeStore.Set("Axis/StopTime", FormatUtcDateTime(attributes.StopTime));
        if (!string.IsNullOrWhiteSpace(attributes.TriggerName))
        {
            attributeStore.Set("Axis/TriggerName", attributes.TriggerName);
        }

        attributeStore.Set("Axis/TiltOrientation", attributes.TiltOrientation);
        attributeStore.Set("Axis/FrameWidth", resolution.Width);
        attributeStore.Set("Axis/FrameHeight", resolution.Height);

        if (attributes.VideoPort != null)
        {
            attributeStore.Set("Axis/VideoPort", attributes.VideoPort);
        }

        // The frame rate attribute is written only when the utility returns a value for this rate.
        string frameRateAttribute = AsfFrameRateUtility.GetFrameRateAttribute(this.videoInformation.FrameRate);
        if (frameRateAttribute != null)
        {
            attributeStore.Set("Axis/FrameRate", frameRateAttribute);
        }

        if (attributes.DewarpAttributes is { } dewarpAttributes)
        {
            attributeStore.Set("Axis/IsFisheye", true);
            attributeStore.Set("Axis/LensProfile", dewarpAttributes.NormalizedLensParameters);
        }

        // The table is stored as numbered chunks of at most UInt16.MaxValue bytes, one attribute
        // per chunk.
        byte[] transformTable = attributes.GetTransformTable();
        if (transformTable != null)
        {
            WritePartitionedTransformTable(attributeStore, transformTable);
        }

        if (!string.IsNullOrWhiteSpace(attributes.Notes))
        {
            // Notes are always stored under index 0.
            attributeStore.Set("Axis/BookmarkNotes0", attributes.Notes);
        }
    }

    private void RetrieveMediaTypeInformation(MediaFrame mediaFrame)
    {
        if (mediaFrame.MajorFormat == MajorFormat.MediaType)
        {
            // Only the first media type frame is kept as the reference for later comparisons.
            if (this.mediaTypeFrame == null)
            {
                this.mediaTypeFrame = mediaFrame;
            }

            // Video information is refreshed for every media type frame, not only for the first.
            RetrieveVideoInformation(mediaFrame);
        }
    }

    private void AddToFrameQueue(MediaFrame mediaFrame)
    {
        frameQueue.Enqueue(mediaFrame);
    }

    private void WriteFrameQueue()
    {
        // Frames are written in arrival order. A frame that throws has already been dequeued, so
        // it is not retried.
        while (frameQueue.Count > 0)
        {
            var frame = frameQueue.Dequeue();
            WriteMediaFrame(frame);
        }
    }

    /// <summary>
    /// Formats a date time instance in the specified format.
    /// </summary>
    /// <param name="date">The instance to format.</param>
    /// <returns>
    /// Returns the date time formatted in the specified format or empty string if nullable parameter is null.
    /// </returns>
    private static string FormatUtcDateTime(DateTime? date)
    {
        if (date == null)
        {
            return string.Empty;
        }

        // A null value gives an empty string; a non-UTC value fails this requirement instead of
        // being converted.
        Parameter.Requires(date.Value.Kind == DateTimeKind.Utc);

        return date.Value.ToString(DateTimeFormat, CultureInfo.InvariantCulture);
    }

    private static string FormatDateTime(DateTime date)
    {
        // Unlike FormatUtcDateTime there is no UTC check here; this method is used only to build
        // error messages.
        return date.ToString(DateTimeFormat, CultureInfo.InvariantCulture);
    }

    private void RetrieveVideoInformation(MediaFrame mediaFrame)
    {
        var mediaTypes = this.axisMediaTypeService.GetMediaTypes(mediaFrame);
        this.videoInformation = this.axisMediaTypeService.TryGetVideoInformation(mediaTypes);
    }

    private void WriteMediaType(MediaFrame mediaFrame)
    {
        this.log.Debug("FileWriter begin record to {0}", this.filePath);
        try
        {
            // COM failures are wrapped, so callers receive an AsfWriteMediaException with the COM
            // error as its inner exception.
            this.axisFileWriter.BeginRecord(this.filePath, mediaFrame.GetData());
        }
        catch (COMException e)
        {
            throw new AsfWriteMediaException("Could not start writing to AXIS File Writer.", e);
        }
    }

    private void WriteVideo(MediaFrame mediaFrame)
    {
        Parameter.Requires(mediaFrame.MajorFormat == MajorFormat.Video);
        // Recorded before the write, so even a sample that fails counts as the run's first video
        // frame for the sync-point check.
        lastVideoTime = mediaFrame.StartTime;

        // For video, stream number is 1
        try
        {
            this.axisFileWriter.WriteStreamSample(1, GetSampleTime(mediaFrame), 0, mediaFrame.GetData());
        }
        catch (COMException e)
        {
            throw new AsfWriteMediaException("Could not write video frame to AXIS File Writer.", e);
        }
    }

    private void WriteAudio(MediaFrame mediaFrame)
    {
        Parameter.Requires(mediaFrame.MajorFormat == MajorFormat.Audio);
        lastAudioTime = mediaFrame.StartTime;

        // For audio, stream number is 2
        try
        {
            this.axisFileWriter.WriteStreamSample(2, GetSampleTime(mediaFrame), 0, mediaFrame.GetData());
        }
        catch (COMException e)
        {
            throw new AsfWriteMediaException("Could not write audio frame to AXIS File Writer.", e);
        }
    }

    #region Validation

    private void ThrowIfInvalidContentFrame(MediaFrame mediaFrame)
    {
        // Only the first written video frame of a run must be a sync point; later video frames and
        // all audio frames are not checked.
        if (mediaFrame.MajorFormat == MajorFormat.Video && !this.lastVideoTime.HasValue && !mediaFrame.IsSyncPoint)
        {
            throw new AsfWriteMediaException(Txt.I($"First video frame must be sync point: {mediaFrame}"));
        }
    }

    private void ThrowIfInvalidMediaType(MediaFrame mediaFrame)
    {
        // XML frames are accepted at any time, even before the media type frame.
        if (mediaFrame.MajorFormat == MajorFormat.Xml)
        {
            return;
        }

        // Any other frame that arrives before a media type frame is rejected.
        if (!IsMediaTypeReceived() && mediaFrame.MajorFormat != MajorFormat.MediaType)
        {
            throw new AsfWriteMediaException("MajorFormat of first frame must be MediaType. Found " + MajorFormatDescription.GetDescription(mediaFrame.MajorFormat));
        }

        // A repeated media type frame is accepted only if it equals the first one.
        if (mediaFrame.MajorFormat == MajorFormat.MediaType && IsMediaTypeReceived() && !this.mediaTypeFrame.Equals(mediaFrame))
        {
            throw new AsfWriteMediaException("Different MediaType received.");
        }
    }

    #endregion Validation

    private void SetStreamStartTime(MediaFrame mediaFrame)
    {
        this.firstFrameTime = mediaFrame.StartTime;
    }

    private ulong GetSampleTime(MediaFrame mediaFrame)
    {
        // Queued frames are written only after the start time is set, so this requirement holds on
        // the normal Write path.
        Parameter.Requires(this.firstFrameTime != null);

        var startTime = this.firstFrameTime.Value;

        // A video or audio frame stamped earlier than the first content frame cannot get an
        // unsigned offset, so it throws.
        if (mediaFrame.StartTime < startTime)
        {
            throw new AsfWriteMediaException(
                $"The media frame time {FormatDateTime(mediaFrame.StartTime)} is " +
                $"less than the start time of the recording {FormatDateTime(startTime)}. " +
                $"MajorFormat: {MajorFormatDescription.GetDescription(mediaFrame.MajorFormat)}");
        }

        var timeDifference = mediaFrame.StartTime - startTime;
        // The offset is in ticks of 100 ns; a frame 2.5 s after the start gives 25,000,000.
        return Convert.ToUInt64(timeDifference.Ticks);
    }

    private bool IsStreamStartTimeSet()
    {
        return this.firstFrameTime != null;
    }

    private static bool IsContentFrame(MediaFrame mediaFrame)
    {
        // Binary frames count as content for timing even though they are not stored in the file.
        return mediaFrame.MajorFormat == MajorFormat.Video ||
                mediaFrame.MajorFormat == MajorFormat.Audio ||
                mediaFrame.MajorFormat == MajorFormat.Binary;
    }

    private bool IsMediaTypeReceived()
    {
        return this.mediaTypeFrame != null;
    }

    private static void WritePartitionedTransformTable(IAxisAttributeStore attributeStore, byte[] transformTable)
    {
        Parameter.RequiresNotNull(transformTable);
        // Example: a 140,000-byte table needs ceil(140000 / 65535) = 3 chunks, of 65,535, 65,535
        // and 8,930 bytes.
        var partitions = (int)Math.Ceiling(transformTable.Length / (double)UInt16.MaxValue);
        var tableSize = transformTable.Length;
        for (int index = 0; index < partitions; index++)
        {
            // Every chunk except the last is full, and tableSize tracks the bytes still to copy.
            int currentPartitionSize = Math.Min(tableSize, UInt16.MaxValue);
            var tablePartition = new byte[currentPartitionSize];
            // Chunk n starts at byte n × 65,535 of the source table.
            Array.Copy(transformTable, UInt16.MaxValue * index, tablePartition, 0, currentPartitionSize);
            attributeStore.Set(string.Format(CultureInfo.InvariantCulture, "Axis/TransformTable{0}", index), tablePartition);
            tableSize -= currentPartitionSize;
        }
    }

    private enum State
    {
        Stopped,
        Started,
    }
}
