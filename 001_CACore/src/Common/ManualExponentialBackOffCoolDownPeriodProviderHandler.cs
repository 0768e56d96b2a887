/*
 * Factory delegate that creates a manual provider from an initial period and a maximum limit.
 */
namespace CA.Core.Common
{
    using System;

    public delegate IManualExponentialBackOffCoolDownPeriodProvider ManualExponentialBackOffCoolDownPeriodProviderHandler(TimeSpan initialCoolDownPeriod, TimeSpan maxPeriodLimit);
}
