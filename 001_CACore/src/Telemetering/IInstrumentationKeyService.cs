/*
 * Maps a DeploymentEnvironment to its telemetry instrumentation key; nullable annotations are on,
 * so the non-nullable string return promises a value, and being internal, it is reachable only
 * within this assembly.
 */
#nullable enable
using CA.Core.Environments;

namespace CA.Core.Telemetering
{
    internal interface IInstrumentationKeyService
    {
        /// <summary>
        /// Look up instrumentation key from provided DeploymentEnvironment
        /// </summary>
        /// <returns>
        /// Returns instrumentation key
        /// </returns>
        string GetInstrumentationKey(DeploymentEnvironment deploymentEnvironment);
    }
}
