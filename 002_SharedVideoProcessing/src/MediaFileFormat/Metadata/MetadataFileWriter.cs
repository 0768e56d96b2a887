/*
 * Writes ApplicationData frames to files from the recording stream provider, one file per
 * StartOfStream to EndOfStream span. Start subscribes to the provider's RenewalRequested, and each
 * renewal while a file is open closes it and opens a new one. Stop unsubscribes, closes any open
 * file and resets the provider's streams. Write, Flush and renewal all run under syncRoot, and
 * frames are ignored unless started. When opening a file fails, whatever was opened is closed and
 * the provider is reset before the MediaException propagates.
 */
using System;
using System.IO;
using Axis.Core.Contracts;
using Axis.Core.Logging;
using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;
using CA.Core.Extensions.System;

namespace Shared.VideoProcessing.MediaFileFormat.Metadata
{
    public class MetadataFileWriter : IFlushableMediaFrameWriteFilter
    {
        private enum State
        {
            Stopped,
            Started,
        }

        private readonly ILog log = Log.Create();
        private readonly object syncRoot = new object();
        /// <summary>
        /// Supplies each new metadata stream and raises RenewalRequested when a new file should
        /// begin; this writer is subscribed only while started.
        /// </summary>
        private readonly IRecordingStreamProvider recordingStreamProvider;

        private State state;
        /// <summary>
        /// Both writers exist only between a StartOfStream and its EndOfStream; a non-null binary
        /// writer is the test for an open file.
        /// </summary>
        private MetadataFormatWriter metadataFormatWriter;
        private BinaryWriter metadataBinaryWriter;
        private bool isDisposed;

        /// <summary>
        /// There is no null check; state starts as Stopped, the enum's default value.
        /// </summary>
        public MetadataFileWriter(IRecordingStreamProvider recordingStreamProvider)
        {
            this.recordingStreamProvider = recordingStreamProvider;
        }


        public void Start()
        {
            ThrowIfDisposed();
            log.Debug("Start");

            lock (syncRoot)
            {
                // Start is refused only while started, so a stopped writer can be started again.
                if (state == State.Started)
                {
                    throw new InvalidOperationException("Cannot start when state is " + state);
                }

                state = State.Started;
                // Attached only after the state check, so a second Start does not attach it again.
                recordingStreamProvider.RenewalRequested += OnRecordingStreamProviderOnRenewalRequested;
            }
        }

        public void Stop()
        {
            ThrowIfDisposed();
            log.Debug("Stop");

            // Unsubscribed before the lock and before the state check, so this also happens when
            // already stopped; a renewal handler that still runs afterward finds no open file and
            // does nothing.
            recordingStreamProvider.RenewalRequested -= OnRecordingStreamProviderOnRenewalRequested;

            lock (syncRoot)
            {
                if (state == State.Stopped)
                {
                    log.Debug("Ignoring stop because state is {0}", state);
                    return;
                }

                state = State.Stopped;
                StopFileWriter();
                // The provider's streams are reset only after the file is closed.
                recordingStreamProvider.ResetStreams();
            }
        }

        public void Write(MediaFrame mediaItem)
        {
            // Null is rejected even before the disposed check; while stopped, frames are logged
            // and dropped.
            Parameter.RequiresNotNull(mediaItem);
            ThrowIfDisposed();

            lock (syncRoot)
            {
                if (state != State.Started)
                {
                    log.Debug("Ignoring write because state is {0}", state);
                    return;
                }

                log.Trace("Write {0}", mediaItem);
                WriteMediaItem(mediaItem);
            }
        }

        public void Flush()
        {
            log.Debug("Flush");
            ThrowIfDisposed();

            lock (syncRoot)
            {
                if (state != State.Started)
                {
                    log.Debug("Ignoring flush because state is {0}", state);
                    return;
                }

                try
                {
                    // No format writer exists outside a stream, so Flush then does nothing; flush
                    // errors are logged, not thrown.
                    metadataFormatWriter?.Flush();
                }
                catch (MediaException ex)
                {
                    log.Warn("Could not flush data to recording files: {0}", ex);
                }
            }
        }

