/*
 * Fixed short key strings for server discovery properties over mDNS; each getter returns the same
 * literal on every call.
 */
namespace CA.Core.ApplicationSettings
{
    public static class ServerDiscoveryKeys
    {
        public static string MdnsPropertyKeyServerName => "srv-name";

        public static string MdnsPropertyKeyProtocolVersion => "prot-ver";

        public static string MdnsPropertyKeyProductVersion => "prod-ver";

        public static string MdnsPropertyKeyServerId => "srv-id";

        public static string MdnsPropertyKeyInventoryId => "inv-id";
    }
}
