/*
 * Declares the listening side of an endpoint. TryOpen binds using an id, a certificate, a host
 * name and a port. ConnectionOpened is raised as connections open. Connections can be closed one
 * at a time, all together, or along with the handler.
 */
using CA.Core.WebProxy.TcpConnection;
using System;
using System.Security.Cryptography.X509Certificates;

namespace CA.Core.WebProxy.ProxyEndpointListener;

public interface IProxyEndpointConnectionHandler
{
    string Address { get; }

    event EventHandler<ConnectionOpenedEventArgs> ConnectionOpened;

    void Close();

    void CloseAllConnections();

    void CloseConnection(ITcpConnection tcpConnection);

    bool TryOpen(Guid id, X509Certificate2 certificate, string hostName, int portNumber);
}
