/*
 * Wraps one TCP connection, to the local client or to a remote device, with an optional TLS layer.
 * One Open overload adopts an accepted TcpClient and authenticates as TLS server; the other
 * connects out, optionally through a proxy and from a link-local source address, and authenticates
 * as TLS client. Reads and writes go through GetStream, which prefers the TLS stream once it
 * exists. Open has to run before ReadTimeout, ReadAsync or the Write methods, since they use the
 * streams it sets, and open failures surface as OpenTcpConnectionException with FailedToConnect.
 */
using Axis.Core.Logging;
using CA.Core.Telemetering;
using CA.Core.Telemetering.ExceptionStatistics;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace CA.Core.WebProxy.TcpConnection;

/// <summary>
/// Tcp connection.
/// </summary>
internal class TcpConnection : ITcpConnection
{
    /// <summary>
    /// Group under which failures of the Connected check are counted.
    /// </summary>
    private const string ExceptionStatisticsGroupId = "WebProxyTcpConnection";
    private const string LinkLocalIpv4Prefix = "169.254.";
    private readonly IExceptionStatisticsService exceptionStatisticsService;

    private TcpClient tcpClient;
    private NetworkStream networkStream;
    private SslStream sslStream;
    /// <summary>
    /// Reused by every ReadAsync call, which caps a single read at 8192 bytes.
    /// </summary>
    private byte[] requestBuffer = new byte[8192];

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="exceptionStatisticsService">Exception statistics service instance.</param>
    /// <param name="proxyConnectionId">Web proxy connection id instance.</param>
    public TcpConnection(IExceptionStatisticsService exceptionStatisticsService, WebProxyConnectionId proxyConnectionId)
    {
        this.exceptionStatisticsService = exceptionStatisticsService;
        ProxyConnectionId = proxyConnectionId;
    }

    public WebProxyConnectionId ProxyConnectionId { get; set; }

    /// <summary>
    /// Get tcp connection status.
    /// </summary>
    public bool Connected => IsConnected();

    /// <summary>
    /// Read timeout.
    /// </summary>
    public int ReadTimeout
    {
        // Reads and sets the timeout on the plain stream, which the TLS stream also reads through;
        // both accessors require Open first.
        get
        {
            return networkStream.ReadTimeout;
        }
        set
        {
            networkStream.ReadTimeout = value;
        }
    }

    /// <summary>
    /// Open tcp connection. Used by the local host.
    /// </summary>
    /// <param name="client">TCP client.</param>
    /// <param name="isHttps">HTTPS indicator.</param>
    /// <param name="certificate">Local host proxy server certificate. Used only if isHttps is true.</param>
    public void Open(TcpClient client, bool isHttps, X509Certificate2 certificate)
    {
        try
        {
            tcpClient = client;
            networkStream = client.GetStream();

            if (isHttps)
            {
                Log.Debug($"Setting up secure connection {ProxyConnectionId}");
                // With leaveInnerStreamOpen false, disposing the TLS stream also closes the
                // network stream beneath it.
                sslStream = new SslStream(networkStream, false, null, null);
                // Server handshake with the given certificate, TLS 1.2 only, no client certificate
                // requested and no revocation check.
                sslStream.AuthenticateAsServer(certificate, false, 
                    SslProtocols.Tls12
                    , false);
            }
        }
        catch (AuthenticationException e)
        {
            // AuthenticationException is caught first so TLS failures get their own message; the
            // other caught exceptions are wrapped alike with FailedToConnect.
            throw new OpenTcpConnectionException($"TLS authentication failed for connection {ProxyConnectionId}.", ErrorCode.FailedToConnect, e);
        }
        catch (ArgumentException e)
        {
            throw new OpenTcpConnectionException($"Failed to establish connection {ProxyConnectionId}, see inner exception.", ErrorCode.FailedToConnect, e);
        }
        catch (InvalidOperationException e)
        {
            throw new OpenTcpConnectionException($"Failed to establish connection {ProxyConnectionId}, see inner exception.", ErrorCode.FailedToConnect, e);
        }
        catch (NotSupportedException e)
        {
            throw new OpenTcpConnectionException($"Failed to establish connection {ProxyConnectionId}, see inner exception.", ErrorCode.FailedToConnect, e);
        }
        catch (Exception e) when (e.IsNotFatal())
        {
            throw new OpenTcpConnectionException($"Failed to establish connection {ProxyConnectionId}, see inner exception.", ErrorCode.FailedToConnect, e);
        }
    }

