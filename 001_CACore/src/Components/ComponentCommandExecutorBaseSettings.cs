/*
 * Settings for running component commands, with the defaults a run uses unless a caller sets
 * others: no extra environment variables, termination with the server, a 60 s execution timeout
 * checked every 5 s, and 10 s to wait for termination and for the end of the output streams.
 */
namespace CA.Core.Components;

public class ComponentCommandExecutorBaseSettings : IComponentCommandExecutorSettings
{
    public IDictionary<string, string>? EnvironmentVariables { get; init; }

    public bool ShouldTerminateWhenAcsTerminates { get; init; } = true;

    public TimeSpan ExecutionTimeout { get; init; } = TimeSpan.FromSeconds(60);

    public TimeSpan ExecutionTerminationTimeout { get; init; } = TimeSpan.FromSeconds(10);

    public TimeSpan CancellationCheckInterval { get; init; } = TimeSpan.FromSeconds(5);

    public TimeSpan StandardErrorAndOutputWaitTimeout { get; init; } = TimeSpan.FromSeconds(10);
}
