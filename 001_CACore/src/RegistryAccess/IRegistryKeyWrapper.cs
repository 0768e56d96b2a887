/*
 * Wraps one registry key for reading, writing, listing and deleting values and subkeys; OpenSubKey
 * hands back another IDisposable wrapper, which needs its own disposal apart from its parent.
 */
using System;

using Microsoft.Win32;

namespace CA.Core.RegistryAccess
{
    public interface IRegistryKeyWrapper : IDisposable
    {
        string Name { get; }
        object GetValue(string keyName);
        RegistryValueKind GetValueKind(string keyName);
        string[] GetSubKeys();
        string[] GetValueNames();
        void SetValue(string keyName, object value, RegistryValueKind valueKind);
        void DeleteSubKeyTree(string subKeyName, bool throwOnMissingSubKey);
        void DeleteValue(string valueName, bool throwOnMissingSubKey);
        IRegistryKeyWrapper OpenSubKey(string name);
    }
}
