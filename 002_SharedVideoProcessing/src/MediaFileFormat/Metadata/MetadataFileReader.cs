/*
 * Reads metadata frames from one or more consecutive streams supplied by the stream searcher,
 * bounded by a time interval. SetTimeInterval must be called while stopped, then Start. The first
 * Read opens the stream for the interval start and reads frames through a MetadataFormatReader.
 * When a stream ends, the searcher is asked for the stream that follows the latest frame time.
 * Reading ends with an end-of-stream frame whose description gives the reason, after which files
 * are closed and Read returns null until EndStreaming and Start. All state changes happen under
 * syncRoot.
 */
using System;
using System.Diagnostics;
using System.IO;
using Axis.Core.Contracts;
using Axis.Core.Logging;
using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;
using CA.Core.Extensions.System;

namespace Shared.VideoProcessing.MediaFileFormat.Metadata
{
    /// <summary>
    /// The MetadataFileReader opens and reads a file or several concatenated
    /// files containing metadata and produces MediaFrame objects that are read
    /// from that file.
    /// </summary>
    public class MetadataFileReader : IMetadataFileReader
    {
        /// <summary>
        /// Started lasts from Start until EndStreaming or AbortStreaming; reaching the end of the
        /// data does not change it.
        /// </summary>
        private enum State
        {
            Stopped,
            Started,
        }

        private readonly ILog log = Log.Create();

        private readonly IMetadataStreamSearcher metadataStreamSearcher;
        private readonly object syncRoot = new object();
        private bool isDisposed;

        /// <summary>
        /// Set together with metadataBinaryReader by LoadFileReader and cleared with it by
        /// CloseFileReader; null after a first Read means the stream has ended.
        /// </summary>
        private MetadataFormatReader metadataFormatReader;
        private BinaryReader metadataBinaryReader;
        private State state;
        /// <summary>
        /// Last frame returned by Read, including end-of-stream frames; null means nothing has been
        /// read since Start, which makes the next Read open the first file.
        /// </summary>
        private MediaFrame latestFrame;
        /// <summary>
        /// Start time of the latest frame that carried a real time; used to find and seek into the
        /// next stream when the current one ends.
        /// </summary>
        private DateTime latestFrameTime;
        private DateTime currentStartTime;
        /// <summary>
        /// Inclusive upper bound: a frame stamped exactly at this time is still returned.
        /// </summary>
        private DateTime currentStopTime;

        /// <summary>
        /// Initializes a new instance of the <see cref="MetadataFileReader"/> class.
        /// </summary>
        public MetadataFileReader(IMetadataStreamSearcher metadataStreamSearcher)
        {
            log.Debug("Constructing");

            Parameter.RequiresNotNull(metadataStreamSearcher);

            this.metadataStreamSearcher = metadataStreamSearcher;
            state = State.Stopped;
            currentStartTime = DateTime.MinValue;
            currentStopTime = DateTime.MinValue;
        }

        public MediaFrame Read()
        {
            ThrowIfDisposed();

            lock (syncRoot)
            {
                // While stopped, every Read gets an EndOfStream frame and no file is touched.
                if (state != State.Started)
                {
                    return MediaFrame.CreateEndOfStreamFrame(EndOfStreamDescription.EndOfStream);
                }

                MediaFrame frame;
                if (latestFrame == null)
                {
                    // No stream exists for the interval start, or it could not be opened: end of
                    // file is reported once, and since no format reader exists the following Reads
                    // return null.
                    if (!LoadFirstFile())
                    {
                        frame = MediaFrame.CreateEndOfStreamFrame(EndOfStreamDescription.EndOfFile);
                        latestFrame = frame;
                        return frame;
                    }
                }
                else if (metadataFormatReader == null)
                {
                    // The stream already ended with an end-of-stream frame and the files are
                    // closed, so Read returns null until EndStreaming and Start run again.
                    return null;
                }

                frame = ReadNextFrame();

                latestFrame = frame;
                // Frames whose start time is MinValue leave latestFrameTime unchanged, so the next
                // stream is still searched from the last real frame.
                if (frame != null && frame.StartTime != DateTime.MinValue)
                {
                    latestFrameTime = frame.StartTime;
                }

                log.Trace("Read {0}", frame);

                // The check runs after latestFrame is stored, so when it throws, the next Read
                // carries on after the rejected frame.
                PostCheckFrame(frame);

                return frame;
            }
        }

