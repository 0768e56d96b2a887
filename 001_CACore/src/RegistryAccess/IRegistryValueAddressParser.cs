/*
 * Turns a registry path plus a value name into a RegistryValueAddress, and joins path fragments.
 */
namespace CA.Core.RegistryAccess
{
    public interface IRegistryValueAddressParser
    {
        RegistryValueAddress Parse(string registryPath, string valueName);
        string Combine(string firstFragment, string secondFragment);
    }
}
