/*
 * Tells which environment this deployment runs in.
 */
namespace CA.Core.Environments
{
    public interface IDeploymentEnvironmentProvider
    {
        DeploymentEnvironment GetDeploymentEnvironment();
    }
}
