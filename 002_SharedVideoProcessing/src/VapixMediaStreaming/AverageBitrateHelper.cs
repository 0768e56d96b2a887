/*
 * Converts between a storage budget in GB, a retention time and an average bitrate in kbit/s,
 * counting 1 GB as 1024 × 1024 × 8 kbit. Retention is capped at 3652 days before either
 * conversion.
 */
namespace Shared.VideoProcessing.VapixMediaStreaming {
    using System;

    public static class AverageBitrateHelper {
        private const int DefaultMaxAverageBitrateKbit = 100_000;

        private const int MaxRetentionTimeDays = 3652;

        public static int CalculateAverageBitrate(
            int maxStorageSpaceGB,
            int? maxAverageBitrateKbit,
            TimeSpan retentionTime) {
            // Example: 100 GB over one day gives 838,860,800 / 86,400 ≈ 9709 kbit/s. That is then
            // capped by the given maximum, or by 100,000 when none is given.
            var averageBitrateFromStorageSpace = (int)(maxStorageSpaceGB * (1024d * 1024 * 8) / EnsureValidRetentionTime(retentionTime).TotalSeconds);
            return Math.Min(maxAverageBitrateKbit.GetValueOrDefault(DefaultMaxAverageBitrateKbit), averageBitrateFromStorageSpace);
        }

        public static int CalculateMaxStorageSpace(int averageBitrateKbit, TimeSpan retentionTime) {
            return (int)(averageBitrateKbit * EnsureValidRetentionTime(retentionTime).TotalSeconds / (1024d * 1024 * 8));
        }

        public static TimeSpan EnsureValidRetentionTime(TimeSpan retentionTime) {
            return TimeSpan.FromDays(Math.Min(MaxRetentionTimeDays, retentionTime.TotalDays));
        }
    }
}
