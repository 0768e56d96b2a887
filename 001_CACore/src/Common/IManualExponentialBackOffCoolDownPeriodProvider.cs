/*
 * A cool-down period that the caller advances with IncrementPeriod and clears with Reset.
 */
namespace CA.Core.Common
{
    using System;

    public interface IManualExponentialBackOffCoolDownPeriodProvider
    {
        TimeSpan CurrentCooldownPeriod { get; }

        void IncrementPeriod();

        void Reset();
    }
}
