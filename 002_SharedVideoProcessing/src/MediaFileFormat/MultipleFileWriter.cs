/*
 * Writes a recording as a series of media and index file pairs, splitting it into new pairs as it
 * grows. Frames arrive through Write under syncRoot. A MediaType frame opens a stream and its
 * first pair of streams from the recording stream provider. The cached MediaType and
 * VideoInformation frames are written again whenever the output is split at a video sync point.
 * Splits are requested through the provider, and its RenewalRequested event, subscribed between
 * Start and Stop, closes the current FileFormatWriter and opens the next one. Events from each
 * FileFormatWriter are forwarded with this object as the sender, and StreamClosed is raised when a
 * SectionEnd frame or Stop ends the stream.
 */
using System;
using System.Globalization;
using System.IO;
using Axis.Core.Contracts;
using Axis.Core.Logging;
using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;
using JetBrains.Annotations;
using Shared.VideoProcessing.MediaFileFormat.Index;

namespace Shared.VideoProcessing.MediaFileFormat
{
    public sealed class MultipleFileWriter : IMultipleFileWriter
    {
        private readonly ILog log = Log.Create();
        private bool isDisposed;
        /// <summary>
        /// Only Started accepts writes, flushes and stops; only Stopped accepts Start.
        /// </summary>
        private State state;

        [CanBeNull]
        private FileFormatWriter fileFormatWriter;
        [CanBeNull]
        private BinaryWriter mediaBinaryWriter;
        [CanBeNull]
        private IMediaFormatWriter mediaFormatWriter;
        [CanBeNull]
        private BinaryWriter indexBinaryWriter;
        [CanBeNull]
        private IIndexFormatWriter indexFormatWriter;
        /// <summary>
        /// Cached first frame of the current stream; while null, WriteArgumentChecks accepts
        /// nothing but a MediaType frame.
        /// </summary>
        [CanBeNull]
        private MediaFrame mediaTypeFrame;
        [CanBeNull]
        private MediaFrame videoInfoFrame;
        /// <summary>
        /// Start time of the last video frame in the stream, or null before the first one; it is
        /// cleared only when the stream ends, not at file breaks.
        /// </summary>
        private DateTime? lastVideoTime;
        /// <summary>
        /// Guards Write, Flush, Start and Stop so frames and state changes do not interleave.
        /// </summary>
        private readonly object syncRoot = new object();
        /// <summary>
        /// Set once the splitting strategy asks for a split; cleared only when StartFileWriters
        /// succeeds.
        /// </summary>
        private bool isFileBreakPending;
        /// <summary>
        /// Cleared when a stream ends and set by BreakFiles; its negation tells FileWritingStarted
        /// subscribers whether no break has happened since the stream began.
        /// </summary>
        private bool anyFileBreakSinceStreamStart;
        private readonly IRecordingStreamProvider recordingStreamProvider;
        private readonly IFileSplittingStrategy fileSplittingStrategy;
        private readonly IAxisMediaTypeService axisMediaTypeService;
        private readonly IMediaFileFormatHandler mediaFileFormatHandler;

        public MultipleFileWriter(IRecordingStreamProvider recordingStreamProvider, IFileSplittingStrategy fileSplittingStrategy,
            IAxisMediaTypeService axisMediaTypeService, IMediaFileFormatHandler mediaFileFormatHandler)
        {
            log.Debug("Constructing");
            this.recordingStreamProvider = recordingStreamProvider;
            this.fileSplittingStrategy = fileSplittingStrategy;
            this.axisMediaTypeService = axisMediaTypeService;
            this.mediaFileFormatHandler = mediaFileFormatHandler;

            state = State.Stopped;
        }

        public event EventHandler<StreamClosedEventArgs>? StreamClosed;
        public event EventHandler<FileWritingStartedEventArgs>? FileWritingStarted;
        public event EventHandler<FileWritingStoppedEventArgs>? FileWritingStopped;
        public event EventHandler<FileClosedEventArgs>? FileClosed;
        public event EventHandler<FrameWritingBeginEventArgs>? FrameWritingBegin;
        public event EventHandler<EventArgs>? FrameWritingEnd;

