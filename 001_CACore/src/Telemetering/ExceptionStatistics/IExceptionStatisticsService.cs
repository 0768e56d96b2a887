/*
 * Declares a telemetry source that gathers exceptions into named groups, each tied to a category
 * and optionally skipping listed exception types, and that maps an exception to a problem id.
 */
using System;
using System.Collections.Generic;

namespace CA.Core.Telemetering.ExceptionStatistics;

public interface IExceptionStatisticsService : ITelemetrySource
{
    void AddGroup(
        TelemetryCategory category,
        string groupId,
        IEnumerable<Type> excludedExceptions = null);

    void AddException(string groupId, Exception exception, string method = null);

    int GetExceptionProblemId(Exception exception);
}
