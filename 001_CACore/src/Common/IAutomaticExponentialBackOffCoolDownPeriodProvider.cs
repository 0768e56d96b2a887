/*
 * Returns the next cool-down period, using the current UTC time supplied by the caller.
 */
namespace CA.Core.Common
{
    using System;

    public interface IAutomaticExponentialBackOffCoolDownPeriodProvider
    {
        TimeSpan GetNextCooldownPeriod(DateTime utcNow);
    }
}
