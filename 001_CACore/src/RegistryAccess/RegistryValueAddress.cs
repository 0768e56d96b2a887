/*
 * Where a registry value lives: hive, key path below the hive, and value name.
 */
using Microsoft.Win32;

namespace CA.Core.RegistryAccess
{
    public sealed record RegistryValueAddress(RegistryHive Hive, string KeyName, string ValueName);
}
