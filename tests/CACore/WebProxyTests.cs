using System.Text;
using CA.Core.WebProxy;
using Xunit;

namespace Tests.CACore;

public class WebProxyTests
{
    [Fact]
    public void RequestWithoutLineBreaksIsRejectedWithItsErrorCode()
    {
        var validator = new WebProxyRequestValidationService();

        var uri = Assert.Throws<InvalidWebProxyRequestException>(() => validator.ValidateRequest(Encoding.ASCII.GetBytes("GET /very/long")));
        var header = Assert.Throws<InvalidWebProxyRequestException>(() => validator.ValidateRequest(Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: a")));

        Assert.Equal(WebProxyRequestErrorCode.TooLongUri, uri.ErrorCode);
        Assert.Equal(WebProxyRequestErrorCode.TooLongHeaderField, header.ErrorCode);
        validator.ValidateRequest(Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: a\r\n\r\n"));
        validator.ValidateRequest(Encoding.ASCII.GetBytes("binary data"));
    }

    [Fact]
    public void ErrorResponseCountsEncodedBodyBytes()
    {
        string response = Encoding.UTF8.GetString(new WebErrorPageService().GenerateErrorResponse("404 Not Found", "Missing", "Café"));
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

        Assert.True(message.TryGetHeaderValue("content-length", out int length));
        Assert.Equal(4, length);
        message.AddHeader("Host", "proxy", overwrite: true);
        message.RemoveHeader("Content-Length");
        message.AddHeader("Via", "acs");

        Assert.Equal("POST /x HTTP/1.1\r\nHost: proxy\r\nVia: acs\r\n\r\nbody", Encoding.ASCII.GetString(message.GetByteArray()));
    }
}
