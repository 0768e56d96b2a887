/*
 * UDP port number used for server status events.
 */
namespace CA.Core.ApplicationSettings
{
    public interface IServerStatusEventConfig
    {
        int UdpPort { get; }
    }
}
