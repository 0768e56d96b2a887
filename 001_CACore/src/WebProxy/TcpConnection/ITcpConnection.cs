/*
 * Declares one proxy TCP connection. It is opened either from an accepted client, optionally over
 * HTTPS with a certificate, or outward to a host with a certificate validation callback. After
 * opening, it is read and written as whole byte arrays, with a settable read timeout.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace CA.Core.WebProxy.TcpConnection;

public interface ITcpConnection
{
    WebProxyConnectionId ProxyConnectionId { get; }

    bool Connected { get; }

    int ReadTimeout { get; set; }

    void Open(TcpClient client, bool isHttps, X509Certificate2 certificate);

    void Open(HostConnectionInfo hostConnectionInfo, RemoteCertificateValidationCallback certificateValidationCallback);

    void Close();

    Task<byte[]> ReadAsync();

    void Write(byte[] buffer);

    Task WriteAsync(byte[] buffer);
}
