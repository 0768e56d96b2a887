/*
 * Reads one recording that is stored as a chain of file pairs, each pair holding an index stream
 * and a media stream, and returns its frames one at a time. The caller sets the interval with
 * SetTimeInterval while stopped, calls Start, then calls Read repeatedly. The first Read asks the
 * searcher for the pair covering the start time, and later reads pull frames from a
 * FileFormatReader built over that pair. When a file reports end of stream, the searcher is asked
 * for the pair that continues it, and frames overlapping what was already returned are marked
 * pre-roll. All mutable state is shared under one lock, and EndStreaming or AbortStreaming closes
 * the readers and returns to Stopped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Axis.Core.Contracts;
using Axis.Core.Logging;
using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;
using CA.Core.Extensions.System;
using Shared.VideoProcessing.MediaFileFormat.Index;

namespace Shared.VideoProcessing.MediaFileFormat
{
    /// <summary>
    /// File reader for reading a recording consisting of several recording file pairs. Does not support proxy.
    /// </summary>
    public class MultipleFileReader : IMediaFrameReader
    {
        private readonly ILog log = Log.Create();
        /// <summary>
        /// Guards every field that Read, Start, SetTimeInterval, the request properties and end of
        /// streaming change.
        /// </summary>
        private readonly object syncRoot = new object();

        /// <summary>
        /// Only this dependency is checked for null in the constructor; the others are passed
        /// unchecked to each new FileFormatReader.
        /// </summary>
        private readonly IRecordingStreamSearcher recordingStreamSearcher;
        private readonly IAxisMediaTypeService axisMediaTypeService;
        private readonly IMediaFileFormatHandler mediaFileFormatHandler;
        /// <summary>
        /// May be null, since the constructor defaults both limiters to null; they are handed to
        /// every FileFormatReader created.
        /// </summary>
        private readonly MediaFrameDataRateLimiter videoDataRateLimiter;
        private readonly MediaFrameRateLimiter videoFrameRateLimiter;

        /// <summary>
        /// Set by Dispose; CheckIsDisposed turns later calls into ObjectDisposedException.
        /// </summary>
        private bool isDisposed;

        /// <summary>
        /// Read produces frames only in Started; Start requires Stopped, and ending streaming sets
        /// Stopped again.
        /// </summary>
        private State state;

        /// <summary>
        /// Null before the first Read after Start, after any end of stream and after streaming
        /// ends; Read tells these cases apart through latestFrame.
        /// </summary>
        private FileFormatReader fileFormatReader;

        /// <summary>
        /// Owned here and closed by CloseFileReaders or Dispose; closing it also closes the pair's
        /// media stream.
        /// </summary>
        private BinaryReader mediaBinaryReader;
        private IMediaFormatReader mediaFormatReader;

        private BinaryReader indexBinaryReader;
        private IIndexFormatReader indexFormatReader;

        private bool isVideoRequested;
        private bool isAudioRequested;
        /// <summary>
        /// Holds the last media type frame read through ReadNextFrame; the first frame of a
        /// continuing file must equal it, or the stream ends.
        /// </summary>
        private MediaFrame currentMediaType;
        /// <summary>
        /// The frame last returned by Read; null means no file has been loaded since Start.
        /// </summary>
        private MediaFrame latestFrame;
        /// <summary>
        /// Start time of the last timestamped, non-pre-roll frame returned; it is where the search
        /// for the continuing file begins and where pre-roll marking stops.
        /// </summary>
        private DateTime latestFrameTime;
        private DateTime currentStartTime;
        private DateTime currentStopTime;
        private StartPosition requestedStartPosition;
        /// <summary>
        /// While set, frames from a continuing file with start times up to this value are returned
        /// as pre-roll; LoadFileReaders and the first later frame clear it.
        /// </summary>
        private DateTime? continuationPreRollStopTime;

        /// <summary>
        /// Initializes a new instance of the <see cref="MultipleFileReader"/> class.
        /// </summary>
        /// <param name="recordingStreamSearcher">Searcher of recording file pairs.</param>
        /// <param name="axisMediaTypeService">Axis media type.</param>
        /// <param name="mediaFileFormatHandler">Handler of media file format feature support.</param>
        /// <param name="videoDataRateLimiter">Limit video output data rate.</param>
        /// <param name="videoFrameRateLimiter">Limit video output frame rate.</param>
        public MultipleFileReader(
            IRecordingStreamSearcher recordingStreamSearcher,
            IAxisMediaTypeService axisMediaTypeService,
            IMediaFileFormatHandler mediaFileFormatHandler,
            MediaFrameDataRateLimiter videoDataRateLimiter = null,
            MediaFrameRateLimiter videoFrameRateLimiter = null)
        {
            // Only the searcher is required; the other services go unchecked into each
            // FileFormatReader.
            Parameter.RequiresNotNull(recordingStreamSearcher);

            log.Debug("Constructing");

            state = State.Stopped;

            this.recordingStreamSearcher = recordingStreamSearcher;
            this.axisMediaTypeService = axisMediaTypeService;
            this.mediaFileFormatHandler = mediaFileFormatHandler;
            this.videoDataRateLimiter = videoDataRateLimiter;
            this.videoFrameRateLimiter = videoFrameRateLimiter;

            // Both streams are requested by default, and the setters refuse to turn both off.
            isVideoRequested = true;
            isAudioRequested = true;
            currentStartTime = DateTime.MinValue.ToUniversalTime();
            // Default interval is open-ended at both ends.
            currentStopTime = DateTime.MaxValue.ToUniversalTime();
        }

        private enum State
        {
            Stopped,
            Started,
        }
        
        /// <inheritdoc/>
        public bool IsVideoRequested
        {
            get
            {
                CheckIsDisposed();

                lock (syncRoot)
                {
                    return isVideoRequested;
                }
            }

            set
            {
                CheckIsDisposed();

                lock (syncRoot)
                {
                    // Keeps the rule that at least one stream stays requested, checked against the
                    // other flag before assigning.
                    if (!value && !isAudioRequested)
                    {
                        throw new InvalidOperationException("Video or audio must be requested.");
                    }

                    isVideoRequested = value;

                    // A live reader gets the change at once; readers created later take the flags
                    // in LoadFileReaders.
                    if (fileFormatReader != null)
                    {
                        fileFormatReader.IsVideoRequested = isVideoRequested;
                    }
                }
            }
        }

        /// <inheritdoc/>
        public bool IsAudioRequested
        {
            get
            {
                CheckIsDisposed();

                lock (syncRoot)
                {
                    return isAudioRequested;
                }
            }

            set
            {
                CheckIsDisposed();

                lock (syncRoot)
                {
                    if (!value && !isVideoRequested)
                    {
                        throw new InvalidOperationException("Video or audio must be requested.");
                    }

                    isAudioRequested = value;

                    if (fileFormatReader != null)
                    {
                        fileFormatReader.IsAudioRequested = isAudioRequested;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the next <see cref="MediaFrame"/>.
        /// </summary>
        /// <returns>The <see cref="MediaFrame"/> read from the stream.</returns>
        public MediaFrame Read()
        {
            CheckIsDisposed();

            lock (syncRoot)
            {
                // Reading while not started yields an end-of-stream frame instead of an exception.
                if (state != State.Started)
                {
                    return MediaFrame.CreateEndOfStreamFrame(EndOfStreamDescription.FinalizedWhenNotOpenedWaitResponseTimeout);
                }

                // First Read after Start: locate and open the file for the start time. On failure
                // the end-of-stream frame is stored in latestFrame, so further reads take the next
                // branch and return null.
                if (latestFrame == null)
                {
                    if (!LoadFirstFile())
                    {
                        log.Debug($"Failed to load first file");
                        var endOfStreamFrame = MediaFrame.CreateEndOfStreamFrame(EndOfStreamDescription.NoDataFound);
                        latestFrame = endOfStreamFrame;
                        return endOfStreamFrame;
                    }
                }
                else if (fileFormatReader == null)
                {
                    log.Debug($"Failed to read frame: file reader was not created");
                    return null;
                }

                var nextFrame = ReadNextFrame();
                latestFrame = nextFrame;
                // Only timestamped, non-pre-roll frames move latestFrameTime, so frames replayed
                // from an overlapping file never move the continuation point.
                if (nextFrame != null && nextFrame.StartTime != DateTime.MinValue && !nextFrame.PreRoll)
                {
                    latestFrameTime = nextFrame.StartTime;
                }

                log.Trace("Read {0}", nextFrame);
                // Throws if a timestamped frame's time is not Utc, after the frame has already
                // been recorded as latestFrame.
                PostCheckFrame(nextFrame);
                return nextFrame;
            }
        }

        /// <summary>
        /// Starts reading from the recording file pair that covers the time set.
        /// </summary>
        public void Start()
        {
            log.Debug("Start");
            CheckIsDisposed();

            lock (syncRoot)
            {
                // A second Start without ending streaming first throws.
                if (state != State.Stopped)
                {
                    throw new InvalidOperationException("Cannot start when state is " + state);
                }

                state = State.Started;

                // Clearing latestFrame makes the next Read load the first file, and
                // latestFrameTime begins at the requested start.
                latestFrame = null;
                latestFrameTime = currentStartTime;
                currentMediaType = null;
                continuationPreRollStopTime = null;
            }
        }

        /// <summary>
        /// Ends reading from the recording file pair.
        /// </summary>
        public void EndStreaming()
        {
            log.Debug("End streaming");

            InternalEndStreaming();
        }

        /// <summary>
        /// Aborts the streaming.
        /// </summary>
        public void AbortStreaming()
        {
            log.Debug("Abort streaming");

            // Aborting and ending do the same thing: close the readers and return to Stopped.
            InternalEndStreaming();
        }

        /// <inheritdoc/>
        public FilterInfo GetFilterInfo()
        {
            // Reports the two request flags for diagnostics.
            return new FilterInfo(
                nameof(MultipleFileReader),
                GetHashCode(),
                new Dictionary<string, string>()
                {
                    { nameof(isVideoRequested), $"{isVideoRequested}" },
                    { nameof(isAudioRequested), $"{isAudioRequested}" },
                });
        }

        /// <summary>
        /// Disposes the file reader.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Sets the time interval to read from the media files.
        /// </summary>
        /// <param name="startTime">The start time.</param>
        /// <param name="stopTime">The stop time. Set to null to not stop when the recording file
        /// pair is reached.</param>
        /// <param name="startPosition">The start position.</param>
        public void SetTimeInterval(DateTime startTime, DateTime? stopTime, StartPosition startPosition = StartPosition.BeforeOrAtStartTime)
        {
            log.Debug("Set time interval {0} ({1}) - {2} ({3}). Position: {4}", startTime.ToDetailedString(), startTime.Kind, stopTime?.ToDetailedString(), stopTime?.Kind, StartPositionConverter.ToText(startPosition));
            lock (syncRoot)
            {
                // The interval can only change while stopped, before Start. Because ending
                // streaming sets both times to MinValue, SetTimeInterval should come before a
                // restart; otherwise the first frame later than MinValue ends the stream at once.
                if (state != State.Stopped)
                {
                    throw new InvalidOperationException("Cannot set time interval when state is " + state);
                }

                requestedStartPosition = startPosition;
                currentStartTime = startTime;
                // Null or MaxValue means no stop time. For example, stopTime null gives
                // currentStopTime MaxValue with Utc kind, so ReadNextFrame never stops on time.
                if (stopTime != null && stopTime < DateTime.MaxValue)
                {
                    currentStopTime = stopTime.Value;
                }
                else
                {
                    currentStopTime = DateTime.MaxValue.ToUniversalTime();
                }
            }
        }

        /// <summary>
        /// Disposes all managed resources.
        /// </summary>
        /// <param name="disposing">Set to true if it is managed.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Closes the binary readers, which closes their streams, but does not reset state;
            // isDisposed is set whether or not disposing is true.
            if (!isDisposed)
            {
                if (disposing)
                {
                    log.Debug($"Disposing");
                    if (mediaBinaryReader != null)
                    {
                        mediaBinaryReader.Close();
                    }

                    if (indexBinaryReader != null)
                    {
                        indexBinaryReader.Close();
                    }
                }
            }

            isDisposed = true;
        }

        /// <summary>
        /// Frames with MinValue start time count as untimed and are exempt; any other start time
        /// must be Utc, or a TimeMediaException leaves Read.
        /// </summary>
        private static void PostCheckFrame(MediaFrame mediaFrame)
        {
            if (mediaFrame.StartTime != DateTime.MinValue && mediaFrame.StartTime.Kind != DateTimeKind.Utc)
            {
                throw new TimeMediaException($"Invalid start time kind detected. Expected Utc, found: {mediaFrame.StartTime.Kind}");
            }
        }

        /// <summary>
        /// Used when searching for the continuing file throws IOException; the stream ends with
        /// NoDataFound instead of Finalized.
        /// </summary>
        private MediaFrame HandleErrorWhenEndOfStream(Exception e)
        {
            log.Warn($"Could not open subsequent recording file: {e}");
            return MediaFrame.CreateEndOfStreamFrame(EndOfStreamDescription.NoDataFound);
        }

        private void CheckIsDisposed()
        {
            if (isDisposed)
            {
                log.Error("Object is disposed.");
                throw new ObjectDisposedException(GetType().Name);
            }
        }

        // Returns true for success, false for failure.
        private bool LoadFirstFile()
        {
            // IO or access errors, or no pair covering the start time, all give false, which Read
            // turns into a NoDataFound end-of-stream frame.
            RecordingStreamPair recordingStreamPair;
            try
            {
                recordingStreamPair = recordingStreamSearcher.TryGetRecordingStreamPair(currentStartTime);
            }
            catch (IOException e)
            {
                log.Warn("Could not open recording file: {0}", e);
                return false;
            }
            catch (UnauthorizedAccessException e)
            {
                log.Warn("Could not open recording file: {0}", e);
                return false;
            }

            if (recordingStreamPair == null)
            {
                return false;
            }

            LoadFileReaders(recordingStreamPair);
            // Must follow LoadFileReaders, which creates and starts fileFormatReader; this
            // positions it at the start time using the requested start position.
            fileFormatReader.SetStartTime(currentStartTime, requestedStartPosition);

            return true;
        }

        private MediaFrame ReadNextFrame()
        {
            // The frame at exactly the stop time was already returned, so stop without reading
            // more. For example, with stop 10:00:05 and the last frame at 10:00:05, this returns
            // StopTimeReached.
            if (latestFrame?.StartTime == currentStopTime)
            {
                log.Debug($"Reached EOS");
                LoadFileReaders(null);
                return MediaFrame.CreateEndOfStreamFrame(EndOfStreamDescription.StopTimeReached);
            }

            MediaFrame mediaFrame;
            try
            {
                // Read errors from the current file close the readers and end the stream as
                // Finalized.
                mediaFrame = fileFormatReader.Read();
            }
            catch (EndOfStreamException e)
            {
                log.Warn($"Could not read media frame. Time of last frame: {latestFrameTime.ToDetailedString()}\n{e}");
                LoadFileReaders(null);
                return MediaFrame.CreateEndOfStreamFrame(EndOfStreamDescription.Finalized);
            }
            catch (MediaException e)
            {
                log.Warn($"Could not read media frame. Time of last frame: {latestFrameTime.ToDetailedString()}\n{e}");
                LoadFileReaders(null);
                return MediaFrame.CreateEndOfStreamFrame(EndOfStreamDescription.Finalized);
            }

            if (mediaFrame == null)
            {
                log.Debug("No frame read.");
                LoadFileReaders(null);
                return MediaFrame.CreateEndOfStreamFrame(EndOfStreamDescription.Finalized);
            }

            // Remembered for comparison with the first frame of the next file.
            if (mediaFrame.MajorFormat == MajorFormat.MediaType)
            {
                currentMediaType = mediaFrame;
            }
            else if (mediaFrame.MajorFormat == MajorFormat.EndOfStream)
            {
                mediaFrame = ReadWhenEndOfStream();
                if (mediaFrame.MajorFormat == MajorFormat.EndOfStream)
                {
                    LoadFileReaders(null);
                    return mediaFrame;
                }
            }

            // A frame past the stop time, including one from a continuing file, is dropped and
            // ends the stream.
            if (mediaFrame.StartTime > currentStopTime)
            {
                log.Debug($"Reached EOS");
                LoadFileReaders(null);
                return MediaFrame.CreateEndOfStreamFrame(EndOfStreamDescription.StopTimeReached);
            }

            return ApplyContinuationPreRoll(mediaFrame);
        }

        private MediaFrame ReadWhenEndOfStream()
        {
            try
            {
                RecordingStreamPair recordingStreamPair;
                try
                {
                    // Searches for a pair continuing after the last returned frame time and not
                    // beyond the stop time.
                    recordingStreamPair = recordingStreamSearcher.TryGetContinuedRecordingStreamPair(latestFrameTime, currentStopTime);
                }
                catch (IOException e)
                {
                    return HandleErrorWhenEndOfStream(e);
                }

                // Closes the current readers first, even when no continuing pair was found.
                LoadFileReaders(recordingStreamPair);
                if (recordingStreamPair == null)
                {
                    return MediaFrame.CreateEndOfStreamFrame(EndOfStreamDescription.Finalized);
                }

                var nextMediaType = fileFormatReader.Read();
                // currentMediaType is the media type frame read first from the first file.
                if (!currentMediaType.Equals(nextMediaType))
                {
                    log.Debug("Ending stream because media type {0} has different content than {1}", nextMediaType, currentMediaType);
                    LoadFileReaders(null);
                    return MediaFrame.CreateEndOfStreamFrame(EndOfStreamDescription.Finalized);
                }

                // Set after LoadFileReaders, which clears it, so frames in the new file up to the
                // last returned time come out as pre-roll.
                continuationPreRollStopTime = latestFrameTime;
                MediaFrame nextFrame = fileFormatReader.Read();
                // A single RTP metadata frame right after the media type is skipped.
                if (nextFrame?.MajorFormat == MajorFormat.MetadataRtp)
                {
                    nextFrame = fileFormatReader.Read();
                }

                // A file that yields no frame after its media type ends the stream.
                return nextFrame ?? MediaFrame.CreateEndOfStreamFrame(EndOfStreamDescription.Finalized);
            }
            catch (EndOfStreamException e)
            {
                log.Warn("Could not read media frame: {0}", e);
                LoadFileReaders(null);
                return MediaFrame.CreateEndOfStreamFrame(EndOfStreamDescription.Finalized);
            }
            catch (MediaException e)
            {
                log.Warn("Could not read media frame: {0}", e);
                LoadFileReaders(null);
                return MediaFrame.CreateEndOfStreamFrame(EndOfStreamDescription.Finalized);
            }
        }

        /// <summary>
        /// Rebuilds overlapping frames with the pre-roll flag set, copying the other fields. For
        /// example, if the last returned frame was at 12:00:10 and the new file starts at 12:00:08,
        /// frames at 12:00:08 through 12:00:10 become pre-roll, and the first frame after 12:00:10
        /// clears the marker. Untimed frames pass unchanged and keep the marker.
        /// </summary>
        private MediaFrame ApplyContinuationPreRoll(MediaFrame mediaFrame)
        {
            if (!continuationPreRollStopTime.HasValue || mediaFrame.StartTime == DateTime.MinValue)
            {
                return mediaFrame;
            }

            if (mediaFrame.StartTime <= continuationPreRollStopTime.Value)
            {
                return new MediaFrame(
                    mediaFrame.MajorFormat,
                    mediaFrame.FrameType,
                    true,
                    mediaFrame.StartTime,
                    mediaFrame.Data,
                    mediaFrame.DigitalSignatureValidity);
            }

            continuationPreRollStopTime = null;
            return mediaFrame;
        }

        private void InternalEndStreaming()
        {
            CheckIsDisposed();

            lock (syncRoot)
            {
                // Times are set to MinValue, not the open-ended defaults the constructor sets.
                CloseFileReaders();
                state = State.Stopped;
                currentStartTime = DateTime.MinValue;
                currentStopTime = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Always closes the current readers and clears the pre-roll marker first; a null pair
        /// leaves everything closed, so later reads return null.
        /// </summary>
        private void LoadFileReaders(RecordingStreamPair recordingStreamPair)
        {
            CloseFileReaders();

            continuationPreRollStopTime = null;

            if (recordingStreamPair != null)
            {
                indexBinaryReader = new BinaryReader(recordingStreamPair.IndexStream);
                indexFormatReader = new IndexFormatReader(indexBinaryReader);

                mediaBinaryReader = new BinaryReader(recordingStreamPair.MediaStream);
                mediaFormatReader = new MediaFormatReader(mediaFileFormatHandler, mediaBinaryReader);

                // Each pair gets a fresh reader carrying the current request flags and the shared
                // limiters, and it is started before use.
                fileFormatReader = new FileFormatReader(mediaFormatReader, indexFormatReader, axisMediaTypeService, mediaFileFormatHandler, videoDataRateLimiter, videoFrameRateLimiter)
                {
                    IsVideoRequested = isVideoRequested,
                    IsAudioRequested = isAudioRequested
                };
               
                fileFormatReader.Start();
            }
        }

        private void CloseFileReaders()
        {
            // All four readers are set together in LoadFileReaders, so a non-null fileFormatReader
            // means both binary readers exist too.
            if (fileFormatReader != null)
            {
                fileFormatReader = null;
                mediaFormatReader = null;
                // Flushes each stream before closing its binary reader, which also closes the
                // stream.
                mediaBinaryReader.BaseStream.Flush();
                mediaBinaryReader.Close();
                mediaBinaryReader = null;
                indexFormatReader = null;
                indexBinaryReader.BaseStream.Flush();
                indexBinaryReader.Close();
                indexBinaryReader = null;
            }
        }
    }
}
