/*
 * Server capability identifiers; SecureRemoteAccessV2 is the only member and has the value zero.
 */
namespace CA.Core.ApplicationSettings
{
    public enum ServerCapabilityId
    {
        SecureRemoteAccessV2,
    }
}