    /// <summary>
    /// Open tcp connection. Used by the remote host.
    /// </summary>
    /// <param name="hostConnectionInfo">Host connection informatation instance.</param>
    /// <param name="certificateValidationCallback">Callback to validate remote TLS certificates.</param>
    public void Open(HostConnectionInfo hostConnectionInfo, RemoteCertificateValidationCallback certificateValidationCallback)
    {
        // Without a host name this returns without throwing and leaves the connection unopened.
        if (string.IsNullOrEmpty(hostConnectionInfo?.HostName))
        {
            Log.Warn("Could not open new TCP connection, missing host connection info.");
            return;
        }

        string debugHostName = string.Empty;
        try
        {
            tcpClient = new TcpClient();
            // The source address is bound before Connect, since a socket cannot be bound once it
            // is connected.
            if (IsLinkLocal(hostConnectionInfo.HostName))
            {
                // The source address must be of the target's family: IPv4 for "169.254.", else IPv6.
                var family = hostConnectionInfo.HostName.StartsWith(LinkLocalIpv4Prefix, StringComparison.Ordinal) ? AddressFamily.InterNetwork : AddressFamily.InterNetworkV6;
                RebindLinkLocalSocket(hostConnectionInfo.InterfaceId, family);
            }

            string hostName = hostConnectionInfo.HostName;
            int port = hostConnectionInfo.Port;
            string scheme = hostConnectionInfo.IsHttps ? Uri.UriSchemeHttps : Uri.UriSchemeHttp;
            var proxyAddress = hostConnectionInfo.O3CProxyAddress;

            if (!string.IsNullOrWhiteSpace(proxyAddress))
            {
                var httpScheme = Uri.UriSchemeHttp + Uri.SchemeDelimiter;
                try
                {
                    var proxyUri = proxyAddress.StartsWith(httpScheme, StringComparison.CurrentCulture)
                        ? new Uri(proxyAddress)
                        : new Uri(httpScheme + proxyAddress);
                    hostName = proxyUri.Host;
                    port = proxyUri.Port;
                    // The scheme only feeds the debug text below; TLS use still follows IsHttps.
                    scheme = Uri.UriSchemeHttp;
                    Log.Debug("Using proxy {0} for TCP channel {1}", proxyAddress, proxyUri);
                }
                catch (UriFormatException e)
                {
                    Log.Warn($"Failed to parse proxy uri: {proxyAddress} Error: {e}");
                }
            }

            debugHostName = $"{scheme}://{hostName}:{port}";

            Log.Debug($"Setting up connection to remote host {ProxyConnectionId}: {debugHostName}");
            tcpClient.Connect(hostName, port);

            networkStream = tcpClient.GetStream();

            if (hostConnectionInfo.IsHttps)
            {
                sslStream = new SslStream(networkStream, false, certificateValidationCallback, null);
                Log.Debug($"Authenticating as client {ProxyConnectionId}: {debugHostName}");
                // The TLS target name stays the device's HostName even through a proxy, so the
                // certificate is checked against the device, by the given callback, with
                // revocation checking on.
                sslStream.AuthenticateAsClient(hostConnectionInfo.HostName, null, 
                    SslProtocols.Tls12
                    , true);
            }
        }
        catch (AuthenticationException e)
        {
            // Same mapping as the server-side Open, with the target in the message once it has
            // been worked out.
            throw new OpenTcpConnectionException($"TLS authentication failed for connection {ProxyConnectionId}.", ErrorCode.FailedToConnect, e);
        }
        catch (ArgumentException e)
        {
            throw new OpenTcpConnectionException($"Failed to open connection {ProxyConnectionId}: {debugHostName}, see inner exception.", ErrorCode.FailedToConnect, e);
        }
        catch (InvalidOperationException e)
        {
            throw new OpenTcpConnectionException($"Failed to open connection {ProxyConnectionId}: {debugHostName}, see inner exception.", ErrorCode.FailedToConnect, e);
        }
        catch (NotSupportedException e)
        {
            throw new OpenTcpConnectionException($"Failed to open connection {ProxyConnectionId}: {debugHostName}, see inner exception.", ErrorCode.FailedToConnect, e);
        }
        catch (Exception e) when (e.IsNotFatal())
        {
            throw new OpenTcpConnectionException($"Failed to open connection {ProxyConnectionId}: {debugHostName}, see inner exception.", ErrorCode.FailedToConnect, e);
        }
    }

    /// <summary>
    /// Close tcp connection.
    /// </summary>
    public void Close()
    {
        // Does nothing when no client has been set.
        if (tcpClient == null)
        {
            return;
        }

        tcpClient.Close();
        Log.Debug($"Closed connection {ProxyConnectionId}.");
    }

    /// <summary>
    /// Read from the stream until stream is empty.
    /// </summary>
    /// <returns>Received byte array task.</returns>
    public async Task<byte[]> ReadAsync()
    {
        // Performs a single read, not a loop: a message longer than 8192 bytes, or one split by
        // the network, arrives over several calls. Zero bytes means the peer closed the stream and
        // is raised as ReadTcpConnectionException; the returned array is a copy, so the next read
        // cannot overwrite it.
        int numBytes = await GetStream().ReadAsync(requestBuffer.AsMemory(0, requestBuffer.Length));
        if (numBytes == 0)
        {
            throw new ReadTcpConnectionException("Received 0 bytes from stream.");
        }
        return requestBuffer.Take(numBytes).ToArray();
    }

