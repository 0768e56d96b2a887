/*
 * Holds one registry version number each for the server and both client scopes.
 */
namespace CA.Core.RegistryUpgrade
{
    public interface IRegistryVersionNumbers
    {
        int ServerVersion { get; }
        int ClientCurrentUserVersion { get; }
        int ClientLocalMachineVersion { get; }
    }
}
