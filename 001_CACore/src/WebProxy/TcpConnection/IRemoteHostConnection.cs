/*
 * A connection from the proxy to a remote host.
 */
namespace CA.Core.WebProxy.TcpConnection;

public interface IRemoteHostConnection : ITcpConnection
{
}
