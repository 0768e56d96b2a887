/*
 * Opens or creates keys under a chosen hive and view and returns them as IRegistryKeyWrapper;
 * OpenRegistryKey defaults writable to false unless the caller passes true.
 */
using Microsoft.Win32;

namespace CA.Core.RegistryAccess
{
    public interface IRegistryWrapper
    {
        IRegistryKeyWrapper OpenRegistryKey(RegistryHive registryHive, RegistryView registryView, string keyName, bool writable = false);
        IRegistryKeyWrapper CreateRegistryKey(RegistryHive registryHive, RegistryView registryView, string keyName);
        IRegistryKeyWrapper CreateProtectedRegistryKey(RegistryHive registryHive, RegistryView registryView, string keyName);
    }
}
