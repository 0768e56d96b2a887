/*
 * Reads and writes the stored registry version number for each RegistryType.
 */
namespace CA.Core.RegistryUpgrade
{
    public interface IVersionNumberAccessor
    {
        int GetVersion(RegistryType registryType);
        void SetVersion(int versionNumber, RegistryType registryType);
    }
}
