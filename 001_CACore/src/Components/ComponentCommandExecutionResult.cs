/*
 * How one component command run ended, as handed to telemetry: exit code (null when unknown),
 * duration, cancellation and timeout flags, standard error, the exception caught and the process
 * environment.
 */
namespace CA.Core.Components;

public sealed record ComponentCommandExecutionResult(
    CommandType CommandType,
    ComponentContext ComponentContext,
    int? ExitCode,
    long ElapsedMilliseconds,
    bool Cancelled,
    bool TimedOut,
    string? StandardError,
    Exception? CaughtException,
    IDictionary<string, string>? EnvironmentVariables);
