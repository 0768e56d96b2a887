/*
 * Factory delegate that creates an automatic cool-down period provider from an initial period and
 * an upper limit.
 */
namespace CA.Core.Common
{
    using System;

    public delegate IAutomaticExponentialBackOffCoolDownPeriodProvider AutomaticExponentialBackOffCoolDownPeriodProviderHandler(TimeSpan initialCooldownPeriod, TimeSpan maxCooldownLimit);
}
