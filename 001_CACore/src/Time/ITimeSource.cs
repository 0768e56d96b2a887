/*
 * Puts the clock and waiting behind one interface: the local time zone, the current local and UTC
 * times, and a delay that a token can cancel. Time-dependent code can then read the time and wait
 * through a single injectable source.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CA.Core.Time
{
    public interface ITimeSource
    {
        /// <summary>
        /// Gets the <see cref="TimeZoneInfo"/> of the operating system.
        /// </summary>
        TimeZoneInfo LocalTimeZoneInfo { get; }

        /// <summary>
        /// Gets the time in local time.
        /// </summary>
        DateTime Now { get; }

        /// <summary>
        /// Gets the time in UTC.
        /// </summary>
        DateTime UtcNow { get; }

        Task DelayAsync(TimeSpan dueTime, CancellationToken ct);
    }
}
