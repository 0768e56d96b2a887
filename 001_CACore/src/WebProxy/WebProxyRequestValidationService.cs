/*
 * Rejects a request that starts with a known HTTP or RTSP method but is missing line breaks,
 * throwing InvalidWebProxyRequestException with an error code. Empty input, or input that does not
 * start with a known method, passes without any exception.
 */
using Axis.Core.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace CA.Core.WebProxy;

/// <summary>
/// Web proxy request validation service.
/// </summary>
[SingleInstance]
public class WebProxyRequestValidationService : IWebProxyRequestValidationService
{
    private const string RowBreak = "\r\n";
    private const string DoubleRowBreak = "\r\n\r\n";

    private readonly List<string> knownDirectives = new()
    {
        "GET", "HEAD", "POST", "PUT",
        "DELETE", "CONNECT", "OPTIONS",
        "TRACE", "PATCH", "DESCRIBE",
        "SETUP", "PLAY", "PAUSE",
        "RECORD", "ANNOUNCE", "TEARDOWN",
        "GET_PARAMETER", "SET_PARAMETER", "REDIRECT"
    };

    /// <summary>
    /// Validate request.
    /// </summary>
    /// <param name="request">Request to be validated.</param>
    public void ValidateRequest(byte[] request)
    {
        if (request.Length < 1)
        {
            return;
        }

        string decodedRequest = Encoding.ASCII.GetString(request);

        if (string.IsNullOrEmpty(decodedRequest))
        {
            return;
        }

        // The method must start the text, in any letter case, and be followed by a space: "get /a"
        // matches, "GETX /a" does not.
        bool hasKnownDirective = knownDirectives.Any(directive =>
            decodedRequest.StartsWith(directive + " ", true, CultureInfo.InvariantCulture));

        if (!hasKnownDirective)
        {
            return;
        }

        // No CRLF at all means the request line never ended, reported as TooLongUri; this check
        // must come first, because such input also lacks the blank line.
        if (!decodedRequest.Contains(RowBreak, StringComparison.Ordinal))
        {
            throw new InvalidWebProxyRequestException("Web proxy received request with invalid URI length.", WebProxyRequestErrorCode.TooLongUri);
        }

        // A request line that ended but no blank line after the headers is reported as
        // TooLongHeaderField.
        if (!decodedRequest.Contains(DoubleRowBreak, StringComparison.Ordinal))
        {
            throw new InvalidWebProxyRequestException("Web proxy received request with invalid header fields length.", WebProxyRequestErrorCode.TooLongHeaderField);
        }
    }
}
