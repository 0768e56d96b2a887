/*
 * Reads, sets and removes environment variables at a chosen scope (process, user or machine);
 * TryGet returns whether a value was found.
 */
namespace CA.Core.OS
{
    public interface IEnvironmentVariableService
    {
        bool TryGetEnvironmentVariable(string varName, EnvironmentVariableTarget target, out string value);

        void SetEnvironmentVariable(string varName, string value, EnvironmentVariableTarget target);

        void UnsetEnvironmentVariable(string varName, EnvironmentVariableTarget target);
    }
}
