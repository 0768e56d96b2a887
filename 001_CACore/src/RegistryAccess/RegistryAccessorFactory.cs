/*
 * Creates accessors for keys of the local machine hive. A key that does not exist, or a machine
 * without a registry, gives an accessor with no values.
 */
using Microsoft.Win32;

namespace CA.Core.RegistryAccess
{
    public class RegistryAccessorFactory
    {
        public IRegistryAccessor CreateLocal(string keyPath) =>
            new RegistryAccessor(OperatingSystem.IsWindows() ? Registry.LocalMachine.OpenSubKey(keyPath) : null);

        private sealed class RegistryAccessor : IRegistryAccessor
        {
            private readonly RegistryKey key;

            public RegistryAccessor(RegistryKey key)
            {
                this.key = key;
            }

            public IDictionary<string, object> GetAllSubValues() =>
                key?.GetValueNames().ToDictionary(name => name, name => key.GetValue(name)) ?? new Dictionary<string, object>();

            public string GetString(string valueName) => key?.GetValue(valueName)?.ToString();
        }
    }
}
