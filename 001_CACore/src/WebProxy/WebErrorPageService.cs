/*
 * Builds a styled HTML error page and wraps it in a complete HTTP/1.1 response as raw bytes.
 * GenerateErrorResponse calls GenerateErrorPage for the body, encodes that body as UTF-8, and
 * takes Content-Length from the encoded byte count before joining the ASCII header block and the
 * body.
 */
using Axis.Core.DependencyInjection;
using Axis.Core.Logging;
using System;
using System.Linq;
using System.Text;

namespace CA.Core.WebProxy;

/// <summary>
/// Web error page service.
/// </summary>
[SingleInstance]
public class WebErrorPageService : IWebErrorPageService
{
    /// <summary>
    /// Generate encoded HTTP error response.
    /// </summary>
    /// <param name="statusCode">HTTP status code.</param>
    /// <param name="header">Header of the error page.</param>
    /// <param name="message">Message to display on the error page.</param>
    /// <returns>Encoded HTTP error response as a byte array.</returns>
    public byte[] GenerateErrorResponse(string statusCode, string header, string message)
    {
        string contentType = "text/html; charset=UTF-8";
        string body = GenerateErrorPage(header, message);
        // Content-Length must count encoded bytes, not characters: a message containing "é" adds
        // one character but two UTF-8 bytes.
        byte[] encodedBodyBuffer = Encoding.UTF8.GetBytes(body);
        // The status code string follows "HTTP/1.1 " unchanged, so whatever the caller passes,
        // such as "404 Not Found", becomes the whole status line.
        string response = $"HTTP/1.1 {statusCode}\r\n" +
                          $"Date: {DateTime.UtcNow:R}\r\n" +
                          $"Content-Length: {encodedBodyBuffer.Length}\r\n" +
                          $"Content-Type: {contentType}\r\n\r\n";
        // The final "\r\n\r\n" ends the header block, and the body bytes follow straight after it.
        return Encoding.ASCII.GetBytes(response).Concat(encodedBodyBuffer).ToArray();
    }

    /// <summary>
    /// Generates web error page.
    /// </summary>
    /// <param name="header">Header of the error page.</param>
    /// <param name="message">Message to display on the error page.</param>
    /// <param name="useDarkTheme">Apply dark theme to error page.</param>
    /// <returns>Generated web error page.</returns>
    public string GenerateErrorPage(string header, string message, bool useDarkTheme = false)
    {
        // Left empty for the light theme, so no color rules are emitted and the browser defaults
        // apply.
        string backgroundColor = string.Empty;
        string fontColor = string.Empty;
        string borderColor = "#808080"; // 50% gray

        if (useDarkTheme)
        {
            backgroundColor = "background-color: #2B2B2B;\n";
            fontColor = "color: #F4F4F4;\n";
            borderColor = "#404040"; // 25% gray
        }

        Log.Info($"Generated web error page: \n {header} \n {message}");

        // The card is centered by placing its top-left corner in the middle of the page and
        // shifting it back by half its own width and height.
        return "<!DOCTYPE html>\n<html>\n<head>\n<title>\nACS Web Error Page\n</title>\n<style>\nbody\n{\n" +
               "font-family: 'Segoe UI';\nfont-size: 10;\ntext-align: center;\n" +
               fontColor + backgroundColor + "}\n.Card\n{\n" +
               "position: absolute;\ntop: 50%;\nleft: 50%;\ntransform: translate(-50%, -50%);\n" +
               "padding: 25px;\nwidth: 400px;\nborder-style: solid;\nborder-width: thin;\nborder-radius: 5px;\n" +
               "border-color: " + borderColor + ";\nbox-shadow: 7px 7px 10px rgba(0,0,0,0.5);\n}\n" +
               "</style>\n</head>\n<body margin=\"auto\">\n<div class=\"Card\">\n" +
               "<b>" + header + "</b>\n<p>" + message + "</p>\n</div>\n</body>\n</html>";
    }
}
