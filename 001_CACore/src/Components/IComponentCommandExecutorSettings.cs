namespace CA.Core.Components;

public interface IComponentCommandExecutorSettings
{
    IDictionary<string, string>? EnvironmentVariables { get; }

    bool ShouldTerminateWhenAcsTerminates { get; }

    TimeSpan ExecutionTimeout { get; }

    TimeSpan ExecutionTerminationTimeout { get; }

    TimeSpan CancellationCheckInterval { get; }

    TimeSpan StandardErrorAndOutputWaitTimeout { get; }
}

/// <summary>
/// The settings a component command runs with when the caller gives none.
/// </summary>
public interface IComponentCommandExecutorDefaultSettings : IComponentCommandExecutorSettings
{
}
