/*
 * A component command ended with a non-zero exit code or was terminated (cancelled or timed out).
 */
namespace CA.Core.Components;

public class ComponentCommandException : Exception
{
    public ComponentCommandException(int exitCode, string message, string standardError, bool cancelled, bool timedOut)
        : base(message)
    {
        ExitCode = exitCode;
        StandardError = standardError;
        Cancelled = cancelled;
        TimedOut = timedOut;
    }

    public int ExitCode { get; }

    public string StandardError { get; }

    public bool Cancelled { get; }

    public bool TimedOut { get; }
}

/// <summary>
/// A component command could not be started.
/// </summary>
public class FaultedComponentInstallationException : Exception
{
    public FaultedComponentInstallationException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
