using System;
using Axis.Core.Contracts;
using Axis.Core.Logging;
using Axis.MediaStreaming.MediaExceptions;

namespace Shared.VideoProcessing.MediaFileFormat
{
    /// <summary>
    /// Implementation of <see cref="IMediaFrameRateLimiter"/>.
    /// </summary>
    public class MediaFrameRateLimiter : IMediaFrameRateLimiter
    {
        private readonly FrameRateCalculator effectiveFrameRateCalculator;
        private readonly FrameRateCalculator syncPointFrameRateCalculator;

        private double limit;

        private bool isWaitingForSyncPoint;
        private DateTime latestTimestamp;
        private readonly ILog log = Log.Create();

        /// <summary>
        /// Instantiates an instance.
        /// </summary>
        /// <param name="effectiveSmoothingFactor">
        /// The smoothing factor for the overall effective video frame rate [0, 1], where
        /// 0 = flat moving average of the effective frame rate, 1 = instantaneous. Default: 0.03
        /// </param>
        /// <param name="syncPointSmoothingFactor">
        /// The smoothing factor for the sync point video frame rate [0, 1],  where
        /// 0 = flat moving average of the sync point frame rate, 1 = instantaneous. Default: 0.3
        /// </param>
        public MediaFrameRateLimiter(double effectiveSmoothingFactor = 0.03, double syncPointSmoothingFactor = 0.3)
        {
            Parameter.Requires(effectiveSmoothingFactor >= 0);
            Parameter.Requires(effectiveSmoothingFactor <= 1);
            Parameter.Requires(syncPointSmoothingFactor >= 0);
            Parameter.Requires(syncPointSmoothingFactor <= 1);

            effectiveFrameRateCalculator = new FrameRateCalculator(effectiveSmoothingFactor);
            syncPointFrameRateCalculator = new FrameRateCalculator(syncPointSmoothingFactor);

            Reset();
        }

        /// <summary>
        /// Gets or sets the frame rate limit for the tracked frames.
        /// </summary>
        public double Limit
        {
            get => limit;
            set
            {
                // Zero and negative limits are rejected. A limit must be set before use, because
                // it starts at zero.
                Parameter.Requires(value > 0);

                log.Debug("Set video frame rate limit: {0:F1} fps", value);
                limit = value;
            }
        }

        /// <summary>
        /// Gets whether the frame rate has been limited due to exceeding the limit.
        /// </summary>
        public bool IsFrameRateLimited { get; private set; }

        /// <summary>
        /// A 1% tolerance keeps a stream that runs at exactly the limit from being cut by estimate
        /// jitter. For example, a limit of 25 fps allows up to 25.25 fps.
        /// </summary>
        private double EffectiveLimit => Limit * 1.01;

        /// <summary>
        /// Include, i.e. allow, a frame into the frame rate calculation.
        /// </summary>
        /// <param name="timestamp">The frame timestamp.</param>
        /// <param name="isSyncPoint">True, if the frame is a sync point frame.</param>
        /// <exception cref="GeneralMediaException">If a non-sync point frame is given when waiting for one after
        /// calling <see cref="Exclude"/>.</exception>
        public void Include(DateTime timestamp, bool isSyncPoint)
        {
            ThrowIfDecreasingTimestamp(timestamp);

            // After Reset or Exclude, only a sync point may be included. Any other frame throws.
            if (isWaitingForSyncPoint && !isSyncPoint)
            {
                throw new GeneralMediaException("Received non sync point when waiting for sync point.");
            }

            isWaitingForSyncPoint = false;

            LogIncludingFrame(timestamp, isSyncPoint);

            // Every included frame feeds the effective rate. Sync points also feed the sync point
            // rate.
            effectiveFrameRateCalculator.Append(timestamp);

            if (isSyncPoint)
            {
                syncPointFrameRateCalculator.Append(timestamp);
            }

            latestTimestamp = timestamp;
        }

        /// <summary>
        /// Exclude, i.e. deny, a frame into the frame rate calculation.
        /// </summary>
        /// <remarks>
        /// Frames after an excluded frame up until the next sync point frame will never be included, i.e. consecutive
        /// calls to <see cref="ShouldInclude"/> will return false.
        /// <para>Thus call <see cref="ShouldInclude"/> to decide whether to include or exclude the frame first, and
        /// then <see cref="Include"/> or <see cref="Exclude"/> it.</para>
        /// </remarks>
        /// <param name="timestamp">The frame timestamp.</param>
        /// <param name="isSyncPoint">True, if the frame is a sync point frame.</param>
        public void Exclude(DateTime timestamp, bool isSyncPoint)
        {
            ThrowIfDecreasingTimestamp(timestamp);

            // Excluded sync points still feed the sync point rate, so it keeps tracking the
            // stream's key frame rate while frames are dropped.
            if (isSyncPoint)
            {
                syncPointFrameRateCalculator.Append(timestamp);
            }

            // This is evaluated only for the log. Excluded frames are never appended to the
            // effective rate.
            var evaluatedFrameRate = effectiveFrameRateCalculator.EvaluateAppend(timestamp);

            LogExcludingFrame(timestamp, isSyncPoint, evaluatedFrameRate);

            // Delta frames are now refused until a sync point arrives.
            isWaitingForSyncPoint = true;
            IsFrameRateLimited = true;
            latestTimestamp = timestamp;
        }

