/*
 * Accepts loopback connections one at a time on a background loop that the constructor starts.
 * Each request is read until the end of its header block or until the peer closes, then stored,
 * answered with the fixed body, and the connection is closed. Dispose stops the listener, which
 * makes the pending accept throw and so ends the loop quietly.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Tests.Helpers;

/// <summary>
/// Answers every HTTP request on a loopback port with one fixed body, as a web server or proxy
/// would, and keeps the requests it got.
/// </summary>
internal sealed class LocalHttpServer : IDisposable
{
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);

    public LocalHttpServer(string body)
    {
        listener.Start();
        _ = ServeAsync(body);
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    public ConcurrentQueue<string> Requests { get; } = new();

    public void Dispose() => listener.Stop();

    private async Task ServeAsync(string body)
    {
        try
        {
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                var request = new StringBuilder();
                var buffer = new byte[4096];
                // Reads until a blank line has arrived or a read returns zero bytes; read starts
                // at 1 only so the loop is entered.
                for (int read = 1; read > 0 && !request.ToString().Contains("\r\n\r\n", StringComparison.Ordinal);)
                {
                    read = await stream.ReadAsync(buffer);
                    request.Append(Encoding.ASCII.GetString(buffer, 0, read));
                }
                Requests.Enqueue(request.ToString());
                // Content-Length uses the string length, which equals the byte count only for
                // ASCII bodies.
                await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}"));
            }
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException or IOException)
        {
            // The listener was stopped.
        }
    }
}