        /// <summary>
        /// Does nothing unless started; with no open writer it only logs, and a MediaException from
        /// the writer is logged rather than rethrown.
        /// </summary>
        public void Flush()
        {
            ThrowIfDisposed();

            lock(syncRoot)
            {
                if(state != State.Started)
                {
                    log.Debug($"Ignoring flush because state is {state}");
                    return;
                }

                try
                {
                    if(fileFormatWriter == null)
                    {
                        log.Warn("Could not perform flush because no media frames were received yet");
                    }
                    else
                    {
                        fileFormatWriter.Flush();
                        log.Debug("Successfully flushed media frames");
                    }
                }
                catch(MediaException e)
                {
                    log.Warn($"Could not flush media frames to recording files. {e}");
                }
            }
        }

        /// <summary>
        /// Validates the frame, then either ends the stream on SectionEnd or caches stream headers,
        /// splits files if needed, writes the frame and updates the split flag.
        /// </summary>
        public void Write(MediaFrame mediaItem)
        {
            Parameter.RequiresNotNull(mediaItem, nameof(mediaItem));
            ThrowIfDisposed();

            lock(syncRoot)
            {
                if(state != State.Started)
                {
                    log.Debug($"Ignoring write because state is {state}");
                    return;
                }
                log.Trace($"Write {mediaItem}");

                // Rejects a second MediaType frame and any other frame before the first MediaType,
                // including a SectionEnd.
                WriteArgumentChecks(mediaItem);

                if(mediaItem.MajorFormat == MajorFormat.SectionEnd)
                {
                    EndCurrentStream();
                    return;
                }

                // Opening the writers here means the MediaType frame itself is the first frame
                // written to the new files.
                if(mediaItem.MajorFormat == MajorFormat.MediaType)
                {
                    mediaTypeFrame = mediaItem;
                    StartFileWriters();
                }

                ThrowIfInvalidTimestamp(mediaItem);

                Asserter.Requires(mediaTypeFrame != null);

                if(mediaItem.MajorFormat == MajorFormat.VideoInformation)
                {
                    videoInfoFrame = mediaItem;
                }

                // Must run before the write so that, at a sync point, the headers are written
                // before the frame.
                BreakFilesIfNecessary(mediaItem);

                Asserter.Requires(fileFormatWriter != null);
                fileFormatWriter.Write(mediaItem);

                // The split decision is checked after each write so that it takes the latest file
                // size into account.
                UpdateFileBreakPendingFlag();
                if(mediaItem.MajorFormat == MajorFormat.Video)
                {
                    lastVideoTime = mediaItem.StartTime;
                }
            }
            log.Trace($"Wrote {mediaItem.MajorFormat}");
        }

        /// <summary>
        /// Throws if already started. Otherwise it clears any cached MediaType frame and begins
        /// listening for renewal requests.
        /// </summary>
        public void Start()
        {
            ThrowIfDisposed();
            log.Debug("Start");
            lock(syncRoot)
            {
                if(state != State.Stopped)
                {
                    throw new InvalidOperationException("Cannot start when state is " + state);
                }
                mediaTypeFrame = null;
                state = State.Started;
                recordingStreamProvider.RenewalRequested += OnRecordingStreamProviderOnRenewalRequested;
            }
            log.Debug("Started");
        }

        /// <summary>
        /// Stopping when not started is ignored. The renewal handler is detached before the state
        /// check, so it is removed either way.
        /// </summary>
        public void Stop()
        {
            ThrowIfDisposed();
            log.Debug("Stop");
            recordingStreamProvider.RenewalRequested -= OnRecordingStreamProviderOnRenewalRequested;
            lock(syncRoot)
            {
                if(state != State.Started)
                {
                    log.Debug($"Ignoring stop because state is {state}");
                    return;
                }

                state = State.Stopped;
                EndCurrentStream();
            }
            log.Debug("Stopped");
        }

        public FilterInfo GetFilterInfo()
        {
            return new FilterInfo(nameof(MultipleFileWriter), GetHashCode());
        }

