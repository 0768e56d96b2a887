/*
 * Two mDNS service names: an internal form and a full form.
 */
namespace CA.Core.ApplicationSettings
{
    public interface IServerDiscoveryNames
    {
        string MdnsServiceNameInternal { get; }

        string MdnsServiceNameFull { get; }
    }
}
