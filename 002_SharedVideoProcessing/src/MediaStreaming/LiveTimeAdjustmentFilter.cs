/*
 * Rebases the timestamps of video, audio and application-data frames onto the wall clock, so a
 * recorded or looping source plays out as if it were live. The first such frame fixes a media
 * origin and a UTC origin, and every later frame is stamped with the UTC origin plus its own
 * offset from the media origin. A jump of more than three seconds between consecutive frames
 * re-anchors both origins so output time keeps moving forward. Application data also has its
 * UtcTime attributes rewritten to the new time.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Axis.Core.Contracts;
using Axis.Core.Logging;
using Axis.MediaStreaming;

namespace Shared.VideoProcessing.MediaStreaming
{
    public class LiveTimeAdjustmentFilter : IWriteFilter<MediaFrame>
    {
        /// <summary>
        /// Largest gap, in either direction, between consecutive frame start times that still
        /// counts as continuous playback.
        /// </summary>
        private static readonly TimeSpan MaxFrameTimeDifference = TimeSpan.FromSeconds(3);
        /// <summary>
        /// Gap added after a re-anchor so the first frame after the jump is not stamped with the
        /// same time as the last frame before it.
        /// </summary>
        private const double TimeSkipPaddingInMilliseconds = 20;
        private readonly Regex applicationDataTimeStampRegex = new Regex("UtcTime=\"[^\"]*\"");

        private IWriteFilter<MediaFrame> output;
        /// <summary>
        /// MaxValue marks that no timed frame has been seen yet; all three fields are set together
        /// by the first one.
        /// </summary>
        private DateTime mediaStartTime = DateTime.MaxValue;
        private DateTime loopStartTime = DateTime.MaxValue;
        private DateTime lastTimeStamp = DateTime.MaxValue;
        
        public IWriteFilter<MediaFrame> Output
        {
            get => output;
            set
            {
                Parameter.RequiresNotNull(value, nameof(Output));
                Asserter.Requires(output is null, "Output filter already set.", nameof(Output));
                output = value;
            }
        }

        public void Write(MediaFrame mediaItem)
        {
            var frame = mediaItem;
            if (frame.MajorFormat is MajorFormat.Video or MajorFormat.Audio or MajorFormat.ApplicationData)
            {
                if (mediaStartTime == DateTime.MaxValue)
                {
                    mediaStartTime = lastTimeStamp = frame.StartTime;
                    loopStartTime = DateTime.UtcNow;
                }

                // Duration makes backward jumps count too, for example when the source restarts
                // from its beginning.
                if ((frame.StartTime - lastTimeStamp).Duration() > MaxFrameTimeDifference)
                {
                    // This must run before lastTimeStamp is overwritten, because the re-anchor
                    // uses the previous frame's time.
                    ResetStartTime(frame);
                }

                lastTimeStamp = frame.StartTime;
                // Example: the media origin is 100 s and the UTC origin is T, so a frame at 104 s
                // becomes T+4 s.
                var adjustedTimestamp = loopStartTime + (frame.StartTime - mediaStartTime);
                var data = frame.Data;

                if (frame.MajorFormat == MajorFormat.ApplicationData)
                {
                    var applicationData = Encoding.UTF8.GetString(frame.Data.ToByteArray());
                    // Every UtcTime="..." attribute is replaced with the adjusted time in
                    // round-trip "O" format.
                    var adjustedApplicationData = applicationDataTimeStampRegex.Replace(
                        applicationData,
                        "UtcTime=\"" + adjustedTimestamp.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture) + "\"");
                    data = new DataSpan(Encoding.UTF8.GetBytes(adjustedApplicationData));
                }

                frame = new MediaFrame(frame.MajorFormat, frame.FrameType, frame.PreRoll, adjustedTimestamp, data);
            }

            // Frames of other formats, such as MediaType, pass through with their times unchanged.
            output.Write(frame);
        }

        public void Start()
        {
            Asserter.Requires(output is not null, "Missing output filter.", nameof(Start));
            Log.Debug("Start");
            output.Start();
        }

        public void Stop()
        {
            Asserter.Requires(output is not null, "Missing output filter.", nameof(Stop));
            Log.Debug("Stop");
            output.Stop();
        }

        public FilterInfo GetFilterInfo()
            => new FilterInfo(nameof(LiveTimeAdjustmentFilter), GetHashCode());

        /// <summary>
        /// Moves the UTC origin to where the last frame was output, plus the padding. Example:
        /// origins 100 s and T, last frame 110 s, next frame 5 s; the new UTC origin is T+10.02 s,
        /// the media origin is 5 s, and the 5 s frame is stamped T+10.02 s.
        /// </summary>
        private void ResetStartTime(MediaFrame mediaFrame)
        {
            loopStartTime += lastTimeStamp - mediaStartTime;
            loopStartTime = loopStartTime.AddMilliseconds(TimeSkipPaddingInMilliseconds);
            mediaStartTime = mediaFrame.StartTime;
        }
    }
}
