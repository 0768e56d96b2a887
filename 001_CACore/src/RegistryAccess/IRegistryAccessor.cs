/*
 * Reads the values of one registry key.
 */
namespace CA.Core.RegistryAccess
{
    public interface IRegistryAccessor
    {
        IDictionary<string, object> GetAllSubValues();

        string GetString(string valueName);
    }
}