        /// <summary>
        /// A second call returns at once. Binary writers still referenced after Stop are closed
        /// here and close errors are only logged.
        /// </summary>
        public void Dispose()
        {
            if(isDisposed)
            {
                return;
            }

            log.Debug("Disposing");
            // Stops a started writer: detaches the renewal handler and stops the file writer.
            Stop();
            if(mediaBinaryWriter != null)
            {
                try
                {
                    mediaBinaryWriter.Close();
                }
                catch(IOException e)
                {
                    log.Warn($"Could not close media file: {e}");
                }
            }

            if(indexBinaryWriter != null)
            {
                try
                {
                    indexBinaryWriter.Close();
                }
                catch(IOException e)
                {
                    log.Warn($"Could not close media file: {e}");
                }
            }

            isDisposed = true;
        }

        #region Private methods
        private void ThrowIfDisposed()
        {
            ObjectDisposedException.ThrowIf(isDisposed, this);
        }

        /// <summary>
        /// The writer is captured before StopFileWriters clears it, so StreamClosed can report its
        /// StopTime, or null if no file was open.
        /// </summary>
        private void EndCurrentStream()
        {
            var previousFileWriter = fileFormatWriter;
            StopFileWriters();
            mediaTypeFrame = null;
            videoInfoFrame = null;
            lastVideoTime = null;
            anyFileBreakSinceStreamStart = false;
            recordingStreamProvider.ResetStreams();

            StreamClosed?.Invoke(this, new StreamClosedEventArgs(previousFileWriter?.StopTime));
        }

        /// <summary>
        /// Runs on the provider's RenewalRequested event and swaps to a fresh pair of files.
        /// </summary>
        private void OnRecordingStreamProviderOnRenewalRequested(object sender, EventArgs e)
        {
            BreakFiles();
        }

        private void CloseIndexBinaryWriter()
        {
            indexFormatWriter = null;
            try
            {
                indexBinaryWriter?.Close();
            }
            catch(IOException e)
            {
                log.Warn($"Could not close index file: {e}");
            }
            indexBinaryWriter = null;
        }

        /// <summary>
        /// The first frame of a stream must be MediaType, and only the first may be.
        /// </summary>
        private void WriteArgumentChecks(MediaFrame mediaFrame)
        {
            ArgumentNullException.ThrowIfNull(mediaFrame);

            if(mediaFrame.MajorFormat == MajorFormat.MediaType && mediaTypeFrame != null)
            {
                throw new GeneralMediaException("MediaType frames are only accepted as first frame of a stream.");
            }
            if(mediaTypeFrame == null && mediaFrame.MajorFormat != MajorFormat.MediaType)
            {
                throw new GeneralMediaException("MajorFormat of first frame in section must be MediaType. " +
                                                $"Found: {mediaFrame.MajorFormat}");
            }
        }

        /// <summary>
        /// Only the first video frame of a stream must be a sync point; later ones are not checked
        /// here.
        /// </summary>
        private void ThrowIfInvalidTimestamp(MediaFrame mediaFrame)
        {
            if(mediaFrame.MajorFormat == MajorFormat.Video && !lastVideoTime.HasValue && !mediaFrame.IsSyncPoint)
            {
                throw new GeneralMediaException($"First video frame must be sync point. {mediaFrame}");
            }
        }

        /// <summary>
        /// The strategy is consulted only after the current writer has a StartTime.
        /// </summary>
        private void UpdateFileBreakPendingFlag()
        {
            Parameter.RequiresNotNull(fileFormatWriter);
            if(fileFormatWriter.StartTime != null)
            {
                if(fileSplittingStrategy.ShouldSplitFile(mediaFormatWriter))
                {
                    isFileBreakPending = true;
                    log.Trace($"File break is pending due to large file size for {fileFormatWriter.FileWriterId}");
                }
            }
        }

