/*
 * Thrown when a web proxy request is malformed; ErrorCode tells what is wrong with it.
 */
using System;

namespace CA.Core.WebProxy;

public class InvalidWebProxyRequestException : Exception
{
    public InvalidWebProxyRequestException(string message, WebProxyRequestErrorCode errorCode) : base(message)
    {
        ErrorCode = errorCode;
    }

    public WebProxyRequestErrorCode ErrorCode { get; }
}