        public void Start()
        {
            log.Debug("Start");
            ThrowIfDisposed();
            lock (syncRoot)
            {
                // Start is allowed only from Stopped, so calling it twice without EndStreaming in
                // between throws.
                if (state != State.Stopped)
                {
                    throw new InvalidOperationException("Cannot start when state is " + state);
                }

                state = State.Started;
                latestFrame = null;
                // A null latestFrame forces the first file to be opened again; latestFrameTime
                // starts at the interval start so a next-stream search has a time even before any
                // frame is read.
                latestFrameTime = currentStartTime;
            }
        }

        public void EndStreaming()
        {
            log.Debug("End streaming");
            InternalEndStreaming();
        }

        /// <summary>
        /// Does the same as EndStreaming; only the log message differs.
        /// </summary>
        public void AbortStreaming()
        {
            log.Debug("Abort streaming");
            InternalEndStreaming();
        }

        /// <summary>
        /// Set time interval for media frames to be read from the file
        /// </summary>
        /// <param name="startTime">Start time</param>
        /// <param name="stopTime">Stop time</param>
        public void SetTimeInterval(DateTime startTime, DateTime stopTime)
        {
            log.Debug("Set time interval {0} ({1}) - {2} ({3}). ", startTime.ToDetailedString(),
                startTime.Kind, stopTime.ToDetailedString(), stopTime.Kind);
            lock (syncRoot)
            {
                // The interval is fixed while started and must be set before Start, because
                // EndStreaming resets it to MinValue, and a MinValue stop time ends the interval
                // at the first timestamped frame.
                if (state != State.Stopped)
                {
                    throw new InvalidOperationException("Cannot set time interval when state is " + state);
                }

                currentStartTime = startTime;
                currentStopTime = stopTime;
            }
        }

        public FilterInfo GetFilterInfo()
        {
            return new FilterInfo("MetadataFileReader", GetHashCode());
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Closes only the binary reader and its stream; isDisposed is set even when called with
        /// false, after which Read, Start, EndStreaming and AbortStreaming throw.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                if (disposing)
                {
                    log.Debug("Disposing");
                    if (metadataBinaryReader != null)
                    {
                        metadataBinaryReader.Close();
                    }
                }
            }

            isDisposed = true;
        }

        private void ThrowIfDisposed()
        {
            if (isDisposed)
            {
                log.Error("Instance is disposed.");
                throw new ObjectDisposedException($"{GetType().Name}");
            }
        }

        /// <summary>
        /// Opens the media reader for the first file if it exists.
        /// </summary>
        /// <returns>False if the first file doesn't exist, true otherwise. </returns>
        private bool LoadFirstFile()
        {
            Stream metadataStream;
            try
            {
                // The searcher picks the stream for the interval start; IO and access errors
                // become a false result instead of an exception.
                metadataStream = metadataStreamSearcher.GetMetadataStream(currentStartTime);
            }
            catch (IOException ex)
            {
                log.Warn("Could not open recording file: {0}", ex);
                return false;
            }
            catch (UnauthorizedAccessException ex)
            {
                log.Warn("Could not open recording file: {0}", ex);
                return false;
            }

            if (metadataStream == null)
            {
                return false;
            }

            LoadFileReader(metadataStream);
            // Makes the format reader skip frames earlier than the interval start.
            metadataFormatReader.SetStartTime(currentStartTime);

            return true;
        }

        private void LoadFileReader(Stream metadataStream)
        {
            // Any previous file is closed first, so only one stream is open at a time.
            CloseFileReader();
            metadataBinaryReader = new BinaryReader(metadataStream);
            metadataFormatReader = new MetadataFormatReader(metadataBinaryReader);
        }

        private void CloseFileReader()
        {
            // Both readers are set and cleared together, so checking the format reader is enough
            // to know the binary reader exists.
            if (metadataFormatReader != null)
            {
                metadataFormatReader = null;

                metadataBinaryReader.BaseStream.Flush();
                metadataBinaryReader.Close();

                metadataBinaryReader = null;
            }
        }

