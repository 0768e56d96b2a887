/*
 * Puts reading the current UTC time behind an interface that callers can substitute.
 */
using System;

namespace CA.Core.Time;

public interface IDateTimeWrapper
{
    DateTime UtcNow { get; }
}