        /// <summary>
        /// Throws if no writer is open. This applies after a forced stop below until a SectionEnd
        /// or Stop ends the stream.
        /// </summary>
        private void BreakFilesIfNecessary(MediaFrame mediaFrame)
        {
            if(fileFormatWriter == null)
            {
                throw new GeneralMediaException("File format writer is not started");
            }
            // A pending split waits for a video frame. A sync point triggers a clean split, and
            // other frames continue in the current file unless the strategy says the split can no
            // longer wait.
            if(isFileBreakPending && mediaFrame.MajorFormat == MajorFormat.Video)
            {
                if(mediaFrame.IsSyncPoint)
                {
                    log.Debug($"Breaking index and media files after receiving a " +
                              $"video sync point for {fileFormatWriter.FileWriterId}");
                    // The cached headers are then written so that a file opened by the renewal
                    // starts with the stream's MediaType and, when known, its VideoInformation.
                    recordingStreamProvider.RequestRenewal();

                    fileFormatWriter.Write(mediaTypeFrame);
                    if(videoInfoFrame != null)
                    {
                        fileFormatWriter.Write(videoInfoFrame);
                    }
                }
                else if(fileSplittingStrategy.MustSplitFile(mediaFormatWriter))
                {
                    // Without a sync point the new file could not start decodably, so the writers
                    // are closed and the frame is rejected instead.
                    log.Warn($"Breaking index and media files without receiving a " +
                             $"video sync point for {fileFormatWriter.FileWriterId}");
                    StopFileWriters();
                    throw new GeneralMediaException("Must break index and media files without receiving a video sync point.");
                }
            }
        }

        /// <summary>
        /// StopFileWriters runs first because StartFileWriters refuses to run while binary writers
        /// are still open.
        /// </summary>
        private void BreakFiles()
        {
            StopFileWriters();
            StartFileWriters();
            anyFileBreakSinceStreamStart = true;
        }

        /// <summary>
        /// Opens a new media and index stream pair from the provider, wraps them in format writers
        /// and starts a FileFormatWriter with forwarded events.
        /// </summary>
        private void StartFileWriters()
        {
            log.Debug($"Starting file writers");
            // Leftover binary writers mean the previous pair was never stopped.
            if(mediaBinaryWriter != null)
            {
                throw new GeneralMediaException("File writers are not correctly stopped.");
            }

            if(indexBinaryWriter != null)
            {
                throw new GeneralMediaException("File writers are not correctly stopped.");
            }

            try
            {
                try
                {
                    // The strategy's desired size limit is passed to the provider when the media
                    // stream is requested.
                    var mediaStream = recordingStreamProvider.ProvideMediaStream(fileSplittingStrategy.DesiredFileSizeLimit);
                    mediaBinaryWriter = new BinaryWriter(mediaStream);
                    mediaFormatWriter = new MediaFormatWriter(mediaFileFormatHandler, mediaBinaryWriter);

                    indexBinaryWriter = new BinaryWriter(recordingStreamProvider.ProvideIndexStream());
                    indexFormatWriter = new IndexFormatWriter(indexBinaryWriter);
                }
                catch(IOException e)
                {
                    throw new WriteMediaException("Could not start file writers.", e);
                }
                catch(UnauthorizedAccessException e)
                {
                    throw new UnauthorizedAccessMediaException("Could not start file writers.", e);
                }

                // The writer ID is taken from the provider after both streams were obtained.
                fileFormatWriter = new FileFormatWriter(recordingStreamProvider.CurrentFileWriterId, mediaFormatWriter, indexFormatWriter);
                log.Debug($"Start {fileFormatWriter.FileWriterId}");
                fileFormatWriter.FileWritingStarted += FileWritingStartedHandler;
                fileFormatWriter.FileWritingStopped += FileWritingStoppedHandler;
                fileFormatWriter.FrameWritingBegin += FrameWritingBeginHandler;
                fileFormatWriter.FrameWritingEnd += FrameWritingEndHandler;
                fileFormatWriter.Start();

                // Reached only on success, so a failed start leaves a pending split in place.
                isFileBreakPending = false;
            }
            catch(MediaException)
            {
                // StopFileWriters does nothing if no FileFormatWriter was created. The explicit
                // closes below release streams opened before the failure, and the rethrow keeps
                // the caller's exception.
                log.Info("Close resources");
                try
                {
                    StopFileWriters();
                }
                catch(InvalidOperationException e)
                {
                    log.Info($"Could not stop file writers. {e}");
                }

                if(indexBinaryWriter != null)
                {
                    CloseIndexBinaryWriter();
                }

                if(mediaBinaryWriter != null)
                {
                    CloseMediaBinaryWriter();
                }

                recordingStreamProvider.ResetStreams();
                throw;
            }
        }