        /// <summary>
        /// Returns whether a frame should be excluded or not based on the frame rate calculation.
        /// </summary>
        /// <param name="timestamp">The frame timestamp.</param>
        /// <param name="isSyncPoint">True, if the frame is a sync point frame.</param>
        /// <returns>True, if the frame should be included, false if excluded.</returns>
        public bool ShouldInclude(DateTime timestamp, bool isSyncPoint)
        {
            // A sync point ends the waiting state before the checks. If it is then refused,
            // Exclude must be called so that waiting resumes.
            if (isSyncPoint)
            {
                isWaitingForSyncPoint = false;
            }

            if (isWaitingForSyncPoint)
            {
                return false;
            }

            // The timestamp is checked only after the waiting test, so a frame refused while
            // waiting is never checked here.
            ThrowIfDecreasingTimestamp(timestamp);

            var evaluatedFrameRate = effectiveFrameRateCalculator.EvaluateAppend(timestamp);
            
            // Sync points are judged on the sync point rate including this frame. Delta frames use
            // the current sync point rate instead.
            var excludeSyncPoint = isSyncPoint &&
                ShouldExcludeSyncPoint(syncPointFrameRateCalculator.EvaluateAppend(timestamp), evaluatedFrameRate);

            var excludeNonSyncPoint = !isSyncPoint && ShouldExcludeNonSyncPoint(evaluatedFrameRate);

            return !excludeSyncPoint && !excludeNonSyncPoint;
        }

        /// <summary>
        /// Resets the limiter to the default state and clear any collected frame data.
        /// </summary>
        public void Reset()
        {
            effectiveFrameRateCalculator.Reset();
            syncPointFrameRateCalculator.Reset();

            isWaitingForSyncPoint = true;
            latestTimestamp = DateTime.MinValue;
            IsFrameRateLimited = false;
        }

        private void LogIncludingFrame(DateTime timestamp, bool isSyncPoint)
        {
            log.Trace("Including {0:HH:mm:ss.fffffff}, sync point {1}, effective rate {2:F2}, sync rate: {3:F2}",
                timestamp, isSyncPoint, effectiveFrameRateCalculator.CurrentFrameRate,
                syncPointFrameRateCalculator.CurrentFrameRate);
        }

        private void LogExcludingFrame(DateTime timestamp, bool isSyncPoint, double evaluatedFrameRate)
        {
            log.Trace("Excluding {0:HH:mm:ss.fffffff}, sync point {1}, effective rate {2:F2}, sync rate: {3:F2}",
                timestamp, isSyncPoint, evaluatedFrameRate, syncPointFrameRateCalculator.CurrentFrameRate);
        }

        private bool ShouldExcludeSyncPoint(double evaluatedSyncPointFrameRate, double evaluatedFrameRate)
        {
            // Both rates must exceed the tolerant limit before a key frame is dropped. A drop
            // forces skipping until the next key frame.
            return evaluatedSyncPointFrameRate > EffectiveLimit && evaluatedFrameRate > EffectiveLimit;
        }

        private bool ShouldExcludeNonSyncPoint(double evaluatedFrameRate)
        {
            // It's important to use the "Current" previously included sync point frame rate so that we've had
            // a chance to include the next sync point frame that can lower the frame rate. So there's no much point
            // trying to evaluate the sync point frame rate if the current is over the limit, i.e. if we exclude it,
            // ever.

            return syncPointFrameRateCalculator.CurrentFrameRate > EffectiveLimit || evaluatedFrameRate > EffectiveLimit;
        }

        private void ThrowIfDecreasingTimestamp(DateTime timestamp)
        {
            // Equal timestamps are also rejected, and with a TimeMediaException rather than the
            // general exception used by the data rate limiter.
            if (timestamp <= latestTimestamp)
            {
                throw new TimeMediaException($"Timestamp {timestamp:HH:mm:ss.fffffff} should be higher " +
                                             $"than latest timestamp {latestTimestamp:HH:mm:ss.fffffff}.");
            }
        }
    }
}
