#nullable enable

using System;
using Axis.Core.Contracts;
using Axis.Core.Logging;
using Axis.MediaStreaming.MediaExceptions;
using CA.Core.Text;

namespace Shared.VideoProcessing.MediaFileFormat
{
    /// <summary>
    /// Implementation of <see cref="IMediaFrameDataRateLimiter"/>.
    /// </summary>
    public class MediaFrameDataRateLimiter : IMediaFrameDataRateLimiter
    {
        /// <summary>
        /// Two estimates are kept. The effective one covers only included frames. The sync point
        /// one covers every sync point frame, whether included or excluded.
        /// </summary>
        private readonly DataRateCalculator effectiveDataRateCalculator;
        private readonly DataRateCalculator syncPointDataRateCalculator;
        private readonly uint minimumSyncPointFrameSize;

        private uint limit;

        /// <summary>
        /// True after Reset and after Exclude. Only a sync point frame clears it, so frames are
        /// dropped until the next key frame.
        /// </summary>
        private bool isWaitingForSyncPoint;
        /// <summary>
        /// Reset sets this to DateTime.MinValue, so any later first timestamp passes the strictly
        /// increasing check.
        /// </summary>
        private DateTime latestTimestamp;
        private readonly ILog log = Log.Create();

        /// <summary>
        /// Instantiates an instance.
        /// </summary>
        /// <param name="minimumSyncPointFrameSize">
        /// The minimum size of sync point frames in bytes.
        /// If sync point frames are smaller than this, they will be measured as they would be as large as this.
        /// <para>This is useful for example for avoiding overlooking nonexistent sync point frames caused by
        /// server delays in the video stream becoming low frame rate or near-zero frame rates.</para>
        /// <para>Zero value means that sync point frame sizes are never changed.</para>
        /// </param>
        /// <param name="effectiveSmoothingFactor">
        /// The smoothing factor for the overall effective video frame data rate [0, 1], where
        /// 0 = flat moving average of the effective frame rate, 1 = instantaneous. Default: 0.03
        /// </param>
        /// <param name="syncPointSmoothingFactor">
        /// The smoothing factor for the sync point video frame rate [0, 1],  where
        /// 0 = flat moving average of the sync point frame rate, 1 = instantaneous. Default: 0.3
        /// </param>
        public MediaFrameDataRateLimiter(uint minimumSyncPointFrameSize = 0,
            double effectiveSmoothingFactor = 0.03,
            double syncPointSmoothingFactor = 0.3)
        {
            Parameter.Requires(effectiveSmoothingFactor >= 0);
            Parameter.Requires(effectiveSmoothingFactor <= 1);
            Parameter.Requires(syncPointSmoothingFactor >= 0);
            Parameter.Requires(syncPointSmoothingFactor <= 1);

            effectiveDataRateCalculator = new DataRateCalculator(effectiveSmoothingFactor);
            syncPointDataRateCalculator = new DataRateCalculator(syncPointSmoothingFactor);
            this.minimumSyncPointFrameSize = minimumSyncPointFrameSize;

            log.Debug("Min sync point frame size: {0}", minimumSyncPointFrameSize);

            // Reset starts in the waiting state, so the first frame passed to Include must be a
            // sync point or it throws.
            Reset();
        }

        /// <summary>
        /// Gets or sets the data rate limit for the tracked frames.
        /// </summary>
        public uint Limit
        {
            get => limit;
            set
            {
                log.Debug($"Set video data rate limit: {DataSizeToString.GetByteSizeText(value)}/s");
                limit = value;
            }
        }

        /// <summary>
        /// Gets whether the frame data rate has been limited due to exceeding the limit.
        /// </summary>
        public bool IsDataRateLimited { get; private set; }

        /// <summary>
        /// Include, i.e. allow, a frame into the data rate calculation.
        /// </summary>
        /// <param name="timestamp">The frame timestamp.</param>
        /// <param name="isSyncPoint">True, if the frame is a sync point frame.</param>
        /// <param name="size">The frame size.</param>
        /// <exception cref="GeneralMediaException">If a non-sync point frame is given when waiting for one after
        /// calling <see cref="Exclude"/>.</exception>
        public void Include(DateTime timestamp, bool isSyncPoint, int size)
        {
            ThrowIfDecreasingTimestamp(timestamp);

            // This enforces the ShouldInclude then Include/Exclude protocol. A delta frame after a
            // drop cannot be decoded without its key frame.
            if (isWaitingForSyncPoint && !isSyncPoint)
            {
                throw new GeneralMediaException("Received non sync point when waiting for sync point.");
            }

            isWaitingForSyncPoint = false;

            // Small sync point frames are counted as the minimum size. For example, with a minimum
            // of 5000, a 2000 byte key frame adds 5000 bytes to both estimates. A minimum of zero
            // never changes the size.
            if (isSyncPoint && size < minimumSyncPointFrameSize)
            {
                size = (int)minimumSyncPointFrameSize;
            }

            // Every included frame feeds the effective rate. Only sync points also feed the sync
            // point rate, below.
            effectiveDataRateCalculator.Append(timestamp, size);

            if (isSyncPoint)
            {
                syncPointDataRateCalculator.Append(timestamp, size);
            }

            LogIncludingFrame(timestamp, isSyncPoint, size);

            // Updated last, so the throwing paths above leave the latest timestamp unchanged.
            latestTimestamp = timestamp;
        }