        private void InternalEndStreaming()
        {
            ThrowIfDisposed();
            lock (syncRoot)
            {
                // Closing and clearing the interval together mean a new SetTimeInterval is needed
                // before the next Start.
                CloseFileReader();
                state = State.Stopped;
                currentStartTime = DateTime.MinValue;
                currentStopTime = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Gets the next media frame, or opens the next file if we're at the end
        /// of this one.
        /// </summary>
        /// <returns>The next media frame.</returns>
        private MediaFrame ReadNextFrame()
        {
            // The previous frame sat exactly on the stop time, so the interval is complete; the
            // frame at the stop was returned and only the call after it ends the stream.
            if (latestFrame != null && latestFrame.StartTime == currentStopTime)
            {
                CloseFileReader();
                return MediaFrame.CreateEndOfStreamFrame(EndOfStreamDescription.EndOfTimeInterval);
            }

            MediaFrame frame;
            try
            {
                // The format reader reports a truncated file as an end-of-stream frame with
                // ReadError and throws other read failures as MediaException.
                frame = metadataFormatReader.GetFrame();
            }
            catch (MediaException ex)
            {
                log.Warn("Could not read media frame: {0}", ex);
                // A read failure becomes an end-of-stream frame, so it takes the same next-file
                // path as a normal end of file below.
                frame = MediaFrame.CreateEndOfStreamFrame(EndOfStreamDescription.ReadError);
            }

            // At the end of the current file, reading continues in the next one; if that also
            // gives end-of-stream, the file is closed and that frame is returned so its reason
            // reaches the caller.
            if (frame.MajorFormat == MajorFormat.EndOfStream)
            {
                frame = ReadWhenEndOfStream();
                if (frame.MajorFormat == MajorFormat.EndOfStream)
                {
                    CloseFileReader();
                    return frame;
                }
            }

            // A frame past the stop time is dropped and ends the interval: with stop 10:00:05, a
            // frame at 10:00:06 is never returned.
            if (frame.StartTime > currentStopTime)
            {
                CloseFileReader();
                return MediaFrame.CreateEndOfStreamFrame(EndOfStreamDescription.EndOfTimeInterval);
            }

            return frame;
        }

        private MediaFrame ReadWhenEndOfStream()
        {
            try
            {
                Stream metadataStream;
                try
                {
                    // The next stream is looked up by the latest real frame time, not by the
                    // interval start.
                    metadataStream = metadataStreamSearcher.GetMetadataStream(latestFrameTime);
                }
                catch (IOException ex)
                {
                    return HandleErrorWhenEndOfStream(ex);
                }

                if (metadataStream == null)
                {
                    // No next stream is reported as ReadError, while a failure to open one is
                    // reported as EndOfFile.
                    return MediaFrame.CreateEndOfStreamFrame(EndOfStreamDescription.ReadError);
                }

                LoadFileReader(metadataStream);
                // Skips frames older than the latest one returned, so the new file resumes where
                // the previous one stopped.
                metadataFormatReader.SetStartTime(latestFrameTime);
                return metadataFormatReader.GetFrame();
            }
            catch (EndOfStreamException ex)
            {
                log.Warn("Could not read media frame: {0}", ex);
                CloseFileReader();
                return MediaFrame.CreateEndOfStreamFrame(EndOfStreamDescription.ReadError);
            }
            catch (MediaException ex)
            {
                log.Warn("Could not read media frame: {0}", ex);
                CloseFileReader();
                return MediaFrame.CreateEndOfStreamFrame(EndOfStreamDescription.ReadError);
            }
        }

        private MediaFrame HandleErrorWhenEndOfStream(Exception ex)
        {
            log.Warn($"Could not open subsequent recording file: {ex}");
            return MediaFrame.CreateEndOfStreamFrame(EndOfStreamDescription.EndOfFile);
        }

        private static void PostCheckFrame(MediaFrame mediaFrame)
        {
            // Frames with a real start time must be UTC; MinValue times are exempt, and a
            // violation is thrown out of Read as ParseMediaException.
            if (mediaFrame.StartTime != DateTime.MinValue &&
                mediaFrame.StartTime.Kind != DateTimeKind.Utc)
            {
                throw new ParseMediaException(
                    $"Invalid start time kind detected. Expected Utc, " +
                    $"found: {mediaFrame.StartTime.Kind}");
            }
        }
    }
}
