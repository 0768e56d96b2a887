/*
 * Builds the environment variables for a component's commands and expands strings in that
 * component's context.
 */
namespace CA.Core.Components;

public interface IComponentEnvironmentVariableService
{
    IDictionary<string, string> CreateComponentEnvironment(ComponentContext componentContext);

    string ExpandString(string path, ComponentContext componentContext);
}
