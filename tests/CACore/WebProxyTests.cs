/*
 * Exercises the web proxy's parts one at a time and then together. It covers the request validator
 * and its error codes, the error page generator, header editing on a parsed message, and outbound
 * connections bound to one interface. The last test runs a relay loop: it validates what a browser
 * socket sends, then either answers with an error page or forwards the request to a local HTTP
 * server with Host rewritten and passes the reply back. Both relay calls share one browser socket
 * and one accepted TcpConnection, so they must run in order.
 */
using System.ComponentModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using CA.Core.WebProxy;
using CA.Core.WebProxy.TcpConnection;
using Tests.Helpers;
using Xunit;

namespace Tests.CACore;

public class WebProxyTests
{
    [Fact]
    public void RequestWithoutLineBreaksIsRejectedWithItsErrorCode()
    {
        var validator = new WebProxyRequestValidationService();

        // The validator is expected to treat an unterminated request line as an over-long URI and
        // an unterminated header line as an over-long header field, however short the input is.
        var uri = Assert.Throws<InvalidWebProxyRequestException>(() => validator.ValidateRequest(Encoding.ASCII.GetBytes("GET /very/long")));
        var header = Assert.Throws<InvalidWebProxyRequestException>(() => validator.ValidateRequest(Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: a")));

        Assert.Equal(WebProxyRequestErrorCode.TooLongUri, uri.ErrorCode);
        Assert.Equal(WebProxyRequestErrorCode.TooLongHeaderField, header.ErrorCode);
        // A complete header block ending in a blank line passes, and so does a line-break-free
        // buffer that is not shaped like a request line.
        validator.ValidateRequest(Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: a\r\n\r\n"));
        validator.ValidateRequest(Encoding.ASCII.GetBytes("binary data"));
    }

    [Fact]
    public void ErrorResponseCountsEncodedBodyBytes()
    {
        string response = Encoding.UTF8.GetString(new WebErrorPageService().GenerateErrorResponse("404 Not Found", "Missing", "Café"));
        // The body starts after the first blank line. Content-Length must count its UTF-8 bytes,
        // and "Café" has one byte more than characters because é takes two.
        int split = response.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        string body = response[(split + 4)..];

        Assert.StartsWith("HTTP/1.1 404 Not Found\r\n", response);
        Assert.Contains($"Content-Length: {Encoding.UTF8.GetByteCount(body)}\r\n", response);
        Assert.Contains("Café", body);
    }

    [Fact]
    public void MessageHeadersAreReadAndEdited()
    {
        byte[] raw = Encoding.ASCII.GetBytes("POST /x HTTP/1.1\r\nHost: cam\r\nContent-Length: 4\r\n\r\nbody");
        var message = new WebProxyMessage(raw, isRequest: true);

        // The header name is matched regardless of case and its value parsed as an int.
        Assert.True(message.TryGetHeaderValue("content-length", out int length));
        Assert.Equal(4, length);
        // As the expected bytes show, overwrite replaces Host in place, removal drops the whole
        // line, a new header goes after the existing ones, and the body is left as it was.
        message.AddHeader("Host", "proxy", overwrite: true);
        message.RemoveHeader("Content-Length");
        message.AddHeader("Via", "acs");

        Assert.Equal("POST /x HTTP/1.1\r\nHost: proxy\r\nVia: acs\r\n\r\nbody", Encoding.ASCII.GetString(message.GetByteArray()));
        // For a response, ResponseStatus is the code taken from the status line.
        Assert.Equal("404", new WebProxyMessage(Encoding.ASCII.GetBytes("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\n\r\n"), isRequest: false).ResponseStatus);
    }

    [Fact]
    public async Task RemoteHostOnALinkLocalIpv6AddressIsReachedFromItsInterface()
    {
        // Takes the first link-local IPv6 address on any interface; First throws when the machine
        // has none, so the test needs one.
        var (nic, address) = NetworkInterface.GetAllNetworkInterfaces()
            .SelectMany(n => n.GetIPProperties().UnicastAddresses.Select(a => (n, a.Address)))
            .First(x => x.Address.IsIPv6LinkLocal);
        // Port 0 lets the system pick a free port, read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.IPv6Any, 0);
        listener.Start();
        var remote = new RemoteHostConnection(null, new WebProxyConnectionId(Guid.NewGuid()));

        // An IPAddress built from bytes alone carries no scope id, so the link-local target can
        // only be reached through the interface named by InterfaceId.
        remote.Open(new HostConnectionInfo { HostName = new IPAddress(address.GetAddressBytes()).ToString(), Port = ((IPEndPoint)listener.LocalEndpoint).Port, InterfaceId = nic.Id }, null);
        using var accepted = await listener.AcceptTcpClientAsync();

        // Only the address bytes are compared, so the scope id on the accepted endpoint does not
        // matter.
        Assert.Equal(address.GetAddressBytes(), ((IPEndPoint)accepted.Client.RemoteEndPoint).Address.GetAddressBytes());
        remote.Close();
        listener.Stop();
    }

    [Fact]
    public async Task ProxyRelaysARequestWithItsHostRewrittenAndAnswersAnOverLongOneWithItsErrorPage()
    {
        using var device = new LocalHttpServer("camera reply");
        var proxyListener = new TcpListener(IPAddress.Loopback, 0);
        proxyListener.Start();
        using var browser = new TcpClient();
        // The browser connects before the accept, so the proxy side wraps this very socket; the
        // listener is stopped once that one connection is taken.
        await browser.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)proxyListener.LocalEndpoint).Port);
        var client = new TcpConnection(null, new WebProxyConnectionId(Guid.NewGuid()));
        client.Open(await proxyListener.AcceptTcpClientAsync(), false, null);
        proxyListener.Stop();

        // Each step does a single read, which the short messages here fit in. A rejected request
        // never opens a remote connection, and an accepted one gets a fresh RemoteHostConnection
        // that is closed after one reply.
        async Task<string> Relay(string request)
        {
            await browser.GetStream().WriteAsync(Encoding.ASCII.GetBytes(request));
            byte[] received = await client.ReadAsync();
            try
            {
                new WebProxyRequestValidationService().ValidateRequest(received);
            }
            catch (InvalidWebProxyRequestException e)
            {
                // The status line text is the Description attribute on the error code's enum
                // field; for TooLongUri it must be "414 URI Too Long", as the last assertion
                // expects.
                string status = typeof(WebProxyRequestErrorCode).GetField(e.ErrorCode.ToString()).GetCustomAttribute<DescriptionAttribute>().Description;
                client.Write(new WebErrorPageService().GenerateErrorResponse(status, "Refused", e.Message));
                return Encoding.UTF8.GetString(await ReadAsync(browser));
            }
            var message = new WebProxyMessage(received, isRequest: true);
            message.AddHeader("Host", $"127.0.0.1:{device.Port}", overwrite: true);
            var remote = new RemoteHostConnection(null, new WebProxyConnectionId(Guid.NewGuid()));
            remote.Open(new HostConnectionInfo { HostName = "127.0.0.1", Port = device.Port }, null);
            remote.Write(message.GetByteArray());
            await client.WriteAsync(await remote.ReadAsync());
            remote.Close();
            return Encoding.UTF8.GetString(await ReadAsync(browser));
        }

        string reply = await Relay("GET /axis-cgi/param.cgi HTTP/1.1\r\nHost: proxy.local\r\n\r\n");
        // A request line with no line break is rejected as TooLongUri, so the browser gets the 414
        // page and nothing reaches the server.
        string refused = await Relay("GET /" + new string('a', 9000));

        // Single confirms that only the first request reached the server, with its Host header
        // replaced.
        Assert.Equal($"GET /axis-cgi/param.cgi HTTP/1.1\r\nHost: 127.0.0.1:{device.Port}\r\n\r\n", Assert.Single(device.Requests));
        Assert.EndsWith("camera reply", reply);
        Assert.StartsWith("HTTP/1.1 414 URI Too Long\r\n", refused);
    }

    /// <summary>
    /// Returns whatever a single read yields, at most 16384 bytes.
    /// </summary>
    private static async Task<byte[]> ReadAsync(TcpClient client)
    {
        var buffer = new byte[16384];
        int read = await client.GetStream().ReadAsync(buffer);
        return buffer[..read];
    }
}
