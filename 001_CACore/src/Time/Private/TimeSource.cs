/*
 * Forwards to the operating system's clock and to Task.Delay unchanged, so code that depends on
 * ITimeSource can be given another implementation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CA.Core.Time.Private
{
    public class TimeSource : ITimeSource
    {
        public TimeZoneInfo LocalTimeZoneInfo => TimeZoneInfo.Local;

        public DateTime Now => DateTime.Now;

        public DateTime UtcNow => DateTime.UtcNow;

        public Task DelayAsync(TimeSpan dueTime, CancellationToken ct)
        {
            return Task.Delay(dueTime, ct);
        }
    }
}
