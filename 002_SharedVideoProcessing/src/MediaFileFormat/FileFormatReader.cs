using System.Diagnostics.CodeAnalysis;
using Axis.Core.Contracts;
using Axis.Core.Logging;
using Axis.MediaStreaming;
using CA.Core.Extensions.System;
using Shared.VideoProcessing.MediaFileFormat.Index;

namespace Shared.VideoProcessing.MediaFileFormat;

/// <summary>
/// Component for reading MediaFrames from a media file with speicific file format
/// </summary>
public class FileFormatReader : IMediaFrameReadFilter
{
    /// <summary>
    /// Idle returns null from Read; Reading returns frames until the end of the stream.
    /// </summary>
    private enum State { Idle, Reading }

    private readonly ILog log = Log.Create();
    private readonly object syncRoot = new();
    private readonly IMediaFormatReader mediaFormatReader;
    private readonly IndexNavigator indexNavigator;
    private readonly IAxisMediaTypeService axisMediaTypeService;
    private readonly IMediaFileFormatHandler mediaFileFormatHandler;
    private readonly MediaFrameDataRateLimiter videoDataRateLimiter;
    private readonly MediaFrameRateLimiter videoFrameRateLimiter;

    private State state;
    private VideoEncoding videoEncoding;
    private AudioEncoding audioEncoding;
    /// <summary>
    /// This is captured at Start and returned again after each successful SetStartTime, so
    /// consumers receive the media type before any data.
    /// </summary>
    private MediaFrame mediaTypeFrame;
    private bool returnMediaTypeFrame;

    /// <summary>
    ///   Constructs a FileFormatReader that can read MediaFrames from a media file with specific file format
    /// </summary>
    /// <param name="mediaFormatReader">
    ///   Describes which file format that should be used when reading the media file 
    /// </param>
    /// <param name="indexFormatReader">
    ///   Describes what file format the media file index file have
    /// </param>
    /// <param name="axisMediaTypeService">
    ///   Media type parser
    /// </param>
    /// <param name="mediaFileFormatHandler">
    ///  Converts stored frame data to media frames
    /// </param>
    /// <param name="videoDataRateLimiter">
    ///   Description of the datarate that the media file was stored as
    /// </param>
    /// <param name="videoFrameRateLimiter">
    ///   Description of the framerate that the media file was stored as
    /// </param>
    public FileFormatReader(
        IMediaFormatReader mediaFormatReader,
        IIndexFormatReader indexFormatReader,
        IAxisMediaTypeService axisMediaTypeService,
        IMediaFileFormatHandler mediaFileFormatHandler,
        MediaFrameDataRateLimiter videoDataRateLimiter = null,
        MediaFrameRateLimiter videoFrameRateLimiter = null)
    {
        log.Debug("Constructing");

        ArgumentNullException.ThrowIfNull(mediaFormatReader);
        ArgumentNullException.ThrowIfNull(indexFormatReader);

        this.mediaFormatReader = mediaFormatReader;
        this.axisMediaTypeService = axisMediaTypeService;
        this.mediaFileFormatHandler = mediaFileFormatHandler;
        this.videoDataRateLimiter = videoDataRateLimiter;
        this.videoFrameRateLimiter = videoFrameRateLimiter;

        // Navigation over the index decides which frame positions are read. The requested audio
        // and video flags live there.
        indexNavigator = new IndexNavigator(indexFormatReader);

        state = State.Idle;
    }

    /// <summary>
    ///   Flag indicating whether video media frames should be read or not
    /// </summary>
    public bool IsVideoRequested
    {
        get
        {
            lock (syncRoot)
            {
                return indexNavigator.IsVideoRequested;
            }
        }
        set
        {
            lock (syncRoot)
            {
                indexNavigator.IsVideoRequested = value;
            }
        }
    }

    /// <summary>
    ///   Flag indicating whether audio media frames should be read or not
    /// </summary>
    public bool IsAudioRequested
    {
        get
        {
            lock (syncRoot)
            {
                return indexNavigator.IsAudioRequested;
            }
        }
        set
        {
            lock (syncRoot)
            {
                indexNavigator.IsAudioRequested = value;
            }
        }
    }

    /// <summary>
    ///   Sets the start time and optionally the start position of this reader
    /// </summary>
    /// <param name="time">
    ///   The timestamp of the first media frame that should be read
    /// </param>
    /// <param name="startPosition">
    ///   The position in context of start time to start at 
    /// </param>
    public void SetStartTime(DateTime time, StartPosition startPosition = StartPosition.BeforeOrAtStartTime)
    {
        log.Debug("Set start time {0}", time.ToDetailedString());

        lock (syncRoot)
        {
            // A failed seek puts the reader back to Idle, so Read returns null until Start is
            // called again.
            if (!indexNavigator.Seek(time, startPosition))
            {
                Log.Debug($"Failed to seek to {time}");
                state = State.Idle;
                return;
            }

            returnMediaTypeFrame = true;
        }
    }

    /// <summary>
    ///    Starts the reader filter
    /// </summary>
    public void Start()
    {
        log.Debug("Start");

        lock (syncRoot)
        {
            // Both encodings are reset before the media-type frame is read, which sets them for
            // the frames that follow.
            videoEncoding = VideoEncoding.Unknown;
            audioEncoding = AudioEncoding.Unknown;
            mediaTypeFrame = ReadMediaFrame(indexNavigator.GetMediaTypeFrameIndex());
            state = State.Reading;
            returnMediaTypeFrame = true;
        }
    }

