/*
 * Returns the RmrRoot setting as a string, the same value IServerAdminSettings exposes through its
 * method of that name.
 */
namespace CA.Core.ApplicationSettings
{
    public interface ISecureRemoteAccessRegistrySettings
    {
        string GetRmrRoot();
    }
}
