/*
 * The environment a deployment runs in.
 */
namespace CA.Core.Environments
{
    public enum DeploymentEnvironment
    {
        Production,
        Test,
        Development
    }
}