    /// <summary>
    /// Write to the stream, using the underlying transport.
    /// </summary>
    /// <param name="buffer">Buffer to write.</param>
    public void Write(byte[] buffer)
    {
        var stream = GetStream();
        // A non-writable stream drops the buffer with only a debug log; no exception tells the
        // caller.
        if (!stream.CanWrite)
        {
            Log.Debug($"Tried to write {buffer.Length} bytes to non writable stream of connection {ProxyConnectionId}");
            return;
        }

        stream.Write(buffer, 0, buffer.Length);
    }

    /// <summary>
    /// Write to the stream, using the underlying transport, asynchronously.
    /// </summary>
    /// <param name="buffer">Buffer to write.</param>
    /// <returns>Write task.</returns>
    public async Task WriteAsync(byte[] buffer)
    {
        var stream = GetStream();
        if (!stream.CanWrite)
        {
            Log.Debug($"Tried to write {buffer.Length} bytes to non writable stream of connection {ProxyConnectionId}");
            return;
        }

        await stream.WriteAsync(buffer.AsMemory(0, buffer.Length));
    }

    private Stream GetStream()
    {
        // Once TLS is set up, all traffic must go through sslStream; writing to networkStream
        // directly would bypass encryption.
        if (sslStream != null)
        {
            return sslStream;
        }
        return networkStream;
    }

    private static bool IsLinkLocal(string hostname)
    {
        // A textual prefix check: "169.254." for IPv4 and "fe80:" in any case for IPv6. Host names
        // that merely resolve to such addresses are not detected.
        return hostname != null && (hostname.StartsWith(LinkLocalIpv4Prefix, StringComparison.Ordinal) || hostname
            .ToLower(CultureInfo.InvariantCulture).StartsWith("fe80:", StringComparison.Ordinal));
    }

    // Try to bind socket to a local address of the target's family on the right network interface.
    // This is needed because link local addresses are ambiguous and may exist
    // on different interfaces that are not connected to each other.
    private void RebindLinkLocalSocket(string interfaceId, AddressFamily family)
    {
        // Without an interface id the socket stays unbound and Connect picks the source address
        // itself.
        if (string.IsNullOrEmpty(interfaceId))
        {
            Log.Warn($"Failed to rebind link-local socket: Interface ID was null or empty.");
            return;
        }

        try
        {
            // Finds the interface by exact Id, then takes its first unicast address of the given
            // family that is not loopback; for IPv6 its link-local one, which carries the interface
            // as its scope.
            var networkInterface = NetworkInterface.GetAllNetworkInterfaces()
                ?.FirstOrDefault(networkInterface => networkInterface != null && networkInterface
                    .Id != null && networkInterface.Id.Equals(interfaceId, StringComparison.Ordinal));
            var sourceAddress = networkInterface?.GetIPProperties()?.UnicastAddresses?.FirstOrDefault(source =>
                source?.Address != null
                && source.Address.AddressFamily == family
                && (family == AddressFamily.InterNetwork || source.Address.IsIPv6LinkLocal)
                && !source.Address.Equals(IPAddress.Loopback));
            if (sourceAddress == null)
            {
                // The warning names which lookup came up empty, the interface or an address on it.
                Log.Warn($"Failed to rebind link-local socket: {(networkInterface == null ? "Network interface" : "Source address")} not found!");
                return;
            }

            if (tcpClient?.Client == null)
            {
                Log.Warn($"Failed to rebind link-local socket: TCP client was null.");
                return;
            }

            // Port 0 lets the system choose the local port.
            tcpClient.Client.Bind(new IPEndPoint(sourceAddress.Address, 0));
            Log.Debug($"Rebound link-local socket.\n(Source address: {sourceAddress.Address})");
        }
        catch (Exception e) when (e.IsNotFatal())
        {
            // Unlike the missing-data cases above, exceptions are logged and rethrown, and Open
            // then wraps them in OpenTcpConnectionException.
            Log.Warn($"Failed to open link-local TcpConnection: {e}");
            throw;
        }
    }

    private bool IsConnected()
    {
        try
        {
            // TcpClient.Connected reports the state as of the last I/O operation, not a live probe
            // of the peer.
            return tcpClient?.Connected ?? false;
        }
        catch (Exception e)
        {
            Log.Warn($"Failed to get value of TCP client 'Connected' property: {e}");
            // The group is registered before the exception is added under it.
            exceptionStatisticsService?.AddGroup(TelemetryCategory.WebProxy, ExceptionStatisticsGroupId);
            exceptionStatisticsService?.AddException(ExceptionStatisticsGroupId, e);
            return false;
        }
    }
}