        /// <summary>
        /// Exclude, i.e. deny, a frame into the data rate calculation.
        /// </summary>
        /// <remarks>
        /// Frames after an excluded frame up until the next sync point frame will never be included, i.e. consecutive
        /// calls to <see cref="ShouldInclude"/> will return false.
        /// <para>Thus call <see cref="ShouldInclude"/> to decide whether to include or exclude the frame first, and
        /// then <see cref="Include"/> or <see cref="Exclude"/> it.</para>
        /// </remarks>
        /// <param name="timestamp">The frame timestamp.</param>
        /// <param name="isSyncPoint">True, if the frame is a sync point frame.</param>
        /// <param name="size">The frame size.</param>
        public void Exclude(DateTime timestamp, bool isSyncPoint, int size)
        {
            ThrowIfDecreasingTimestamp(timestamp);

            // The same padding as in Include, so excluded and included key frames are measured
            // alike.
            if (isSyncPoint && size < minimumSyncPointFrameSize)
            {
                size = (int)minimumSyncPointFrameSize;
            }

            // Excluded sync points are still appended. The sync point rate therefore keeps
            // following the stream's key frames even while they are dropped.
            if (isSyncPoint)
            {
                syncPointDataRateCalculator.Append(timestamp, size);
            }

            // The effective rate is only evaluated here, never appended, so dropped frames do not
            // count toward the included data rate.
            var evaluatedDataRate = effectiveDataRateCalculator.EvaluateAppend(timestamp, size);

            LogExcludingFrame(timestamp, isSyncPoint, size, evaluatedDataRate);

            isWaitingForSyncPoint = true;
            // This stays true until Reset, even after frames are included again.
            IsDataRateLimited = true;
            latestTimestamp = timestamp;
        }

        /// <summary>
        /// Returns whether a frame should be excluded or not based on the data rate calculation.
        /// </summary>
        /// <param name="timestamp">The frame timestamp.</param>
        /// <param name="isSyncPoint">True, if the frame is a sync point frame.</param>
        /// <param name="size">The frame size.</param>
        /// <returns>True, if the frame should be included, false if excluded.</returns>
        public bool ShouldInclude(DateTime timestamp, bool isSyncPoint, int size)
        {
            ThrowIfDecreasingTimestamp(timestamp);

            // A sync point clears the waiting state before the decision. If this returns false for
            // a sync point, the caller must still call Exclude, which sets waiting again.
            if (isSyncPoint)
            {
                isWaitingForSyncPoint = false;
            }

            if (isWaitingForSyncPoint)
            {
                return false;
            }

            if (isSyncPoint && size < minimumSyncPointFrameSize)
            {
                size = (int)minimumSyncPointFrameSize;
            }

            // This is the rate the effective estimate would reach if the frame were included. The
            // same padded size is used, so the decision matches what Include would append.
            var evaluatedDataRate = effectiveDataRateCalculator.EvaluateAppend(timestamp, size);

            return ShouldInclude(isSyncPoint, evaluatedDataRate);
        }

        /// <summary>
        /// Resets the limiter to the default state and clear any collected frame data.
        /// </summary>
        public void Reset()
        {
            effectiveDataRateCalculator.Reset();
            syncPointDataRateCalculator.Reset();

            isWaitingForSyncPoint = true;
            latestTimestamp = DateTime.MinValue;
            IsDataRateLimited = false;
        }

        private bool ShouldInclude(bool isSyncPoint, double evaluatedDataRate)
        {
            // A sync point is dropped only when both rates exceed the limit. A delta frame is
            // dropped when either does. Key frames are favoured because dropping one also drops
            // every frame up to the next.
            var excludeSyncPoint = isSyncPoint && ShouldExcludeSyncPoint(evaluatedDataRate);
            var excludeNonSyncPoint = !isSyncPoint && ShouldExcludeNonSyncPoint(evaluatedDataRate);

            return !excludeSyncPoint && !excludeNonSyncPoint;
        }

        private void LogIncludingFrame(DateTime timestamp, bool isSyncPoint, int size)
        {
            log.Trace("Including {0:HH:mm:ss.fffffff}, sync point {1}, size {2}, effective rate {3:F1}, sync rate: {4:F1}",
                timestamp, isSyncPoint, size, effectiveDataRateCalculator.CurrentDataRate,
                syncPointDataRateCalculator.CurrentDataRate);
        }

        private void LogExcludingFrame(DateTime timestamp, bool isSyncPoint, int size, double evaluatedDataRate)
        {
            log.Trace("Excluding {0:HH:mm:ss.fffffff}, sync point {1}, size {2}, evaluated rate {3:F1}, sync rate: {4:F1}",
                timestamp, isSyncPoint, size, evaluatedDataRate, syncPointDataRateCalculator.CurrentDataRate);
        }

        private bool ShouldExcludeSyncPoint(double evaluatedDataRate)
        {
            // It's important to use the "Current" previously included data rate for sync point so that we've had
            // a chance to include frames after it that might lower the sync point data rate. So there's no much point
            // trying to evaluate the sync point data rate if the current is over the limit, i.e. if we exclude it,
            // ever.

            return syncPointDataRateCalculator.CurrentDataRate > Limit && evaluatedDataRate > Limit;
        }

        private bool ShouldExcludeNonSyncPoint(double evaluatedDataRate)
        {
            return syncPointDataRateCalculator.CurrentDataRate > Limit || evaluatedDataRate > Limit;
        }

        private void ThrowIfDecreasingTimestamp(DateTime timestamp)
        {
            // Equal timestamps are rejected as well, so two frames may never share a timestamp.
            if (timestamp <= latestTimestamp)
            {
                throw new GeneralMediaException($"Timestamp {timestamp:HH:mm:ss.fffffff} should be higher than " +
                                                $"latest timestamp {latestTimestamp:HH:mm:ss.fffffff}.");
            }
        }
    }
}