        public FilterInfo GetFilterInfo()
        {
            return new FilterInfo("MetadataFileWriter", GetHashCode());
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void ThrowIfDisposed()
        {
            ObjectDisposedException.ThrowIf(isDisposed, this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                if (disposing)
                {
                    DisposeManagedResources();
                }

                isDisposed = true;
            }
        }

        private void DisposeManagedResources()
        {
            // A disposed writer must not open files on later renewals.
            recordingStreamProvider.RenewalRequested -= OnRecordingStreamProviderOnRenewalRequested;
            // Only the binary writer is disposed here; the format writer is not flushed and the
            // provider's streams are not reset as Stop does.
            if (metadataBinaryWriter != null)
            {
                metadataBinaryWriter.Dispose();
                metadataBinaryWriter = null;
            }
        }

        private void WriteMediaItem(MediaFrame mediaItem)
        {
            // Any other frame type is ignored. ApplicationData that arrives outside StartOfStream
            // and EndOfStream finds no format writer and is ignored too.
            switch (mediaItem.MajorFormat)
            {
                // StartOfStream opens a file and EndOfStream closes it; exceptions from opening
                // propagate out of Write.
                case MajorFormat.StartOfStream:
                    StartFileWriter();
                    break;

                case MajorFormat.EndOfStream:
                    StopFileWriter();
                    break;

                case MajorFormat.ApplicationData:
                    WriteApplicationData(mediaItem);
                    break;
            }
        }

        /// <summary>
        /// Starts the file writers.
        /// </summary>
        /// <exception cref="MediaException">Thrown if a file writer could not be properly initialized.</exception>
        private void StartFileWriter()
        {
            log.Debug("Starting file writer");
            // A second StartOfStream without an EndOfStream throws here, before the try, so the
            // provider's streams are not reset for it.
            if (metadataBinaryWriter != null)
            {
                throw new CodeErrorMediaException("File writers are not correctly stopped.");
            }

            try
            {
                try
                {
                    // IO and access errors are wrapped as MediaException subtypes so the outer
                    // catch cleans up for them too; the MetadataFormatWriter constructor also
                    // throws a MediaException when the stream position can't be read.
                    metadataBinaryWriter = new BinaryWriter(recordingStreamProvider.ProvideMetadataStream());
                    metadataFormatWriter = new MetadataFormatWriter(metadataBinaryWriter);
                }
                catch (IOException ex)
                {
                    throw new WriteMediaException("Could not start file writers.", ex);
                }
                catch (UnauthorizedAccessException ex)
                {
                    throw new UnauthorizedAccessMediaException("Could not start file writers.", ex);
                }

                log.Debug("file writer is assigned");
            }
            catch (MediaException)
            {
                // The binary writer may exist when only the format writer's construction failed;
                // it is closed so the next StartOfStream passes the check above.
                if (metadataBinaryWriter != null)
                {
                    CloseMetadataBinaryWriter();
                }

                recordingStreamProvider.ResetStreams();
                throw;
            }
        }

        /// <summary>
        /// Stops the file writers.
        /// </summary>
        private void StopFileWriter()
        {
            log.Debug("Stopping file writer");
            // A failed flush is only logged and the file is still closed, so the writer always
            // returns to the no-file state.
            if (metadataBinaryWriter != null)
            {
                try
                {
                    metadataFormatWriter.Flush();
                }
                catch (MediaException ex)
                {
                    log.Warn("Failed to flush metadata format writer: {0}", ex);
                }

                metadataFormatWriter = null;

                CloseMetadataBinaryWriter();
            }
        }

        private void WriteApplicationData(MediaFrame mediaItem)
        {
            // The file offset returned by AddMetadataFrame is discarded here.
            metadataFormatWriter?.AddMetadataFrame(mediaItem);
        }

        /// <summary>
        /// Raised by the stream provider, possibly on another thread; this swaps to a new file under
        /// syncRoot. Outside a stream no file is open, and the next StartOfStream opens one.
        /// </summary>
        private void OnRecordingStreamProviderOnRenewalRequested(object sender, EventArgs e)
        {
            lock (syncRoot)
            {
                if (metadataBinaryWriter != null)
                {
                    BreakFiles();
                }
            }
        }

        /// <summary>
        /// Closes the current file and opens the next one from the provider; if opening fails, the
        /// MediaException propagates to whoever raised RenewalRequested and no file is open
        /// afterward.
        /// </summary>
        private void BreakFiles()
        {
            StopFileWriter();
            StartFileWriter();
        }

        private void CloseMetadataBinaryWriter()
        {
            try
            {
                // Close errors are only logged; the field is cleared in any case so the
                // stale-writer check in StartFileWriter passes next time.
                metadataBinaryWriter.Close();
            }
            catch (IOException ex)
            {
                log.Warn("Could not close metadata file: {0}", ex);
            }

            metadataBinaryWriter = null;
        }
    }
}
