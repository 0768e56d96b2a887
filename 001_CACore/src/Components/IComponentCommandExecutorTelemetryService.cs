/*
 * Sends the outcome of one component command run to telemetry.
 */
namespace CA.Core.Components;

public interface IComponentCommandExecutorTelemetryService
{
    void SendToTelemetry(ComponentCommandExecutionResult executionResult);
}
