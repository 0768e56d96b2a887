/*
 * Declares a listener that is started and stopped and accepts connections through the Begin/End
 * asynchronous pattern. Its bound state and port are nullable, so an unknown value is distinct
 * from false or zero.
 */
using CA.Core.WebProxy.TcpConnection;
using System;

namespace CA.Core.WebProxy.ProxyEndpointListener;

public interface IProxyEndpointListener
{
    bool? ServerIsBound { get; }

    int? Port { get; }

    void Start();

    void Stop();

    IAsyncResult BeginAcceptTcpConnection(AsyncCallback callback, object state);

    ITcpConnection EndAcceptTcpConnection(IAsyncResult asyncResult);
}
