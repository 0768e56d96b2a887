/*
 * Gives the host name and the local host name of this machine.
 */
namespace CA.Core.Net;

public interface INetworkConfigurationInformationService
{
    string Hostname { get; }

    string LocalHost { get; }
}
