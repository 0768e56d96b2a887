/*
 * Runs one command for a component; the second overload also takes the environment, timeouts and
 * termination behaviour for that run.
 */
namespace CA.Core.Components;

public interface IComponentCommandExecutor
{
    Task ExecuteCommandAsync(ComponentCommand command, ComponentContext componentContext, CancellationToken ct);

    Task ExecuteCommandAsync(ComponentCommand command, ComponentContext componentContext, IComponentCommandExecutorSettings settings, CancellationToken ct);
}