    /// <summary>
    ///    Read the next media frame that exists after the start plus position time
    /// </summary>
    /// <returns>
    ///   The next media frame or null if no further media frames are available
    ///   or the this filter is not started.
    /// </returns>
    public MediaFrame Read()
    {
        MediaFrame mediaFrame;

        lock (syncRoot)
        {
            switch (state)
            {
                case State.Idle:
                    mediaFrame = null;
                    break;
                case State.Reading:
                    if (returnMediaTypeFrame)
                    {
                        mediaFrame = mediaTypeFrame;
                        returnMediaTypeFrame = false;
                    }
                    else
                    {
                        mediaFrame = ReadMediaFrame();
                    }
                    break;
                default:
                    // Unreachable unless a new State value is added without handling it here.
                    throw Asserter.FailException("Invalid state: {0}", state);
            }
        }

        log.Trace("Read frame result: {0}", mediaFrame);

        return mediaFrame;
    }

    public FilterInfo GetFilterInfo() => new FilterInfo(nameof(FileFormatReader), GetHashCode());

    private MediaFrame ReadMediaFrame()
    {
        long framePosition;
        try
        {
            // Any non-fatal failure when getting the next index, including running past the end,
            // ends the stream with an EOS frame and puts the reader back to Idle.
            framePosition = indexNavigator.GetNextFrameIndex();
        }
        catch (Exception exception) when (exception.IsNotFatal())
        {
            Log.Debug($"Returning EOS frame due to: {exception}");
            state = State.Idle;
            return MediaFrame.CreateEndOfStreamFrame(EndOfStreamDescription.EndOfStream);
        }

        // This reads a file frame, which ReadMediaFrame(long) converts to media type frames where
        // needed.
        var mediaFrame = ReadMediaFrame(framePosition);

        // Drop video that the data rate or frame rate limiter excludes
        if (mediaFrame.MajorFormat == MajorFormat.Video && !IsIncludedByLimiters(mediaFrame))
        {
            return ReadMediaFrame();
        }
        
        // Drop region of interest
        if (mediaFrame.MajorFormat == MajorFormat.ROI)
        {
            // Only one level of skipping is done: the recursive read may itself return an ROI
            // frame after a media type frame.
            mediaFrame = ReadMediaFrame();
        }

        // Drop Media Type until all possible metadata is updated
        if (mediaFrame.MajorFormat == MajorFormat.MediaType)
        {
            // Reading the media type frame has already updated the encodings, so the frame itself
            // is dropped rather than returned mid-stream.
            mediaFrame = ReadMediaFrame();
        }

        return mediaFrame;
    }

    private MediaFrame ReadMediaFrame(long framePosition)
    {
        StoredMediaFrame storedMediaFrame = mediaFormatReader.GetFrame(framePosition);
        log.Trace("Read {0} bytes of media data", storedMediaFrame.Data.Length);
        MediaFrame mediaFrame = mediaFileFormatHandler.ToMediaFrame(
            storedMediaFrame,
            videoEncoding,
            audioEncoding
        );

        if (mediaFrame.MajorFormat == MajorFormat.MediaType)
        {
            MediaInformation mediaInformation = axisMediaTypeService.GetMediaInformation(mediaFrame);

            // A missing audio or video track becomes None rather than Unknown, which tells it
            // apart from the not-yet-read state set in Start.
            audioEncoding = mediaInformation.Audio?.AudioEncoding ?? AudioEncoding.None;
            videoEncoding = mediaInformation.Video?.VideoEncoding ?? VideoEncoding.None;
            mediaFrame = GetMediaTypeFrame(mediaFrame);
        }
        return mediaFrame;
    }

    private bool IsIncludedByLimiters(MediaFrame frame)
    {
        var size = frame.Data.Length;
        var include = (videoDataRateLimiter?.ShouldInclude(frame.StartTime, frame.IsSyncPoint, size) ?? true)
            && (videoFrameRateLimiter?.ShouldInclude(frame.StartTime, frame.IsSyncPoint) ?? true);
        if (include)
        {
            videoDataRateLimiter?.Include(frame.StartTime, frame.IsSyncPoint, size);
            videoFrameRateLimiter?.Include(frame.StartTime, frame.IsSyncPoint);
        }
        else
        {
            videoDataRateLimiter?.Exclude(frame.StartTime, frame.IsSyncPoint, size);
            videoFrameRateLimiter?.Exclude(frame.StartTime, frame.IsSyncPoint);
        }
        return include;
    }

    private MediaFrame GetMediaTypeFrame(MediaFrame mediaFrame)
    {
        // This reads the public property, which locks syncRoot again. Callers already hold that
        // lock, and this works because Monitor locks are re-entrant.
        if (IsAudioRequested)
        {
            return mediaFrame;
        }

        // When audio is not requested, audio media types are removed so downstream consumers do
        // not expect audio frames.
        List<AxisMediaType> axisMediaTypes = axisMediaTypeService.GetMediaTypes(mediaFrame)
            .Where(type => type.MajorFormat != MajorFormat.Audio)
            .ToList();

        return axisMediaTypeService.CreateMediaTypeFrame(axisMediaTypes);
    }
}
