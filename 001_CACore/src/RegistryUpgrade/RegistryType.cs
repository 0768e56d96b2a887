/*
 * Names the three registry scopes that each keep their own version number.
 */
namespace CA.Core.RegistryUpgrade
{
    public enum RegistryType
    {
        ServerRegistryLocalMachine,
        ClientRegistryCurrentUser,
        ClientRegistryLocalMachine
    }
}