        /// <summary>
        /// Builds the start event from the cached MediaType frame. Missing audio information maps
        /// to AudioEncoding.None, and video information is required.
        /// </summary>
        private void FileWritingStartedHandler([NotNull] object sender, FileWritingEventArgs e)
        {
            var fileWriter = (FileFormatWriter)sender;
            var axisMediaTypes = axisMediaTypeService.GetMediaTypes(mediaTypeFrame!);
            var videoInformation = axisMediaTypeService.TryGetVideoInformation(axisMediaTypes);
            var audioInformation = axisMediaTypeService.TryGetAudioInformation(axisMediaTypes);

            TransformationMatrix? transformationMatrix = null;
            if(fileWriter.VideoInfo != null)
            {
                transformationMatrix = fileWriter.VideoInfo.TransformMetadataToVideo;
            }

            var audioEncoding = audioInformation?.AudioEncoding ?? AudioEncoding.None;

            Asserter.Requires(videoInformation != null);

            // Resolution width and height are cast to int.
            var args = new FileWritingStartedEventArgs(fileWriter.FileWriterId, e.Timestamp, videoInformation.VideoEncoding,
                !anyFileBreakSinceStreamStart, (int)videoInformation.Resolution.Width, (int)videoInformation.Resolution.Height,
                audioEncoding, transformationMatrix);
            FileWritingStarted?.Invoke(this, args);
        }

        private void FileWritingStoppedHandler([NotNull] object sender, FileWritingEventArgs e)
        {
            var args = new FileWritingStoppedEventArgs(((FileFormatWriter)sender).FileWriterId, e.Timestamp);
            FileWritingStopped?.Invoke(this, args);
        }

        private void FrameWritingBeginHandler([NotNull] object sender, FrameWritingBeginEventArgs e)
        {
            FrameWritingBegin?.Invoke(this, e);
        }

        private void FrameWritingEndHandler([NotNull] object sender, EventArgs e)
        {
            FrameWritingEnd?.Invoke(this, e);
        }

        /// <summary>
        /// Returns quietly when no writer is open. Otherwise it stops the writer, detaches the
        /// handlers after Stop, clears the field, closes both binary writers and raises FileClosed.
        /// </summary>
        private void StopFileWriters()
        {
            var currentFileWriter = fileFormatWriter;
            if(currentFileWriter == null)
            {
                log.Debug("Stop file writers called, but it is already stopped or not yet started");
                return;
            }
            log.Debug($"Stop {currentFileWriter.FileWriterId}");
            currentFileWriter.Stop();
            currentFileWriter.FileWritingStarted -= FileWritingStartedHandler;
            currentFileWriter.FileWritingStopped -= FileWritingStoppedHandler;
            currentFileWriter.FrameWritingBegin -= FrameWritingBeginHandler;
            currentFileWriter.FrameWritingEnd   -= FrameWritingEndHandler;
            fileFormatWriter = null;
            CloseMediaBinaryWriter();
            CloseIndexBinaryWriter();

            FileClosed?.Invoke(this, new FileClosedEventArgs(currentFileWriter.FileWriterId));

            log.Debug($"Finished stopping {currentFileWriter.FileWriterId}: {GetFileWritingDebugInfo(currentFileWriter)}");
        }

        /// <summary>
        /// Builds a log line only; null start or stop times count as default values.
        /// </summary>
        private string GetFileWritingDebugInfo(FileFormatWriter writer)
        {
            var duration = writer.StopTime.GetValueOrDefault() - writer.StartTime.GetValueOrDefault();
            var frames = writer.VideoFrameCounter;
            // Frames minus one counts intervals, so 31 frames over one second gives 30.0 FPS. A
            // zero duration yields a non-finite value in the log.
            var actualFramesPerSecond = (frames - 1) / duration.TotalSeconds;
            return $"{actualFramesPerSecond:0.0} FPS ({frames} frames during {duration.ToString("c", CultureInfo.InvariantCulture)})";
        }

        /// <summary>
        /// The format writer is cleared before closing so it cannot be used on a closed stream. A
        /// close failure is logged and the field is cleared anyway.
        /// </summary>
        private void CloseMediaBinaryWriter()
        {
            mediaFormatWriter = null;
            try
            {
                mediaBinaryWriter?.Close();
            }
            catch(IOException e)
            {
                log.Warn($"Could not close media file: {e}");
            }
            mediaBinaryWriter = null;
        }
        #endregion

        enum State
        {
            Stopped,
            Started
        }
    }
}
